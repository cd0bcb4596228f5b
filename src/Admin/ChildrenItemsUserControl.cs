/*
 * Shows a read-only details page for one zone, partition, output or scenario item of a security
 * panel, with a check box that toggles the item's Enabled flag. FillContent deserializes the
 * parent panel's SystemData XML into a SecuritySystem, finds the entry whose ItemID matches the
 * item's ObjectId in the list for its Kind, and writes property names into one multiline box and
 * values into a second box beside it. Child controls stay hidden from construction until
 * FillContent runs, and ClearContent hides them again. User edits reach the host through
 * ConfigurationChangedByUser.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using VideoOS.Platform;

using CalroVan.Common;
using CalroVan.Protocol;

namespace CalroVan.Admin
{
    public class ChildrenItemsUserControl : UserControl
    {
        /// <summary>
        /// The item last shown by FillContent; the Enabled check box handler writes its checked
        /// state back to this item.
        /// </summary>
        internal Item CurrentItem;
        private IContainer components;

        /// <summary>
        /// Reads and writes the name text box directly; that box is read-only, so the user cannot
        /// type into it.
        /// </summary>
        public string ItemName
        {
            get { return txtItemName.Text; }
            set { txtItemName.Text = value; }
        }

        /// <summary>
        /// Raised by OnUserChange, which both the name box's TextChanged and the Enabled check box
        /// handler call, to tell the host that the item was edited.
        /// </summary>
        internal event EventHandler ConfigurationChangedByUser;

        /// <summary>
        /// Every child control is hidden so the page is blank until FillContent makes them visible;
        /// the control fills its parent with a transparent background.
        /// </summary>
        public ChildrenItemsUserControl()
        {
            InitializeComponent();
            foreach (Control control in this.Controls)
            {
                control.Visible = false;
            }

            this.Dock = DockStyle.Fill;
            this.BackColor = System.Drawing.Color.Transparent;
        }

        public void Close()
        {
        }

        internal void OnUserChange(object sender, EventArgs e)
        {
            // The sender is replaced with this control, so handlers receive the user control
            // rather than the text box or check box that changed.
            ConfigurationChangedByUser?.Invoke(this, new EventArgs());
        }

        internal void FillContent(Item item)
        {
            // A null item leaves the page exactly as it was, including any hidden controls.
            if (item == null)
                return;


            // The item's details are kept in its parent panel's SystemData XML, not on the item
            // itself, so the whole system is deserialized on each call.
            SecuritySystem SecSystemTmp = Extension.MyExtensions.FromXML<SecuritySystem>(item.GetParent().Properties["SystemData"]);

            foreach (Control control in this.Controls)
            {
                control.Visible = true;
            }

            // CurrentItem must be set before Checked is assigned below: if the value changes,
            // CheckedChanged fires and writes Enabled to CurrentItem, so the new item receives it
            // rather than the previous one.
            CurrentItem = item;
            // Because TextChanged is wired to OnUserChange, assigning a different name here raises
            // ConfigurationChangedByUser even though the user typed nothing.
            txtItemName.Text = item.Name;

            chkBoxEnabled.Checked = item.Enabled;

            // Both columns are cleared first, so an item whose Kind matches no branch, or whose
            // entry is not in its list, shows no properties from the previous item.
            lblItemProperties.Text = string.Empty;
            txtItemProperties.Text = string.Empty;

            // Each branch keeps the two boxes in step: every label line gets exactly one value
            // line, and a blank line added to one is added to the other, so the rows stay aligned
            // side by side.
            if (item.FQID.Kind.Equals(KSDefinition.ZoneKind))
            {
                lblItemForm.Text = Helper.resMgr.GetString("SecurityPanelFormTitle") + " - " + Helper.resMgr.GetString("ZoneGroupItemName");

                // Find returns null when no zone has this ObjectId, which leaves the property
                // boxes empty but the title set.
                Zone TmpCurrentZone = SecSystemTmp.ElencoZone.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                if (TmpCurrentZone!= null)
                {
                    lblItemProperties.Text = "ID" + Environment.NewLine;
                    txtItemProperties.Text = TmpCurrentZone.Config.KS_ID + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderCategory") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentZone.Config.Category + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderPartitionMask") + Environment.NewLine + Environment.NewLine;
                    // A zone mask of 65535 is shown as ALL and any other value as stored; the
                    // extra newline on both boxes puts a blank row after the mask.
                    txtItemProperties.Text += (TmpCurrentZone.Config.PartitionMask == "65535" ? "ALL" : TmpCurrentZone.Config.PartitionMask) + Environment.NewLine + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderType") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentZone.Config.PeripheralType + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTerminaID") + Environment.NewLine;
                    // A peripheral ID or terminal ID equal to "NU" is shown as "-".
                    txtItemProperties.Text += (TmpCurrentZone.Config.PeripheralID.Equals("NU") ? "-" : TmpCurrentZone.Config.PeripheralID) + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTerminal") + Environment.NewLine;
                    txtItemProperties.Text += (TmpCurrentZone.Config.PeripheralTerminalID.Equals("NU") ? "-" : TmpCurrentZone.Config.PeripheralTerminalID) + Environment.NewLine;
                }
            }
            else if (item.FQID.Kind.Equals(KSDefinition.PartitionKind))
            {
                lblItemForm.Text = Helper.resMgr.GetString("SecurityPanelFormTitle") + " - " + Helper.resMgr.GetString("PartitionGroupItemName");

                Partition TmpCurrentPartition = SecSystemTmp.ElencoPartizioni.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                if (TmpCurrentPartition != null)
                {
                    lblItemProperties.Text = "ID" + Environment.NewLine;
                    txtItemProperties.Text = TmpCurrentPartition.Config.KS_ID + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTimeIN") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentPartition.Config.EntryTime + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTimeOUT") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentPartition.Config.ExitTime + Environment.NewLine;
                }
            }
            else if (item.FQID.Kind.Equals(KSDefinition.OutKind))
            {
                lblItemForm.Text = Helper.resMgr.GetString("SecurityPanelFormTitle") + " - " + Helper.resMgr.GetString("OutGroupItemName");

                Output TmpCurrentOutput = SecSystemTmp.ElencoUscite.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                if (TmpCurrentOutput != null)
                {
                    lblItemProperties.Text = "ID" + Environment.NewLine;
                    txtItemProperties.Text = TmpCurrentOutput.Config.KS_ID + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderCategory") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentOutput.Config.Category + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderPartitionMask") + Environment.NewLine;
                    // In this branch the output mask is shown as stored, with no ALL mapping.
                    txtItemProperties.Text += TmpCurrentOutput.Config.PartitionMask + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("propOutOperativeMode") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentOutput.Config.OperatingMode + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("propOutPolarity") + Environment.NewLine + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentOutput.Config.Polarity + Environment.NewLine + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderType") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentOutput.Config.PeripheralType + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTerminaID") + Environment.NewLine;
                    txtItemProperties.Text += (TmpCurrentOutput.Config.PeripheralID.Equals("NU") ? "-" : TmpCurrentOutput.Config.PeripheralID) + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderTerminal") + Environment.NewLine;
                    txtItemProperties.Text += (TmpCurrentOutput.Config.PeripheralTerminalID.Equals("NU") ? "-" : TmpCurrentOutput.Config.PeripheralTerminalID) + Environment.NewLine;
                }
            }
            else if (item.FQID.Kind.Equals(KSDefinition.ScenarioKind))
            {
                lblItemForm.Text = Helper.resMgr.GetString("SecurityPanelFormTitle") + " - " + Helper.resMgr.GetString("ScenarioGroupItemName");

                Scenario TmpCurrentScenario = SecSystemTmp.ElencoScenari.Find(X => X.ItemID.Equals(item.FQID.ObjectId));

                if (TmpCurrentScenario != null)
                {
                    lblItemProperties.Text = "ID" + Environment.NewLine;
                    txtItemProperties.Text = TmpCurrentScenario.Config.KS_ID + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderPartitionMask") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentScenario.Config.PartitionMask + Environment.NewLine;

                    lblItemProperties.Text += Helper.resMgr.GetString("gvHeaderActions") + Environment.NewLine;
                    txtItemProperties.Text += TmpCurrentScenario.Config.Actions + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Returns the page to the blank state set by the constructor; the text is kept and is
        /// overwritten by the next FillContent.
        /// </summary>
        internal void ClearContent()
        {
            foreach (Control control in this.Controls)
            {
                control.Visible = false;
            }
        }

        /// <summary>
        /// The name box is greyed out while the item is disabled, and the state is written to
        /// CurrentItem before the host is notified.
        /// </summary>
        private void chkBoxEnabled_CheckedChanged(object sender, EventArgs e)
        {
            txtItemName.Enabled = chkBoxEnabled.Checked;
            CurrentItem.Enabled = chkBoxEnabled.Checked;

            OnUserChange(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a title with an icon, a red divider, the check box beside the name box, and two
        /// borderless read-only multiline boxes at x 160 and x 340 on the same top edge, which act
        /// as the label and value columns filled by FillContent.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblItemForm = new System.Windows.Forms.Label();
            this.chkBoxEnabled = new System.Windows.Forms.CheckBox();
            this.txtItemName = new System.Windows.Forms.TextBox();
            this.lblItemProperties = new System.Windows.Forms.TextBox();
            this.txtItemProperties = new System.Windows.Forms.TextBox();
            this.picSecurityPanel = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.picSecurityPanel)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox1.Location = new System.Drawing.Point(16, 64);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(650, 3);
            this.groupBox1.TabIndex = 32;
            this.groupBox1.TabStop = false;
            // 
            // lblItemForm
            // 
            this.lblItemForm.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblItemForm.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.lblItemForm.Location = new System.Drawing.Point(198, 25);
            this.lblItemForm.Name = "lblItemForm";
            this.lblItemForm.Size = new System.Drawing.Size(355, 30);
            this.lblItemForm.TabIndex = 31;
            this.lblItemForm.Text = "\"lares 4.0\" family Security Panel - Partitions";
            this.lblItemForm.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // chkBoxEnabled
            // 
            this.chkBoxEnabled.AutoSize = true;
            this.chkBoxEnabled.Location = new System.Drawing.Point(134, 95);
            this.chkBoxEnabled.Name = "chkBoxEnabled";
            this.chkBoxEnabled.Size = new System.Drawing.Size(15, 14);
            this.chkBoxEnabled.TabIndex = 33;
            this.chkBoxEnabled.UseVisualStyleBackColor = true;
            this.chkBoxEnabled.CheckedChanged += new System.EventHandler(this.chkBoxEnabled_CheckedChanged);
            // 
            // txtItemName
            // 
            this.txtItemName.Location = new System.Drawing.Point(150, 90);
            this.txtItemName.Name = "txtItemName";
            this.txtItemName.ReadOnly = true;
            this.txtItemName.Size = new System.Drawing.Size(400, 25);
            this.txtItemName.TabIndex = 34;
            this.txtItemName.TabStop = false;
            this.txtItemName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtItemName.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // lblItemProperties
            // 
            this.lblItemProperties.BackColor = System.Drawing.SystemColors.Control;
            this.lblItemProperties.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblItemProperties.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblItemProperties.Location = new System.Drawing.Point(160, 135);
            this.lblItemProperties.Margin = new System.Windows.Forms.Padding(4);
            this.lblItemProperties.Multiline = true;
            this.lblItemProperties.Name = "lblItemProperties";
            this.lblItemProperties.ReadOnly = true;
            this.lblItemProperties.Size = new System.Drawing.Size(180, 200);
            this.lblItemProperties.TabIndex = 35;
            // 
            // txtItemProperties
            // 
            this.txtItemProperties.BackColor = System.Drawing.SystemColors.Control;
            this.txtItemProperties.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtItemProperties.Location = new System.Drawing.Point(340, 135);
            this.txtItemProperties.Margin = new System.Windows.Forms.Padding(4);
            this.txtItemProperties.Multiline = true;
            this.txtItemProperties.Name = "txtItemProperties";
            this.txtItemProperties.ReadOnly = true;
            this.txtItemProperties.Size = new System.Drawing.Size(200, 200);
            this.txtItemProperties.TabIndex = 36;
            this.txtItemProperties.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // picSecurityPanel
            // 
            this.picSecurityPanel.Image = global::CalroVan.Properties.Resources.KS48;
            this.picSecurityPanel.Location = new System.Drawing.Point(134, 16);
            this.picSecurityPanel.Name = "picSecurityPanel";
            this.picSecurityPanel.Size = new System.Drawing.Size(48, 48);
            this.picSecurityPanel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picSecurityPanel.TabIndex = 30;
            this.picSecurityPanel.TabStop = false;
            // 
            // ChildrenItemsUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.Controls.Add(this.txtItemProperties);
            this.Controls.Add(this.lblItemProperties);
            this.Controls.Add(this.chkBoxEnabled);
            this.Controls.Add(this.txtItemName);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblItemForm);
            this.Controls.Add(this.picSecurityPanel);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "ChildrenItemsUserControl";
            this.Size = new System.Drawing.Size(684, 450);
            ((System.ComponentModel.ISupportInitialize)(this.picSecurityPanel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private GroupBox groupBox1;
        private Label lblItemForm;
        private PictureBox picSecurityPanel;
        private CheckBox chkBoxEnabled;
        private TextBox txtItemName;
        /// <summary>
        /// A read-only TextBox styled as a label; FillContent writes one property name per line
        /// here to match the values in txtItemProperties.
        /// </summary>
        private TextBox lblItemProperties;
        private TextBox txtItemProperties;
    }
}
