/*
 * Defines a three-pane view layout with a fixed id and display name: one full-width pane across
 * the top and two side-by-side panes beneath it.
 */
using System;
using System.Drawing;
using VideoOS.Platform.Client;

namespace CalroVan.Client
{
    public class ClientControlViewLayout : ViewLayout
    {
        [Obsolete("Icon is no longer used", false)]    
        public override Image Icon { get { return KSDefinition.TreeNodeImage; } set { } }

        public override Rectangle[] Rectangles
        {
            get { return new Rectangle[] { new Rectangle(0, 0, 999, 499), new Rectangle(0, 499, 499, 499), new Rectangle(499, 499, 499, 499) }; }
            // The setters are empty, so any value assigned to these properties is ignored.
            set { }
        }

        public override Guid Id
        {
            get { return KSDefinition.KSViewLayoutId; }
            set { }
        }

        public override string DisplayName
        {
            get { return "VALSANO - lares 4.0"; }
            set { }
        }
    }
}
