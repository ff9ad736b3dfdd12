namespace CoreData.Common.Settings
{
	partial class CoredataSettings
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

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

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblUrl = new System.Windows.Forms.Label();
			this.tbUrl = new System.Windows.Forms.TextBox();
			this.lblAuthenticationType = new System.Windows.Forms.Label();
			this.cbAuthenticationType = new System.Windows.Forms.ComboBox();
			this.lblUsername = new System.Windows.Forms.Label();
			this.tbUsername = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.lblVersionUrl = new System.Windows.Forms.Label();
			this.tbVersionUrl = new System.Windows.Forms.TextBox();
			this.lblBufferSize = new System.Windows.Forms.Label();
			this.nudBufferSize = new System.Windows.Forms.NumericUpDown();
			this.lblMaxBufferFileSize = new System.Windows.Forms.Label();
			this.nudMaxBufferFileSize = new System.Windows.Forms.NumericUpDown();
			this.lblMaxRecoveryStoreSize = new System.Windows.Forms.Label();
			this.nudMaxRecoveryStoreSize = new System.Windows.Forms.NumericUpDown();
			this.lblMaxRecoveryFilesize = new System.Windows.Forms.Label();
			this.nudMaxRecoveryFilesize = new System.Windows.Forms.NumericUpDown();
			this.lblNodeCacheTimeout = new System.Windows.Forms.Label();
			this.nudNodeCacheTimeout = new System.Windows.Forms.NumericUpDown();
			this.lblVirtualNavApi = new System.Windows.Forms.Label();
			this.nudVirtualNavApi = new System.Windows.Forms.NumericUpDown();
			this.lblIgnoredFileExtensions = new System.Windows.Forms.Label();
			this.tbIgnoredFileExtensions = new System.Windows.Forms.TextBox();
			this.lblSendLogsType = new System.Windows.Forms.Label();
			this.cbSendLogsType = new System.Windows.Forms.ComboBox();
			this.chkUseSso = new System.Windows.Forms.CheckBox();
			this.chkSaveCredentials = new System.Windows.Forms.CheckBox();
			this.chkAutoRun = new System.Windows.Forms.CheckBox();
			this.chkSaveQueue = new System.Windows.Forms.CheckBox();
			this.chkIcon = new System.Windows.Forms.CheckBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnExit = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblUrl
			// 
			this.lblUrl.Location = new System.Drawing.Point(12, 15);
			this.lblUrl.Name = "lblUrl";
			this.lblUrl.Size = new System.Drawing.Size(170, 20);
			this.lblUrl.TabIndex = 0;
			this.lblUrl.Text = "Server URL:";
			// 
			// tbUrl
			// 
			this.tbUrl.Location = new System.Drawing.Point(190, 12);
			this.tbUrl.Name = "tbUrl";
			this.tbUrl.Size = new System.Drawing.Size(260, 24);
			this.tbUrl.TabIndex = 1;
			// 
			// lblAuthenticationType
			// 
			this.lblAuthenticationType.Location = new System.Drawing.Point(12, 45);
			this.lblAuthenticationType.Name = "lblAuthenticationType";
			this.lblAuthenticationType.Size = new System.Drawing.Size(170, 20);
			this.lblAuthenticationType.TabIndex = 2;
			this.lblAuthenticationType.Text = "Sign-in:";
			// 
			// cbAuthenticationType
			// 
			this.cbAuthenticationType.Location = new System.Drawing.Point(190, 42);
			this.cbAuthenticationType.Name = "cbAuthenticationType";
			this.cbAuthenticationType.Size = new System.Drawing.Size(260, 24);
			this.cbAuthenticationType.TabIndex = 3;
			this.cbAuthenticationType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			// 
			// lblUsername
			// 
			this.lblUsername.Location = new System.Drawing.Point(12, 75);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(170, 20);
			this.lblUsername.TabIndex = 4;
			this.lblUsername.Text = "Username:";
			// 
			// tbUsername
			// 
			this.tbUsername.Location = new System.Drawing.Point(190, 72);
			this.tbUsername.Name = "tbUsername";
			this.tbUsername.Size = new System.Drawing.Size(260, 24);
			this.tbUsername.TabIndex = 5;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(12, 105);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(170, 20);
			this.lblPassword.TabIndex = 6;
			this.lblPassword.Text = "Password:";
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(190, 102);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.Size = new System.Drawing.Size(260, 24);
			this.tbPassword.TabIndex = 7;
			this.tbPassword.UseSystemPasswordChar = true;
			// 
			// lblVersionUrl
			// 
			this.lblVersionUrl.Location = new System.Drawing.Point(12, 135);
			this.lblVersionUrl.Name = "lblVersionUrl";
			this.lblVersionUrl.Size = new System.Drawing.Size(170, 20);
			this.lblVersionUrl.TabIndex = 8;
			this.lblVersionUrl.Text = "Updates at:";
			// 
			// tbVersionUrl
			// 
			this.tbVersionUrl.Location = new System.Drawing.Point(190, 132);
			this.tbVersionUrl.Name = "tbVersionUrl";
			this.tbVersionUrl.Size = new System.Drawing.Size(260, 24);
			this.tbVersionUrl.TabIndex = 9;
			// 
			// lblBufferSize
			// 
			this.lblBufferSize.Location = new System.Drawing.Point(12, 165);
			this.lblBufferSize.Name = "lblBufferSize";
			this.lblBufferSize.Size = new System.Drawing.Size(170, 20);
			this.lblBufferSize.TabIndex = 10;
			this.lblBufferSize.Text = "Buffer size (MB):";
			// 
			// nudBufferSize
			// 
			this.nudBufferSize.Location = new System.Drawing.Point(190, 162);
			this.nudBufferSize.Name = "nudBufferSize";
			this.nudBufferSize.Size = new System.Drawing.Size(260, 24);
			this.nudBufferSize.TabIndex = 11;
			this.nudBufferSize.Maximum = new decimal(new int[] { 2047, 0, 0, 0 });
			// 
			// lblMaxBufferFileSize
			// 
			this.lblMaxBufferFileSize.Location = new System.Drawing.Point(12, 195);
			this.lblMaxBufferFileSize.Name = "lblMaxBufferFileSize";
			this.lblMaxBufferFileSize.Size = new System.Drawing.Size(170, 20);
			this.lblMaxBufferFileSize.TabIndex = 12;
			this.lblMaxBufferFileSize.Text = "Max buffered file (MB):";
			// 
			// nudMaxBufferFileSize
			// 
			this.nudMaxBufferFileSize.Location = new System.Drawing.Point(190, 192);
			this.nudMaxBufferFileSize.Name = "nudMaxBufferFileSize";
			this.nudMaxBufferFileSize.Size = new System.Drawing.Size(260, 24);
			this.nudMaxBufferFileSize.TabIndex = 13;
			this.nudMaxBufferFileSize.Maximum = new decimal(new int[] { 2047, 0, 0, 0 });
			// 
			// lblMaxRecoveryStoreSize
			// 
			this.lblMaxRecoveryStoreSize.Location = new System.Drawing.Point(12, 225);
			this.lblMaxRecoveryStoreSize.Name = "lblMaxRecoveryStoreSize";
			this.lblMaxRecoveryStoreSize.Size = new System.Drawing.Size(170, 20);
			this.lblMaxRecoveryStoreSize.TabIndex = 14;
			this.lblMaxRecoveryStoreSize.Text = "Recovery store (MB):";
			// 
			// nudMaxRecoveryStoreSize
			// 
			this.nudMaxRecoveryStoreSize.Location = new System.Drawing.Point(190, 222);
			this.nudMaxRecoveryStoreSize.Name = "nudMaxRecoveryStoreSize";
			this.nudMaxRecoveryStoreSize.Size = new System.Drawing.Size(260, 24);
			this.nudMaxRecoveryStoreSize.TabIndex = 15;
			this.nudMaxRecoveryStoreSize.Maximum = new decimal(new int[] { 1048576, 0, 0, 0 });
			// 
			// lblMaxRecoveryFilesize
			// 
			this.lblMaxRecoveryFilesize.Location = new System.Drawing.Point(12, 255);
			this.lblMaxRecoveryFilesize.Name = "lblMaxRecoveryFilesize";
			this.lblMaxRecoveryFilesize.Size = new System.Drawing.Size(170, 20);
			this.lblMaxRecoveryFilesize.TabIndex = 16;
			this.lblMaxRecoveryFilesize.Text = "Max recovery file (MB):";
			// 
			// nudMaxRecoveryFilesize
			// 
			this.nudMaxRecoveryFilesize.Location = new System.Drawing.Point(190, 252);
			this.nudMaxRecoveryFilesize.Name = "nudMaxRecoveryFilesize";
			this.nudMaxRecoveryFilesize.Size = new System.Drawing.Size(260, 24);
			this.nudMaxRecoveryFilesize.TabIndex = 17;
			this.nudMaxRecoveryFilesize.Maximum = new decimal(new int[] { 1048576, 0, 0, 0 });
			// 
			// lblNodeCacheTimeout
			// 
			this.lblNodeCacheTimeout.Location = new System.Drawing.Point(12, 285);
			this.lblNodeCacheTimeout.Name = "lblNodeCacheTimeout";
			this.lblNodeCacheTimeout.Size = new System.Drawing.Size(170, 20);
			this.lblNodeCacheTimeout.TabIndex = 18;
			this.lblNodeCacheTimeout.Text = "Node cache timeout (s):";
			// 
			// nudNodeCacheTimeout
			// 
			this.nudNodeCacheTimeout.Location = new System.Drawing.Point(190, 282);
			this.nudNodeCacheTimeout.Name = "nudNodeCacheTimeout";
			this.nudNodeCacheTimeout.Size = new System.Drawing.Size(260, 24);
			this.nudNodeCacheTimeout.TabIndex = 19;
			this.nudNodeCacheTimeout.Maximum = new decimal(new int[] { 86400, 0, 0, 0 });
			// 
			// lblVirtualNavApi
			// 
			this.lblVirtualNavApi.Location = new System.Drawing.Point(12, 315);
			this.lblVirtualNavApi.Name = "lblVirtualNavApi";
			this.lblVirtualNavApi.Size = new System.Drawing.Size(170, 20);
			this.lblVirtualNavApi.TabIndex = 20;
			this.lblVirtualNavApi.Text = "Navigation timeout (s):";
			// 
			// nudVirtualNavApi
			// 
			this.nudVirtualNavApi.Location = new System.Drawing.Point(190, 312);
			this.nudVirtualNavApi.Name = "nudVirtualNavApi";
			this.nudVirtualNavApi.Size = new System.Drawing.Size(260, 24);
			this.nudVirtualNavApi.TabIndex = 21;
			this.nudVirtualNavApi.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
			// 
			// lblIgnoredFileExtensions
			// 
			this.lblIgnoredFileExtensions.Location = new System.Drawing.Point(12, 345);
			this.lblIgnoredFileExtensions.Name = "lblIgnoredFileExtensions";
			this.lblIgnoredFileExtensions.Size = new System.Drawing.Size(170, 20);
			this.lblIgnoredFileExtensions.TabIndex = 22;
			this.lblIgnoredFileExtensions.Text = "Ignored extensions:";
			// 
			// tbIgnoredFileExtensions
			// 
			this.tbIgnoredFileExtensions.Location = new System.Drawing.Point(190, 342);
			this.tbIgnoredFileExtensions.Name = "tbIgnoredFileExtensions";
			this.tbIgnoredFileExtensions.Size = new System.Drawing.Size(260, 24);
			this.tbIgnoredFileExtensions.TabIndex = 23;
			// 
			// lblSendLogsType
			// 
			this.lblSendLogsType.Location = new System.Drawing.Point(12, 375);
			this.lblSendLogsType.Name = "lblSendLogsType";
			this.lblSendLogsType.Size = new System.Drawing.Size(170, 20);
			this.lblSendLogsType.TabIndex = 24;
			this.lblSendLogsType.Text = "Send logs:";
			// 
			// cbSendLogsType
			// 
			this.cbSendLogsType.Location = new System.Drawing.Point(190, 372);
			this.cbSendLogsType.Name = "cbSendLogsType";
			this.cbSendLogsType.Size = new System.Drawing.Size(260, 24);
			this.cbSendLogsType.TabIndex = 25;
			this.cbSendLogsType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			// 
			// chkUseSso
			// 
			this.chkUseSso.Location = new System.Drawing.Point(190, 402);
			this.chkUseSso.Name = "chkUseSso";
			this.chkUseSso.Size = new System.Drawing.Size(260, 24);
			this.chkUseSso.TabIndex = 26;
			this.chkUseSso.Text = "Use single sign-on";
			// 
			// chkSaveCredentials
			// 
			this.chkSaveCredentials.Location = new System.Drawing.Point(190, 430);
			this.chkSaveCredentials.Name = "chkSaveCredentials";
			this.chkSaveCredentials.Size = new System.Drawing.Size(260, 24);
			this.chkSaveCredentials.TabIndex = 27;
			this.chkSaveCredentials.Text = "Save credentials";
			// 
			// chkAutoRun
			// 
			this.chkAutoRun.Location = new System.Drawing.Point(190, 458);
			this.chkAutoRun.Name = "chkAutoRun";
			this.chkAutoRun.Size = new System.Drawing.Size(260, 24);
			this.chkAutoRun.TabIndex = 28;
			this.chkAutoRun.Text = "Start with Windows";
			// 
			// chkSaveQueue
			// 
			this.chkSaveQueue.Location = new System.Drawing.Point(190, 486);
			this.chkSaveQueue.Name = "chkSaveQueue";
			this.chkSaveQueue.Size = new System.Drawing.Size(260, 24);
			this.chkSaveQueue.TabIndex = 29;
			this.chkSaveQueue.Text = "Keep pending operations";
			// 
			// chkIcon
			// 
			this.chkIcon.Location = new System.Drawing.Point(190, 514);
			this.chkIcon.Name = "chkIcon";
			this.chkIcon.Size = new System.Drawing.Size(260, 24);
			this.chkIcon.TabIndex = 30;
			this.chkIcon.Text = "Mark filed mails with an icon";
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new System.Drawing.Point(12, 542);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(438, 40);
			this.lblStatus.TabIndex = 31;
			this.lblStatus.Text = "";
			// 
			// btnConnect
			// 
			this.btnConnect.Location = new System.Drawing.Point(12, 588);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(88, 28);
			this.btnConnect.TabIndex = 32;
			this.btnConnect.Text = "Connect";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(112, 588);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(88, 28);
			this.btnExit.TabIndex = 33;
			this.btnExit.Text = "Exit";
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(272, 588);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 28);
			this.btnOk.TabIndex = 34;
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(372, 588);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(88, 28);
			this.btnCancel.TabIndex = 35;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// CoredataSettings
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(472, 628);
			this.Controls.Add(this.lblUrl);
			this.Controls.Add(this.tbUrl);
			this.Controls.Add(this.lblAuthenticationType);
			this.Controls.Add(this.cbAuthenticationType);
			this.Controls.Add(this.lblUsername);
			this.Controls.Add(this.tbUsername);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.tbPassword);
			this.Controls.Add(this.lblVersionUrl);
			this.Controls.Add(this.tbVersionUrl);
			this.Controls.Add(this.lblBufferSize);
			this.Controls.Add(this.nudBufferSize);
			this.Controls.Add(this.lblMaxBufferFileSize);
			this.Controls.Add(this.nudMaxBufferFileSize);
			this.Controls.Add(this.lblMaxRecoveryStoreSize);
			this.Controls.Add(this.nudMaxRecoveryStoreSize);
			this.Controls.Add(this.lblMaxRecoveryFilesize);
			this.Controls.Add(this.nudMaxRecoveryFilesize);
			this.Controls.Add(this.lblNodeCacheTimeout);
			this.Controls.Add(this.nudNodeCacheTimeout);
			this.Controls.Add(this.lblVirtualNavApi);
			this.Controls.Add(this.nudVirtualNavApi);
			this.Controls.Add(this.lblIgnoredFileExtensions);
			this.Controls.Add(this.tbIgnoredFileExtensions);
			this.Controls.Add(this.lblSendLogsType);
			this.Controls.Add(this.cbSendLogsType);
			this.Controls.Add(this.chkUseSso);
			this.Controls.Add(this.chkSaveCredentials);
			this.Controls.Add(this.chkAutoRun);
			this.Controls.Add(this.chkSaveQueue);
			this.Controls.Add(this.chkIcon);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CoredataSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "CoreData Settings";
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Label lblUrl;
		private System.Windows.Forms.TextBox tbUrl;
		private System.Windows.Forms.Label lblAuthenticationType;
		private System.Windows.Forms.ComboBox cbAuthenticationType;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.TextBox tbUsername;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label lblVersionUrl;
		private System.Windows.Forms.TextBox tbVersionUrl;
		private System.Windows.Forms.Label lblBufferSize;
		private System.Windows.Forms.NumericUpDown nudBufferSize;
		private System.Windows.Forms.Label lblMaxBufferFileSize;
		private System.Windows.Forms.NumericUpDown nudMaxBufferFileSize;
		private System.Windows.Forms.Label lblMaxRecoveryStoreSize;
		private System.Windows.Forms.NumericUpDown nudMaxRecoveryStoreSize;
		private System.Windows.Forms.Label lblMaxRecoveryFilesize;
		private System.Windows.Forms.NumericUpDown nudMaxRecoveryFilesize;
		private System.Windows.Forms.Label lblNodeCacheTimeout;
		private System.Windows.Forms.NumericUpDown nudNodeCacheTimeout;
		private System.Windows.Forms.Label lblVirtualNavApi;
		private System.Windows.Forms.NumericUpDown nudVirtualNavApi;
		private System.Windows.Forms.Label lblIgnoredFileExtensions;
		private System.Windows.Forms.TextBox tbIgnoredFileExtensions;
		private System.Windows.Forms.Label lblSendLogsType;
		private System.Windows.Forms.ComboBox cbSendLogsType;
		private System.Windows.Forms.CheckBox chkUseSso;
		private System.Windows.Forms.CheckBox chkSaveCredentials;
		private System.Windows.Forms.CheckBox chkAutoRun;
		private System.Windows.Forms.CheckBox chkSaveQueue;
		private System.Windows.Forms.CheckBox chkIcon;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
	}
}
