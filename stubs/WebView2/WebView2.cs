// Stand-in for the WebView2 WinForms control (Edge runtime not available under Mono): only the members this program uses.
// It shows the forms of the loaded page as plain controls and nothing else (no CSS, no layout, no script): text and
// password inputs as TextBoxes, selects as ComboBoxes, submit buttons as Buttons; hidden inputs are kept. A button
// submits its form through the web view's own navigation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;
        private readonly Dictionary<Control, HtmlNode> _elements = new Dictionary<Control, HtmlNode>();

        public bool AllowExternalDrop { get; set; }
        public object CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1D;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Setting it navigates (initializing with a default environment if needed); it reads the last loaded URL.</summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, new CoreWebView2Environment());
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, object controllerOptions = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal void SetSource(Uri uri) { _source = uri; }

        /// <summary>Replaces the controls with those of the page's forms, one below the other.</summary>
        internal void ShowForms(HtmlAgilityPack.HtmlDocument document, Uri uri)
        {
            OnUiThread(() =>
            {
                while (Controls.Count > 0) Controls[0].Dispose();
                _elements.Clear();
                int top = 12;
                foreach (var form in document.DocumentNode.Descendants("form"))
                {
                    var fields = new List<KeyValuePair<string, Func<string>>>();
                    foreach (var node in form.Descendants().Where(n => n.Name == "input" || n.Name == "select" || n.Name == "button"))
                    {
                        string name = Attr(node, "name"), value = Attr(node, "value") ?? "";
                        string type = (Attr(node, "type") ?? (node.Name == "button" ? "submit" : "text")).ToLowerInvariant();
                        Control control;
                        if (node.Name == "select")
                        {
                            var options = node.Descendants("option").ToList();
                            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
                            box.Items.AddRange(options.Select(o => (object)HtmlEntity.DeEntitize(o.InnerText).Trim()).ToArray());
                            if (options.Count > 0) box.SelectedIndex = Math.Max(0, options.FindIndex(o => o.Attributes["selected"] != null));
                            fields.Add(new KeyValuePair<string, Func<string>>(name, () => box.SelectedIndex < 0 ? null
                                : Attr(options[box.SelectedIndex], "value") ?? HtmlEntity.DeEntitize(options[box.SelectedIndex].InnerText).Trim()));
                            control = box;
                        }
                        else if (type == "hidden")
                        {
                            fields.Add(new KeyValuePair<string, Func<string>>(name, () => value));
                            continue;
                        }
                        else if (type == "text" || type == "password")
                        {
                            var box = new TextBox { Text = value, UseSystemPasswordChar = type == "password", Width = 240 };
                            fields.Add(new KeyValuePair<string, Func<string>>(name, () => box.Text));
                            control = box;
                        }
                        else if (type == "submit")
                        {
                            var button = new Button { Text = node.Name == "button" ? HtmlEntity.DeEntitize(node.InnerText).Trim() : Attr(node, "value") ?? "Submit", AutoSize = true };
                            button.Click += (s, e) => Submit(form, uri, fields.Concat(new[] { new KeyValuePair<string, Func<string>>(name, () => value) }));
                            control = button;
                        }
                        else continue;
                        control.Location = new Point(12, top);
                        control.Enabled = node.Attributes["disabled"] == null;
                        Controls.Add(control);
                        _elements[control] = node;
                        top += control.Height + 8;
                    }
                }
            });
        }

        /// <summary>After a script: each control is enabled as its element is.</summary>
        internal void FollowElements()
        {
            OnUiThread(() => { foreach (var e in _elements) e.Key.Enabled = e.Value.Attributes["disabled"] == null; });
        }

        // Posts (or gets) the form's named fields, form-urlencoded, to its action through the web view's own navigation.
        private void Submit(HtmlNode form, Uri uri, IEnumerable<KeyValuePair<string, Func<string>>> fields)
        {
            string data = string.Join("&", fields.Where(f => f.Key != null).Select(f => new { f.Key, Value = f.Value() }).Where(f => f.Value != null)
                .Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));
            var action = new Uri(uri, Attr(form, "action") ?? "");
            if ((Attr(form, "method") ?? "get").Equals("post", StringComparison.OrdinalIgnoreCase))
                CoreWebView2.StartNavigation(action, "POST", Encoding.UTF8.GetBytes(data), "Content-Type: application/x-www-form-urlencoded");
            else
                CoreWebView2.StartNavigation(new UriBuilder(action) { Query = data }.Uri, "GET", null, null);
        }

        private static string Attr(HtmlNode node, string name) => node.Attributes[name]?.DeEntitizeValue;

        internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs e) { OnUiThread(() => NavigationStarting?.Invoke(this, e)); }

        internal void RaiseNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e) { OnUiThread(() => NavigationCompleted?.Invoke(this, e)); }

        // On the control's thread when it has a handle, directly otherwise (tests without a message loop).
        private void OnUiThread(Action action)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                try { Invoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            }
            else action();
        }
    }
}
