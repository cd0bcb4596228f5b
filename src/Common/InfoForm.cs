/*
 * Borderless WinForms window that hosts a WPF WorkSpaceToolbarInfo control filling the whole
 * client area. It fades in on load and fades out while closing, through Helper.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CalroVan.Common;

namespace CalroVan.Common
{
    public partial class InfoForm : Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                // Adding CS_DROPSHADOW to the window class style gives the borderless form a drop
                // shadow.
                const int CS_DROPSHADOW = 0x20000;
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        public InfoForm()
        {
            // Any exception while building the form or the hosted control makes the constructor
            // call Close.
            try
            {
                InitializeComponent();

                // ElementHost for WPF Userinterface
                // Create ElementHost control for hosting WPF UserControl
                WorkSpaceToolbarInfo workSpaceToolbarInfo = new WorkSpaceToolbarInfo();
                ElementHost host = new ElementHost
                {
                    Child = workSpaceToolbarInfo,
                    Dock = DockStyle.Fill,
                    Parent = this,
                    AutoSize = true
                };
                // The WPF control gets a reference to this form through FormsWindow.
                workSpaceToolbarInfo.FormsWindow = this;
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void FN_WorkSpaceToolbarInfoForm_Load(object sender, EventArgs e)
        {
            Helper.FadeIN(Handle);
        }

        private void FN_WorkSpaceToolbarInfoForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Helper.FadeOUT(Handle);
        }
    }
}
