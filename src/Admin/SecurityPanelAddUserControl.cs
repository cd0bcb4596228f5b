/*
 * Small input panel with a label, localized at construction, above a single text box whose trimmed
 * contents the caller reads back through ItemName.
 */
using System.Windows.Forms;

namespace CalroVan.Admin
{
    /// <summary>
    /// Asks for the name of a new security panel; shown by SecurityPanelItemManager when a panel
    /// is added.
    /// </summary>
    public class SecurityPanelAddUserControl : UserControl
    {
        private Label lblInsertName;
        private TextBox txtName;

        /// <summary>
        /// The typed name, trimmed. Never null.
        /// </summary>
        public string ItemName
        {
            get { return (txtName.Text ?? string.Empty).Trim(); }
        }

        public SecurityPanelAddUserControl()
        {
            InitializeComponent();
            // Helper.InitLanguageResource must have run first, because resMgr stays null until
            // then.
            lblInsertName.Text = Helper.resMgr.GetString("lblInsertName");
        }

        private void InitializeComponent()
        {
            this.lblInsertName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblInsertName
            // 
            this.lblInsertName.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInsertName.Location = new System.Drawing.Point(12, 12);
            this.lblInsertName.Name = "lblInsertName";
            this.lblInsertName.Size = new System.Drawing.Size(300, 23);
            this.lblInsertName.TabIndex = 0;
            this.lblInsertName.Text = "Enter a name";
            this.lblInsertName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtName
            // 
            this.txtName.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtName.Location = new System.Drawing.Point(12, 40);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(300, 25);
            this.txtName.TabIndex = 1;
            // 
            // SecurityPanelAddUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblInsertName);
            this.Name = "SecurityPanelAddUserControl";
            this.Size = new System.Drawing.Size(330, 80);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
