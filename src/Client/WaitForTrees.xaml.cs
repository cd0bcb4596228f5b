/*
 * Shows two waiting messages from the resource manager; the labels stay empty when the manager is
 * null.
 */
using System.Windows.Controls;

namespace CalroVan.Client
{
    public partial class WaitForTrees : UserControl
    {
        public WaitForTrees()
        {
            InitializeComponent();
            Wait_1.Content = Helper.resMgr?.GetString("WaitMsg");
            Wait_2.Content = Helper.resMgr?.GetString("WipMsg");
        }
    } //class WaitForTrees
} //CalroVan.Client
