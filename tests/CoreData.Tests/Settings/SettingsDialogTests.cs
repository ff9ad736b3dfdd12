/*
 * Tests the settings dialog's OK path without showing the dialog. Open builds the dialog on a
 * Configuration over in-memory values and fills its controls by name. It then invokes Button's
 * non-public OnClick on btnOk by reflection, so validation, verification through ServerAnswer and
 * saving all run synchronously before Open returns. Each test reads the outcome from the dialog
 * result, the fake's question log, the callbacks and the stored values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using CoreData.Common.Config;
using CoreData.Common.Registry;
using CoreData.Common.Settings;
using CoreData.Rest.Backend;
using CoreData.Tests.Common;
using Xunit;

namespace CoreData.Tests.Settings
{
    [Collection("Serial")]
    public class SettingsDialogTests
    {
        private readonly MemoryValues _values = new MemoryValues();
        private readonly ServerAnswer _server = new ServerAnswer();
        private readonly List<string> _callbacks = new List<string>();

        private CoredataSettings Open(string url, string user, string password)
        {
            var configuration = new Configuration(_values, new MicrosoftRegistryHelperImpl(new MicrosoftRegistryVault()));
            var dialog = CoredataSettings.Builder(configuration, _server, null).Title("Settings").Build();
            dialog.OnSuccessAuth(() => _callbacks.Add("success"));
            dialog.OnNoAuth(() => _callbacks.Add("no auth"));
            dialog.LoadSettings();
            Field<TextBox>(dialog, "tbUrl").Text = url;
            Field<TextBox>(dialog, "tbUsername").Text = user;
            Field<TextBox>(dialog, "tbPassword").Text = password;
            Field<NumericUpDown>(dialog, "nudBufferSize").Value = 128;
            // OnClick is not public, so it is called by reflection with empty event arguments,
            // running the same handlers as a click.
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Field<Button>(dialog, "btnOk"), new object[] { EventArgs.Empty });
            return dialog;
        }

        /// <summary>
        /// Searches all nested controls and takes the first match. An unknown name throws on the
        /// index.
        /// </summary>
        private static T Field<T>(Control dialog, string name) where T : Control => (T)dialog.Controls.Find(name, true)[0];

        [Fact]
        public void OkWithGoodValuesVerifiesTheServerAndSavesThem()
        {
            // The spaces around the URL must be gone both in the verify call and in the saved
            // value.
            using (var dialog = Open(" http://127.0.0.1:9/ ", "ann", "s3cret"))
            {
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(new[] { "http://127.0.0.1:9/ Basic ann s3cret Gui" }, _server.Asked);
                Assert.Equal(new[] { "success" }, _callbacks);
                // A fresh Configuration over the same values shows they were actually written, not
                // just held by the dialog's own instance.
                var saved = new Configuration(_values, null);
                Assert.Equal("http://127.0.0.1:9/", saved.Url);
                Assert.Equal("ann", saved.Username);
                Assert.Equal("s3cret", saved.Password);
                Assert.Equal(128, saved.BufferSize);
                Assert.True(dialog.SettingsLoaded);
            }
        }

        [Fact]
        public void OkIsRefusedForAnEmptyUrlOrAServerThatSaysNo()
        {
            using (var dialog = Open("  ", "ann", "s3cret"))
            {
                // A blank URL is refused before any verification. Nothing is saved and the dialog
                // stays undisposed.
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.False(dialog.IsDisposed);
                Assert.Empty(_server.Asked);
                Assert.Empty(_values);
            }

            _server.Status = BackendVerifyResultStatus.AuthenticationFailed;
            using (var dialog = Open("http://127.0.0.1:9/", "ann", "wrong"))
            {
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.Single(_server.Asked);
                // The fields belong to this test instance, so only the second Open's single
                // question and callback appear.
                Assert.Equal(new[] { "no auth" }, _callbacks);
                Assert.Empty(_values);
            }
        }
    }
}
