using CalroVan.Extension;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroVan.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void CrcIsCcitt16OverUtf8()
        {
            Assert.Equal(0x29B1, "123456789".CRC());
        }
    }
}
