/*
 * Shows a modal Yes/No prompt saying a mail message already exists in CoreData, with a link that
 * opens the stored document's URL through AddinModule.OpenLink.
 */
using System;
using System.Windows.Forms;

namespace CoreData.Outlook.Addin
{
    public partial class MailExistsMessageBox : Form
    {
        public MailExistsMessageBox()
        {
            InitializeComponent();
        }

        public DialogResult ShowDialogEx(string docId, string docUrl, string subject)
        {
            var message = string.Format("Message '{0}' already exists in CoreData.\r\nAre you sure you want to send to CoreData?", subject);
            lblMessage.Text = message;

            linkLabelView.Links.Clear();
            // Old links are cleared, and the new link spans the whole label text and carries
            // docUrl as LinkData, which the click handler reads back.
            linkLabelView.Links.Add(new LinkLabel.Link(0, linkLabelView.Text.Length, docUrl));
            return ShowDialog();
        }

        private void MailExistsMessageBox_Load(object sender, EventArgs e)
        {
        }

        private void linkLabelView_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AddinModule.OpenLink(e.Link.LinkData.ToString());
        }
    }
}
