/*
 * Tests signing in through the WebView2 browser dialog against the class fixture server, and
 * reading element markup from a loaded page. Each sign-in test hands SignIn a callback that
 * receives the dialog's web view before SignInWithBrowser runs. SignIn runs the whole sign-in on
 * its own STA thread. It points XDG_CONFIG_HOME at a temp folder for the run, then returns the
 * collected cookies or fails with the exception the thread captured. The Serial collection keeps
 * these tests from running beside others in that collection, since the environment variable is
 * process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreData.Common.Config;
using CoreData.Common.WebView;
using CoreData.Tests.Common;
using CoreData.Tests.Rest;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CoreData.Tests.WebView
{
    [Collection("Serial")]
    public class BrowserSignInTests : IClassFixture<StandInServer>
    {
        /// <summary>
        /// Lets SignIn read private instance fields of WebViewOperations and WebViewForm through
        /// reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly StandInServer _server;
        public BrowserSignInTests(StandInServer server) => _server = server;

        [Fact]
        public void SignInWithBrowserEndsWithTheSessionCookie()
        {
            var signInPages = new List<int>();
            // The person's part: on each sign-in page, fill in the fields and click the button (a wrong password first).
            var cookies = SignIn(_server.Url, view => view.NavigationCompleted += (s, e) =>
            {
                // Paths under /doc/ come after sign-in, so the handler fills no fields there.
                if (view.Source.AbsolutePath.StartsWith("/doc/")) return;
                signInPages.Add(e.HttpStatusCode);
                var boxes = view.Controls.OfType<TextBox>().ToList();
                boxes.Single(b => !b.UseSystemPasswordChar).Text = StandInServer.User;
                // The first page gets a wrong password, so the second page must be the rejected
                // attempt.
                boxes.Single(b => b.UseSystemPasswordChar).Text = signInPages.Count == 1 ? "wrong" : StandInServer.Password;
                view.Controls.OfType<Button>().Single().PerformClick();
            });

            // Exactly two sign-in pages: the first load (200), then the failed attempt (401).
            Assert.Equal(new[] { 200, 401 }, signInPages);
            Assert.Contains(cookies.Cast<Cookie>(), c => c.Name == "sessionid" && c.Value.Length > 0);
        }

        [Fact]
        public void SignInEndsOnASignedInPageWhoseIconIsNoImage()
        {
            using (var site = new LoopbackServer { Body = "<html><head><link rel=icon href=/favicon.ico></head><body>Documents</body></html>" })
            {
                // The callback does nothing, so sign-in must end without any form input, even
                // though the page's icon link is not an image.
                Assert.NotNull(SignIn(new Uri(new Uri(site.Url), "/doc/0/").AbsoluteUri, view => { }));
            }
        }

        [Fact]
        public async Task AnElementsMarkupIsReadFromThePage()
        {
            using (var site = new LoopbackServer { Body = "<html><body><p id=note>Filed <b>today</b></p></body></html>" })
            using (var view = new WebView2())
            {
                view.Source = new Uri(site.Url);
                // Element lookups need a page, so they wait until a source is set.
                TestHost.WaitFor(() => view.Source != null, "the page");
                // Inner HTML omits the p tag itself, while outer HTML of the b element includes
                // its own tags.
                Assert.Equal("Filed <b>today</b>", await (await view.GetElementById("note")).GetInnerHtml());
                Assert.Equal("<b>today</b>", await (await view.GetElementBySelector("#note b")).GetOuterHtml());
            }
        }

        /// <summary>Signs in through the dialog on an STA thread, as the program's UI thread does; person acts on the dialog's web view.</summary>
        private CookieCollection SignIn(string url, Action<WebView2> person)
        {
            var appData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The dialog's stored data goes under the fixture's temp folder; the finally block
            // restores the old value.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_server.Temp, "appdata"));
            CookieCollection cookies = null;
            Exception error = null;
            Form form = null;
            var ui = new Thread(() =>
            {
                try
                {
                    using (var operations = new WebViewOperations(new Configuration(new MemoryValues(), null)))
                    {
                        operations.Initialize();
                        // The form is read after Initialize. The callback runs before
                        // SignInWithBrowser, so its handlers see the first navigation.
                        form = (Form)typeof(WebViewOperations).GetField("_webBrowserForm", Private).GetValue(operations);
                        person((WebView2)typeof(WebViewForm).GetField("webView", Private).GetValue(form));
                        cookies = operations.SignInWithBrowser(url);
                    }
                }
                catch (Exception e) { error = e; }
            }) { IsBackground = true };
            // WinForms and WebView2 need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                // After two minutes the form is closed on its own UI thread through BeginInvoke,
                // which unblocks the sign-in call. The thread then gets ten more seconds to end.
                if (!ui.Join(120000)) form?.BeginInvoke((Action)form.Close);
                Assert.True(ui.Join(10000), "the sign-in dialog did not close");
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData); }

            Assert.Null(error);
            return cookies;
        }
    }
}
