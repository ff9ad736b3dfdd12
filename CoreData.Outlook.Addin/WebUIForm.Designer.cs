using Microsoft.Web.WebView2.Core;
using System.Threading;

namespace CoreData.Outlook.Addin
{
    partial class WebUIForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebUIForm));
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.tmrAutoclose = new System.Windows.Forms.Timer(this.components);
            this.pictureBoxBusy = new System.Windows.Forms.PictureBox();
            this.tmrUploadFiles = new System.Windows.Forms.Timer(this.components);
            this.pictureBoxUpload = new System.Windows.Forms.PictureBox();
            this.tmrSaveWindowPos = new System.Windows.Forms.Timer(this.components);
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBusy)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxUpload)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.Size = new System.Drawing.Size(784, 631);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.Visible = false;
            this.webBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser1_Navigated);
            this.webBrowser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
            // 
            // tmrAutoclose
            // 
            this.tmrAutoclose.Interval = 2000;
            this.tmrAutoclose.Tick += new System.EventHandler(this.tmrAutoclose_Tick);
            // 
            // pictureBoxBusy
            // 
            this.pictureBoxBusy.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxBusy.Image")));
            this.pictureBoxBusy.Location = new System.Drawing.Point(243, 218);
            this.pictureBoxBusy.Name = "pictureBoxBusy";
            this.pictureBoxBusy.Size = new System.Drawing.Size(220, 19);
            this.pictureBoxBusy.TabIndex = 1;
            this.pictureBoxBusy.TabStop = false;
            this.pictureBoxBusy.UseWaitCursor = true;
            this.pictureBoxBusy.Visible = false;
            // 
            // tmrUploadFiles
            // 
            this.tmrUploadFiles.Tick += new System.EventHandler(this.tmrUploadFiles_Tick);
            // 
            // pictureBoxUpload
            // 
            this.pictureBoxUpload.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxUpload.Image")));
            this.pictureBoxUpload.Location = new System.Drawing.Point(465, 12);
            this.pictureBoxUpload.Name = "pictureBoxUpload";
            this.pictureBoxUpload.Size = new System.Drawing.Size(220, 19);
            this.pictureBoxUpload.TabIndex = 2;
            this.pictureBoxUpload.TabStop = false;
            this.pictureBoxUpload.UseWaitCursor = true;
            this.pictureBoxUpload.Visible = false;
            this.pictureBoxUpload.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBoxUpload_Paint);
            // 
            // tmrSaveWindowPos
            // 
            this.tmrSaveWindowPos.Interval = 1000;
            this.tmrSaveWindowPos.Tick += new System.EventHandler(this.tmrSaveWindowPos_Tick);
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(784, 631);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            this.webView.NavigationStarting += new System.EventHandler<CoreWebView2NavigationStartingEventArgs>(this.webView_NavigationStarting);
            this.webView.NavigationCompleted += new System.EventHandler<CoreWebView2NavigationCompletedEventArgs>(this.webView_NavigationCompleted);
            // 
            // WebUIForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 631);
            this.Controls.Add(this.webView);
            this.Controls.Add(this.pictureBoxUpload);
            this.Controls.Add(this.pictureBoxBusy);
            this.Controls.Add(this.webBrowser);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(800, 670);
            this.Name = "WebUIForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "CoreData Outlook - Send to CoreData";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.WebUIForm_FormClosed);
            this.Load += new System.EventHandler(this.WebUIForm_Load);
            this.Shown += new System.EventHandler(this.WebUIForm_Shown);
            this.Move += new System.EventHandler(this.WebUIForm_Move);
            this.Resize += new System.EventHandler(this.WebUIForm_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBusy)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxUpload)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Timer tmrAutoclose;
        private System.Windows.Forms.PictureBox pictureBoxBusy;
        private System.Windows.Forms.Timer tmrUploadFiles;
        private System.Windows.Forms.PictureBox pictureBoxUpload;
        private System.Windows.Forms.Timer tmrSaveWindowPos;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
    }
}
