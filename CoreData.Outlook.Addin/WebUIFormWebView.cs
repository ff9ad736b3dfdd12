/*
 * Shows a mail-filing page for one or more Outlook mails in an embedded WebView2 browser, uploads
 * the mail files, and marks each mail as filed once the page reports the documents it created.
 * Browse stores the filing details and shows the form; Load sets the session cookie and restores
 * the saved window position; Shown creates the WebView2 environment and then POSTs the mails as
 * JSON to the filing page. Each completed navigation is checked for a save button, which stays
 * disabled while a worker thread uploads the files, and for a completion marker that triggers
 * marking and auto-close. Timers connect the threads and events through shared flags such as
 * _filingDetails.FilesUploaded.
 */
using CoreData.Common;
using CoreData.Common.Extensions;
using CoreData.Common.WebView;
using CoreData.Outlook.Addin.Contracts;
using CoreData.Outlook.Addin.Models;
using CoreData.Outlook.Addin.Processors;
using CoreData.Outlook.Addin.Utils;
using CoreData.Rest;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExceptionHandling = System.Runtime.ExceptionServices;

namespace CoreData.Outlook.Addin
{
    public partial class WebUIForm : Form
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER that holds the "PluginWindow" position value.
        /// </summary>
        private const string REG_KEY = "Software\\Dorberio\\Coredata";

        public static readonly ILog Log = LogManager.GetLogger("CoreData Outlook WebUI");

        private readonly CoreData.Common.Config.IConfiguration _configuration;
        private readonly IMailDocumentProcessor _mailDocumentProcessor;
        private readonly IWebViewOperations _webViewOperations;

        /// <summary>
        /// Set by Browse; every later step reads it, so Browse must run before the form is shown.
        /// </summary>
        private MailFilingDetails _filingDetails;

        private string EnvFolderPath
        {
            get
            {
                // One user data folder per form instance, named by the Guid created in the
                // constructor, so two open forms never share a folder.
                return Path.Combine(_webViewOperations.WebViewEnvironmentPath, _sessionId.ToString());
            }
        }

        bool NavigateOnShown { get; set; }

        /// <summary>
        /// Created at most once per form, on the first completed navigation that still needs an
        /// upload.
        /// </summary>
        Thread uploadThread = null;
        bool cookieSet = false;

        private Guid _sessionId;
        /// <summary>
        /// Guards EnsureEnvironment so the environment and CoreWebView2 are created only once per
        /// form.
        /// </summary>
        private bool _environmentSet = false;

        /// <summary>
        /// Filled by EnsureEnvironment and read by Navigate to build the POST request, so
        /// EnsureEnvironment has to finish first.
        /// </summary>
        private CoreWebView2Environment WebViewEnvironment = null;

        private WebUIForm()
        {
            _sessionId = Guid.NewGuid();
            _environmentSet = false;
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the private constructor so the session Guid and the designer controls exist
        /// before the dependencies are stored.
        /// </summary>
        public WebUIForm(
            CoreData.Common.Config.IConfiguration configuration,
            IMailDocumentProcessor mailDocumentProcessor,
            IWebViewOperations webViewOperations)
            : this()
        {
            _configuration = configuration;
            _mailDocumentProcessor = mailDocumentProcessor;
            _webViewOperations = webViewOperations;

            NavigateOnShown = CoreData.UseDirectUpload ? false : true;
        }

        private ICoreDataBackend CoreData
        {
            // Returns the add-in's shared backend; inside this class the name CoreData resolves to
            // this property.
            get { return AddinModule.Current.CoreData; }
        }

        public void Browse(MailFilingDetails filingDetails)
        {
            _filingDetails = filingDetails;
            this.Text += _filingDetails.Title;
            pictureBoxBusy.Visible = true;
            Show();
        }
        /// <summary>
        /// With direct upload on, the files are uploaded before the page is requested. A failed
        /// upload leaves FilesUploaded false, so the user gets an error and the form closes without
        /// navigating. ConfigureAwait(true) brings the code back to the UI thread, which
        /// MessageBox, Close and webView need.
        /// </summary>
        private async Task Navigate()
        {
            if (CoreData.UseDirectUpload)
            {
                await UploadMailDocumentsAsync().ConfigureAwait(true);

                if (!_filingDetails.FilesUploaded)
                {
                    MessageBox.Show("Failed to upload message content to CoreData", "Message upload failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                    return;
                }
            }

            string urlString = _filingDetails.GetUrl(_configuration.Url);
            // The request body is the list of mails serialized as JSON, with dates written in ISO
            // format.
            string jsonDataString = JsonConvert.SerializeObject(_filingDetails.Mails, new IsoDateTimeConverter());

            byte[] postData = System.Text.Encoding.UTF8.GetBytes(jsonDataString);
            List<Cookie> sessionCookies = AddinModule.Current.GetSessionCookies();
            CookieContainer sessionCookieContainer = new CookieContainer();
            
            System.IO.MemoryStream postDataStream = new System.IO.MemoryStream(jsonDataString.Length);
            postDataStream.Write(postData, 0, postData.Length);
            // Rewinds the stream so WebView2 reads the body from the first byte rather than from
            // the end left by Write.
            postDataStream.Seek(0, SeekOrigin.Begin);

            CoreWebView2WebResourceRequest webResourceRequest = WebViewEnvironment.CreateWebResourceRequest(
                urlString,
                "POST",
                postDataStream,
                "Content-Type: application/json\r\n");

            // Clears any cookies left in the browser profile so the POST carries only the add-in's
            // current session cookies.
            webView.CoreWebView2.CookieManager.DeleteAllCookies();
            foreach (Cookie cookie in sessionCookies)
            {
                webView.CoreWebView2.CookieManager.AddOrUpdateCookie(webView.CoreWebView2.CookieManager.CreateCookieWithSystemNetCookie(cookie));
            }


            webView.CoreWebView2.NavigateWithWebResourceRequest(webResourceRequest);

            Log.Info($"WebUIForm: Show File Form from CoreData: url={urlString}, json={jsonDataString}");
        }

        /// <summary>
        /// For each mail, the file length sets the size of the upload slot, the file goes to blob
        /// storage, and the returned blob name and MD5 digest are saved on the mail for the later
        /// JSON post. Any exception ends the loop and is only logged; FilesUploaded then stays
        /// false, which Navigate checks. Files uploaded before the failure are already deleted.
        /// </summary>
        private async Task UploadMailDocumentsAsync()
        {
            Log.Info("WebUIForm: UploadMailDocumentsAsync() starts");
            try
            {
                foreach (MailDocument mail in _filingDetails.Mails)
                {
                    using (FileStream data = File.OpenRead(mail.FileName))
                    {
                        NodeUploadInfo info = await CoreData.GetDirectUploadInfo(data.Length).ConfigureAwait(false);
                        string md5Digest = await CoreData.DirectUploadToBlobStorage(info, data).ConfigureAwait(false);

                        mail.BlobName = info.BlobName;
                        mail.Digest = md5Digest;
                    }
                    // Runs after the using block has closed the stream, so the file is no longer
                    // open when it is deleted.
                    DeleteUploadedMail(mail);
                }

                _filingDetails.FilesUploaded = true;
                Log.Info("WebUIForm: UploadMailDocumentsAsync() ends");
            }
            catch (Exception exception)
            {
                Log.Error(string.Format("WebUIForm: Unexpected exception on UploadFile: {0}", exception));
            }
        }

        /// <summary>
        /// Runs on the worker thread started by webView_NavigationCompleted. The first failed
        /// upload stops the loop, shows an error and closes the form through SafeInvoke, since
        /// Close must run on the UI thread. FilesUploaded becomes true only when every mail
        /// succeeds, and tmrUploadFiles polls that flag.
        /// </summary>
        private void UploadFiles()
        {
            try
            {
                Log.Info(string.Format("WebUIForm: UploadFiles() starts. Uploading {0} documents", _filingDetails.Mails.Count));
                foreach (MailDocument mail in _filingDetails.Mails)
                {
                    if (!Rest.CoreDataOutlookClient.UploadMailDocument(CoreData, mail.FileName, mail.message_id))
                    {
                        MessageBox.Show($"Failed to upload message content for: {mail.subject}", "Message upload failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Log.Error($"WebUIForm: Failed to upload message content for: {mail.subject}");
                        this.SafeInvoke(Close);
                        return;
                    }

                    DeleteUploadedMail(mail);
                }

                _filingDetails.FilesUploaded = true;
            }
            catch (Exception e)
            {
                Log.Error(string.Format("WebUIForm: Unexpected exception on UploadFile: {0}", e));
                MessageBox.Show("Failed to upload message content to CoreData", "Message upload failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.SafeInvoke(Close);
            }
            Log.Info("WebUIForm: UploadFiles() ends");
        }

        /// <summary>
        /// A failed delete is logged and not rethrown, so a leftover local file does not count as a
        /// failed upload.
        /// </summary>
        private void DeleteUploadedMail(MailDocument mail)
        {
            try
            {
                File.Delete(mail.FileName);
            }
            catch (Exception e)
            {
                Log.Error("WebUIForm: Failed to delete message binary file", e);
            }
        }

        /// <summary>
        /// Writes only when the key already exists; it is never created here, nor while the window is
        /// minimized. The value looks like "100,50,800,670" for Left, Top, Width and Height.
        /// </summary>
        private void SaveWindowPosition()
        {
            if (WindowState == FormWindowState.Minimized)
                return;
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REG_KEY, true);
            if (regKey == null)
                return;
            string value = string.Format(
                "{0},{1},{2},{3}",
                Left,
                Top,
                Width,
                Height
            );

            regKey.SetValue("PluginWindow", value);

            regKey.Close();
        }

        /// <summary>
        /// Runs from Load, before the form is shown, so it opens at the saved place. Split with a
        /// limit of 4 yields at most four parts, read as Left, Top, Width and Height. WinForms
        /// holds Width and Height at or above the MinimumSize of 800 by 670.
        /// </summary>
        private void LoadWindowPosition()
        {
            RegistryKey loadSetting = Registry.CurrentUser.OpenSubKey(REG_KEY, true);
            if (loadSetting == null) return;

            string pluginWindow = (string)loadSetting.GetValue("PluginWindow");
            loadSetting.Close();

            if (pluginWindow == null) return;

            var src = pluginWindow.Split(new[] { ',' }, 4);
            Left = int.Parse(src[0]);
            Top = int.Parse(src[1]);
            Width = int.Parse(src[2]);
            Height = int.Parse(src[3]);
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
        }

        private HtmlElement GetDocElement(string id)
        {
            return webBrowser.Document?.GetElementById(id);
        }

        /// <summary>
        /// POSTs the session id to the setcookie/ path with the hidden WebBrowser control, then
        /// pumps messages until the page is complete. It checks every 50 ms for at most 100 rounds,
        /// about five seconds, and then goes on even if the page is still loading.
        /// </summary>
        private void SetCookieViaWebBrowser()
        {
            string sessionId = AddinModule.Current.GetSessionId();
            int spins = 100;
            if (sessionId.Length > 0)
            {
                string setCookieUrl = $"https://{UrlHelper.SanitizeUrl(_configuration.Url)}setcookie/";
                Log.Debug($"Send Cookie to url: \"{setCookieUrl}\"");
                webBrowser.Navigate(
                    setCookieUrl,
                    string.Empty,
                    System.Text.Encoding.UTF8.GetBytes(sessionId),
                    "Content-Type: application/x-www-form-urlencoded\r\n");

                while (webBrowser.ReadyState != WebBrowserReadyState.Complete)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    spins--;
                    if (spins <= 0)
                    {
                        break;
                    }
                }

                Log.Debug($"WebUIForm: Send cookies are complete. Message: {webBrowser.DocumentText}"); // hopefully {}
            }
        }

        /// <summary>
        /// Sets the session id as a WinInet cookie for the base URL and records the result in
        /// cookieSet, logging the Win32 error on failure. It then also sends the id through the
        /// hidden WebBrowser. An empty session id is only logged, and no cookie is set.
        /// </summary>
        private void SetCookie(string url)
        {
            string sessionId = AddinModule.Current.GetSessionId();
            if (sessionId.Length > 0)
            {
                // we obntained the cookies, pass to c# code (InternetSetCookie)


                cookieSet = WinApi.InternetSetCookie(url, null, sessionId);
                if (!cookieSet)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    Log.Info($"WebUIForm: InternetSetCookie({url},null,***): failed, error {lastError}");
                }
                SetCookieViaWebBrowser();
            }
            else
            {
                Log.Error("WebUIForm: Zero length cookie");
            }
        }

        private async void WebUIForm_Load(object sender, EventArgs e)
        {
            SetCookie(UrlHelper.BaseURI(_configuration.Url));
            LoadWindowPosition();
        }

        /// <summary>
        /// Turns the timer off first so the two-second auto-close fires only once.
        /// </summary>
        private void tmrAutoclose_Tick(object sender, EventArgs e)
        {
            tmrAutoclose.Enabled = false;
            Close();
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        { }

        private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        { }

        /// <summary>
        /// Polls the flag set by the upload code. Once the upload is done it stops polling, hides
        /// the upload indicator and enables the page's save button again.
        /// </summary>
        private async void tmrUploadFiles_Tick(object sender, EventArgs e)
        {
            if (_filingDetails.FilesUploaded)
            {
                Log.Error($"WebUIForm: Files uploaded timer event. Closing the popover...");
                tmrUploadFiles.Enabled = false;
                pictureBoxUpload.Visible = false;

                WebViewHtmlElementWrapper saveButton = await webView.GetElementById($"_save");

                if (saveButton.ElementExists)
                {
                    await saveButton.Enable();
                }
            }
        }

        /// <summary>
        /// Draws the caption over the indicator image on every repaint, at x 50 and y 2 inside the
        /// picture box.
        /// </summary>
        private void pictureBoxUpload_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Font drawFont = new Font("Verdana", 8, FontStyle.Bold))
            using (System.Drawing.SolidBrush drawBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black))
                g.DrawString("Uploading mail...", drawFont, drawBrush, 50, 2);
        }

        /// <summary>
        /// Centers the busy indicator and keeps the upload indicator 30 pixels from the right edge.
        /// For a client area of 784 by 631 with a 220 by 19 box, busy sits at Left 282 and Top 306,
        /// and upload at Left 534.
        /// </summary>
        private void WebUIForm_Resize(object sender, EventArgs e)
        {
            pictureBoxBusy.Left = (this.ClientSize.Width / 2) - (pictureBoxBusy.Width / 2);
            pictureBoxBusy.Top = (this.ClientSize.Height / 2) - (pictureBoxBusy.Height / 2);
            pictureBoxUpload.Left = (this.ClientSize.Width) - (pictureBoxUpload.Width + 30);
            // Defers the registry write to the timer tick instead of writing on every resize
            // event; Move does the same.
            tmrSaveWindowPos.Enabled = true;
        }

        private void WebUIForm_FormClosed(object sender, FormClosedEventArgs e)
        {

        }

        private void WebUIForm_Move(object sender, EventArgs e)
        {
            tmrSaveWindowPos.Enabled = true;
        }

        private void tmrSaveWindowPos_Tick(object sender, EventArgs e)
        {
            // Turns the timer off before saving so each burst of moves leads to one registry
            // write.
            tmrSaveWindowPos.Enabled = false;
            SaveWindowPosition();
        }

        /// <summary>
        /// Creates the per-session folder and an environment that uses the installed WebView2
        /// runtime. The environment allows single sign-on with the Windows account and does not
        /// lock the folder to one process. It then binds the control to the environment and clears
        /// cookies, so nothing from the profile survives into Navigate.
        /// </summary>
        private async Task EnsureEnvironment()
        {
            if (!_environmentSet)
            {
                if (!System.IO.Directory.Exists(EnvFolderPath))
                {
                    System.IO.Directory.CreateDirectory(EnvFolderPath);
                }

                CoreWebView2Environment WebViewEnvironment = await CoreWebView2Environment.CreateAsync(
                    null, // get runtime from Win 10 / 11
                    EnvFolderPath,
                    new CoreWebView2EnvironmentOptions()
                    {
                        AllowSingleSignOnUsingOSPrimaryAccount = true,
                        ExclusiveUserDataFolderAccess = false
                    }
                );

                // The local variable shadows the field, so this line is what makes the environment
                // visible to Navigate.
                this.WebViewEnvironment = WebViewEnvironment;
                await this.webView.EnsureCoreWebView2Async(WebViewEnvironment);

                _environmentSet = true;

                webView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            }
        }

        /// <summary>
        /// Runs after every navigation, including pages reached after saving. If a save button is
        /// present and the upload has not finished, it disables the button, shows the progress
        /// image and starts the single upload thread. A page with the olk_operation_done element
        /// means filing is finished. The code then reads the project id and name and a document id
        /// for each mail, and marks each mail that has an id as filed.
        /// </summary>
        private async void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Log.Info("WebUIForm: Navigation completed. Processing results...");
            pictureBoxBusy.Visible = false;

            WebViewHtmlElementWrapper saveButton = await webView.GetElementById("_save");
            if (saveButton.ElementExists)
            {
                if (!_filingDetails.FilesUploaded)
                {
                    Log.Info("WebUIForm: Starting upload files thread...");
                    await saveButton.Disable();
                    pictureBoxUpload.Visible = true;
                    if (uploadThread == null)
                    {
                        uploadThread = new Thread(UploadFiles);
                        uploadThread.Start();
                    }
                    tmrUploadFiles.Enabled = true;
                }
            }

            WebViewHtmlElementWrapper pageElement = await webView.GetElementById("olk_operation_done");
            string CoreDataProjectId = null;
            string CoreDataProjectName = null;

            if (pageElement.ElementExists)
            {
                int FiledMessages = 0;
                pageElement = await webView.GetElementById("coredata_project_id");
                if (pageElement.ElementExists)
                {
                    CoreDataProjectId = await pageElement.GetInnerText();
                }

                pageElement = await webView.GetElementById("coredata_project_name");
                if (pageElement.ElementExists)
                {
                    CoreDataProjectName = await pageElement.GetInnerText();
                }


                foreach (MailDocument mailDoc in _filingDetails.Mails)
                {
                    // Each mail's document id is expected in an element whose id ends with the
                    // mail's message_id.
                    string messageIdElementId = $"coredata_message_id_{mailDoc.message_id}";

                    pageElement = await webView.GetElementById(messageIdElementId);
                    string CoreDataDocumentId = null;
                    if (pageElement.ElementExists)
                    {
                        CoreDataDocumentId = await pageElement.GetInnerText();
                        FiledMessages++;
                    }
                    else
                    {
                        // Use this when opened in a new tab and getting element by id doesn't work for some unknown reason

                        string messageIdElementIdLiteral = JsonConvert.SerializeObject(messageIdElementId);
                        string getDocumentIdScript = 
                            $"var result = []; " +
                            $"document.querySelectorAll('[id^=\"coredata_message_id_\"]').forEach((e) => {{ if (e.id == {messageIdElementIdLiteral}) {{ result.push(e); }} }}); " +
                            $"result[0].innerText;";
                        string documentId = await webView.ExecuteScriptAsync(
                            getDocumentIdScript);

                        documentId = documentId.TrimQuoting();

                        if (documentId != "null")
                        {
                            CoreDataDocumentId = documentId;
                            FiledMessages++;
                        }
                        else {
                            continue;
                        }
                    }

                    // A failure to mark one mail is logged and the loop goes on. The COM reference
                    // is released in finally whether marking worked or not.
                    MailItem mailItem = null;
                    try
                    {
                        mailItem = AddinModule.Current.GetMailItemByEntryId(mailDoc.EntryID);
                        var documentInfo = new CoreDocumentInfo(CoreDataDocumentId, CoreDataProjectId, CoreDataProjectName);
                        _mailDocumentProcessor.MarkFiled(
                            mailItem,
                            mailDoc.message_id,
                            documentInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"WebUIForm: Failed to mail MailItem as filed", ex);
                    }
                    finally
                    {
                        if (mailItem != null)
                        {
                            AddinModule.Current.Marshal.ReleaseComObject(mailItem);
                        }
                    }
                }

                // Auto-close starts only when every mail got a document id. With three mails and
                // two ids found, the form stays open.
                if (FiledMessages == _filingDetails.Mails.Count)
                {
                    tmrAutoclose.Enabled = true;
                }

                AddinModule.Current.RefreshCoredataInfo();
            }
        }

        /// <summary>
        /// A URL with the #CloseWindow anchor is how the page asks the form to close; the
        /// navigation is cancelled and the form closes.
        /// </summary>
        private void webView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Log.Info($"WebUIForm: Navigating to {e.Uri}");
            if (e.Uri.IndexOf("#CloseWindow") >= 0)
            {
                e.Cancel = true;
                Log.Info($"WebUIForm: Navigation cancelled due to #CloseWindow anchor");
                Close();
            }
        }

        private async void WebUIForm_Shown(object sender, EventArgs e)
        {
            // The environment has to exist before Navigate, which uses CoreWebView2 and the
            // WebViewEnvironment field.
            await EnsureEnvironment().ConfigureAwait(true);
            await Navigate();
        }
    }
}
