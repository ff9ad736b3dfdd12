// Example host: the user at the screen. Answers each modal dialog the add-in shows (printing it) and, on the filing
// page, keeps the offered project and clicks Save, as a person would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreData.Outlook.Addin;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace OutlookHost
{
    /// <summary>
    /// A 250 ms timer scans the open forms. Each modal form is answered once, and each WebView2 in
    /// a WebUIForm is watched so its pages are read after every navigation.
    /// </summary>
    internal sealed class User
    {
        private readonly bool _yes;
        /// <summary>
        /// Forms already answered; a modal form stays open until its DialogResult is applied, so
        /// later scans must skip it.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly HashSet<WebView2> _watched = new HashSet<WebView2>();
        /// <summary>
        /// Count of ReadPage calls in progress; Program's idle timer keeps the run alive while it
        /// is above zero.
        /// </summary>
        private int _reading;

        /// <param name="yes">The answer to a question (Yes/No) dialog.</param>
        public User(bool yes)
        {
            _yes = yes;
            // A Windows Forms timer ticks on the UI thread and only while a message loop runs, so
            // nothing is answered before Application.Run.
            var look = new Timer { Interval = 250 };
            look.Tick += (s, e) => Look();
            look.Start();
        }

        /// <summary>True while the user is still reading a page.</summary>
        public bool Busy => _reading > 0;

        private void Look()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Modal is tested first, so a modal WebUIForm is answered rather than read.
                if (form.Modal && _answered.Add(form))
                    Answer(form);
                else if (form is WebUIForm)
                    foreach (var web in Descendants(form).OfType<WebView2>().Where(_watched.Add))
                    {
                        web.NavigationCompleted += async (s, e) => await ReadPage(web);
                        // A control that is already initialized may have finished its page before
                        // the handler was attached, so its page is read now as well.
                        if (web.CoreWebView2 != null) _ = ReadPage(web);
                    }
            }
        }

        private void Answer(Form form)
        {
            // A message-box form exposes its text and buttons in private fields; any other dialog
            // falls back to its visible labels and the DialogResults of its buttons.
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string
                       ?? string.Join(" ", Descendants(form).OfType<Label>().Where(l => l.Visible && l.Text.Length > 0).Select(l => l.Text));
            var buttons = form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            var offered = buttons != null
                ? Offered((MessageBoxButtons)buttons)
                : Descendants(form).OfType<Button>().Select(b => b.DialogResult).Where(r => r != DialogResult.None).ToList();
            var preferred = _yes ? new[] { DialogResult.Yes, DialogResult.OK } : new[] { DialogResult.No, DialogResult.Cancel };
            // Preferred answers come first, then OK and Cancel. With --answer yes a YesNo box gets
            // Yes; with no, an OKCancel box gets Cancel and an OK-only box gets OK.
            var result = preferred.Concat(new[] { DialogResult.OK, DialogResult.Cancel }).FirstOrDefault(offered.Contains);
            // FirstOrDefault gives None when nothing offered matches, as for AbortRetryIgnore, and
            // Cancel is used then.
            if (result == DialogResult.None) result = DialogResult.Cancel;
            Console.WriteLine($"  [dialog] {form.Text}: {text.Replace(Environment.NewLine, " ").Replace("\n", " ")} -> {result}");
            Action close = () => form.DialogResult = result;
            // Setting DialogResult closes the modal form; off the UI thread it is posted with
            // BeginInvoke.
            if (form.InvokeRequired) form.BeginInvoke(close); else close();
        }

        private static List<DialogResult> Offered(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new List<DialogResult> { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new List<DialogResult> { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new List<DialogResult> { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                // Only Cancel and Ignore are offered for these two, so neither can be answered
                // with Retry or Abort.
                case MessageBoxButtons.RetryCancel: return new List<DialogResult> { DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new List<DialogResult> { DialogResult.Ignore };
                default: return new List<DialogResult> { DialogResult.OK };
            }
        }

        /// <summary>
        /// The filing page: once its Save button is enabled (the add-in enables it when the mails are uploaded), the
        /// user keeps the project the list offers and clicks Save. Other pages are printed.
        /// </summary>
        private async Task ReadPage(WebView2 web)
        {
            _reading++;
            try
            {
                if (await Get(web, "document.getElementById(\"olk_error\").innerText") is string error)
                    Console.WriteLine("  [page] " + error);
                if (await Get(web, "document.getElementById(\"olk_operation_done\").innerText") is string filed)
                    Console.WriteLine("  [page] " + filed);
                // Save is a Windows Forms button among the WebView2's child controls, not an
                // element of the page.
                var save = web.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Save");
                if (save == null)
                    return;
                // Waits up to 120 × 250 ms, about 30 s, for the add-in to enable Save.
                for (var i = 0; i < 120 && !save.Enabled && !save.IsDisposed; i++)
                    await Task.Delay(250);
                if (save.IsDisposed || !save.Enabled)
                    return;
                var project = web.Controls.OfType<ComboBox>().FirstOrDefault();
                Console.WriteLine($"  [page] {await Get(web, "document.querySelector(\"form p\").innerText")} {project?.Text}: Save");
                save.PerformClick();
            }
            finally
            {
                // Kept in finally so a failing script or an early return still lowers the count.
                _reading--;
            }
        }

        /// <summary>A script's value as text: null for null or undefined, "true"/"false" for booleans.</summary>
        private static async Task<string> Get(WebView2 web, string script)
        {
            var json = await web.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns JSON: a string is unquoted, null stays null, and true or
            // false are kept as text.
            return json == "true" || json == "false" ? json : JsonConvert.DeserializeObject<string>(json);
        }

        /// <summary>
        /// Walks all nested controls depth-first, leaving out the parent itself.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
