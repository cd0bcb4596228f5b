/*
 * Fills its whole area with one borderless, read-only, multiline text box, so help text set
 * through helpText is shown but cannot be edited or tabbed into.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalroVan.Admin
{
    /// <summary>
    /// Read-only help text shown in the overview page of panels and of their item groups.
    /// </summary>
    public class SecurityPanelHelpPage : UserControl
    {
        private TextBox textBoxHelpPage;

        /// <summary>
        /// The text shown. It can be set at any time, also after construction.
        /// </summary>
        public string helpText
        {
            get { return textBoxHelpPage.Text; }
            set { textBoxHelpPage.Text = value; }
        }

        public SecurityPanelHelpPage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.textBoxHelpPage = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxHelpPage
            // 
            this.textBoxHelpPage.BackColor = SystemColors.Window;
            this.textBoxHelpPage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxHelpPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxHelpPage.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxHelpPage.Multiline = true;
            this.textBoxHelpPage.Name = "textBoxHelpPage";
            this.textBoxHelpPage.ReadOnly = true;
            this.textBoxHelpPage.TabIndex = 0;
            this.textBoxHelpPage.TabStop = false;
            // 
            // SecurityPanelHelpPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBoxHelpPage);
            this.Name = "SecurityPanelHelpPage";
            this.Size = new System.Drawing.Size(450, 200);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
