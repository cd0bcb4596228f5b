/*
 * Runs as a modal dialog that downloads a security panel's configuration while it is constructed
 * and lets the user keep or discard the result. The constructor deserializes the panel item's
 * SystemData XML, or starts a new SecuritySystem, and records how many zones, outputs, partitions,
 * scenarios and peripherals it held. It then logs in over KS_WSOCK, refreshes each list through
 * ItemUpdate, and fills a grid that compares the new counts with the old ones. Save is enabled
 * only when that whole sequence succeeds. Save writes the downloaded system back to SystemData,
 * while Abort restores the XML saved before the download.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoOS.Platform;


using CalroVan.Common;
using CalroVan.Protocol;

namespace CalroVan.Admin
{
    public class DownloadConfig : Form
    {
        private Item CurrentSecurityPanel;
        private SecuritySystem CurrentSystem;
        /// <summary>
        /// SystemData exactly as it was before the download; Abort writes it back because the
        /// constructor has already overwritten the property on success.
        /// </summary>
        private string PreviousSystemData;
        private IContainer components;

        public DownloadConfig(Item SecurityPanel)
        {
            InitializeComponent();
                       
            this.Text = Helper.resMgr.GetString("ConfigDownloadTitle");
            this.btnAbort.Text = Helper.resMgr.GetString("btnAbort");
            this.btnSave.Text = Helper.resMgr.GetString("btnSave");
            this.GridViewDownload.Columns[0].HeaderText = Helper.resMgr.GetString("ConfigDownloadElements");
            this.GridViewDownload.Columns[1].HeaderText = Helper.resMgr.GetString("ConfigDownloadActual");
            this.GridViewDownload.Columns[2].HeaderText = Helper.resMgr.GetString("ConfigDownloadPrevious");

            CurrentSecurityPanel = SecurityPanel;
            PreviousSystemData = CurrentSecurityPanel.Properties["SystemData"];
            // An empty or missing SystemData starts from a new SecuritySystem instead of
            // deserializing.
            if (!string.IsNullOrEmpty(CurrentSecurityPanel.Properties["SystemData"]))
            {
                CurrentSystem = Extension.MyExtensions.FromXML<SecuritySystem>(CurrentSecurityPanel.Properties["SystemData"]);
            }
            else
            {
                CurrentSystem = new SecuritySystem();
            }

            // Counts are taken before the download and fill the Previous column; for example, 10
            // stored zones and 12 downloaded zones give the row Zones, 12, 10.
            int ZoneCount = CurrentSystem.ElencoZone.Count;
            int OutCount = CurrentSystem.ElencoUscite.Count;
            int PartitionCount = CurrentSystem.ElencoPartizioni.Count;
            int ScenarioCount = CurrentSystem.ElencoScenari.Count;
            int PeripheralCount = CurrentSystem.ElencoPeriferiche.Count;

            try
            {               

                Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Configurations...");

                using(KS_WSOCK Wsock = new KS_WSOCK(CurrentSystem))
                {
                    if (Wsock.IsOnline)
                    {
                        bool isLogged = false;
                        
                        // Login is async; running it through Task.Run and blocking on Wait keeps
                        // the constructor synchronous while the awaited continuations run on the
                        // thread pool, not on the blocked UI thread. isLogged is read only after
                        // Wait returns.
                        var t = Task.Run(async () =>
                        {
                            isLogged = await Wsock.Login(true); //isInstaller = true
                        });

                        t.Wait();

                        if (isLogged)
                        {
                            Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Zones...");
                            // The lists are refreshed in a fixed order: zones, outputs,
                            // partitions, scenarios, then peripherals. Each grid row is added
                            // right after its list, with arguments in column order: name, actual,
                            // previous.
                            ItemUpdate.Zone(Wsock, CurrentSystem, CurrentSecurityPanel);
                            GridViewDownload.Rows.Add(Helper.resMgr.GetString("ZoneGroupItemName"), CurrentSystem.ElencoZone.Count, ZoneCount);
                            Logger.Log(Logger.LogMsgType.Info, "Downloaded " + CurrentSystem.ElencoZone.Count + " Zones");

                            Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Outputs...");
                            ItemUpdate.Out(Wsock, CurrentSystem, CurrentSecurityPanel);
                            GridViewDownload.Rows.Add(Helper.resMgr.GetString("OutGroupItemName"), CurrentSystem.ElencoUscite.Count, OutCount);
                            Logger.Log(Logger.LogMsgType.Info, "Downloaded " + CurrentSystem.ElencoUscite.Count + " Outputs");

                            Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Partitions...");
                            ItemUpdate.Partition(Wsock, CurrentSystem, CurrentSecurityPanel);
                            GridViewDownload.Rows.Add(Helper.resMgr.GetString("PartitionGroupItemName"), CurrentSystem.ElencoPartizioni.Count, PartitionCount);
                            Logger.Log(Logger.LogMsgType.Info, "Downloaded " + CurrentSystem.ElencoPartizioni.Count + " Partitions");

                            Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Scenarios...");
                            ItemUpdate.Scenario(Wsock, CurrentSystem, CurrentSecurityPanel);
                            GridViewDownload.Rows.Add(Helper.resMgr.GetString("ScenarioGroupItemName"), CurrentSystem.ElencoScenari.Count, ScenarioCount);
                            Logger.Log(Logger.LogMsgType.Info, "Downloaded " + CurrentSystem.ElencoScenari.Count + " Scenarios");

                            Logger.Log(Logger.LogMsgType.Info, "Downloading \"" + SecurityPanel.Name + "\" Peripherals...");
                            // Peripheral is the only update here that does not receive the panel
                            // item.
                            ItemUpdate.Peripheral(Wsock, CurrentSystem);
                            GridViewDownload.Rows.Add(Helper.resMgr.GetString("PeripheralGroupItemName"), CurrentSystem.ElencoPeriferiche.Count, PeripheralCount);
                            Logger.Log(Logger.LogMsgType.Info, "Downloaded " + CurrentSystem.ElencoPeriferiche.Count + " Peripherals");

                            // The property is written before the dialog closes, which is why
                            // btnAbort_Click has to restore PreviousSystemData.
                            CurrentSecurityPanel.Properties["SystemData"] = Extension.MyExtensions.ToXML(CurrentSystem);
                        } //END IF isLogged
                        else
                        {
                            // A failed login returns early and leaves Save disabled, so only Abort
                            // can close the dialog; ControlBox is off, so there is no other close
                            // button.
                            this.Cursor = DefaultCursor;
                            MessageBox.Show(Helper.resMgr.GetString("msgInstallerNotLogged"), "KS - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        //Logout
                        var logoutTask = Task.Run(async () =>
                        {
                            bool isLogout = await Wsock.Logout();
                        });

                        // Logout is reached only after a successful login and is waited on the
                        // same way as Login.
                        logoutTask.Wait();
                   
                    } //END IF Wsock.IsOnline
                    else
                    {
                        this.Cursor = DefaultCursor;
                        MessageBox.Show(Helper.resMgr.GetString("msgUnableToConnect"), "KS - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Reached only on the success path, since both failure branches return before
                    // it.
                    btnSave.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the connection, the login or the updates ends up here, with
                // Save still disabled.
                Logger.Log(Logger.LogMsgType.Error, "Error Downloading Config: " + ex.Message);
                MessageBox.Show(Helper.resMgr.GetString("msgErrorDownloadConfig") + ex.Message, "KS - lares 4.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Cursor = DefaultCursor;
                return;
            }

            Logger.Log(Logger.LogMsgType.Info, "\"" + SecurityPanel.Name + "\" Configurations Downloaded");
            this.Cursor = DefaultCursor;
        }

        #region FormButtons

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Serializes the same CurrentSystem object that the constructor already stored, then
            // closes with OK.
            CurrentSecurityPanel.Properties["SystemData"] = Extension.MyExtensions.ToXML(CurrentSystem);

            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Puts back the panel item's SystemData as it was before the download, and closes the
        /// dialog with Abort.
        /// </summary>
        private void btnAbort_Click(object sender, EventArgs e)
        {
            CurrentSecurityPanel.Properties["SystemData"] = PreviousSystemData;
            DialogResult = DialogResult.Abort;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a read-only three-column grid whose column order matches the Rows.Add calls and
        /// the header indices that the constructor localizes; Save starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.GridViewDownload = new System.Windows.Forms.DataGridView();
            this.colComponents = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colActual = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPrevious = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnAbort = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.GridViewDownload)).BeginInit();
            this.SuspendLayout();
            // 
            // GridViewDownload
            // 
            this.GridViewDownload.AllowUserToAddRows = false;
            this.GridViewDownload.AllowUserToDeleteRows = false;
            this.GridViewDownload.AllowUserToResizeColumns = false;
            this.GridViewDownload.BackgroundColor = System.Drawing.SystemColors.Control;
            this.GridViewDownload.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.GridViewDownload.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.GridViewDownload.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.GridViewDownload.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colComponents,
            this.colActual,
            this.colPrevious});
            this.GridViewDownload.Location = new System.Drawing.Point(16, 16);
            this.GridViewDownload.MultiSelect = false;
            this.GridViewDownload.Name = "GridViewDownload";
            this.GridViewDownload.ReadOnly = true;
            this.GridViewDownload.RowHeadersVisible = false;
            this.GridViewDownload.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.GridViewDownload.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.GridViewDownload.ShowEditingIcon = false;
            this.GridViewDownload.Size = new System.Drawing.Size(402, 140);
            this.GridViewDownload.TabIndex = 1;
            // 
            // colComponents
            // 
            this.colComponents.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.colComponents.DividerWidth = 1;
            this.colComponents.HeaderText = "Components";
            this.colComponents.Name = "colComponents";
            this.colComponents.ReadOnly = true;
            this.colComponents.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colComponents.Width = 200;
            // 
            // colActual
            // 
            this.colActual.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.colActual.DividerWidth = 1;
            this.colActual.HeaderText = "Actual";
            this.colActual.Name = "colActual";
            this.colActual.ReadOnly = true;
            this.colActual.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colActual.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colPrevious
            // 
            this.colPrevious.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.colPrevious.DividerWidth = 1;
            this.colPrevious.HeaderText = "Previous";
            this.colPrevious.Name = "colPrevious";
            this.colPrevious.ReadOnly = true;
            this.colPrevious.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colPrevious.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // btnAbort
            // 
            this.btnAbort.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnAbort.Location = new System.Drawing.Point(16, 181);
            this.btnAbort.Name = "btnAbort";
            this.btnAbort.Size = new System.Drawing.Size(90, 30);
            this.btnAbort.TabIndex = 3;
            this.btnAbort.Text = "Abort";
            this.btnAbort.UseVisualStyleBackColor = true;
            this.btnAbort.Click += new System.EventHandler(this.btnAbort_Click);
            // 
            // btnSave
            // 
            this.btnSave.Enabled = false;
            this.btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnSave.Location = new System.Drawing.Point(328, 181);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(90, 30);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // DownloadConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(434, 226);
            this.ControlBox = false;
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnAbort);
            this.Controls.Add(this.GridViewDownload);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "DownloadConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Download Config";
            ((System.ComponentModel.ISupportInitialize)(this.GridViewDownload)).EndInit();
            this.ResumeLayout(false);

        }

        private DataGridView GridViewDownload;
        private DataGridViewTextBoxColumn colComponents;
        private DataGridViewTextBoxColumn colActual;
        private DataGridViewTextBoxColumn colPrevious;
        private Button btnAbort;
        private Button btnSave;
    }
}
