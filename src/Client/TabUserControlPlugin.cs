/*
 * Registers the tab as a view item plugin with a fixed id and display name, with its setup item
 * hidden and printing turned off.
 */
using System;
using System.Drawing;
using VideoOS.Platform.Client;

namespace CalroVan.Client
{
    public class TabUserControlPlugin : ViewItemPlugin
    {
        private static Image _treeNodeImage;

        public TabUserControlPlugin()
        {
            _treeNodeImage = Icon;
        }

        public override Guid Id { get { return KSDefinition.TabUserControlPluginId; } }

        [Obsolete("Icon is no longer used", false)]
        public override Image Icon { get { return _treeNodeImage; } }

        public override string Name { get { return "VALSANO - lares 4.0"; } }

        public override bool HideSetupItem => true;

        public override bool IsPrintEnabled => false;

        /// <summary>
        /// Each call returns a new manager, and each manager keeps its own control.
        /// </summary>
        public override ViewItemManager GenerateViewItemManager()
        {
            return new TabUserControlManager();
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }

    }
}
