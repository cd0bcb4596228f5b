/*
 * Drives the management-client controls as a person would: adding a panel item, saving its address
 * and PINs, and downloading its programming from the panel. AnswerDialogs answers any dialog with
 * OK while the controls run. ConfiguredPanel starts the host in administration mode and chains the
 * three steps, and the event server tests use its result as their panel.
 */
using System;
using System.Linq;
using CalroVan.Admin;
using VideoOS.Platform;

namespace CalroVan.Tests
{
    /// <summary>A panel set up in the management client as a person does it: added, its settings saved, its programming downloaded.</summary>
    static class PanelSetup
    {
        public static Item AddPanel(string name)
        {
            var manager = SecurityPanelItemManager.Instance;
            var fqid = new FQID(EnvironmentManager.Instance.MasterSite.ServerId, Guid.Empty, Guid.NewGuid(), FolderType.No, KSDefinition.SecurityPanelKind);
            var add = manager.GenerateAddUserControl(null, fqid);
            Ui.Type(add, "txtName", name);
            using (HostFixture.AnswerDialogs(System.Windows.Forms.DialogResult.OK))
                return manager.ValidateAddUserControl(add) ? manager.CreateItem(null, fqid, add) : null;
        }

        public static bool SaveSettings(Item panel, string ip, int port)
        {
            var manager = SecurityPanelItemManager.Instance;
            var detail = (SecurityPanelUserControl)manager.GenerateDetailUserControl();
            // Loads the panel into the detail control created just before, whose fields are then
            // overwritten.
            manager.FillUserControl(panel);
            detail.txtIpAddress.Text = ip;
            detail.txtIpPort.Text = port.ToString();
            detail.txtUserPIN.Text = "123456";
            detail.txtInstallerPIN.Text = "999999";
            detail.rbtNO.Checked = true;
            bool saved;
            using (HostFixture.AnswerDialogs(System.Windows.Forms.DialogResult.OK))
            {
                // It saves, presses check connection, then saves again so that what the check read
                // from the panel is stored; the result is true only if both saves succeed.
                saved = manager.ValidateAndSaveUserControl();
                Ui.Press(detail, "btnCheckConnection_Click");
                saved &= manager.ValidateAndSaveUserControl();
            }
            manager.ReleaseUserControl();
            return saved;
        }

        public static Item Download(Item panel)
        {
            using (HostFixture.AnswerDialogs(System.Windows.Forms.DialogResult.OK))
            using (var download = new DownloadConfig(panel))
                Ui.Press(download, "btnOK_Click");
            // The item is saved after the download, then read back fresh by matching ObjectId.
            SecurityPanelItemManager.Instance.SaveItem(panel);
            return SecurityPanelItemManager.Instance.GetItems().Single(i => i.FQID.ObjectId == panel.FQID.ObjectId);
        }

        /// <summary>AddPanel, SaveSettings and Download in a row: a panel ready for the event server.</summary>
        public static Item ConfiguredPanel(PanelFixture panel, string name = "Panel 1")
        {
            HostFixture.Start(EnvironmentType.Administration);
            var item = AddPanel(name);
            SaveSettings(item, "127.0.0.1", panel.Port);
            // The panel is looked up by name, so the name must be unique among panels.
            return Download(SecurityPanelItemManager.Instance.GetItems().Single(i => i.Name == name));
        }
    }
}
