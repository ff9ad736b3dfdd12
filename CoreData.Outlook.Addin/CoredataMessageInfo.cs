/*
 * Shows a bar in the Outlook inspector that says whether the open mail has been filed, with a link
 * to the filed document when it has. Before the form is shown, UpdateInfo fetches the inspector's
 * MailItem, sets the label and link from the item's Mileage marker and stored properties, and
 * releases the COM object. Clicking the link opens the URL stored in its link data.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using CoreData.Outlook.Addin.Processors;
using CoreData.Common.SystemInformation;
using static CoreData.Common.Constants.Outlook;
using AddinExpress.OL;

namespace CoreData.Outlook.Addin
{
    public class CoredataMessageInfo : ADXOlForm
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelCoredataInfo;
        private System.Windows.Forms.LinkLabel linkCoredata;

        public CoredataMessageInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing when the form is not attached to an inspector. The mail item is released in
        /// finally, even if updating the labels throws.
        /// </summary>
        public void UpdateInfo() {
            if (InspectorObj == null)
            {
                return;
            }
            MailItem mi = AddinModule.Current.GetMailItem(InspectorObj, "CoredataMessageInfo.UpdateInfo");
            try
            {
                UpdateLabelsInfo(mi);
            }
            finally
            {
                AddinModule.Current.Marshal.ReleaseComObject(mi);
            }
        }

        /// <summary>
        /// Resolved from the IoC container on each access; the result is not cached.
        /// </summary>
        private IMailItemProcessor MailItemProcessor
        {
            get { return Runtime.IoC.Get<IMailItemProcessor>(); }
        }

        /// <summary>
        /// An item counts as filed when its Mileage text contains the CoreDataFiled marker. For a
        /// filed item, the link is set to the configured base URL (with a slash added if missing),
        /// then doc/, then the stored document ID. The link is then moved to start right after the
        /// label's current width. Unfiled items get a fixed label and a hidden link.
        /// </summary>
        private void UpdateLabelsInfo(MailItem mi)
        {
            Log.Debug(@"Mail item mileage: " + mi.Mileage);
            if (mi.Mileage != null && mi.Mileage.Contains("CoreDataFiled"))
            {
                var projectName = MailItemProcessor.GetProperty(mi, MailProperties.ProjectName);
                var documentId = MailItemProcessor.GetProperty(mi, MailProperties.DocumentId);
                labelCoredataInfo.Text = @"Message filed to CoreData project" + (string.IsNullOrEmpty(projectName) ? null : " '" + projectName + "'");
                labelCoredataInfo.Visible = true;
                linkCoredata.Text = @"View in Coredata";
                var url = AddinModule.Current.GetCoredataUrl();
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                url = url + "doc/" + documentId;
                linkCoredata.Links.Clear();
                linkCoredata.Links.Add(0, linkCoredata.Text.Length, url);
                linkCoredata.Location = new Point(labelCoredataInfo.Location.X + labelCoredataInfo.Width, linkCoredata.Location.Y);
                linkCoredata.Visible = true;
            } 
            else
            {
                labelCoredataInfo.Visible = true;
                labelCoredataInfo.Text = @"Not filed to CoreData";
                linkCoredata.Visible = false;
            }
        }

        private void CoredataMessageInfo_ADXBeforeFormShow()
        {
            UpdateInfo();
        }

        /// <summary>
        /// LinkData holds the URL set in UpdateLabelsInfo.
        /// </summary>
        private void linkCoredata_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AddinModule.OpenLink(e.Link.LinkData.ToString());
        }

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
            this.labelCoredataInfo = new System.Windows.Forms.Label();
            this.linkCoredata = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // labelCoredataInfo
            // 
            this.labelCoredataInfo.AutoSize = true;
            this.labelCoredataInfo.Location = new System.Drawing.Point(6, 6);
            this.labelCoredataInfo.Name = "labelCoredataInfo";
            this.labelCoredataInfo.Size = new System.Drawing.Size(81, 13);
            this.labelCoredataInfo.TabIndex = 0;
            this.labelCoredataInfo.Text = "File to Coredata";
            // 
            // linkCoredata
            // 
            this.linkCoredata.AutoSize = true;
            this.linkCoredata.Location = new System.Drawing.Point(211, 5);
            this.linkCoredata.Name = "linkCoredata";
            this.linkCoredata.Size = new System.Drawing.Size(87, 13);
            this.linkCoredata.TabIndex = 1;
            this.linkCoredata.TabStop = true;
            this.linkCoredata.Text = "View in Coredata";
            this.linkCoredata.Visible = false;
            this.linkCoredata.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkCoredata_LinkClicked);
            // 
            // CoredataMessageInfo
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.ClientSize = new System.Drawing.Size(709, 25);
            this.Controls.Add(this.linkCoredata);
            this.Controls.Add(this.labelCoredataInfo);
            this.Name = "CoredataMessageInfo";
            this.Text = "CoredataMessageInfo";
            this.ADXBeforeFormShow += new AddinExpress.OL.ADXOlForm.BeforeFormShow_EventHandler(this.CoredataMessageInfo_ADXBeforeFormShow);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
