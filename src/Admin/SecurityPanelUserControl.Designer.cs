namespace CalroVan.Admin
{
    partial class SecurityPanelUserControl
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txtSecurityPanelName = new System.Windows.Forms.TextBox();
            this.lblSecurityPanelForm = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkBoxEnabled = new System.Windows.Forms.CheckBox();
            this.tControlPanel = new System.Windows.Forms.TabControl();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.txtIpPort = new System.Windows.Forms.TextBox();
            this.ckbEnableRealTime = new System.Windows.Forms.CheckBox();
            this.txtLastRefreshDate = new System.Windows.Forms.TextBox();
            this.lblLastRefreshDate = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.txtFwVersion = new System.Windows.Forms.TextBox();
            this.txtMacAddress = new System.Windows.Forms.TextBox();
            this.txtOtherInfo = new System.Windows.Forms.TextBox();
            this.txtPanelType = new System.Windows.Forms.TextBox();
            this.lblOtherInfo = new System.Windows.Forms.Label();
            this.lblMacAddress = new System.Windows.Forms.Label();
            this.lblFwVersion = new System.Windows.Forms.Label();
            this.lblPanelType = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnCheckConnection = new System.Windows.Forms.Button();
            this.btnRefreshConfig = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.gBoxProtocol = new System.Windows.Forms.GroupBox();
            this.rbtNO = new System.Windows.Forms.RadioButton();
            this.rbtTLS = new System.Windows.Forms.RadioButton();
            this.txtUserPIN = new System.Windows.Forms.TextBox();
            this.txtInstallerPIN = new System.Windows.Forms.TextBox();
            this.txtIpAddress = new System.Windows.Forms.TextBox();
            this.lblInstallerPin = new System.Windows.Forms.Label();
            this.lblUserPin = new System.Windows.Forms.Label();
            this.lblProtocol = new System.Windows.Forms.Label();
            this.lblIPAddress = new System.Windows.Forms.Label();
            this.tabPeripherals = new System.Windows.Forms.TabPage();
            this.GridViewPeripherals = new System.Windows.Forms.DataGridView();
            this.colIdPeripherals = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colNamePeripherals = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTypePeripherals = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabRules = new System.Windows.Forms.TabPage();
            this.panelTriggers = new System.Windows.Forms.FlowLayoutPanel();
            this.lblUserDefinedEvent = new System.Windows.Forms.Label();
            this.lblIpZone = new System.Windows.Forms.Label();
            this.picSecurityPanel = new System.Windows.Forms.PictureBox();
            this.toolTipIcon = new System.Windows.Forms.ToolTip(this.components);
            this.tControlPanel.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.gBoxProtocol.SuspendLayout();
            this.tabPeripherals.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.GridViewPeripherals)).BeginInit();
            this.tabRules.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSecurityPanel)).BeginInit();
            this.SuspendLayout();
            // 
            // txtSecurityPanelName
            // 
            this.txtSecurityPanelName.Location = new System.Drawing.Point(204, 90);
            this.txtSecurityPanelName.Name = "txtSecurityPanelName";
            this.txtSecurityPanelName.ReadOnly = true;
            this.txtSecurityPanelName.Size = new System.Drawing.Size(294, 25);
            this.txtSecurityPanelName.TabIndex = 2;
            this.txtSecurityPanelName.TabStop = false;
            this.txtSecurityPanelName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtSecurityPanelName.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // lblSecurityPanelForm
            // 
            this.lblSecurityPanelForm.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSecurityPanelForm.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.lblSecurityPanelForm.Location = new System.Drawing.Point(233, 25);
            this.lblSecurityPanelForm.Name = "lblSecurityPanelForm";
            this.lblSecurityPanelForm.Size = new System.Drawing.Size(265, 30);
            this.lblSecurityPanelForm.TabIndex = 3;
            this.lblSecurityPanelForm.Text = "\"lares 4.0\" family Security Panel";
            this.lblSecurityPanelForm.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox1.Location = new System.Drawing.Point(16, 64);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(650, 3);
            this.groupBox1.TabIndex = 29;
            this.groupBox1.TabStop = false;
            // 
            // chkBoxEnabled
            // 
            this.chkBoxEnabled.AutoSize = true;
            this.chkBoxEnabled.Location = new System.Drawing.Point(187, 95);
            this.chkBoxEnabled.Name = "chkBoxEnabled";
            this.chkBoxEnabled.Size = new System.Drawing.Size(15, 14);
            this.chkBoxEnabled.TabIndex = 1;
            this.chkBoxEnabled.UseVisualStyleBackColor = true;
            this.chkBoxEnabled.CheckedChanged += new System.EventHandler(this.chkBoxEnabled_CheckedChanged);
            // 
            // tControlPanel
            // 
            this.tControlPanel.Controls.Add(this.tabGeneral);
            this.tControlPanel.Controls.Add(this.tabPeripherals);
            this.tControlPanel.Controls.Add(this.tabRules);
            this.tControlPanel.Location = new System.Drawing.Point(16, 137);
            this.tControlPanel.Name = "tControlPanel";
            this.tControlPanel.SelectedIndex = 0;
            this.tControlPanel.Size = new System.Drawing.Size(650, 655);
            this.tControlPanel.TabIndex = 51;
            // 
            // tabGeneral
            // 
            this.tabGeneral.BackColor = System.Drawing.SystemColors.Control;
            this.tabGeneral.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tabGeneral.Controls.Add(this.txtIpPort);
            this.tabGeneral.Controls.Add(this.ckbEnableRealTime);
            this.tabGeneral.Controls.Add(this.txtLastRefreshDate);
            this.tabGeneral.Controls.Add(this.lblLastRefreshDate);
            this.tabGeneral.Controls.Add(this.groupBox5);
            this.tabGeneral.Controls.Add(this.groupBox4);
            this.tabGeneral.Controls.Add(this.txtFwVersion);
            this.tabGeneral.Controls.Add(this.txtMacAddress);
            this.tabGeneral.Controls.Add(this.txtOtherInfo);
            this.tabGeneral.Controls.Add(this.txtPanelType);
            this.tabGeneral.Controls.Add(this.lblOtherInfo);
            this.tabGeneral.Controls.Add(this.lblMacAddress);
            this.tabGeneral.Controls.Add(this.lblFwVersion);
            this.tabGeneral.Controls.Add(this.lblPanelType);
            this.tabGeneral.Controls.Add(this.groupBox3);
            this.tabGeneral.Controls.Add(this.btnCheckConnection);
            this.tabGeneral.Controls.Add(this.btnRefreshConfig);
            this.tabGeneral.Controls.Add(this.groupBox2);
            this.tabGeneral.Controls.Add(this.gBoxProtocol);
            this.tabGeneral.Controls.Add(this.txtUserPIN);
            this.tabGeneral.Controls.Add(this.txtInstallerPIN);
            this.tabGeneral.Controls.Add(this.txtIpAddress);
            this.tabGeneral.Controls.Add(this.lblInstallerPin);
            this.tabGeneral.Controls.Add(this.lblUserPin);
            this.tabGeneral.Controls.Add(this.lblProtocol);
            this.tabGeneral.Controls.Add(this.lblIPAddress);
            this.tabGeneral.Location = new System.Drawing.Point(4, 26);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Padding = new System.Windows.Forms.Padding(8);
            this.tabGeneral.Size = new System.Drawing.Size(642, 625);
            this.tabGeneral.TabIndex = 0;
            this.tabGeneral.Text = "   General   ";
            // 
            // txtIpPort
            // 
            this.txtIpPort.BackColor = System.Drawing.Color.White;
            this.txtIpPort.Location = new System.Drawing.Point(438, 40);
            this.txtIpPort.Name = "txtIpPort";
            this.txtIpPort.Size = new System.Drawing.Size(106, 25);
            this.txtIpPort.TabIndex = 76;
            this.txtIpPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIpPort.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // ckbEnableRealTime
            // 
            this.ckbEnableRealTime.AutoSize = true;
            this.ckbEnableRealTime.Checked = true;
            this.ckbEnableRealTime.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckbEnableRealTime.Location = new System.Drawing.Point(197, 200);
            this.ckbEnableRealTime.Name = "ckbEnableRealTime";
            this.ckbEnableRealTime.Size = new System.Drawing.Size(246, 21);
            this.ckbEnableRealTime.TabIndex = 75;
            this.ckbEnableRealTime.Text = "Abilita Processamento \"Tempo Reale\"";
            this.ckbEnableRealTime.UseVisualStyleBackColor = true;
            this.ckbEnableRealTime.CheckStateChanged += new System.EventHandler(this.ckbEnableRealTime_CheckedChanged);
            // 
            // txtLastRefreshDate
            // 
            this.txtLastRefreshDate.BackColor = System.Drawing.Color.White;
            this.txtLastRefreshDate.Location = new System.Drawing.Point(250, 578);
            this.txtLastRefreshDate.Name = "txtLastRefreshDate";
            this.txtLastRefreshDate.ReadOnly = true;
            this.txtLastRefreshDate.Size = new System.Drawing.Size(294, 25);
            this.txtLastRefreshDate.TabIndex = 73;
            this.txtLastRefreshDate.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtLastRefreshDate.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // lblLastRefreshDate
            // 
            this.lblLastRefreshDate.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLastRefreshDate.Location = new System.Drawing.Point(80, 578);
            this.lblLastRefreshDate.Name = "lblLastRefreshDate";
            this.lblLastRefreshDate.Size = new System.Drawing.Size(160, 25);
            this.lblLastRefreshDate.TabIndex = 74;
            this.lblLastRefreshDate.Text = "Last Update:";
            this.lblLastRefreshDate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // groupBox5
            // 
            this.groupBox5.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox5.Location = new System.Drawing.Point(20, 19);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(600, 3);
            this.groupBox5.TabIndex = 72;
            this.groupBox5.TabStop = false;
            // 
            // groupBox4
            // 
            this.groupBox4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox4.Location = new System.Drawing.Point(20, 554);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(600, 3);
            this.groupBox4.TabIndex = 61;
            this.groupBox4.TabStop = false;
            // 
            // txtFwVersion
            // 
            this.txtFwVersion.BackColor = System.Drawing.Color.White;
            this.txtFwVersion.Location = new System.Drawing.Point(250, 398);
            this.txtFwVersion.Name = "txtFwVersion";
            this.txtFwVersion.ReadOnly = true;
            this.txtFwVersion.Size = new System.Drawing.Size(294, 25);
            this.txtFwVersion.TabIndex = 71;
            this.txtFwVersion.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtFwVersion.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // txtMacAddress
            // 
            this.txtMacAddress.BackColor = System.Drawing.Color.White;
            this.txtMacAddress.Location = new System.Drawing.Point(250, 438);
            this.txtMacAddress.Name = "txtMacAddress";
            this.txtMacAddress.ReadOnly = true;
            this.txtMacAddress.Size = new System.Drawing.Size(294, 25);
            this.txtMacAddress.TabIndex = 65;
            this.txtMacAddress.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtMacAddress.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // txtOtherInfo
            // 
            this.txtOtherInfo.BackColor = System.Drawing.Color.White;
            this.txtOtherInfo.Location = new System.Drawing.Point(250, 478);
            this.txtOtherInfo.Multiline = true;
            this.txtOtherInfo.Name = "txtOtherInfo";
            this.txtOtherInfo.ReadOnly = true;
            this.txtOtherInfo.Size = new System.Drawing.Size(294, 50);
            this.txtOtherInfo.TabIndex = 66;
            this.txtOtherInfo.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtOtherInfo.UseSystemPasswordChar = true;
            this.txtOtherInfo.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // txtPanelType
            // 
            this.txtPanelType.BackColor = System.Drawing.Color.White;
            this.txtPanelType.Location = new System.Drawing.Point(250, 358);
            this.txtPanelType.Name = "txtPanelType";
            this.txtPanelType.ReadOnly = true;
            this.txtPanelType.Size = new System.Drawing.Size(294, 25);
            this.txtPanelType.TabIndex = 64;
            this.txtPanelType.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtPanelType.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // lblOtherInfo
            // 
            this.lblOtherInfo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblOtherInfo.Location = new System.Drawing.Point(80, 478);
            this.lblOtherInfo.Name = "lblOtherInfo";
            this.lblOtherInfo.Size = new System.Drawing.Size(160, 25);
            this.lblOtherInfo.TabIndex = 70;
            this.lblOtherInfo.Text = "Other Infos:";
            this.lblOtherInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblMacAddress
            // 
            this.lblMacAddress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblMacAddress.Location = new System.Drawing.Point(80, 438);
            this.lblMacAddress.Name = "lblMacAddress";
            this.lblMacAddress.Size = new System.Drawing.Size(160, 25);
            this.lblMacAddress.TabIndex = 69;
            this.lblMacAddress.Text = "MAC Address:";
            this.lblMacAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblFwVersion
            // 
            this.lblFwVersion.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblFwVersion.Location = new System.Drawing.Point(80, 398);
            this.lblFwVersion.Name = "lblFwVersion";
            this.lblFwVersion.Size = new System.Drawing.Size(160, 25);
            this.lblFwVersion.TabIndex = 68;
            this.lblFwVersion.Text = "FW Version:";
            this.lblFwVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblPanelType
            // 
            this.lblPanelType.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblPanelType.Location = new System.Drawing.Point(80, 358);
            this.lblPanelType.Name = "lblPanelType";
            this.lblPanelType.Size = new System.Drawing.Size(160, 25);
            this.lblPanelType.TabIndex = 67;
            this.lblPanelType.Text = "Type:";
            this.lblPanelType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox3.Location = new System.Drawing.Point(20, 334);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(600, 3);
            this.groupBox3.TabIndex = 63;
            this.groupBox3.TabStop = false;
            // 
            // btnCheckConnection
            // 
            this.btnCheckConnection.AutoSize = true;
            this.btnCheckConnection.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCheckConnection.Location = new System.Drawing.Point(20, 262);
            this.btnCheckConnection.Name = "btnCheckConnection";
            this.btnCheckConnection.Size = new System.Drawing.Size(180, 50);
            this.btnCheckConnection.TabIndex = 62;
            this.btnCheckConnection.Text = "Check Connection";
            this.btnCheckConnection.UseVisualStyleBackColor = true;
            this.btnCheckConnection.Click += new System.EventHandler(this.btnCheckConnection_Click);
            // 
            // btnRefreshConfig
            // 
            this.btnRefreshConfig.AutoSize = true;
            this.btnRefreshConfig.Enabled = false;
            this.btnRefreshConfig.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRefreshConfig.Location = new System.Drawing.Point(440, 262);
            this.btnRefreshConfig.Name = "btnRefreshConfig";
            this.btnRefreshConfig.Size = new System.Drawing.Size(180, 50);
            this.btnRefreshConfig.TabIndex = 60;
            this.btnRefreshConfig.Text = "Download/Update\r\nPanel Configuration";
            this.btnRefreshConfig.UseVisualStyleBackColor = true;
            this.btnRefreshConfig.Click += new System.EventHandler(this.btnRefreshConfig_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.groupBox2.Location = new System.Drawing.Point(20, 234);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(600, 3);
            this.groupBox2.TabIndex = 59;
            this.groupBox2.TabStop = false;
            // 
            // gBoxProtocol
            // 
            this.gBoxProtocol.BackColor = System.Drawing.Color.WhiteSmoke;
            this.gBoxProtocol.Controls.Add(this.rbtNO);
            this.gBoxProtocol.Controls.Add(this.rbtTLS);
            this.gBoxProtocol.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.gBoxProtocol.Location = new System.Drawing.Point(250, 70);
            this.gBoxProtocol.Name = "gBoxProtocol";
            this.gBoxProtocol.Size = new System.Drawing.Size(294, 36);
            this.gBoxProtocol.TabIndex = 58;
            this.gBoxProtocol.TabStop = false;
            // 
            // rbtNO
            // 
            this.rbtNO.AutoSize = true;
            this.rbtNO.Location = new System.Drawing.Point(160, 12);
            this.rbtNO.Name = "rbtNO";
            this.rbtNO.Size = new System.Drawing.Size(46, 21);
            this.rbtNO.TabIndex = 4;
            this.rbtNO.TabStop = true;
            this.rbtNO.Text = "NO";
            this.rbtNO.UseVisualStyleBackColor = true;
            this.rbtNO.CheckedChanged += new System.EventHandler(this.rbtCheckedChanged);
            // 
            // rbtTLS
            // 
            this.rbtTLS.AutoSize = true;
            this.rbtTLS.Checked = true;
            this.rbtTLS.Location = new System.Drawing.Point(76, 12);
            this.rbtTLS.Name = "rbtTLS";
            this.rbtTLS.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.rbtTLS.Size = new System.Drawing.Size(46, 21);
            this.rbtTLS.TabIndex = 3;
            this.rbtTLS.TabStop = true;
            this.rbtTLS.Text = "TLS";
            this.rbtTLS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbtTLS.UseVisualStyleBackColor = true;
            this.rbtTLS.CheckedChanged += new System.EventHandler(this.rbtCheckedChanged);
            // 
            // txtUserPIN
            // 
            this.txtUserPIN.BackColor = System.Drawing.Color.White;
            this.txtUserPIN.Location = new System.Drawing.Point(250, 120);
            this.txtUserPIN.Name = "txtUserPIN";
            this.txtUserPIN.Size = new System.Drawing.Size(294, 25);
            this.txtUserPIN.TabIndex = 52;
            this.txtUserPIN.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtUserPIN.UseSystemPasswordChar = true;
            this.txtUserPIN.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // txtInstallerPIN
            // 
            this.txtInstallerPIN.BackColor = System.Drawing.Color.White;
            this.txtInstallerPIN.Location = new System.Drawing.Point(250, 160);
            this.txtInstallerPIN.Name = "txtInstallerPIN";
            this.txtInstallerPIN.Size = new System.Drawing.Size(294, 25);
            this.txtInstallerPIN.TabIndex = 53;
            this.txtInstallerPIN.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtInstallerPIN.UseSystemPasswordChar = true;
            this.txtInstallerPIN.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // txtIpAddress
            // 
            this.txtIpAddress.BackColor = System.Drawing.Color.White;
            this.txtIpAddress.Location = new System.Drawing.Point(250, 40);
            this.txtIpAddress.Name = "txtIpAddress";
            this.txtIpAddress.Size = new System.Drawing.Size(182, 25);
            this.txtIpAddress.TabIndex = 51;
            this.txtIpAddress.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIpAddress.TextChanged += new System.EventHandler(this.OnUserChange);
            // 
            // lblInstallerPin
            // 
            this.lblInstallerPin.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblInstallerPin.Location = new System.Drawing.Point(80, 160);
            this.lblInstallerPin.Name = "lblInstallerPin";
            this.lblInstallerPin.Size = new System.Drawing.Size(160, 25);
            this.lblInstallerPin.TabIndex = 57;
            this.lblInstallerPin.Text = "Installer PIN:";
            this.lblInstallerPin.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblUserPin
            // 
            this.lblUserPin.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblUserPin.Location = new System.Drawing.Point(80, 120);
            this.lblUserPin.Name = "lblUserPin";
            this.lblUserPin.Size = new System.Drawing.Size(160, 25);
            this.lblUserPin.TabIndex = 56;
            this.lblUserPin.Text = "User PIN:";
            this.lblUserPin.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblProtocol
            // 
            this.lblProtocol.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblProtocol.Location = new System.Drawing.Point(80, 80);
            this.lblProtocol.Name = "lblProtocol";
            this.lblProtocol.Size = new System.Drawing.Size(160, 25);
            this.lblProtocol.TabIndex = 55;
            this.lblProtocol.Text = "Security Protocol:";
            this.lblProtocol.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblIPAddress
            // 
            this.lblIPAddress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblIPAddress.Location = new System.Drawing.Point(80, 40);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new System.Drawing.Size(160, 25);
            this.lblIPAddress.TabIndex = 54;
            this.lblIPAddress.Text = "IP Address / Port:";
            this.lblIPAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tabPeripherals
            // 
            this.tabPeripherals.AutoScroll = true;
            this.tabPeripherals.BackColor = System.Drawing.SystemColors.Control;
            this.tabPeripherals.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tabPeripherals.Controls.Add(this.GridViewPeripherals);
            this.tabPeripherals.Location = new System.Drawing.Point(4, 26);
            this.tabPeripherals.Name = "tabPeripherals";
            this.tabPeripherals.Padding = new System.Windows.Forms.Padding(8);
            this.tabPeripherals.Size = new System.Drawing.Size(642, 625);
            this.tabPeripherals.TabIndex = 5;
            this.tabPeripherals.Text = "   Peripherals  ";
            // 
            // GridViewPeripherals
            // 
            this.GridViewPeripherals.AllowUserToAddRows = false;
            this.GridViewPeripherals.AllowUserToDeleteRows = false;
            this.GridViewPeripherals.AllowUserToOrderColumns = true;
            this.GridViewPeripherals.AllowUserToResizeRows = false;
            this.GridViewPeripherals.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.GridViewPeripherals.BackgroundColor = System.Drawing.SystemColors.Control;
            this.GridViewPeripherals.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.GridViewPeripherals.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.GridViewPeripherals.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.GridViewPeripherals.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colIdPeripherals,
            this.colNamePeripherals,
            this.colTypePeripherals});
            this.GridViewPeripherals.Dock = System.Windows.Forms.DockStyle.Top;
            this.GridViewPeripherals.Location = new System.Drawing.Point(8, 8);
            this.GridViewPeripherals.MultiSelect = false;
            this.GridViewPeripherals.Name = "GridViewPeripherals";
            this.GridViewPeripherals.ReadOnly = true;
            this.GridViewPeripherals.RowHeadersVisible = false;
            this.GridViewPeripherals.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.GridViewPeripherals.ShowEditingIcon = false;
            this.GridViewPeripherals.Size = new System.Drawing.Size(622, 582);
            this.GridViewPeripherals.TabIndex = 0;
            // 
            // colIdPeripherals
            // 
            this.colIdPeripherals.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.colIdPeripherals.DividerWidth = 1;
            this.colIdPeripherals.HeaderText = "ID";
            this.colIdPeripherals.Name = "colIdPeripherals";
            this.colIdPeripherals.ReadOnly = true;
            this.colIdPeripherals.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colIdPeripherals.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colIdPeripherals.Width = 50;
            // 
            // colNamePeripherals
            // 
            this.colNamePeripherals.DividerWidth = 1;
            this.colNamePeripherals.HeaderText = "Name";
            this.colNamePeripherals.Name = "colNamePeripherals";
            this.colNamePeripherals.ReadOnly = true;
            this.colNamePeripherals.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // colTypePeripherals
            // 
            this.colTypePeripherals.DividerWidth = 1;
            this.colTypePeripherals.HeaderText = "Type";
            this.colTypePeripherals.Name = "colTypePeripherals";
            this.colTypePeripherals.ReadOnly = true;
            // 
            // tabRules
            // 
            this.tabRules.BackColor = System.Drawing.SystemColors.Control;
            this.tabRules.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tabRules.Controls.Add(this.panelTriggers);
            this.tabRules.Controls.Add(this.lblUserDefinedEvent);
            this.tabRules.Controls.Add(this.lblIpZone);
            this.tabRules.Location = new System.Drawing.Point(4, 26);
            this.tabRules.Name = "tabRules";
            this.tabRules.Padding = new System.Windows.Forms.Padding(8);
            this.tabRules.Size = new System.Drawing.Size(642, 625);
            this.tabRules.TabIndex = 6;
            this.tabRules.Text = "   IP Zone Triggers   ";
            // 
            // panelTriggers
            // 
            this.panelTriggers.AutoScroll = true;
            this.panelTriggers.Location = new System.Drawing.Point(64, 52);
            this.panelTriggers.Margin = new System.Windows.Forms.Padding(0, 0, 0, 1);
            this.panelTriggers.Name = "panelTriggers";
            this.panelTriggers.Size = new System.Drawing.Size(562, 540);
            this.panelTriggers.TabIndex = 79;
            // 
            // lblUserDefinedEvent
            // 
            this.lblUserDefinedEvent.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblUserDefinedEvent.Location = new System.Drawing.Point(265, 14);
            this.lblUserDefinedEvent.Name = "lblUserDefinedEvent";
            this.lblUserDefinedEvent.Size = new System.Drawing.Size(300, 25);
            this.lblUserDefinedEvent.TabIndex = 77;
            this.lblUserDefinedEvent.Text = "User-defined Event";
            this.lblUserDefinedEvent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblIpZone
            // 
            this.lblIpZone.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblIpZone.Location = new System.Drawing.Point(65, 14);
            this.lblIpZone.Name = "lblIpZone";
            this.lblIpZone.Size = new System.Drawing.Size(200, 25);
            this.lblIpZone.TabIndex = 76;
            this.lblIpZone.Text = "IP Zone";
            this.lblIpZone.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // picSecurityPanel
            // 
            this.picSecurityPanel.Image = global::CalroVan.Properties.Resources.KS48;
            this.picSecurityPanel.Location = new System.Drawing.Point(180, 16);
            this.picSecurityPanel.Name = "picSecurityPanel";
            this.picSecurityPanel.Size = new System.Drawing.Size(48, 48);
            this.picSecurityPanel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picSecurityPanel.TabIndex = 0;
            this.picSecurityPanel.TabStop = false;
            // 
            // SecurityPanelUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.Controls.Add(this.tControlPanel);
            this.Controls.Add(this.chkBoxEnabled);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblSecurityPanelForm);
            this.Controls.Add(this.txtSecurityPanelName);
            this.Controls.Add(this.picSecurityPanel);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(7, 8, 7, 8);
            this.Name = "SecurityPanelUserControl";
            this.Size = new System.Drawing.Size(684, 820);
            this.tControlPanel.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.tabGeneral.PerformLayout();
            this.gBoxProtocol.ResumeLayout(false);
            this.gBoxProtocol.PerformLayout();
            this.tabPeripherals.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.GridViewPeripherals)).EndInit();
            this.tabRules.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picSecurityPanel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox picSecurityPanel;
        private System.Windows.Forms.TextBox txtSecurityPanelName;
        private System.Windows.Forms.Label lblSecurityPanelForm;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox chkBoxEnabled;
        private System.Windows.Forms.TabPage tabGeneral;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.TextBox txtFwVersion;
        private System.Windows.Forms.TextBox txtMacAddress;
        private System.Windows.Forms.TextBox txtOtherInfo;
        private System.Windows.Forms.TextBox txtPanelType;
        private System.Windows.Forms.Label lblOtherInfo;
        private System.Windows.Forms.Label lblMacAddress;
        private System.Windows.Forms.Label lblFwVersion;
        private System.Windows.Forms.Label lblPanelType;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button btnCheckConnection;
        private System.Windows.Forms.Button btnRefreshConfig;
        private System.Windows.Forms.GroupBox gBoxProtocol;
        protected internal System.Windows.Forms.RadioButton rbtNO;
        protected internal System.Windows.Forms.RadioButton rbtTLS;
        protected internal System.Windows.Forms.TextBox txtUserPIN;
        protected internal System.Windows.Forms.TextBox txtInstallerPIN;
        protected internal System.Windows.Forms.TextBox txtIpAddress;
        private System.Windows.Forms.Label lblInstallerPin;
        private System.Windows.Forms.Label lblUserPin;
        private System.Windows.Forms.Label lblProtocol;
        private System.Windows.Forms.Label lblIPAddress;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.TabPage tabPeripherals;
        private System.Windows.Forms.DataGridView GridViewPeripherals;
        private System.Windows.Forms.TabPage tabRules;
        private System.Windows.Forms.Label lblLastRefreshDate;
        internal System.Windows.Forms.TextBox txtLastRefreshDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn colIdPeripherals;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNamePeripherals;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTypePeripherals;
        private System.Windows.Forms.Label lblUserDefinedEvent;
        private System.Windows.Forms.Label lblIpZone;
        private System.Windows.Forms.ToolTip toolTipIcon;
        internal System.Windows.Forms.TabControl tControlPanel;
        internal System.Windows.Forms.FlowLayoutPanel panelTriggers;
        internal System.Windows.Forms.GroupBox groupBox2;
        internal System.Windows.Forms.CheckBox ckbEnableRealTime;
        protected internal System.Windows.Forms.TextBox txtIpPort;
    }
}
