/*
 * Lets the user pick one of four retention times in a group box and mirrors the choice in
 * SelectedOption as 2WEEKS, 1MONTH, 2MONTHS or 3MONTHS. SelectedOption must hold a string, empty
 * at least, before Init, which loads the localized texts, checks the matching button and bolds it.
 * From then on every wired CheckedChanged rewrites SelectedOption from the checked button and
 * re-bolds, so the property read after the dialog holds the user's choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalroVan.Admin
{
    /// <summary>
    /// A TabUserControl that is the "Options" tab.
    /// </summary>
    public class MCToolsOptionDialogUserControl : VideoOS.Platform.Admin.ToolsOptionsDialogUserControl
    {
        private System.ComponentModel.IContainer components;
        private GroupBox gbRetentionTime;
        private RadioButton rb2Months;
        private RadioButton rb1Month;
        private RadioButton rb2Weeks;
        private RadioButton rb3Months;
        public string SelectedOption { get; set; }

        /// <summary>
        /// Create a new instance of the MCToolsOptionDialogUserControl class.
        /// </summary>
        public MCToolsOptionDialogUserControl()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            gbRetentionTime.Text = "  " + Helper.resMgr.GetString("txtRetentionTime") + "  ";
            rb2Weeks.Text = Helper.resMgr.GetString("txtRetention2Weeks");
            rb1Month.Text = Helper.resMgr.GetString("txtRetention1Month");
            rb2Months.Text = Helper.resMgr.GetString("txtRetention2Months");
            rb3Months.Text = Helper.resMgr.GetString("txtRetention3Months");

            // An empty option takes the default check set in InitializeComponent (1 Month) and
            // goes through the handler, so SelectedOption becomes "1MONTH".
            if (SelectedOption.Equals(String.Empty))
            {//Default
                rbOption_CheckedChanged(this, null);
                return;
            }

            // Matching ignores case, and checking a button raises its CheckedChanged, which
            // rewrites SelectedOption in upper case. An unknown value matches no case and leaves
            // both the option and the buttons as they are.
            switch (SelectedOption.ToUpper())
            {
                case "2WEEKS":
                    rb2Weeks.Checked = true;
                    break;
                case "1MONTH":
                    rb1Month.Checked = true;
                    break;
                case "2MONTHS":
                    rb2Months.Checked = true;
                    break;
                case "3MONTHS":
                    rb3Months.Checked = true;
                    break;
            }

            BoldSelected();
        }

        public override void Close()
        {

        }

        private void rbOption_CheckedChanged(object sender, EventArgs e)
        {
            if (rb2Weeks.Checked) SelectedOption = "2WEEKS";
            else if (rb1Month.Checked) SelectedOption = "1MONTH";
            else if (rb2Months.Checked) SelectedOption = "2MONTHS";
            else SelectedOption = "3MONTHS";

            BoldSelected();
        }

        private void BoldSelected()
        {
            // Every child of the group box must be a RadioButton, or the cast in the loop throws.
            foreach (RadioButton rb in gbRetentionTime.Controls)
            {
                rb.Font = new Font(rb.Font, rb.Checked ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The texts set here are replaced by resource strings in Init. rb3Months has no handler of
        /// its own: choosing it unchecks a wired button, whose handler then falls to the final else
        /// and records "3MONTHS".
        /// </summary>
        private void InitializeComponent()
        {
            this.gbRetentionTime = new System.Windows.Forms.GroupBox();
            this.rb3Months = new System.Windows.Forms.RadioButton();
            this.rb2Months = new System.Windows.Forms.RadioButton();
            this.rb1Month = new System.Windows.Forms.RadioButton();
            this.rb2Weeks = new System.Windows.Forms.RadioButton();
            this.gbRetentionTime.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbRetentionTime
            // 
            this.gbRetentionTime.Controls.Add(this.rb3Months);
            this.gbRetentionTime.Controls.Add(this.rb2Months);
            this.gbRetentionTime.Controls.Add(this.rb1Month);
            this.gbRetentionTime.Controls.Add(this.rb2Weeks);
            this.gbRetentionTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbRetentionTime.Location = new System.Drawing.Point(16, 16);
            this.gbRetentionTime.Name = "gbRetentionTime";
            this.gbRetentionTime.Size = new System.Drawing.Size(452, 158);
            this.gbRetentionTime.TabIndex = 0;
            this.gbRetentionTime.TabStop = false;
            this.gbRetentionTime.Text = "  Tempo di Conservazione degli Eventi  ";
            // 
            // rb3Months
            // 
            this.rb3Months.AutoSize = true;
            this.rb3Months.Location = new System.Drawing.Point(16, 128);
            this.rb3Months.Name = "rb3Months";
            this.rb3Months.Size = new System.Drawing.Size(65, 20);
            this.rb3Months.TabIndex = 3;
            this.rb3Months.Text = "3 Mesi";
            this.rb3Months.UseVisualStyleBackColor = true;
            // 
            // rb2Months
            // 
            this.rb2Months.AutoSize = true;
            this.rb2Months.Location = new System.Drawing.Point(16, 96);
            this.rb2Months.Name = "rb2Months";
            this.rb2Months.Size = new System.Drawing.Size(65, 20);
            this.rb2Months.TabIndex = 2;
            this.rb2Months.Text = "2 Mesi";
            this.rb2Months.UseVisualStyleBackColor = true;
            this.rb2Months.CheckedChanged += new System.EventHandler(this.rbOption_CheckedChanged);
            // 
            // rb1Month
            // 
            this.rb1Month.AutoSize = true;
            this.rb1Month.Checked = true;
            this.rb1Month.Location = new System.Drawing.Point(16, 64);
            this.rb1Month.Name = "rb1Month";
            this.rb1Month.Size = new System.Drawing.Size(70, 20);
            this.rb1Month.TabIndex = 1;
            this.rb1Month.TabStop = true;
            this.rb1Month.Text = "1 Mese";
            this.rb1Month.UseVisualStyleBackColor = true;
            this.rb1Month.CheckedChanged += new System.EventHandler(this.rbOption_CheckedChanged);
            // 
            // rb2Weeks
            // 
            this.rb2Weeks.AutoSize = true;
            this.rb2Weeks.Location = new System.Drawing.Point(16, 32);
            this.rb2Weeks.Name = "rb2Weeks";
            this.rb2Weeks.Size = new System.Drawing.Size(96, 20);
            this.rb2Weeks.TabIndex = 0;
            this.rb2Weeks.Text = "2 Settimane";
            this.rb2Weeks.UseVisualStyleBackColor = true;
            this.rb2Weeks.CheckedChanged += new System.EventHandler(this.rbOption_CheckedChanged);
            // 
            // MCToolsOptionDialogUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.gbRetentionTime);
            this.Name = "MCToolsOptionDialogUserControl";
            this.Size = new System.Drawing.Size(486, 194);
            this.gbRetentionTime.ResumeLayout(false);
            this.gbRetentionTime.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
