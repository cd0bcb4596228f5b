/*
 * Uses reflection to check that every localized string in the English and Italian language classes
 * is non-blank, that every public resource property returns a value, and that a form's embedded
 * icon loads as an Icon.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace CalroVan.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryTextImageAndIconLoads()
        {
            foreach (var language in new[] { typeof(Languages.Lang_EN), typeof(Languages.Lang_IT) })
            {
                var texts = language.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string));
                Assert.True(texts.Count() > 270);
                // Passing p.Name makes a failing assertion report which text is blank.
                Assert.All(texts, p => Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name));
            }
            // Skips the ResourceManager and CultureInfo properties so that only resource values
            // are checked.
            var art = typeof(Properties.Resources).GetProperties(BindingFlags.Static | BindingFlags.Public).Where(p => p.PropertyType != typeof(ResourceManager) && p.PropertyType != typeof(System.Globalization.CultureInfo));
            Assert.All(art, p => Assert.NotNull(p.GetValue(null)));
            // Looks up the form's resources in the assembly that holds KSDefinition, under the key
            // a form stores its icon with.
            Assert.IsType<Icon>(new ResourceManager("CalroVan.Common.InfoForm", typeof(KSDefinition).Assembly).GetObject("$this.Icon"));
        }
    }
}
