/*
 * Each test drives a ribbon control of the shared add-in by its id and checks what follows. It
 * looks at the server's request log, the dialogs AnswerDialogs recorded, the mails' user
 * properties, the registry or the open forms. A click that may open a modal dialog goes through
 * Post, so the test keeps running while the UI thread waits for the timer to answer. Because the
 * fixture and the server log are shared and the collection runs serially, tests count requests
 * before acting and compare afterwards instead of expecting absolute numbers.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using CoreData.Common.Logging;
using CoreData.Common.SystemInformation;
using CoreData.Outlook.Addin;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;
using Application = System.Windows.Forms.Application;
using CoreData.Tests.Common;

namespace CoreData.Tests.Addin
{
    /// <summary>The add-in's jobs through AddinModule as Add-in Express joins it (see AddinFixture).</summary>
    [Collection("Serial")]
    public class AddinTests : IClassFixture<AddinFixture>
    {
        /// <summary>
        /// The ribbon component ids as they appear in the module's container; a test fails with
        /// "sequence contains no matching element" if one of them changes.
        /// </summary>
        private const string Send = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816a", SendContext = "adxRibbonButton_0e60e06931ae492c9ed4b866949d14c1",
            Clear = "adxRibbonButton_891b95fcafc3473abd1035fb841593f4", SendAndFile = "adxRibbonButton_1f80a953cdd74ee5a61dec7476fdbd54",
            CheckUpdates = "adxRibbonButton_f9sdsda6a85d4fb985ed8b13cd7d816a", LogDebug = "adxRibbonButton_f9c0c5a4723499b985ed8b13563d816a",
            LogInfo = "adxRibbonButton_f9c0c5a0953499b985e44413563d816a", Favorites = "adxRibbonMenu_c2da173cdfd047e5832a01d66c7324e8",
            ResetWindow = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816c", SendLogs = "adxRibbonButton_f9c0c5889334438485255413643116a";
        /// <summary>
        /// The same property that AddinFixture.Mail writes; its presence is what marks a mail as
        /// filed.
        /// </summary>
        private const string MessageId = "http://coredata.is/mailproperties/messageid";
        private readonly AddinFixture _app;

        /// <summary>
        /// xUnit makes a new instance for every test while the fixture lives on, so dialogs left by
        /// earlier tests are dropped and Answer goes back to No.
        /// </summary>
        public AddinTests(AddinFixture app)
        {
            _app = app;
            while (_app.Dialogs.TryDequeue(out _)) { }
            _app.Answer = DialogResult.No;
        }

        /// <summary>
        /// Requests to the filing page; comparing against a count taken earlier isolates the effect
        /// of one click.
        /// </summary>
        private int FilingPosts() => _app.Requests().Count(r => r.StartsWith("POST /outlook/file/?"));

        /// <summary>
        /// The part may match the dialog's type name, its title or its text, since all three make
        /// up each recorded line.
        /// </summary>
        private string WaitForDialog(string part)
        {
            string found = null;
            TestHost.WaitFor(() => (found = _app.Dialogs.FirstOrDefault(d => d.Contains(part))) != null, "a dialog with " + part);
            return found;
        }

        /// <summary>
        /// Post and not OnUi, so the test does not wait on a click that opens a modal dialog.
        /// </summary>
        private void Click(string id, object context) => _app.Post(() => _app.Control<ADXRibbonButton>(id).PerformClick(context));

        [Fact]
        public void SendToCoreDataOfAFiledMailAsksAndFilesNothingWhenDeclined()
        {
            var mail = _app.Mail("Lunch on Friday", "<lunch@example.com>");
            var explorer = new ExplorerClass(mail);
            _app.Outlook.CurrentExplorer = explorer;
            // Answer is No, so the already-filed question is declined. The 2 s pause gives the
            // add-in time to post anyway before the count is compared.
            var posts = FilingPosts();
            Click(Send, explorer);
            Assert.Contains("Lunch on Friday", WaitForDialog("MailExistsMessageBox"));
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(posts, FilingPosts());
            Assert.Equal("<lunch@example.com>", mail.UserProperties.Find(MessageId)?.Value);
        }

        [Fact]
        public void SendToCoreDataOfANewMailPostsTheFilingPageAndReportsTheRefusedUpload()
        {
            var mail = _app.Mail("Quarterly report");
            var explorer = new ExplorerClass(mail);
            _app.Outlook.CurrentExplorer = explorer;
            var posts = FilingPosts();
            // The context-menu button gets the selection rather than the explorer.
            Click(SendContext, explorer.Selection);
            TestHost.WaitFor(() => FilingPosts() > posts, "the filing page request");
            Assert.Contains("Failed to upload message content", WaitForDialog("Message upload failed"));
            // After the failed upload the mail must still carry no message id.
            Assert.Null(mail.UserProperties.Find(MessageId));
        }

        [Fact]
        public void SendToCoreDataWithConvertedMailsMarksEveryMailFiledAndClosesTheWindow()
        {
            var mails = new[] { _app.Mail("Tender documents"), _app.Mail("Tender drawings") };
            var explorer = new ExplorerClass(mails);
            _app.Outlook.CurrentExplorer = explorer;
            var folder = CoreMailExtractor.UploadFilesTempFolder;
            // Folders that already exist are excluded, so only the two folders made by this click
            // are counted.
            var before = Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0];
            var uploads = _app.Requests().Count(r => r.StartsWith("POST /api/v2/files/upload/"));
            Click(Send, explorer);
            string[] saved = null;
            TestHost.WaitFor(() => (saved = Directory.Exists(folder) ? Directory.GetDirectories(folder).Except(before).ToArray() : new string[0]).Length == 2, "the saved mails");
            // MailBee holds no licence here: the .eml it would write beside each saved mail is written by hand.
            foreach (var name in saved.SelectMany(dir => mails.Select(m => Path.Combine(dir, m.Subject + ".eml")))) File.WriteAllText(name, "Subject: Tender\r\n\r\nTender.");
            // Two more uploads than before, one for each saved mail.
            TestHost.WaitFor(() => _app.Requests().Count(r => r.StartsWith("POST /api/v2/files/upload/")) == uploads + 2, "the uploads");
            Button save = null;
            // The filing window's WebView2 shows the page's form as plain WinForms controls, so
            // the Save button is found and clicked like any button. Its Enabled state follows the
            // form element.
            TestHost.WaitFor(() => (save = Application.OpenForms.OfType<WebUIForm>().SingleOrDefault()?.Controls.Find("webView", true).OfType<WebView2>().Single()
                .Controls.OfType<Button>().SingleOrDefault(b => b.Text == "Save"))?.Enabled == true, "the Save button");
            _app.OnUi(save.PerformClick);
            TestHost.WaitFor(() => mails.All(m => m.UserProperties.Find(MessageId) != null), "every mail marked filed");
            // The window closing after Save is part of the expected behaviour, not just cleanup.
            TestHost.WaitFor(() => !Application.OpenForms.OfType<WebUIForm>().Any(), "the filing window to close");
        }

        [Fact]
        public void ResetWindowPositionStoresTheCentredPositionAndSaysDone()
        {
            // A stored window of 700 x 500 at 10,20, so the reset has to keep the size and move
            // only the position.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinFixture.SettingsKey)) key.SetValue("PluginWindow", "10,20,700,500");
            Click(ResetWindow, _app.Outlook.CurrentExplorer);
            Assert.Contains("main screen center", WaitForDialog("Done"));
            var screen = Screen.PrimaryScreen.Bounds;
            using (var key = Registry.CurrentUser.OpenSubKey(AddinFixture.SettingsKey))
                Assert.Equal($"{screen.Width / 2 - 350},{screen.Height / 2 - 250},700,500", key.GetValue("PluginWindow"));
        }

        [Fact]
        public void FavouritesMenuListsTheServersProjectsAndFilesToThePickedOne()
        {
            var mail = _app.Mail("Site visit photos");
            var explorer = new ExplorerClass(mail);
            _app.Outlook.CurrentExplorer = explorer;
            var menu = _app.Control<ADXRibbonMenu>(Favorites);
            // PerformCreate fills the dynamic menu, which lists the project the fixture marked as
            // favourite.
            _app.OnUi(menu.PerformCreate);
            var button = Assert.Single(menu.Controls.OfType<ADXRibbonButton>());
            Assert.Equal("id1", button.Id);
            Assert.Equal("P0001 - City Library", button.Caption);
            _app.Post(() => button.PerformClick(explorer.Selection));
            // The project id picked from the menu has to reach the filing request's query.
            TestHost.WaitFor(() => _app.Requests().Any(r => r.StartsWith("POST /outlook/file/?") && r.Contains("project_id=1")), "filing to project 1");
        }

        [Fact]
        public void ClearFilingInfoRemovesTheMailsFilingProperties()
        {
            var mail = _app.Mail("Old filing", "<old@example.com>");
            // OnUi waits for the click to finish, so the asserts below see its result without
            // polling.
            _app.OnUi(() => _app.Control<ADXRibbonButton>(Clear).PerformClick(new ExplorerClass(mail).Selection));
            Assert.True(string.IsNullOrEmpty(mail.UserProperties.Find(MessageId)?.Value as string));
            Assert.DoesNotContain("CoreDataFiled", mail.Mileage ?? "");
        }

        [Fact]
        public void SendAndFileSendsTheMailAndFilesItFromSentItemsAsOutgoing()
        {
            // Counts only filings sent as outgoing mail.
            int Filed() => _app.Requests().Count(r => r.StartsWith("POST /outlook/file/?") && r.Contains("type=outgoing"));
            MailItem SendAndFileMail(string subject, string conversationId)
            {
                var draft = (MailItem)_app.Outlook.CreateItem(OlItemType.olMailItem);
                draft.Subject = subject;
                draft.Body = "Please find our offer below.";
                draft.SenderName = "Me";
                draft.SenderEmailAddress = "me@example.com";
                draft.To = "Erin Client <erin@example.com>";
                // With null the draft keeps its own ConversationID; the second call passes the
                // first mail's id so both belong to one conversation.
                draft.ConversationID = conversationId ?? draft.ConversationID;
                var compose = new InspectorClass(draft);
                _app.Outlook.CurrentInspector = compose;
                var filed = Filed();
                Click(SendAndFile, compose);
                var sent = _app.Outlook.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                // The mail has to appear in Sent Items before it is filed from there.
                TestHost.WaitFor(() => sent.Items.OfType<MailItem>().Any(m => m.Subject == draft.Subject), "the mail in Sent Items");
                TestHost.WaitFor(() => Filed() > filed, "filing of the sent mail " + subject);
                return draft;
            }
            var offer = SendAndFileMail("Offer for the site works", null);
            // A second message of the same conversation, sent at once, is filed too.
            SendAndFileMail("Re: Offer for the site works", offer.ConversationID);
        }

        [Fact]
        public void SendLogsShowsTheLogsMailOnTheUiThreadAndDisablesTheButtonMeanwhile()
        {
            var button = _app.Control<ADXRibbonButton>(SendLogs);
            int shown = _app.Outlook.DisplayedItems.Count, shownWhileUiBusy = -1;
            var enabledWhileUiBusy = true;
            // Keeps the UI thread busy for 2 s after the click. Anything the add-in marshals to
            // that thread cannot run yet, so no new item may be displayed and the button must stay
            // disabled meanwhile.
            _app.OnUi(() =>
            {
                button.PerformClick(_app.Outlook.CurrentExplorer);
                System.Threading.Thread.Sleep(2000);
                shownWhileUiBusy = _app.Outlook.DisplayedItems.Count;
                enabledWhileUiBusy = button.Enabled;
            });
            Assert.Equal(shown, shownWhileUiBusy);
            Assert.False(enabledWhileUiBusy);
            // Once the UI thread is free, the logs mail is displayed exactly once and the button
            // is enabled again.
            TestHost.WaitFor(() => _app.Outlook.DisplayedItems.Count == shown + 1 && button.Enabled, "the logs mail shown and the button enabled");
        }

        [Fact]
        public void MessageInfoStripShowsTheProjectAndDocumentOfAFiledMail()
        {
            var mail = _app.Mail("Minutes", "<minutes@example.com>");
            string text = null, link = null, other = null;
            _app.OnUi(() =>
            {
                // The first item of the forms manager is the message info strip. ShowForm builds
                // it for an inspector of the given mail.
                var strips = _app.Controls.OfType<ADXOlFormsManager>().First().Items[0];
                var form = strips.ShowForm(new InspectorClass(mail));
                text = form.Controls.OfType<Label>().First(c => !(c is LinkLabel)).Text;
                // The link target is the first link that carries LinkData. Its expected value
                // comes from documentid "12" set by AddinFixture.Mail.
                link = form.Controls.OfType<LinkLabel>().SelectMany(l => l.Links.Cast<LinkLabel.Link>()).FirstOrDefault(l => l.LinkData != null)?.LinkData?.ToString();
                other = strips.ShowForm(new InspectorClass(_app.Mail("Not filed"))).Controls.OfType<Label>().First(c => !(c is LinkLabel)).Text;
            });
            Assert.Equal("Message filed to CoreData project 'P0002 Harbour Bridge'", text);
            Assert.Equal(_app.ServerUrl + "doc/12", link);
            Assert.Equal("Not filed to CoreData", other);
        }

        [Fact]
        public void CheckUpdatesOffersTheNewerRelease()
        {
            Click(CheckUpdates, _app.Outlook.CurrentExplorer);
            Assert.Contains("upgrade is available", WaitForDialog("CoreData Outlook Addin"));
        }

        [Fact]
        public void LogLevelButtonsSetTheLevelAndDisableTheChosenOne()
        {
            try
            {
                _app.OnUi(() => _app.Control<ADXRibbonButton>(LogDebug).PerformClick(_app.Outlook.CurrentExplorer));
                Assert.Equal(log4net.Core.Level.Debug, Runtime.IoC.Get<ILogSender>().LogLevel);
                Assert.False(_app.Control<ADXRibbonButton>(LogDebug).Enabled);
                Assert.True(_app.Control<ADXRibbonButton>(LogInfo).Enabled);
            }
            finally
            {
                _app.OnUi(() => _app.Control<ADXRibbonButton>(LogInfo).PerformClick(_app.Outlook.CurrentExplorer));
            }
        }
    }
}
