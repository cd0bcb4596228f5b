/*
 * Edits one security-panel Item. FillContent turns the item's "SystemData" XML into the
 * SecuritySystem kept in CurrentSystem and fills the General, Peripherals and IP Zone Triggers
 * tabs from it. ClearContent hides and blanks the control. Edits to text boxes and check boxes go
 * through OnUserChange, which raises ConfigurationChangedByUser. Check Connection copies the
 * edited connection fields into CurrentSystem, queries the panel and checks the license, then
 * writes the XML back into the item; only after that does it enable Refresh, which runs
 * DownloadConfig and reloads through FillContent. Trigger changes skip the event and save each
 * zone at once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoOS.Platform;
using CalroVan.Common;
using CalroVan.Protocol;
using CalroVan.Extension;
using VideoOS.Platform.Admin;
using System.Net;
using System.Threading;
using VideoOS.Platform.License;

namespace CalroVan.Admin
{
    public partial class SecurityPanelUserControl : UserControl
    {
        /// <summary>
        /// Set by FillContent. The handlers read it without a null check, so they assume
        /// FillContent has already run.
        /// </summary>
        internal Item CurrentSecurityPanel;
        /// <summary>
        /// Working copy that has been deserialized from the item. Changes to it reach the item's
        /// "SystemData" property only when btnCheckConnection_Click writes ToXML back.
        /// </summary>
        internal SecuritySystem CurrentSystem;
        /// <summary>
        /// Raised only by OnUserChange.
        /// </summary>
        internal event EventHandler ConfigurationChangedByUser;
        /// <summary>
        /// Maps each IP zone item to its selected trigger item. FillContent rebuilds it with only
        /// the zones whose trigger is non-null. OnIpZoneTriggerChanged adds or overwrites entries,
        /// and the value can be null.
        /// </summary>
        internal Dictionary<Item, Item> ipZoneTriggerList = new Dictionary<Item, Item>();

        //_______________________________________________________________
        public SecurityPanelUserControl()
        {
            // Must come first, because every control field stays null until InitializeComponent
            // creates it.
            InitializeComponent();
            Dock = DockStyle.Fill;
            BackColor = System.Drawing.Color.Transparent;
            Text = Helper.resMgr.GetString("SecurityPanelFormTitle");
            rbtTLS.Checked = true;

            //Translate all UI labels
            tabGeneral.Text = "   " + Helper.resMgr.GetString("tabHeaderGeneral") + "   ";
            lblSecurityPanelForm.Text = Helper.resMgr.GetString("SecurityPanelFormTitle");
            lblIPAddress.Text = Helper.resMgr.GetString("lblIpAddress");
            lblProtocol.Text = Helper.resMgr.GetString("lblProtocol");
            lblUserPin.Text = Helper.resMgr.GetString("lblUserPIN");
            lblInstallerPin.Text = Helper.resMgr.GetString("lblInstallerPIN");
            ckbEnableRealTime.Text = Helper.resMgr.GetString("RealTimeOption");
            btnCheckConnection.Text = Helper.resMgr.GetString("btnCheckConnection");
            btnRefreshConfig.Text = Helper.resMgr.GetString("btnRefreshConfig");
            lblPanelType.Text = Helper.resMgr.GetString("lblPanelType");
            lblFwVersion.Text = Helper.resMgr.GetString("lblFwVersion");
            lblMacAddress.Text = Helper.resMgr.GetString("lblMacAddress");
            lblOtherInfo.Text = Helper.resMgr.GetString("lblOtherInfo");
            lblLastRefreshDate.Text = Helper.resMgr.GetString("lblLastRefreshDate");
            // Refresh stays disabled until a connection check succeeds.
            btnRefreshConfig.Enabled = false;

            // Headers are padded with three spaces on each side, like the designer text.
            // FillContent later appends counts in parentheses.
            tabPeripherals.Text = "   " + Helper.resMgr.GetString("tabHeaderPeripherals") + "   ";
            // Columns are reached by index: 0 is the ID column and keeps its designer header, 1 is
            // the name and 2 is the type.
            GridViewPeripherals.Columns[1].HeaderText = Helper.resMgr.GetString("gvHeaderDescription");
            GridViewPeripherals.Columns[2].HeaderText = Helper.resMgr.GetString("gvHeaderType");

            tabRules.Text = "   " + Helper.resMgr.GetString("lblIpZoneTriggers") + "   ";
            lblIpZone.Text = Helper.resMgr.GetString("DefaultZoneName");
            lblUserDefinedEvent.Text = Helper.resMgr.GetString("userDefinedEvents");
        }

        /// <summary>
        /// Setting this fires the name box's TextChanged, so it also raises
        /// ConfigurationChangedByUser.
        /// </summary>
        public string ItemName
        {
            get { return txtSecurityPanelName.Text; }
            set { txtSecurityPanelName.Text = value; }
        }
        //_______________________________________________________________
        public void Close()
        {
            // Does nothing.
            ;
        }
        //_______________________________________________________________
        internal void OnUserChange(object sender, EventArgs e)
        {
            // Every text box's TextChanged is wired here, read-only ones included, so filling the
            // boxes from code also raises the event.
            ConfigurationChangedByUser?.Invoke(this, new EventArgs());
        }
        //_______________________________________________________________
        internal void FillContent(Item item)
        {
            // A null item leaves the control unchanged, and still hidden if ClearContent ran last.
            if (item == null) return;

            // Undoes the hiding that ClearContent does on the top-level controls.
            foreach (Control ctrl in Controls)
            {
                ctrl.Visible = true;
            }
            CurrentSecurityPanel = item;
            txtSecurityPanelName.Text = item.Name;
            CurrentSystem = item.Properties["SystemData"].FromXML<SecuritySystem>(); //Deserialize "SystemData" property to instance of "SecuritySystem" class                      
            txtIpAddress.Text = CurrentSystem.Centrale.Config.IpAddress;
            txtUserPIN.Text = CurrentSystem.Centrale.Config.UserPIN;
            txtInstallerPIN.Text = CurrentSystem.Centrale.Config.InstallerPIN;
            // Setting the radios fires rbtCheckedChanged, which may write a default port. The
            // stored port is assigned after this, so it takes priority.
            rbtTLS.Checked = CurrentSystem.Centrale.Config.IsWSS;
            rbtNO.Checked = !rbtTLS.Checked;

            // With no stored port the default follows the protocol. For example, IsWSS false and
            // IpPort "" gives "80", and IsWSS true gives "443".
            if (!String.IsNullOrEmpty(CurrentSystem.Centrale.Config.IpPort))
            {
                txtIpPort.Text = CurrentSystem.Centrale.Config.IpPort;
            }
            else
            {
                if (rbtTLS.Checked)
                {
                    txtIpPort.Text = "443";
                }
                else
                {
                    txtIpPort.Text = "80";
                }
            }

            txtPanelType.Text = CurrentSystem.Centrale.Config.Model;
            txtFwVersion.Text = CurrentSystem.Centrale.Config.FwVersion;
            txtMacAddress.Text = CurrentSystem.Centrale.Config.MacAddress;
            txtOtherInfo.Text = CurrentSystem.Centrale.Config.OtherParms;

            // Defaults to checked. A stored value counts as true whatever its case, so "true"
            // gives Checked and "yes" gives Unchecked.
            ckbEnableRealTime.CheckState = CheckState.Checked;
            if (CurrentSecurityPanel.Properties.ContainsKey("RealTimeProcessing"))
                ckbEnableRealTime.CheckState = CurrentSecurityPanel.Properties["RealTimeProcessing"].ToUpper().Equals("TRUE") ? CheckState.Checked : CheckState.Unchecked;

            txtLastRefreshDate.Text = item.Properties["LastUpdate"];
            btnRefreshConfig.Enabled = false;

            // Peripherals
            tabPeripherals.Text = "   " + Helper.resMgr.GetString("tabHeaderPeripherals") + " (" + CurrentSystem.ElencoPeriferiche.Count.ToString() + ")   ";
            // Clearing first keeps a reload from duplicating rows. Each peripheral adds one row:
            // ID, description, type.
            GridViewPeripherals.Rows.Clear();
            foreach (Peripheral peripheral in CurrentSystem.ElencoPeriferiche)
            {
                GridViewPeripherals.Rows.Add(new object[] { peripheral.Config.KS_ID, peripheral.Description, peripheral.Config.Type });
            }

            // IP Zone Triggers
            tabRules.Text = "   " + Helper.resMgr.GetString("lblIpZoneTriggers") + " (" + ZoneItemManager.Instance.GetIpZones(CurrentSecurityPanel).Count.ToString() + ")   ";

            // This first pass only fills ipZoneTriggerList from each row's SelectedTrigger. The
            // rows it adds to panelTriggers are disposed just below.
            ipZoneTriggerList.Clear();
            foreach (Item ipZone in ZoneItemManager.Instance.GetIpZones(CurrentSecurityPanel))
            {
                IpZoneTrigger ipZoneTrigger = new IpZoneTrigger(ipZone);
                ipZoneTrigger.OnTriggerChanged += new EventHandler(OnIpZoneTriggerChanged);
                panelTriggers.Controls.Add(ipZoneTrigger);

                if (ipZoneTrigger.SelectedTrigger != null)
                {
                    ipZoneTriggerList.Add(ipZone, ipZoneTrigger.SelectedTrigger);
                }
            }

            // The rows of the first pass and of earlier loads are released before they go.
            for (int i = panelTriggers.Controls.Count - 1; i >= 0; i--)
                panelTriggers.Controls[i].Dispose();
            // The loop above runs from the end because each disposal can shrink the collection.
            // Clear then removes whatever is left.
            panelTriggers.Controls.Clear();
            // Second pass: it creates the rows that stay on screen and leaves ipZoneTriggerList as
            // the first pass built it.
            foreach (Item ipZone in ZoneItemManager.Instance.GetIpZones(CurrentSecurityPanel))
            {
                IpZoneTrigger ipZoneTrigger = new IpZoneTrigger(ipZone);
                ipZoneTrigger.OnTriggerChanged += new EventHandler(OnIpZoneTriggerChanged);
                panelTriggers.Controls.Add(ipZoneTrigger);
            }

            // Always reopens on the General tab.
            tControlPanel.SelectedIndex = 0;
            // The handler is detached so that loading the stored state neither writes Enabled back
            // nor raises ConfigurationChangedByUser. A disabled item also disables the whole tab
            // control.
            chkBoxEnabled.CheckedChanged -= new EventHandler(chkBoxEnabled_CheckedChanged);
            chkBoxEnabled.Checked = item.Enabled;
            tControlPanel.Enabled = item.Enabled;
            chkBoxEnabled.CheckedChanged += new EventHandler(chkBoxEnabled_CheckedChanged);

            // The flag must equal "TRUE" exactly. It is reset and saved before the message box, so
            // the notice shows once per reload.
            if (CurrentSecurityPanel.Properties.ContainsKey("ConfigReloaded") && CurrentSecurityPanel.Properties["ConfigReloaded"].Equals("TRUE"))
            {
                CurrentSecurityPanel.Properties["ConfigReloaded"] = "FALSE";
                SecurityPanelItemManager.Instance.SaveItem(CurrentSecurityPanel);
                MessageBox.Show(Helper.resMgr.GetString("msgConfigReloaded"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        //_______________________________________________________________
        internal void ClearContent()
        {
            // Hides the top-level controls; FillContent shows them again.
            foreach (Control ctrl in Controls)
            {
                ctrl.Visible = false;
            }

            rbtTLS.Checked = true;
            ckbEnableRealTime.Checked = true;

            // General tab
            foreach (Control control in tabGeneral.Controls)
            {
                // Only controls whose exact type is TextBox are blanked, and each one that changes
                // fires OnUserChange.
                if (control.GetType().Equals(typeof(TextBox)))
                {
                    ((TextBox)control).Text = String.Empty;
                }
            }

            // Peripherals
            foreach (Control control in tabPeripherals.Controls)
            {
                // The grid is not a TextBox, so its rows stay until the next FillContent clears
                // them.
                if (control.GetType().Equals(typeof(TextBox)))
                {
                    ((TextBox)control).Text = String.Empty;
                }
            }

            tabPeripherals.Text = "   " + Helper.resMgr.GetString("tabHeaderPeripherals") + "   ";

            //IP Zone Triggers
            foreach (Control control in tabRules.Controls)
            {
                // Trigger rows inside panelTriggers are not removed here; FillContent replaces
                // them.
                if (control.GetType().Equals(typeof(TextBox)))
                {
                    ((TextBox)control).Text = String.Empty;
                }
            }

            tabRules.Text = "   " + Helper.resMgr.GetString("lblIpZoneTriggers") + "   ";

            // The handler is detached because it would write to CurrentSecurityPanel and raise the
            // change event.
            chkBoxEnabled.CheckedChanged -= new EventHandler(chkBoxEnabled_CheckedChanged);
            chkBoxEnabled.Checked = true;
            chkBoxEnabled.CheckedChanged += new EventHandler(chkBoxEnabled_CheckedChanged);
        }
        //_______________________________________________________________
        private void chkBoxEnabled_CheckedChanged(object sender, System.EventArgs e)
        {
            // Writes Enabled to the item at once; the name box is greyed out along with it.
            txtSecurityPanelName.Enabled = chkBoxEnabled.Checked;
            CurrentSecurityPanel.Enabled = chkBoxEnabled.Checked;
            OnUserChange(sender, e);
        }
        //_______________________________________________________________
        private void btnCheckConnection_Click(object sender, EventArgs e)
        {
            // Disabled first, so every failing or early-return path below leaves it off; it is
            // enabled only after a successful check.
            btnRefreshConfig.Enabled = false;

            // An empty address passes. Anything else must parse as a literal IPv4 or IPv6 address,
            // so a host name is rejected.
            if (!txtIpAddress.Text.Equals(String.Empty) && !IPAddress.TryParse(txtIpAddress.Text, out _))
            {
                MessageBox.Show(Helper.resMgr.GetString("BadIpAddress"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // KS_WSOCK is built from CurrentSystem, so the edited address, port, PINs and protocol
            // must be copied in before connecting.
            CurrentSystem.Centrale.Config.IpAddress = txtIpAddress.Text;
            CurrentSystem.Centrale.Config.IpPort = txtIpPort.Text;
            CurrentSystem.Centrale.Config.UserPIN = txtUserPIN.Text;
            CurrentSystem.Centrale.Config.InstallerPIN = txtInstallerPIN.Text;
            CurrentSystem.Centrale.Config.IsWSS = rbtTLS.Checked;

            try
            {
                // using disposes the connection on every exit, including the early returns inside.
                using (KS_WSOCK myKS = new KS_WSOCK(CurrentSystem))
                {
                    if (myKS.IsOnline)
                    {
                        // Old info is blanked with the change handler detached, so the blanking is
                        // not reported as a user edit. Refresh repaints at once, and the 500 ms
                        // sleep blocks the UI thread with the boxes shown empty.
                        if (!txtPanelType.Text.Equals(String.Empty))
                        {
                            txtPanelType.TextChanged -= OnUserChange;
                            txtPanelType.Text = String.Empty;
                            txtPanelType.Refresh();

                            txtFwVersion.TextChanged -= OnUserChange;
                            txtFwVersion.Text = String.Empty;
                            txtFwVersion.Refresh();

                            txtMacAddress.TextChanged -= OnUserChange;
                            txtMacAddress.Text = String.Empty;
                            txtMacAddress.Refresh();

                            txtOtherInfo.TextChanged -= OnUserChange;
                            txtOtherInfo.Text = String.Empty;
                            txtOtherInfo.Refresh();

                            Thread.Sleep(500);
                        }

                        // The values shown are read back from CurrentSystem after ReadSystemInfo
                        // returns true. The handlers are attached again as the boxes fill.
                        if (myKS.ReadSystemInfo())
                        {
                            txtPanelType.Text = CurrentSystem.Centrale.Config.Model;
                            txtPanelType.TextChanged += new EventHandler(OnUserChange);
                            txtFwVersion.Text = CurrentSystem.Centrale.Config.FwVersion;
                            txtFwVersion.TextChanged += new EventHandler(OnUserChange);
                            txtMacAddress.Text = CurrentSystem.Centrale.Config.MacAddress;
                            txtMacAddress.TextChanged += new EventHandler(OnUserChange);
                            txtOtherInfo.Text = CurrentSystem.Centrale.Config.OtherParms;
                            txtOtherInfo.TextChanged += new EventHandler(OnUserChange);
                            // An unknown model is only logged. SystemData is not updated and
                            // Refresh stays disabled.
                            if (!KSDefinition.SecurityPanelLicenseWeight.ContainsKey(CurrentSystem.Centrale.Config.Model))
                            {
                                Logger.Log(Logger.LogMsgType.Warning, "Unknown Security Panel Model \"" + CurrentSystem.Centrale.Config.Model + "\" - Item \"" + CurrentSecurityPanel.Name + "\"");
                                return;
                            }

                            // Only Ids 36 characters long, the hyphenated Guid length, are parsed.
                            int exceedingLicenseCounter = 0;
                            List<Guid> itemsIdentification = new List<Guid>();

                            foreach (LicenseItem licenseItem in KSDefinition._myLicense.ItemIdentifications)
                            {
                                if (licenseItem.Id.Length == 36)
                                {
                                    itemsIdentification.Add(new Guid(licenseItem.Id));
                                }
                            }

                            // A panel already licensed passes. Otherwise, with 3 licensed items, a
                            // model weight of 2 and Counter 4, the sum 3 - 0 + 2 = 5 exceeds 4 and
                            // the panel is rejected.
                            if (!itemsIdentification.Contains(CurrentSecurityPanel.FQID.ObjectId) && (KSDefinition._myLicense.ItemIdentifications.Count - exceedingLicenseCounter + KSDefinition.SecurityPanelLicenseWeight[CurrentSystem.Centrale.Config.Model]) > KSDefinition._myLicense.Counter)
                            {
                                MessageBox.Show(String.Format(Helper.resMgr.GetString("msgExcedeLicense"), CurrentSystem.Centrale.Config.Model), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }

                            // Only here do the edited connection fields and the panel info reach
                            // the item's property.
                            CurrentSecurityPanel.Properties["SystemData"] = CurrentSystem.ToXML();
                            btnRefreshConfig.Enabled = true;
                        }
                        else
                        {
                            MessageBox.Show(Helper.resMgr.GetString("msgMissingAnswer"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show(Helper.resMgr.GetString("msgUnableToConnect"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception from connecting or reading ends here, and Refresh stays disabled.
                MessageBox.Show(Helper.resMgr.GetString("msgWsockError"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Logger.Log(Logger.LogMsgType.Error, "Info Request Error: " + exc.Message);
            }
        }
        //_______________________________________________________________
        private void btnRefreshConfig_Click(object sender, EventArgs e)
        {
            // Answering No cancels before anything changes.
            if (MessageBox.Show(Helper.resMgr.GetString("msgWarningDownloadConfig"), "VALSANO - lares 4.0", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                return;

            Cursor = Cursors.WaitCursor;

            // The dialog gets the item itself. On OK the new data is read from the item's
            // SystemData, not from CurrentSystem.
            using (DownloadConfig downloadConfig = new DownloadConfig(CurrentSecurityPanel))
            {
                downloadConfig.ShowDialog();
                Cursor = Cursors.Default;

                if (downloadConfig.DialogResult == DialogResult.OK)
                {
                    CurrentSystem = CurrentSecurityPanel.Properties["SystemData"].FromXML<SecuritySystem>();
                    // The same timestamp goes into the box and into LastUpdate, which FillContent
                    // then reads back.
                    txtLastRefreshDate.Text = Helper.GetCurrentDateTime();
                    CurrentSecurityPanel.Properties["LastUpdate"] = txtLastRefreshDate.Text;
                    // FillContent deserializes SystemData again and rebuilds every tab, including
                    // the trigger rows.
                    FillContent(CurrentSecurityPanel);
                    AuditLogManager.RefreshSecurityPanel(CurrentSecurityPanel);
                }
            }
        }
        //_______________________________________________________________
        private void OnIpZoneTriggerChanged(object sender, EventArgs e)
        {
            try
            {
                // If sender is not an IpZoneTrigger, the null dereference that follows is caught
                // by the empty catch.
                IpZoneTrigger ipZoneTrigger = sender as IpZoneTrigger;
                ipZoneTriggerList[ipZoneTrigger.IpZone] = ipZoneTrigger.SelectedTrigger;
                // A null trigger is stored as an empty string. The zone is saved at once, apart
                // from ConfigurationChangedByUser, and a failed save shows a warning.
                ipZoneTrigger.IpZone.Properties["IpZoneTrigger"] = ipZoneTrigger.SelectedTrigger == null ? String.Empty : ipZoneTrigger.SelectedTrigger.Serialize();
                if (!ZoneItemManager.Instance.SaveItem(ipZoneTrigger.IpZone))
                    MessageBox.Show(Helper.resMgr.GetString("msgResetConfig"), "VALSANO - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception) { ; }
        }
        //_______________________________________________________________
        private void ckbEnableRealTime_CheckedChanged(object sender, EventArgs e)
        {
            OnUserChange(sender, e);
        }
        //_______________________________________________________________
        private void rbtCheckedChanged(object sender, EventArgs e)
        {
            OnUserChange(sender, e);

            // The port follows the protocol only while it is empty, "80" or "443". For example,
            // "80" becomes "443" on switching to TLS, while a custom value such as "8443" is kept.
            // Both radios fire on a switch, and the second call writes the same value.
            if (txtIpPort.Text.Equals(String.Empty) || txtIpPort.Text.Equals("80") || txtIpPort.Text.Equals("443"))
            {
                if (rbtTLS.Checked)
                {
                    txtIpPort.Text = "443";
                }
                else
                {
                    txtIpPort.Text = "80";
                }
            }
        }
    }
}
