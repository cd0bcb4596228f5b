/*
 * Supplies the tab's view item control: the first GenerateViewItemWpfUserControl call creates a
 * KSTabUserControl, and every later call on the same manager returns that same control.
 */
using VideoOS.Platform.Client;

namespace CalroVan.Client
{
    public class TabUserControlManager : ViewItemManager
    {
        private KSTabUserControl _UserControl = null;

        public TabUserControlManager()
            : base("TabUserControlManager")
        {
        }

        public override ViewItemWpfUserControl GenerateViewItemWpfUserControl()
        {
            if (_UserControl == null)
            _UserControl = new KSTabUserControl();

            return _UserControl;
        }
    }
}
