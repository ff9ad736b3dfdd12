/*
 * Builds one running copy of the add-in that the Addin tests share. The constructor seeds a temp
 * folder, starts the server process on it, waits until its request log answers, marks project 1 as
 * a favourite, snapshots the settings key and then writes the connection settings. It then starts
 * the UI thread with a timer that answers dialogs, and creates and starts AddinModule on that
 * thread. Tests run add-in code through OnUi (waits) or Post (does not wait), and read Dialogs,
 * Requests and the mails. Dispose undoes these steps in reverse order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.MSO;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Registry;
using CoreData.Outlook.Addin;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using Application = System.Windows.Forms.Application;
using Exception = System.Exception;

using CoreData.Tests.Common;

namespace CoreData.Tests.Addin
{
    /// <summary>
    /// The Outlook add-in as Add-in Express joins it: AddinModule made on an STA UI thread, given a stand-in Outlook,
    /// connected and told that startup is complete, against the server stand-in on a free loopback port (seeded from a
    /// temp folder, one favourite project, a newer add-in release). The user's settings go where the settings dialog keeps
    /// them (the registry key, restored afterwards). Every modal dialog is recorded and answered with Answer.
    /// </summary>
    public sealed class AddinFixture : IDisposable
    {
        /// <summary>
        /// Every value under this key is copied into _savedSettings before the fixture writes to
        /// it, and put back in Dispose.
        /// </summary>
        public const string SettingsKey = @"Software\Dorberio\Coredata";
        /// <summary>
        /// The GUID in "N" format makes the folder unique for each fixture; Dispose deletes it with
        /// everything the server wrote under it.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "addin-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        public readonly ApplicationClass Outlook = new ApplicationClass { Version = "16.0.0.0" };
        /// <summary>
        /// AnswerDialogs fills this on the UI thread while tests read it from their own thread, so
        /// it has to be a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Dialogs = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by tests and read by the timer on the UI thread, hence volatile; No declines any
        /// Yes/No question unless a test asks otherwise.
        /// </summary>
        public volatile DialogResult Answer = DialogResult.No;
        public AddinModule Module;
        /// <summary>
        /// The module container's components, taken once right after construction; Control&lt;T&gt;
        /// searches only this list.
        /// </summary>
        public List<object> Controls;
        private readonly Dictionary<string, object> _savedSettings = new Dictionary<string, object>();
        /// <summary>
        /// The timer fires every 200 ms while a dialog may still be open, so Add returning false
        /// keeps a form from being recorded or answered twice.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly Process _server;
        private Control _ui;

        public AddinFixture()
        {
            // The two project folders go to the server through --root and the releases folder
            // through --releases.
            Directory.CreateDirectory(Path.Combine(Temp, "seed", "Harbour Bridge"));
            Directory.CreateDirectory(Path.Combine(Temp, "seed", "City Library"));
            Directory.CreateDirectory(Path.Combine(Temp, "releases"));
            File.WriteAllText(Path.Combine(Temp, "releases", "CoreData Outlook Plugin 99.0.0.0.msi"), "msi");
            var port = TestHost.FreePort();
            ServerUrl = $"http://127.0.0.1:{port}/";
            _server = TestHost.StartServer(port, $"--root \"{Temp}/seed\" --user alice --password secret --releases \"{Temp}/releases\"");
            // Requests returns null for as long as the server refuses connections, so this waits
            // until the process is listening.
            TestHost.WaitFor(() => Requests() != null, "the server stand-in");
            // The favourites test expects exactly project 1. Send lets GetResponse throw on an
            // error status, so a refusal surfaces as a WebException from the constructor.
            Assert.Equal(HttpStatusCode.OK, Send("api/v2/user/projects/favorite/1/", "POST"));

            // CreateSubKey opens the key if it already exists, so the snapshot also works on a
            // machine that has real settings.
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                foreach (var name in key.GetValueNames()) _savedSettings[name] = key.GetValue(name);
            // Configuration writes go through the registry helper to the user's settings;
            // NoSettings supplies no other values.
            var registry = new MicrosoftRegistryHelperImpl(new MicrosoftRegistryVault());
            var configuration = new Configuration(new ConfigurationReader(new NoSettings(), registry), registry);
            configuration.Url = ServerUrl;
            configuration.AuthenticationType = AuthenticationType.Basic;
            configuration.Username = "alice";
            configuration.Password = "secret";
            registry.SetValue("ConnectivityCheckUrl", ServerUrl + "generate_204");
            registry.SetValue("VersionUrl", ServerUrl + "updates/versions.json");

            // The timer is created on the UI thread, so its ticks run there. A modal dialog's
            // message loop keeps dispatching them, which lets an open dialog be answered.
            _ui = TestHost.StartUiThread(() =>
            {
                var look = new System.Windows.Forms.Timer { Interval = 200 };
                look.Tick += (s, e) => AnswerDialogs();
                look.Start();
            });
            Outlook.CurrentExplorer = new ExplorerClass();
            // Initialize has to come before StartupComplete, and both run on the UI thread where
            // the module was created.
            OnUi(() =>
            {
                Module = new AddinModule();
                Controls = Module.GetContainer().Components.Cast<object>().ToList();
                Module.RaiseAddinInitialize(Outlook);
                Module.RaiseAddinStartupComplete();
            });
        }

        /// <summary>
        /// Invoke waits for the action to finish; an action that shows a modal dialog returns only
        /// after AnswerDialogs has closed it.
        /// </summary>
        public void OnUi(Action action) => _ui.Invoke(action);

        /// <summary>Starts an action on the UI thread without waiting (it may show a dialog or a form).</summary>
        public void Post(Action action) => _ui.BeginInvoke(action);

        /// <summary>
        /// First throws if no component has this id.
        /// </summary>
        public T Control<T>(string id) where T : ADXRibbonComponent => Controls.OfType<T>().First(c => c.Id == id);

        /// <summary>
        /// Puts the mail in the Inbox. With a messageId it also gets the four filing properties,
        /// the Mileage marker and the message class, so it looks like a mail that is already filed.
        /// The tests read the messageid property to tell filed from not filed.
        /// </summary>
        public MailItem Mail(string subject, string messageId = null)
        {
            var mail = (MailItem)Outlook.CreateItem(OlItemType.olMailItem);
            mail.Subject = subject;
            mail.Body = subject + ": see below.";
            mail.SenderName = "Bob Builder";
            mail.SenderEmailAddress = "bob@example.com";
            mail.To = "Me <me@example.com>";
            // A fixed date keeps the mail's data the same on every run.
            mail.CreationTime = mail.SentOn = new DateTime(2024, 3, 1, 9, 30, 0);
            mail.ReceivedByEntryID = "me@example.com";
            Outlook.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Items.Add(mail);
            if (messageId != null)
            {
                var properties = new[] { ("messageid", messageId), ("documentid", "12"), ("projectid", "2"), ("projectname", "P0002 Harbour Bridge") };
                foreach (var (name, value) in properties)
                    mail.UserProperties.Add("http://coredata.is/mailproperties/" + name, OlUserPropertyType.olText).Value = value;
                mail.Mileage = "InCoreData CoreDataFiled";
                mail.MessageClass = "IPM.Note.Dorberio.CoreData";
            }
            return mail;
        }

        /// <summary>The requests the server received, as "METHOD path" lines (null while it does not answer).</summary>
        public List<string> Requests()
        {
            // Each entry of the server's JSON log becomes "METHOD path". The log grows across
            // tests, so callers compare counts taken before and after.
            try
            {
                using (var client = new WebClient())
                    return JArray.Parse(client.DownloadString(ServerUrl + "_requests")).Select(r => $"{r["method"]} {r["path"]}").ToList();
            }
            catch (WebException) { return null; }
        }

        private HttpStatusCode Send(string path, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
            request.Method = method;
            request.ContentLength = 0;
            // The same credentials the server was started with, sent as an HTTP Basic header.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("alice:secret"));
            using (var response = (HttpWebResponse)request.GetResponse()) return response.StatusCode;
        }

        /// <summary>
        /// Records each newly opened modal form as "TypeName Title: text". If the form has a
        /// private msgbox_text field, that is the text; otherwise it is the non-empty label texts
        /// joined together. The buttons on offer are Yes/No when a msgbox_buttons field says YesNo,
        /// OK for any other value of that field, and the DialogResults of the form's buttons when
        /// there is no such field. The form gets Answer if that is offered, else OK if offered,
        /// else Cancel. For example, Answer No on an OK-only box gives OK. Setting DialogResult
        /// closes a modal form.
        /// </summary>
        private void AnswerDialogs()
        {
            // ToList fixes the set of forms before any of them is closed by setting its
            // DialogResult.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && _answered.Add(f)).ToList())
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string
                           ?? string.Join(" ", Descendants(form).OfType<Label>().Where(l => l.Text.Length > 0).Select(l => l.Text));
                Dialogs.Enqueue($"{form.GetType().Name} {form.Text}: {text}");
                var buttons = form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                var offered = buttons == null ? Descendants(form).OfType<Button>().Select(b => b.DialogResult).ToList()
                    : (MessageBoxButtons)buttons == MessageBoxButtons.YesNo ? new List<DialogResult> { DialogResult.Yes, DialogResult.No }
                    : new List<DialogResult> { DialogResult.OK };
                form.DialogResult = offered.Contains(Answer) ? Answer : offered.Contains(DialogResult.OK) ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Depth first: each control comes before its own children, at every level.
        /// </summary>
        private static IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control parent) =>
            parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>
        /// Each step has its own try, so a failure in shutdown or thread exit does not leave the
        /// registry changed, the server running or the temp folder in place.
        /// </summary>
        public void Dispose()
        {
            try { OnUi(Module.RaiseAddinBeginShutdown); } catch (Exception) { }
            try { OnUi(Application.ExitThread); } catch (Exception) { }
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                // First deletes values the fixture added, then writes back every saved value,
                // including those it overwrote.
                foreach (var name in key.GetValueNames().Where(n => !_savedSettings.ContainsKey(n))) key.DeleteValue(name);
                foreach (var pair in _savedSettings) key.SetValue(pair.Key, pair.Value);
            }
            // Waits up to 10 s for the process to end, because the server works inside Temp, which
            // is deleted next.
            try { if (!_server.HasExited) _server.Kill(); _server.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }

        /// <summary>
        /// Gives null for every key, so the configuration reader gets no settings from this
        /// provider.
        /// </summary>
        private sealed class NoSettings : ISettingsValueProvider
        {
            public object GetValue(string key) => null;
        }
    }
}
