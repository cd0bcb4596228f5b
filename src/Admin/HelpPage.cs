/*
 * A read-only help panel for the administration client. It holds a multiline help text, a
 * verification label with its icon, and a logo scaled to fit. The constructor lays out the
 * controls with fixed designer text. Init then replaces the help text and the label text with
 * localized strings. Close does nothing, and Dispose releases the components container and then
 * the base control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using CalroVan.Common;

using VideoOS.Platform.Admin;

namespace CalroVan.Admin
{
    /// <summary>
    /// HelpPage shows the plugin help page in the administration client.
    /// </summary>
    public class HelpPage : ItemNodeUserControl
    {
        private System.Windows.Forms.TextBox textBoxHelpPage;
        private System.Windows.Forms.PictureBox pBoxCompanyLogo;
        private System.Windows.Forms.Label lblVerified;
        private System.Windows.Forms.PictureBox pBoxVerified;
        private System.ComponentModel.IContainer components;

        #region Public methods
        #region Initialization
        /// <summary>
        /// Default constructor.
        /// </summary>
        public HelpPage()
        {
            InitializeComponent();
        }
        #endregion
        #endregion

        #region ItemNodeUserControl overrides
        /// <summary>
        /// Initialize the user control. Called on a background thread.
        /// </summary>
        /// <param name="item">The item to be Initialized. <see cref="VideoOS.Platform.Item"/>.</param>
        public override void Init(VideoOS.Platform.Item item)
        {
            this.textBoxHelpPage.Text = Helper.resMgr.GetString("HelpPageMessage") + System.Environment.NewLine + System.Environment.NewLine +
              Helper.resMgr.GetString("HelpPageVersion") + "1.0.1.0 - © Copyright CalroVan 2020-2030. All rights reserved";

            // Replaces the designer default text of the label with the localized string; the icon
            // next to it keeps its designer image.
            this.lblVerified.Text = Helper.resMgr.GetString("txtVerified");

        }

        /// <summary>
        /// Close the control.
        /// </summary>
        public override void Close()
        {
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // disposing is true only for an explicit Dispose call, so the components container is
            // released only on that path and not from a finalizer.
            if (disposing)
                if (components != null)
                    components.Dispose();

            // Runs whether or not disposing is true, so the base control always releases its own
            // resources.
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBoxHelpPage = new System.Windows.Forms.TextBox();
            this.lblVerified = new System.Windows.Forms.Label();
            this.pBoxVerified = new System.Windows.Forms.PictureBox();
            this.pBoxCompanyLogo = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxVerified)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxCompanyLogo)).BeginInit();
            this.SuspendLayout();

            this.textBoxHelpPage.BackColor = SystemColors.Window;
            this.textBoxHelpPage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxHelpPage.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxHelpPage.Location = new System.Drawing.Point(0, 0);
            this.textBoxHelpPage.Multiline = true;
            this.textBoxHelpPage.Name = "textBoxHelpPage";
            this.textBoxHelpPage.ReadOnly = true;
            this.textBoxHelpPage.Size = new System.Drawing.Size(450, 90);
            this.textBoxHelpPage.TabIndex = 1;
            this.textBoxHelpPage.Text = "This Plugin allow ...";

            this.lblVerified.BackColor = System.Drawing.SystemColors.Window;
            this.lblVerified.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblVerified.ForeColor = System.Drawing.Color.FromArgb(0, 153, 218);
            this.lblVerified.Location = new System.Drawing.Point(40, 110);
            this.lblVerified.Name = "lblVerified";
            this.lblVerified.Size = new System.Drawing.Size(409, 23);
            this.lblVerified.TabIndex = 4;
            this.lblVerified.Text = "Verificato da Milestone";
            this.lblVerified.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.pBoxVerified.Image = CalroVan.Properties.Resources.Milestone_Verified;
            this.pBoxVerified.Location = new System.Drawing.Point(2, 97);
            this.pBoxVerified.Name = "pBoxVerified";
            this.pBoxVerified.Size = new System.Drawing.Size(34, 48);
            this.pBoxVerified.TabIndex = 5;
            this.pBoxVerified.TabStop = false;

            this.pBoxCompanyLogo.Image = CalroVan.Properties.Resources.LogoLight;
            this.pBoxCompanyLogo.Location = new System.Drawing.Point(0, 162);
            this.pBoxCompanyLogo.Name = "pBoxCompanyLogo";
            this.pBoxCompanyLogo.Size = new System.Drawing.Size(450, 199);
            this.pBoxCompanyLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pBoxCompanyLogo.TabIndex = 2;
            this.pBoxCompanyLogo.TabStop = false;

            // HelpPage
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.pBoxVerified);
            this.Controls.Add(this.lblVerified);
            this.Controls.Add(this.pBoxCompanyLogo);
            this.Controls.Add(this.textBoxHelpPage);
            this.Name = "HelpPage";
            this.Size = new System.Drawing.Size(450, 364);
            ((System.ComponentModel.ISupportInitialize)(this.pBoxVerified)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxCompanyLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        #endregion //Private methods
    }
}
