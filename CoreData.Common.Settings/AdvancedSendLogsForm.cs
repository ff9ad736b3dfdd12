/*
 * Builds its controls in code, and the constructor fills the checked list once from the log
 * folder; the caller shows the form as a dialog, then reads SelectedItems and IssueDescription
 * after Send closes it with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CoreData.Common.Settings
{
    /// <summary>
    /// Lets the user pick the log files to send, newest first and all ticked, and describe the
    /// issue. SelectedItems holds file names within the log folder.
    /// </summary>
    public class AdvancedSendLogsForm : Form
    {
        private readonly CheckedListBox _clbFiles = new CheckedListBox();
        private readonly TextBox _tbIssueDescription = new TextBox();

        public AdvancedSendLogsForm(string logLocation)
        {
            InitializeComponent();

            // A missing folder gives an empty list instead of an exception from GetFiles, and only
            // names are kept, so a full path needs logLocation again.
            var files = Directory.Exists(logLocation)
                ? new DirectoryInfo(logLocation).GetFiles().OrderByDescending(f => f.LastWriteTime).Select(f => f.Name)
                : Enumerable.Empty<string>();
            foreach (var file in files)
            {
                _clbFiles.Items.Add(file, true);
            }
        }

        public string[] SelectedItems => _clbFiles.CheckedItems.Cast<string>().ToArray();

        public string IssueDescription => _tbIssueDescription.Text;

        private void InitializeComponent()
        {
            // The size is set first, so the anchored controls keep the places given below.
            ClientSize = new Size(484, 355);
            var lblFiles = new Label { Text = "Log files to send:", AutoSize = true, Location = new Point(12, 9) };
            _clbFiles.CheckOnClick = true;
            _clbFiles.Location = new Point(12, 29);
            _clbFiles.Size = new Size(460, 150);
            _clbFiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var lblIssue = new Label { Text = "Describe the issue:", AutoSize = true, Location = new Point(12, 189) };
            _tbIssueDescription.Multiline = true;
            _tbIssueDescription.AcceptsReturn = true;
            _tbIssueDescription.ScrollBars = ScrollBars.Vertical;
            _tbIssueDescription.Location = new Point(12, 209);
            _tbIssueDescription.Size = new Size(460, 100);
            _tbIssueDescription.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var btnSend = new Button { Text = "&Send", DialogResult = DialogResult.OK, Location = new Point(316, 320), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(397, 320), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

            Controls.AddRange(new Control[] { lblFiles, _clbFiles, lblIssue, _tbIssueDescription, btnSend, btnCancel });
            AcceptButton = btnSend;
            CancelButton = btnCancel;
            MinimumSize = new Size(400, 300);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Send logs to CoreData";
        }
    }
}
