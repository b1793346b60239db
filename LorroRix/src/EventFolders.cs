/*
 * Holds the add-in's per-folder calendar settings in one static object that the ribbon and other
 * code share, and moves it to and from a JSON file in the home folder. Load reads the file,
 * falling back to an older file name, repairs legacy paths and entry keys, and flags a version
 * change. It then swaps the result in under the lock and calls the callback. Visit runs a caller's
 * delegate on the shared object while holding the same lock, so reads and edits are serialized.
 * Store writes the object out and then sends a reset-sync event to the service; edits made through
 * Visit reach disk only when Store is called.
 */
using Newtonsoft.Json;
using Serilog;
using LansaTia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AddinProtocol = JalvaLin.AddinProtocol;

namespace LorroRix
{
    public static class EventFolders
    {
        /// <summary>
        /// Null until Load or the first Visit; Visit replaces null with an empty settings object.
        /// All access goes through DataLock.
        /// </summary>
        static AddinProtocol.SettingsData StoredSettingsData = null;
        static readonly object DataLock = new object();

        /// <summary>
        /// The home path is joined to the file name with no separator added.
        /// </summary>
        static string SettingsPath = Util.GetHomePath() + "event_folders.json";
        static string OldSettingsPath = Util.GetHomePath() + "settings.json";

        public static void Load(Action callback)
        {
            Log.Information("Reading event folder settings");

            // basic sanity check of supplied version
            // with a file version containing : 
            // just event folder entries

            int VERSION = AddinProtocol.SettingsData.CurrentVersion;	// expected file version

            Log.Information(string.Format("Expected file version: {0}", VERSION));

            try
            {
                string settingsPath = SettingsPath;

                // handy for migration so when running the new version
                // for the first time we can read the very same settings file
                if (!System.IO.File.Exists(SettingsPath))
                {
                    settingsPath = OldSettingsPath;
                }

                AddinProtocol.SettingsData content = null;

                try
                {
                    // Any read or parse failure, including a missing file, is only logged and
                    // leaves content null, so loading continues with empty settings.
                    content = JsonConvert.DeserializeObject<AddinProtocol.SettingsData>(
                        System.IO.File.ReadAllText(settingsPath, System.Text.Encoding.UTF8)
                    );

                    Log.Information(string.Format("Actual file version: {0}", content.Version));
                }
                catch (Exception e)
                {
                    Log.Error("Couldn't load file, exception: " + e.Message);
                }

                if (content == null)
                {
                    content = new AddinProtocol.SettingsData();
                }

                if (content.EventFolders == null)
                {
                    content.EventFolders = new Dictionary<string, AddinProtocol.EventFolderInfo>();
                }

                // FIXES :
                //
                // version 3.23.1
                // sometime past version we started storing key as : /foldername
                // instead of Store/foldername
                // (which is the folder data .Key value)
                // because when invoking the UI from the menu
                // the menu item tag is just /foldername  <-- oops

                var tempFixedKeyFolders = new Dictionary<string, AddinProtocol.EventFolderInfo>();
                var tempEntryKeyFolders = new Dictionary<string, AddinProtocol.EventFolderInfo>();

                foreach (var folder in content.EventFolders)
                {
                    // An entry that throws here, such as one with a null Path, is left out of both
                    // maps and so is dropped.
                    try
                    {

                        // The literal is two backslashes, and paths in that form are rewritten.
                        // Example: \\Box\Calendar\Team splits into Box, Calendar, Team; the first
                        // part is dropped, the rest is lowercased and ipm_subtree is put in front,
                        // giving /ipm_subtree/calendar/team. A path with fewer than two parts is
                        // skipped and dropped.
                        if (folder.Value.Path.StartsWith("\\\\"))
                        {
                            var entries = folder.Value.Path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (entries.Count < 2)
                                continue;

                            entries.RemoveAt(0);
                            for (int i = 0; i < entries.Count; ++i)
                            {
                                entries[i] = entries[i].ToLowerInvariant();
                            }
                            entries.Insert(0, "ipm_subtree");

                            folder.Value.Path = "/" + string.Join("/", entries);
                        }

                        // The expected key is the store name, a slash, then the path. Entries
                        // already stored under that key go into both maps. Other entries go only
                        // into the fixed map under the recomputed key, where a later entry with
                        // the same key overwrites an earlier one.
                        var foldername = folder.Value.StoreName + "/" + folder.Value.Path;
                        if (folder.Key == foldername)
                        {
                            Log.Information("Folder entry: " + folder.Key);

                            tempFixedKeyFolders[foldername] = folder.Value;
                            tempEntryKeyFolders[foldername] = folder.Value;
                        }
                        else
                        {
                            Log.Warning("Old folder entry: " + folder.Key);

                            // duplicate dictonary entry with fixed key
                            tempFixedKeyFolders[foldername] = folder.Value;
                        }
                    }
                    catch { }; // typically protects from .Path failing being null for (:OOo)
                }

                // there might be additional entries

                foreach (var folder in tempFixedKeyFolders)
                {
                    // Re-keyed entries are added only where no entry already carried that exact
                    // key, so on a clash the correctly keyed entry wins.
                    var foldername = folder.Value.StoreName + "/" + folder.Value.Path;
                    if (!tempEntryKeyFolders.ContainsKey(foldername))
                    {
                        tempEntryKeyFolders[foldername] = folder.Value;
                    }
                }

                // copy back fixed entries

                content.EventFolders = tempEntryKeyFolders;

                // VERSION_FIX
                if (content.Version != VERSION)
                {
                    Log.Warning(string.Format("Settings version is not {0}. Need to migrate folder settings", VERSION));

                    // migration will be needed as entries in the new content are indexed 
                    // by exchange server folder maps that were not valid in the previous version
                    content.IsMigrating = true;
                    // A different stored version is only flagged. IsMigrating is left for other
                    // code to act on, and the new version number reaches the file on the next
                    // Store.
                    content.Version = VERSION;

                }

                // The new object replaces the shared one in a single assignment. If anything
                // failed earlier, the outer catch leaves the previous object in place.
                lock (DataLock)
                {
                    StoredSettingsData = content;
                }

            }
            catch (Exception e)
            {
                Log.Error("Couldn't load settings, exception: " + e.Message);
            }

            // The callback runs whether or not loading succeeded.
            callback?.Invoke();
        }

        public static void Store()
        {
            // The whole object is serialized under the lock so a concurrent Visit cannot change it
            // mid-write. A write failure is only logged, and the reset-sync event is still sent
            // after the lock is released.
            lock (DataLock)
            {
                Log.Information("Storing event folder settings");
                try
                {
                    File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(StoredSettingsData, Formatting.Indented));
                }
                catch (Exception e)
                {
                    Log.Error("Couldn't write file, exception: " + e.Message);
                }
            }
            ThisAddIn.Service.Send(new Service.EventResetSync());
        }

        public delegate void VisitorDelegate(AddinProtocol.SettingsData settings);

        /// <summary>
        /// The delegate runs while DataLock is held, and callers get results out by capturing
        /// locals. Exceptions it throws are logged and swallowed, and any edits made before the
        /// throw stay in place.
        /// </summary>
        public static void Visit(VisitorDelegate vd)
        {
            lock (DataLock)
            {
                if (StoredSettingsData == null)
                {
                    StoredSettingsData = new AddinProtocol.SettingsData();
                }

                try
                {
                    vd(StoredSettingsData);
                }
                catch (Exception e)
                {
                    Log.Error(String.Format("Settings visitor exception: {0}", e));
                }
            }
        }
    }
}
