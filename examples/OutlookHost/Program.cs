// Example host: plays Outlook, Add-in Express and the user for the CoreData Outlook add-in (CoreData.Outlook.Addin), then reports what
// came of one ribbon command. The Outlook it gives the add-in is the stand-in of stubs/Outlook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Logging;
using CoreData.Common.Registry;
using CoreData.Common.SystemInformation;
using CoreData.Outlook.Addin;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Forms.Application;
using Exception = System.Exception;

namespace OutlookHost
{
    /// <summary>
    /// Parses the command line and stores any given settings in the registry. It then builds a
    /// small mailbox in Outlook's ApplicationClass and runs the add-in's startup and the user's
    /// click as timed steps inside one Windows Forms message loop. When the loop ends, it prints
    /// the server's new requests, every mail's marks and the mails shown to the user, raises
    /// shutdown and exits.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, for any argument the parser below can't
        /// place.
        /// </summary>
        private const string Usage =
            "usage: OutlookHost.exe COMMAND [--url URL] [--user NAME --password PASS] [--answer yes|no] [--wait SECONDS] [--outlook-version V]\n" +
            "COMMAND: send | send-home | send-context | send-message | recent-filed | recent-visited | favorites | clear |\n" +
            "         send-and-file | info | region | legacy-menu | check-updates | settings | send-logs | open-logs |\n" +
            "         reset-window | log-trace | log-debug | log-info | log-error";

        // The ribbon controls' ids (as Outlook calls them back), from the add-in's designer code.
        private static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
        {
            ["send"] = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816a",
            ["send-home"] = "adxRibbonButton_f4b854bda3f94c72ac53a785fcae3953",
            ["send-context"] = "adxRibbonButton_0e60e06931ae492c9ed4b866949d14c1",
            ["send-message"] = "adxRibbonButton_b12c7ee605df4e45a3650c621fae0fdc",
            ["clear"] = "adxRibbonButton_891b95fcafc3473abd1035fb841593f4",
            ["send-and-file"] = "adxRibbonButton_1f80a953cdd74ee5a61dec7476fdbd54",
            ["check-updates"] = "adxRibbonButton_f9sdsda6a85d4fb985ed8b13cd7d816a",
            ["settings"] = "adxRibbonButton_1c85b0675a5d414e84f7889b1949da4d",
            ["send-logs"] = "adxRibbonButton_f9c0c5889334438485255413643116a",
            ["open-logs"] = "adxRibbonButton_f9c0c5a6a85d4fb985ed8b13cd7d816a",
            ["reset-window"] = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816c",
            ["log-trace"] = "adxRibbonButton_f9c0c5a4723429b985ed8b13563d816a",
            ["log-debug"] = "adxRibbonButton_f9c0c5a4723499b985ed8b13563d816a",
            ["log-info"] = "adxRibbonButton_f9c0c5a0953499b985e44413563d816a",
            ["log-error"] = "adxRibbonButton_f9c0c5a56s53499b985555413563d816a",
        };

        /// <summary>
        /// Menu commands take their own path in Perform: the submenu is built and its first item
        /// clicked.
        /// </summary>
        private static readonly Dictionary<string, string> Menus = new Dictionary<string, string>
        {
            ["recent-filed"] = "adxRibbonMenu_21e6674e6e454ff7ac184edee428a49c",
            ["recent-visited"] = "adxRibbonMenu_820A7ACD51A142298D857C65390934CD",
            ["favorites"] = "adxRibbonMenu_c2da173cdfd047e5832a01d66c7324e8",
        };

        /// <summary>
        /// Windows Forms and the WebView2 control used by the add-in's pages need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            string command = null;
            for (var i = 0; i < args.Length; i++)
            {
                // Each "--name value" pair becomes an option and the first bare word becomes the
                // command, so "send --wait 10" gives command send and wait 10. A second bare word,
                // or a final "--name" with no value after it, falls to the usage branch.
                if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i].Substring(2)] = args[++i];
                else if (command == null && !args[i].StartsWith("--")) command = args[i];
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            var known = new[] { "info", "region", "legacy-menu" };
            // && binds tighter than ||, so the command is rejected when it is missing or is in
            // none of Buttons, Menus and known.
            if (command == null || !Buttons.ContainsKey(command) && !Menus.ContainsKey(command) && !known.Contains(command))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string Option(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;
            // Without --url this default reaches only the request log, because SaveUserSettings
            // writes the URL setting only when the option is present.
            var url = Option("url", "http://127.0.0.1:8085/");
            // The whole run is capped at this many seconds, 30 by default; the idle timer below
            // enforces it.
            var wait = TimeSpan.FromSeconds(int.Parse(Option("wait", "30")));

            // Exceptions thrown on the UI thread, in timer ticks or add-in event handlers, are
            // printed by the handler below instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Console.WriteLine("error (UI thread): " + e.Exception);

            // Stored before the add-in module is created below.
            SaveUserSettings(options);
            // Counts the entries already in the server's log so the report can skip them; with 5
            // old entries, only the 6th onward are printed.
            var seen = Requests(url).Count;

            // Outlook with a few mails: three received in the Inbox (selected in the explorer) and one in Sent Items.
            var outlook = new ApplicationClass { Version = Option("outlook-version", "16.0.0.0") };
            var session = outlook.Session;
            var inbox = session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            var received = new[]
            {
                Mail(outlook, "Quarterly report", "Bob Builder", "bob@example.com", "Me <me@example.com>", new DateTime(2024, 3, 1, 9, 30, 0)),
                Mail(outlook, "Lunch on Friday", "Carol Smith", "carol@example.com", "Me <me@example.com>", new DateTime(2024, 3, 4, 12, 0, 0)),
                Mail(outlook, "Site visit photos", "Dan Field", "dan@example.com", "Me <me@example.com>", new DateTime(2024, 3, 5, 16, 45, 0)),
            };
            foreach (var mail in received) inbox.Items.Add(mail);
            // The second was filed to CoreData earlier: the add-in marked it so.
            Filed(received[1], "<lunch@example.com>", "12", "2", "P0002 Harbour Bridge");
            var reply = Mail(outlook, "Re: Budget", "Me", "me@example.com", "Bob Builder <bob@example.com>", new DateTime(2024, 3, 2, 10, 0, 0));
            reply.ReceivedByEntryID = null;
            reply.Send();
            // The explorer's selection is the three received mails, which the selection-based
            // commands pass to the add-in.
            var explorer = new ExplorerClass(received.Cast<object>().ToArray());
            outlook.CurrentExplorer = explorer;

            // Any --answer other than exactly "yes" makes the user pick No or Cancel.
            var user = new User(Option("answer", "no") == "yes");

            // Add-in Express creates the module through its public constructor, connects it to Outlook and tells it
            // that Outlook has started.
            var addin = new AddinModule();
            // Perform finds ribbon controls, event components and form managers in this list by
            // type and id.
            var controls = addin.GetContainer().Components.Cast<object>().ToList();
            var done = false;
            var started = DateTime.Now;
            var context = new ApplicationContext();
            // Every 500 ms the timer checks whether the loop may end; quietSince is pushed forward
            // while a form is visible or modal, the user is reading a page, or steps remain.
            var idle = new Timer { Interval = 500 };
            var quietSince = DateTime.Now;
            idle.Tick += (s, e) =>
            {
                var busy = Application.OpenForms.Cast<Form>().Any(f => f.Visible || f.Modal) || user.Busy;
                if (busy || !done) quietSince = DateTime.Now;
                // The loop ends once the wait has passed since start or after two quiet seconds.
                // For example, with the steps done at about 2 s and no windows open, it ends near
                // 4 s; an open dialog keeps it running up to the wait.
                if (DateTime.Now - started > wait || DateTime.Now - quietSince > TimeSpan.FromSeconds(2)) context.ExitThread();
            };

            idle.Start();
            // Outlook starts; a moment later the user clicks.
            var steps = new Queue<Action>(new Action[]
            {
                () => addin.RaiseAddinInitialize(outlook),
                () => addin.RaiseAddinStartupComplete(),
                () => Perform(command, outlook, explorer, received, controls),
            });
            // Runs one queued step per tick, the first after 1 ms and the rest 1 s apart.
            var run = new Timer { Interval = 1 };
            run.Tick += (s, e) =>
            {
                // Stopped first because a step may show a modal dialog, whose nested message loop
                // would otherwise fire this tick again in the middle of the step.
                run.Stop();
                try
                {
                    steps.Dequeue()();
                }
                catch (Exception ex)
                {
                    // A failing step clears the queue, so no later step runs, and done still
                    // becomes true below.
                    Console.WriteLine("error: " + ex);
                    steps.Clear();
                }
                run.Interval = 1000;
                if (steps.Count > 0) run.Start(); else done = true;
            };
            run.Start();
            // Blocks until the idle timer calls ExitThread.
            Application.Run(context);

            Console.WriteLine();
            Console.WriteLine($"Requests the server received ({url}):");
            // Each log entry is a JSON object with method, path and status fields.
            foreach (var request in Requests(url).Skip(seen))
                Console.WriteLine($"  {request["method"]} {request["path"]} {request["status"]}");
            Console.WriteLine("Mails:");
            PrintFolder(session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
            PrintFolder(session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
            foreach (var shown in outlook.DisplayedItems.OfType<MailItem>())
                Console.WriteLine($"Mail shown to the user: \"{shown.Subject}\" to {shown.To}, attachments: " +
                                  string.Join(", ", shown.Attachments.Cast<Attachment>().Select(a => $"{a.FileName} ({a.Size} bytes)")));
            // Log-level commands also print the level that the ILogSender from Runtime.IoC holds
            // afterwards.
            if (command.StartsWith("log-"))
                Console.WriteLine("Log level: " + Runtime.IoC.Get<ILogSender>().LogLevel);

            addin.RaiseAddinBeginShutdown();
            // Exits with code 0 whatever the steps printed, and ends the process even if
            // foreground threads remain.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>The user clicks the command's control in the window that has it.</summary>
        private static void Perform(string command, ApplicationClass outlook, Explorer explorer, MailItem[] received, List<object> controls)
        {
            Console.WriteLine($"> {command}");
            // First throws InvalidOperationException when no component of type T has the id.
            T Control<T>(string id) where T : ADXRibbonComponent => controls.OfType<T>().First(c => c.Id == id);
            // A reading window on the first received mail, used by send-message; info replaces it.
            var reading = (Inspector)new InspectorClass(received[0]);

            if (Menus.TryGetValue(command, out var menuId))
            {
                // The user opens the context menu's submenu and picks its first project.
                var menu = Control<ADXRibbonMenu>(menuId);
                // Builds the submenu's items so they can be listed and clicked.
                menu.PerformCreate();
                foreach (var button in menu.Controls.OfType<ADXRibbonButton>())
                    Console.WriteLine($"  menu item: {button.Caption} ({button.Id})");
                var first = menu.Controls.OfType<ADXRibbonButton>().FirstOrDefault();
                // An empty menu clicks nothing; the click carries the explorer's selection as its
                // context.
                first?.PerformClick(explorer.Selection);
                return;
            }

            switch (command)
            {
                case "send-context":
                case "clear":
                    Control<ADXRibbonButton>(Buttons[command]).PerformClick(explorer.Selection);
                    return;
                case "send-message":
                    // Set before the click so that CurrentInspector and the click's context are
                    // the same window.
                    outlook.CurrentInspector = reading;
                    Control<ADXRibbonButton>(Buttons[command]).PerformClick(reading);
                    return;
                case "send-and-file":
                    // A new mail in its compose window; the add-in sends it, and Outlook puts it in Sent Items.
                    var draft = (MailItem)outlook.CreateItem(OlItemType.olMailItem);
                    draft.Subject = "Offer for the site works";
                    draft.Body = "Please find our offer below.";
                    draft.SenderName = "Me";
                    draft.SenderEmailAddress = "me@example.com";
                    draft.To = "Erin Client <erin@example.com>";
                    var compose = new InspectorClass(draft);
                    outlook.CurrentInspector = compose;
                    Control<ADXRibbonButton>(Buttons[command]).PerformClick(compose);
                    return;
                case "info":
                    // The user opens the mail filed earlier: Outlook raises NewInspector and shows the info strip.
                    reading = new InspectorClass(received[1]);
                    outlook.CurrentInspector = reading;
                    // received[1] is the mail Filed marked. NewInspector is raised for it with
                    // folder name "Inbox" before the form manager's first item shows its form for
                    // that window.
                    controls.OfType<ADXOutlookAppEvents>().First().RaiseNewInspector(reading, "Inbox");
                    var form = controls.OfType<ADXOlFormsManager>().First().Items[0].ShowForm(reading);
                    // LinkLabel derives from Label, so it is excluded to get the plain text label;
                    // First throws if the form has none.
                    var label = form.Controls.OfType<Label>().First(c => !(c is LinkLabel));
                    // Only a link with LinkData is printed, in brackets after the text.
                    var link = form.Controls.OfType<LinkLabel>().FirstOrDefault()?.Links.Cast<LinkLabel.Link>().FirstOrDefault(l => l.LinkData != null);
                    Console.WriteLine("  info strip: " + label.Text + (link != null ? $" [{link.LinkData}]" : ""));
                    return;
                case "region":
                    var events = controls.OfType<ADXOutlookAppEvents>().First();
                    // Asks the event component for the form region called CoreData.Region the way
                    // Outlook would, and prints what its handler put in the event arguments.
                    Console.WriteLine("  manifest: " + events.RaiseGetFormRegionManifest("CoreData.Region").Manifest);
                    // Storage prints its byte count, or -1 when the handler left Region null or
                    // set it to something other than a byte array.
                    Console.WriteLine("  storage: " + ((events.RaiseGetFormRegionStorage("CoreData.Region").Region as byte[])?.Length ?? -1) + " bytes");
                    // Icon failures are caught and printed so the command still ends normally.
                    try { Console.WriteLine("  icon: " + events.RaiseGetFormRegionIcon("CoreData.Region", ADXOlFormRegionIcon.Default).IconObj); }
                    catch (Exception ex) { Console.WriteLine("  icon: not available here (" + ex.GetType().Name + ": " + ex.Message + ")"); }
                    return;
                case "legacy-menu":
                    // Outlook before 2010 (--outlook-version 12.0): the item context menu of command bars.
                    controls.OfType<ADXOutlookAppEvents>().First().RaiseItemContextMenuDisplay(new Microsoft.Office.Core.CommandBar("Context Menu"), explorer.Selection);
                    // Only buttons with DescriptionText set are listed and, below, the first of
                    // them is clicked; if there are none, nothing is clicked.
                    foreach (var popup in controls.OfType<ADXCommandBarPopup>())
                        foreach (var button in popup.Controls.OfType<ADXCommandBarButton>().Where(b => b.DescriptionText != null))
                            Console.WriteLine($"  {popup.Caption}: {button.Caption}");
                    var project = controls.OfType<ADXCommandBarPopup>().SelectMany(p => p.Controls.OfType<ADXCommandBarButton>()).FirstOrDefault(b => b.DescriptionText != null);
                    project?.PerformClick();
                    return;
                default:
                    // All other button commands pass the explorer itself as the click's context.
                    Control<ADXRibbonButton>(Buttons[command]).PerformClick(explorer);
                    return;
            }
        }

        private static MailItem Mail(ApplicationClass outlook, string subject, string senderName, string sender, string to, DateTime when)
        {
            // Builds a received mail that was sent and created at the same moment, whose body ends
            // with the sender's name and which is received by the user's address.
            var mail = (MailItem)outlook.CreateItem(OlItemType.olMailItem);
            mail.Subject = subject;
            mail.Body = $"{subject}: see below.\r\n\r\n{senderName}";
            mail.SenderName = senderName;
            mail.SenderEmailAddress = sender;
            mail.To = to;
            mail.CreationTime = when;
            mail.SentOn = when;
            mail.ReceivedByEntryID = "me@example.com";
            return mail;
        }

        private static void Filed(MailItem mail, string messageId, string documentId, string projectId, string projectName)
        {
            // Writes the four text user properties and the Mileage and MessageClass marks the
            // add-in leaves on a filed mail; PrintFolder shows them again after the run.
            var properties = new[] { ("messageid", messageId), ("documentid", documentId), ("projectid", projectId), ("projectname", projectName) };
            foreach (var (name, value) in properties)
                mail.UserProperties.Add("http://coredata.is/mailproperties/" + name, OlUserPropertyType.olText).Value = value;
            mail.Mileage = "InCoreData CoreDataFiled";
            mail.MessageClass = "IPM.Note.Dorberio.CoreData";
        }

        private static void PrintFolder(MAPIFolder folder)
        {
            // Non-mail items in the folder are skipped.
            foreach (var mail in folder.Items.OfType<MailItem>())
            {
                Console.WriteLine($"  {folder.Name} / \"{mail.Subject}\": Mileage=\"{mail.Mileage}\" MessageClass={mail.MessageClass} saved {mail.SaveCount}x");
                foreach (UserProperty property in mail.UserProperties)
                    Console.WriteLine($"    {property.Name} = {property.Value}");
            }
        }

        /// <summary>What the user typed in the add-in's settings dialog earlier, kept as the dialog keeps it.</summary>
        private static void SaveUserSettings(Dictionary<string, string> options)
        {
            // Values go through Configuration onto the registry helper, as the settings dialog's
            // would.
            var registry = new MicrosoftRegistryHelperImpl(new MicrosoftRegistryVault());
            var configuration = new Configuration(new ConfigurationReader(new NoSettings(), registry), registry);
            if (options.TryGetValue("url", out var url)) configuration.Url = url;
            if (options.TryGetValue("user", out var name))
            {
                // --user switches to Basic authentication and a missing --password stores an empty
                // one; without --user the saved sign-in is left as it was.
                configuration.AuthenticationType = AuthenticationType.Basic;
                configuration.Username = name;
                configuration.Password = options.TryGetValue("password", out var password) ? password : string.Empty;
            }
        }

        private sealed class NoSettings : ISettingsValueProvider
        {
            /// <summary>
            /// Answers null for every key, so no value comes from this provider.
            /// </summary>
            public object GetValue(string key) => null;
        }

        /// <summary>The server stand-in's request log (empty when it does not answer).</summary>
        private static List<JObject> Requests(string url)
        {
            try
            {
                using (var client = new WebClient())
                    return JArray.Parse(client.DownloadString(url.TrimEnd('/') + "/_requests")).OfType<JObject>().ToList();
            }
            catch (WebException ex)
            {
                // An unreachable server only yields an empty log, so seen is 0 and nothing is
                // listed later.
                Console.WriteLine($"(no request log from {url}: {ex.Message})");
                return new List<JObject>();
            }
        }
    }
}
