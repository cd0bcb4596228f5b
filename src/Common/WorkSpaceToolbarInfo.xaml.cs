using System.Windows;
using System.Windows.Controls;

namespace CalroVan.Common
{
    /// <summary>
    /// Product information shown by InfoForm through an ElementHost.
    /// </summary>
    public partial class WorkSpaceToolbarInfo : UserControl
    {
        /// <summary>
        /// The Windows Forms window hosting this control; the close button closes it.
        /// </summary>
        public System.Windows.Forms.Form FormsWindow { get; set; }

        public WorkSpaceToolbarInfo()
        {
            InitializeComponent();
            txtProductName.Text = AssemblyInfo.ProductFriendlyName;
            txtVersion.Text = Helper.resMgr?.GetString("HelpPageVersion") + AssemblyInfo.Version;
            txtCopyright.Text = AssemblyInfo.Copyright;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            FormsWindow?.Close();
        }
    }
}
