namespace CoreData.Desktop.Forms
{
	partial class RecoveryForm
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecoveryForm));
			this.tvRecovery = new System.Windows.Forms.TreeView();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.contextMenuStripRestore = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.restoreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStripRestore.SuspendLayout();
			this.SuspendLayout();
			// 
			// tvRecovery
			// 
			this.tvRecovery.Location = new System.Drawing.Point(18, 18);
			this.tvRecovery.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			this.tvRecovery.Name = "tvRecovery";
			this.tvRecovery.ShowNodeToolTips = true;
			this.tvRecovery.Size = new System.Drawing.Size(662, 353);
			this.tvRecovery.TabIndex = 0;
			this.tvRecovery.DoubleClick += new System.EventHandler(this.tvRecovery_DoubleClick);
			this.tvRecovery.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.tvRecovery_NodeMouseClick);
			// 
			// contextMenuStripRestore
			// 
			this.contextMenuStripRestore.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.contextMenuStripRestore.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.restoreToolStripMenuItem});
			this.contextMenuStripRestore.Name = "contextMenuStripRestore";
			this.contextMenuStripRestore.Size = new System.Drawing.Size(144, 36);
			// 
			// restoreToolStripMenuItem
			// 
			this.restoreToolStripMenuItem.Name = "restoreToolStripMenuItem";
			this.restoreToolStripMenuItem.Size = new System.Drawing.Size(143, 32);
			this.restoreToolStripMenuItem.Text = "Restore";
			this.restoreToolStripMenuItem.Click += new System.EventHandler(this.restoreToolStripMenuItem_Click);
			// 
			// RecoveryForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(699, 392);
			this.Controls.Add(this.tvRecovery);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RecoveryForm";
			this.Text = "CoreData Local Recovery Store";
			this.Load += new System.EventHandler(this.RecoveryForm_Load);
			this.contextMenuStripRestore.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.TreeView tvRecovery;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripRestore;
		private System.Windows.Forms.ToolStripMenuItem restoreToolStripMenuItem;
	}
}
