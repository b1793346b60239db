/*
 * Drives the add-in inside the test process. AddinHost clears the home folder's settings.json and
 * event_folders.json, then starts a TestService whose User object the add-in receives after
 * authorizing, then starts ThisAddIn and takes its CustomRibbon. Tests call ribbon callbacks with
 * controls from Control, parse the XML they return, and read back the JSON the add-in writes. The
 * form tests work the windows through their controls, and the last test hands an older
 * settings.json straight to EventFolders. TestService's fields, Model and EventFolders are static,
 * so each test builds its own host and tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LansaTia;
using LorroRix;
using Newtonsoft.Json.Linq;
using OutlookStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The add-in as Outlook starts it, with the Outlook stand-in's Application, linked to the
    /// test's service, which names the user's product and licence.
    /// </summary>
    public class AddinHost : IDisposable
    {
        public readonly TestService Service;
        public readonly OutlookApplication Outlook = new OutlookApplication("me@example.com");
        public readonly ThisAddIn AddIn;
        public readonly CustomRibbon Ribbon;

        /// <summary>
        /// Defaults give the Collaboration6 app, a basic licence, English and no event-folder file.
        /// Passing eventFolders, usually built by Folders, writes that file before the add-in
        /// starts, so the add-in finds it at startup.
        /// </summary>
        public AddinHost(string app = ThisAddIn.Collaboration6, string license = "basic", string language = "en", string eventFolders = null)
        {
            Directory.CreateDirectory(Util.GetHomePath());
            // Both files are removed first so that folders and options left by an earlier test
            // never reach this one. File.Delete does nothing when the file is missing.
            File.Delete(EventFoldersFile);
            File.Delete(Util.GetHomePath() + "settings.json");
            if (eventFolders != null) File.WriteAllText(EventFoldersFile, eventFolders);
            // The TestService constructor resets the static User to null, so User has to be set
            // after it and before the add-in connects.
            Service = new TestService();
            TestService.User = new JObject
            {
                ["hostName"] = "pbx.test", ["extension"] = "100", ["language"] = language, ["license"] = license, ["app"] = app,
                ["supportedFeatures"] = new JArray("httprequest"),
            };
            // Replaces whatever user data an earlier test set through Model.SetUserData, since
            // tests below change the app and licence on it.
            Model.SetUserData(new Model.CollaborationUser());
            AddIn = new ThisAddIn(Outlook);
            AddIn.Startup();
            Ribbon = (CustomRibbon)AddIn.CreateRibbonExtensibilityObject();
            // Blocks for up to WaitFor's 20 seconds until the service has seen get_all_contacts
            // and ThisAddIn.AppName equals the requested app. This way every test starts after the
            // data from TestService.User has reached the add-in.
            Assert.True(LansaTiaProcess.WaitFor(() => Service.HasReceived("get_all_contacts") && ThisAddIn.AppName == app));
        }

        public static string EventFoldersFile => Util.GetHomePath() + "event_folders.json";

        /// <summary>
        /// Turns keys of the form store//path into event_folders.json content. For
        /// "Mailbox//ipm_subtree/cal1" the store is "Mailbox", the path is "/ipm_subtree/cal1", the
        /// name is "cal1" and display_path is "/Mailbox/cal1". is_synced is true only because the
        /// key ends in "1".
        /// </summary>
        public static string Folders(params string[] keys)
        {
            var folders = new JObject();
            foreach (string key in keys)
            {
                string store = key.Split('/')[0], path = key.Substring(store.Length + 1);
                folders[key] = new JObject
                {
                    ["name"] = path.Split('/').Last(), ["path"] = path, ["display_path"] = "/" + store + path.Replace("/ipm_subtree", ""),
                    ["store_name"] = store, ["is_synced"] = key.EndsWith("1"), ["is_displayed"] = true,
                };
            }
            return new JObject { ["version"] = 1, ["sync_new_event_folders"] = false, ["event_folders"] = folders }.ToString();
        }

        public void Dispose()
        {
            AddIn.Shutdown();
            Service.Dispose();
        }
    }

    public class AddinTests
    {
        /// <summary>
        /// Builds the argument that ribbon callbacks receive; where a callback acts on one folder,
        /// that folder's key goes in Tag.
        /// </summary>
        static RibbonControl Control(string tag = "", object context = null)
        {
            return new RibbonControl { Tag = tag, Context = context };
        }

        [Fact]
        public void AddInStartsLinkedToTheServiceAndStops()
        {
            using (var host = new AddinHost(eventFolders: AddinHost.Folders("Mailbox//ipm_subtree/cal1")))
            {
                Assert.True(ThisAddIn.IsEnabled);
                Assert.True(host.Service.HasReceived("authorize"));
                bool loaded = false;
                EventFolders.Visit(settings => loaded = settings.EventFolders.ContainsKey("Mailbox//ipm_subtree/cal1"));
                Assert.True(loaded);
                // Shutting down clears IsEnabled. The add-in is started again so that the host's
                // Dispose shuts down a running add-in.
                host.AddIn.Shutdown();
                Assert.False(ThisAddIn.IsEnabled);
                host.AddIn.Startup();
            }
        }

        [Fact]
        public void RibbonsNameOnlyCallbacksTheRibbonHoldsAndFollowTheProduct()
        {
            using (var host = new AddinHost(ThisAddIn.Xbees, "business"))
            {
                foreach (string id in new[] { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Appointment" })
                {
                    // Collects every attribute whose name starts with on or get, which in ribbon
                    // XML name callbacks. Each one is then checked by reflection as a public
                    // method of CustomRibbon.
                    var callbacks = XDocument.Parse(host.Ribbon.GetCustomUI(id)).Descendants().SelectMany(e => e.Attributes())
                        .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Select(a => a.Value).ToList();
                    Assert.NotEmpty(callbacks);
                    Assert.All(callbacks, name => Assert.NotNull(typeof(CustomRibbon).GetMethod(name)));
                }
                Assert.Null(host.Ribbon.GetCustomUI("Microsoft.Outlook.Mail.Read"));

                // With the Xbees app and a business licence, the group is visible and the button
                // gets the app's label and a 64-pixel-wide image. CheckLicense passes.
                Assert.True(host.Ribbon.IsTalriraGroupVisible(Control()));
                Assert.Equal("New x-bees Conversation", host.Ribbon.GetNewMeetingButtonLabel(Control()));
                Assert.Equal(64, host.Ribbon.GetNewMeetingButtonImage(Control()).Width);
                Assert.True(host.Ribbon.CheckLicense());

                var user = Model.GetUserData();
                // The label follows user.App after each Model.SetUserData. An app value the ribbon
                // does not know, here "other", gets the generic meeting label.
                foreach (var product in new[] { Tuple.Create(ThisAddIn.Collaboration6, "New Talrira Conference"), Tuple.Create(ThisAddIn.Collaboration7, "New Talrira Conversation"),
                    Tuple.Create(ThisAddIn.Xhoppers, "New x-hoppers Conversation"), Tuple.Create("other", "New Talrira Meeting") })
                {
                    user.App = product.Item1;
                    Model.SetUserData(user);
                    Assert.Equal(product.Item2, host.Ribbon.GetNewMeetingButtonLabel(Control()));
                }
                // An empty app hides the whole group. Of the licences tried, basic and essential
                // fail CheckLicense while business passed above.
                user.App = "";
                Model.SetUserData(user);
                Assert.False(host.Ribbon.IsTalriraGroupVisible(Control()));
                foreach (string license in new[] { "basic", "essential" })
                {
                    user.License = license;
                    Model.SetUserData(user);
                    Assert.False(host.Ribbon.CheckLicense());
                }
            }
        }

        [Fact]
        public void CalendarSyncMenuShowsFoldersAndStoresToggles()
        {
            // Three folders across two stores: only calendar/cal1 is synced, r&d0 carries an
            // ampersand for the escaping checks, and cal0 sits in a second store.
            using (var host = new AddinHost(eventFolders: AddinHost.Folders("Mailbox//ipm_subtree/calendar/cal1", "Mailbox//ipm_subtree/r&d0", "Shared//ipm_subtree/cal0")))
            {
                var menu = XDocument.Parse(host.Ribbon.GetCalendarSyncMenuContent(Control()));
                var boxes = menu.Root.Elements().Where(e => e.Name.LocalName == "checkBox").ToList();
                // Labels drop the ipm_subtree prefix, show path separators as " / " and double
                // each ampersand for Office. Here sep0 and sep1 come one per store, and sepOther
                // leads the options.
                Assert.Equal(new[] { "calendar / cal1", "r&&d0", "cal0", "Sync new calendars" }, boxes.Select(b => (string)b.Attribute("label")));
                Assert.Equal(new[] { "sep0", "sep1", "sepOther" }, menu.Root.Elements().Where(e => e.Name.LocalName == "menuSeparator").Select(e => (string)e.Attribute("id")));

                var pressed = boxes.Take(3).Select(b => host.Ribbon.GetCalendarSyncButtonPressed(Control((string)b.Attribute("tag")))).ToArray();
                Assert.Equal(new[] { true, false, false }, pressed);

                // the tag as Office hands it back, with its ampersand doubled
                host.Ribbon.OnCalendarSyncButtonAction(Control((string)boxes[1].Attribute("tag")), true);
                Assert.True(LansaTiaProcess.WaitFor(() => host.Service.HasReceived("reset_sync")));
                // The stored key keeps a single ampersand, so the callback undoes the doubling
                // before it looks the folder up.
                var stored = JObject.Parse(File.ReadAllText(AddinHost.EventFoldersFile));
                Assert.True((bool)stored["event_folders"]["Mailbox//ipm_subtree/r&d0"]["is_synced"]);

                // The sync-new option starts off because Folders writes false. Turning it on is
                // saved to the file straight away.
                Assert.False(host.Ribbon.GetSyncNewButtonPressed(Control("sync_new")));
                host.Ribbon.OnSyncNewButtonAction(Control("sync_new"), true);
                Assert.True(host.Ribbon.GetSyncNewButtonPressed(Control("sync_new")));
                Assert.True((bool)JObject.Parse(File.ReadAllText(AddinHost.EventFoldersFile))["sync_new_event_folders"]);
                // a folder the settings do not know reads as "sync new calendars"
                Assert.True(host.Ribbon.GetCalendarSyncButtonPressed(Control("Other//unknown")));
            }
        }

        [Fact]
        public void MenuKeepsItsRowBudgetAndTheOptions()
        {
            // Twenty folders spread over three stores by i % 3, with two-digit names so that text
            // order matches number order.
            var keys = Enumerable.Range(0, 20).Select(i => "Store" + (i % 3) + "//ipm_subtree/f" + i.ToString("00")).ToArray();
            using (var host = new AddinHost(eventFolders: AddinHost.Folders(keys)))
            {
                var items = XDocument.Parse(host.Ribbon.GetCalendarSyncMenuContent(Control())).Root.Elements().ToList();
                int options = items.FindIndex(e => (string)e.Attribute("id") == "sepOther");
                // two rows a separator, one a check box: 13 rows, then "..." in place of the rest
                Assert.Equal(2, items.Take(options).Count(e => e.Name.LocalName == "menuSeparator"));
                Assert.Equal(9, items.Take(options).Count(e => e.Name.LocalName == "checkBox"));
                Assert.Equal("...", (string)items[options - 1].Attribute("label"));
                Assert.Equal(new[] { "sepOther", "checkSyncNew", "openDialog" }, items.Skip(options).Select(e => (string)e.Attribute("id")));
                // Each "&" is first doubled for the menu, and each copy is then written as the
                // character reference &#38;. The < and > characters use named entities.
                Assert.Equal("R&#38;&#38;D &lt;x&gt;", host.Ribbon.FilterXmlString("R&D <x>"));
            }
        }

        [Fact]
        public void ShowAllDialogListsEveryFolderAndStoresOnOk()
        {
            // cal1 ends in "1" and starts checked; cal0 does not.
            using (var host = new AddinHost(eventFolders: AddinHost.Folders("Mailbox//ipm_subtree/cal1", "Shared//ipm_subtree/cal0")))
            using (var window = new SettingsWindow())
            {
                window.Show();
                var list = window.Controls.OfType<CheckedListBox>().Single();
                Assert.Equal(new[] { true, false }, Enumerable.Range(0, list.Items.Count).Select(list.GetItemChecked));
                // Checks the second folder and the form's only CheckBox, whose state is saved as
                // sync_new_event_folders. The accept button then saves both and makes the add-in
                // send reset_sync.
                list.SetItemChecked(1, true);
                window.Controls.OfType<CheckBox>().Single().Checked = true;
                window.AcceptButton.PerformClick();

                var stored = JObject.Parse(File.ReadAllText(AddinHost.EventFoldersFile));
                Assert.True((bool)stored["event_folders"]["Shared//ipm_subtree/cal0"]["is_synced"]);
                Assert.True((bool)stored["sync_new_event_folders"]);
                Assert.True(LansaTiaProcess.WaitFor(() => host.Service.HasReceived("reset_sync")));
            }
        }

        [Fact]
        public void AboutDialogShowsVersionAndOpensTheLogs()
        {
            using (var window = new AboutWindow())
            {
                window.Show();
                var version = typeof(AboutWindow).Assembly.GetName().Version;
                // The label shows three version parts, Major.Minor.Build, without the revision.
                Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == string.Format("Version {0}.{1}.{2}", version.Major, version.Minor, version.Build));
                Directory.CreateDirectory(Util.GetHomePath());
                // explorer.exe is the stand-in of stubs/Explorer, on PATH
                window.Controls.OfType<Button>().Single(b => b.Text == "Logs").PerformClick();
                window.Controls.OfType<Button>().Single(b => b.Text == "Close").PerformClick();
                Assert.False(window.Visible);
            }
        }

        [Fact]
        public void OldSettingsAreReadAndMigrated()
        {
            File.Delete(AddinHost.EventFoldersFile);
            Directory.CreateDirectory(Util.GetHomePath());
            // An older settings.json that keeps event folders inside it. "/calendar" has a
            // backslash path, "/team" duplicates the canonical key Mailbox//ipm_subtree/team, and
            // "/short" has a path naming only the store.
            File.WriteAllText(Util.GetHomePath() + "settings.json", "{\"log_level\":\"info\",\"event_folders\":{" +
                "\"/calendar\":{\"name\":\"Calendar\",\"path\":\"\\\\\\\\Mailbox\\\\Calendar\",\"store_name\":\"Mailbox\",\"is_synced\":true}," +
                "\"Mailbox//ipm_subtree/team\":{\"name\":\"Team\",\"path\":\"/ipm_subtree/team\",\"store_name\":\"Mailbox\",\"is_synced\":false}," +
                "\"/team\":{\"name\":\"Team\",\"path\":\"/ipm_subtree/team\",\"store_name\":\"Mailbox\",\"is_synced\":true}," +
                "\"/short\":{\"name\":\"Short\",\"path\":\"\\\\\\\\Mailbox\",\"store_name\":\"Mailbox\"}}}");
            bool loaded = false;
            // Load reports completion through its callback, which has run by the time Load returns
            // here.
            EventFolders.Load(() => loaded = true);
            Assert.True(loaded);
            JalvaLin.AddinProtocol.SettingsData settings = null;
            EventFolders.Visit(s => settings = s);
            // Keys come out canonical: "/calendar" with path \\Mailbox\Calendar becomes
            // Mailbox//ipm_subtree/calendar. "/short", which names no folder below the store, is
            // not kept.
            Assert.Equal(new[] { "Mailbox//ipm_subtree/calendar", "Mailbox//ipm_subtree/team" }, settings.EventFolders.Keys.OrderBy(k => k));
            Assert.Equal("/ipm_subtree/calendar", settings.EventFolders["Mailbox//ipm_subtree/calendar"].Path);
            // an entry under its canonical key wins over one under an old key
            Assert.False(settings.EventFolders["Mailbox//ipm_subtree/team"].IsSynced);
            Assert.True(settings.IsMigrating);
            Assert.Equal(1, settings.Version);
            // Removed so later tests start without these folders.
            File.Delete(Util.GetHomePath() + "settings.json");
        }
    }
}
