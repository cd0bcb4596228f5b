/*
 * A row control that links one IP zone item to a user-defined event picked from the server's
 * trigger events. The constructor fills the combo box from the first Server item's TriggerEvent
 * folder, then preselects the entry whose name matches the trigger deserialized from the zone's
 * "IpZoneTrigger" property. Each selection change writes the chosen event back into that property,
 * or an empty string when nothing is selected, and raises OnTriggerChanged. The delete icon clears
 * the link through the same handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using VideoOS.Platform;

namespace CalroVan.Admin
{
    public class IpZoneTrigger : UserControl
    {
        #region Delegate
        /// <summary>
        /// Gestisco il deleted direttamente da questo evento
        /// </summary>
        public EventHandler OnTriggerChanged;
        #endregion

        #region Controls

        private System.ComponentModel.IContainer components;
        private Label lblIpZone;
        private ToolTip toolTipIcon;
        private PictureBox pBoxDeleteTrigger;
        private ComboBox cBoxTriggers;

        #endregion

        #region Properties

        /// <summary>
        /// Evento da triggerare
        /// </summary>
        public Item SelectedTrigger { get; set; }

        /// <summary>
        /// Tag Item su cui fare la modifica
        /// </summary>
        public Item IpZone { get; internal set; }

        #endregion

        #region Local property

        /// <summary>
        /// Holds the same events, in the same order, as the combo box names. The selection handler
        /// looks events up here by name, so if two events share a name the first one wins.
        /// </summary>
        private List<Item> UserDefinedEvents = new List<Item>();

        #endregion

        #region Constructors

        public IpZoneTrigger(Item ipZone)
        {
            InitializeComponent();

            IpZone = ipZone;

            lblIpZone.Text = IpZone.Name;

            toolTipIcon.SetToolTip(pBoxDeleteTrigger, Helper.resMgr.GetString("btnDeleteTrigger"));

            SelectedTrigger = null;

            // An empty property means no trigger is stored, so SelectedTrigger stays null and no
            // entry gets selected.
            if (!String.IsNullOrEmpty(IpZone.Properties["IpZoneTrigger"]))
            {
                SelectedTrigger = Item.Deserialize(IpZone.Properties["IpZoneTrigger"]);
            }

            // Only the first Server item is searched. Without one, or without its TriggerEvent
            // folder, the list stays empty and no trigger can be chosen.
            var mainServer = Configuration.Instance.GetItems().Find(X => X.FQID.Kind.Equals(Kind.Server));
            if (mainServer != null)
            {
                var userDefinedEventsFolder = mainServer.GetChildren().Find(X => X.FQID.Kind.Equals(Kind.TriggerEvent));
                cBoxTriggers.Items.Clear();
                if (userDefinedEventsFolder != null)
                {
                    UserDefinedEvents.Clear();
                    foreach (var serverTrigger in userDefinedEventsFolder.GetChildren())
                    {
                        // An event with no SubType counts as user-defined. Otherwise SubType must
                        // equal "UserDefined", ignoring case.
                        if (!serverTrigger.Properties.ContainsKey("SubType") ||
                            serverTrigger.Properties["SubType"].Equals("UserDefined", StringComparison.CurrentCultureIgnoreCase))
                        {
                            UserDefinedEvents.Add(serverTrigger);
                            cBoxTriggers.Items.Add(serverTrigger.Name);
                        }
                    }

                    // Matching is by name only, so a stored event that was renamed or removed
                    // leaves the list unselected.
                    foreach (var item in cBoxTriggers.Items)
                    {
                        if (SelectedTrigger != null && item.Equals(SelectedTrigger.Name))
                        {
                            // This raises SelectedIndexChanged, which rewrites the property with
                            // the server's copy of the event. OnTriggerChanged is still null here,
                            // so no listener hears about it.
                            cBoxTriggers.SelectedItem = item;
                        }
                    }
                }
            }
        }

        private void cBoxTriggers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index -1 is what the delete icon sets; the stored trigger is cleared.
            if (cBoxTriggers.SelectedIndex == -1)
            {
                IpZone.Properties["IpZoneTrigger"] = String.Empty;
                SelectedTrigger = null;
            }
            else
            {
                // SelectedItem is the name string added in the constructor, so the event is found
                // by that name.
                var selectedUserEvent = UserDefinedEvents.Find(X => X.Name.Equals(cBoxTriggers.SelectedItem));
                IpZone.Properties["IpZoneTrigger"] = selectedUserEvent.Serialize();
                SelectedTrigger = selectedUserEvent;
            }

            // Raised on both set and clear, with this row as sender and null arguments.
            OnTriggerChanged?.Invoke(this, null);
        }

        private void pBoxDeleteTrigger_Click(object sender, EventArgs e)
        {
            // Index -1 goes through SelectedIndexChanged, which clears the stored trigger. A list
            // already unselected (its event renamed or removed) raises no change, so the handler
            // is called directly.
            if (cBoxTriggers.SelectedIndex == -1)
                cBoxTriggers_SelectedIndexChanged(sender, e);
            else
                cBoxTriggers.SelectedIndex = -1;
        }

        
        #endregion

        #region Private methods

        private void lblUserDefinedEvent_TextChanged(object sender, EventArgs e)
        {
            OnTriggerChanged?.Invoke(this, null);
        }

        #endregion

        public override string ToString()
        {
            // Lists that show these controls display the zone name.
            return IpZone.Name;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip, so disposing it releases that tooltip.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblIpZone = new System.Windows.Forms.Label();
            this.toolTipIcon = new System.Windows.Forms.ToolTip(this.components);
            this.pBoxDeleteTrigger = new System.Windows.Forms.PictureBox();
            this.cBoxTriggers = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxDeleteTrigger)).BeginInit();
            this.SuspendLayout();
            // 
            // lblIpZone
            // 
            this.lblIpZone.AutoEllipsis = true;
            this.lblIpZone.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.lblIpZone.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblIpZone.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblIpZone.Location = new System.Drawing.Point(0, 0);
            this.lblIpZone.Margin = new System.Windows.Forms.Padding(0);
            this.lblIpZone.Name = "lblIpZone";
            this.lblIpZone.Size = new System.Drawing.Size(201, 25);
            this.lblIpZone.TabIndex = 78;
            this.lblIpZone.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pBoxDeleteTrigger
            // 
            this.pBoxDeleteTrigger.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pBoxDeleteTrigger.Image = global::CalroVan.Properties.Resources.NoEvent;
            this.pBoxDeleteTrigger.Location = new System.Drawing.Point(504, 0);
            this.pBoxDeleteTrigger.Margin = new System.Windows.Forms.Padding(0);
            this.pBoxDeleteTrigger.Name = "pBoxDeleteTrigger";
            this.pBoxDeleteTrigger.Size = new System.Drawing.Size(24, 24);
            this.pBoxDeleteTrigger.TabIndex = 81;
            this.pBoxDeleteTrigger.TabStop = false;
            this.toolTipIcon.SetToolTip(this.pBoxDeleteTrigger, "Remove Trigger");
            this.pBoxDeleteTrigger.Click += new System.EventHandler(this.pBoxDeleteTrigger_Click);
            // 
            // cBoxTriggers
            // 
            this.cBoxTriggers.FormattingEnabled = true;
            this.cBoxTriggers.Location = new System.Drawing.Point(200, 0);
            this.cBoxTriggers.Margin = new System.Windows.Forms.Padding(0);
            this.cBoxTriggers.Name = "cBoxTriggers";
            this.cBoxTriggers.Size = new System.Drawing.Size(300, 25);
            this.cBoxTriggers.TabIndex = 82;
            this.cBoxTriggers.SelectedIndexChanged += new System.EventHandler(this.cBoxTriggers_SelectedIndexChanged);
            // 
            // IpZoneTrigger
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cBoxTriggers);
            this.Controls.Add(this.pBoxDeleteTrigger);
            this.Controls.Add(this.lblIpZone);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(2, 0, 0, 2);
            this.Name = "IpZoneTrigger";
            this.Size = new System.Drawing.Size(530, 25);
            ((System.ComponentModel.ISupportInitialize)(this.pBoxDeleteTrigger)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
