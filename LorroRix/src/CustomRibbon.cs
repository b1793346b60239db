/*
 * Serves the Office ribbon XML for the Outlook explorer and appointment windows and answers the
 * callbacks named in it. GetCustomUI reads the embedded XML, and Ribbon_Load keeps the IRibbonUI
 * handle so other code can refresh controls. The calendar-sync menu is built on demand from the
 * shared settings in EventFolders, and each checkbox carries its folder key in its tag. The
 * pressed-state and action callbacks read that tag back, read or change the settings through
 * EventFolders.Visit, and persist them with EventFolders.Store. Other callbacks open the settings
 * and about dialogs owned by the Outlook window, create or convert meetings after a licence check,
 * and choose the meeting button's icon, label and visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Serilog;
using LansaTia;
using Exception = System.Exception;
using Office = Microsoft.Office;
using Outlook = Microsoft.Office.Interop.Outlook;
using AddinProtocol = JalvaLin.AddinProtocol;

namespace LorroRix
{
    /// <summary>
    /// Office reaches this object and its callbacks through COM, so the class and its callback
    /// methods stay public and COM visible. The menu XML built below names the callbacks by string,
    /// so renaming one of them breaks that binding.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class CustomRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Row budget for the dynamic menu. Each store costs two rows (its separator plus one
        /// assumed for its name) and each folder costs one. The fixed Options rows appended at the
        /// end are not counted.
        /// </summary>
        private const int MAX_MENU_ROWS = 13;

        /// <summary>
        /// Static so any code can reach the ribbon once it has loaded; it stays null until Office
        /// calls Ribbon_Load.
        /// </summary>
        public static IRibbonUI Ribbon = null;

        public CustomRibbon()
        {
        }

        #region IRibbonExtensibility Members

        public string GetCustomUI(string ribbonID)
        {
            Serilog.Log.Information("get custom UI '{0}'", ribbonID);
            // Explorer windows get the calendar ribbon and appointment inspectors get the
            // appointment ribbon. Any other ribbon ID gets null, which adds no custom UI there.
            if (ribbonID == "Microsoft.Outlook.Explorer")
            {
                return GetResourceText("LorroRix.CalendarRibbon.xml");
            }
            if (ribbonID == "Microsoft.Outlook.Appointment")
            {
                return GetResourceText("LorroRix.AppointmentRibbon.xml");
            }
            return null;
        }

        #endregion
        public void Ribbon_Load(Office.Core.IRibbonUI ribbonUI)
        {
            Serilog.Log.Information("ribbon load");
            Ribbon = ribbonUI;
        }

        public string GetCalendarSyncMenuContent(Office.Core.IRibbonControl control)
        {
            // On failure the exception is logged and the empty string is returned, so the
            // exception never reaches Office.
            string result = "";
            try
            {
                result = DoGetCalendarSyncMenuContent(control);
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Couldn't get menu content: " + e.Message);
            }
            return result;
        }

        public string FilterXmlString(String s)
        {
            // SecurityElement.Escape turns & into &amp;, which is then replaced by two character
            // references. After XML parsing the text holds "&&", which Office shows as one literal
            // ampersand. The tag callbacks undo this with HtmlDecode and a "&&" to "&" replace.
            s = System.Security.SecurityElement.Escape(s);
            s = s.Replace("&amp;", "&#38;&#38;");
            return s;
        }

        public string DoGetCalendarSyncMenuContent(Office.Core.IRibbonControl control)
        {
            Serilog.Log.Information("Building menu content");

            // The outer key is the store name and the inner key is the settings key. Both are kept
            // sorted by the default string comparer, so stores and their folders appear in sorted
            // order. Only folders marked IsDisplayed are collected.
            SortedDictionary<string, SortedDictionary<string, AddinProtocol.EventFolderInfo>> menuData =
                new SortedDictionary<string, SortedDictionary<string, AddinProtocol.EventFolderInfo>>();

            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings) {
                foreach (string key in settings.EventFolders.Keys)
                {
                    if (settings.EventFolders[key].IsDisplayed)
                    {
                        var entry = settings.EventFolders[key];
                        if (!menuData.ContainsKey(entry.StoreName))
                        {
                            menuData.Add(entry.StoreName, new SortedDictionary<string, AddinProtocol.EventFolderInfo>());
                        }
                        var submenu = menuData[entry.StoreName];
                        if (!submenu.ContainsKey(key))
                        {
                            submenu.Add(key, entry);
                        }
                    }
                }
            });

            string xml = "<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\">";
            // sepIdx and checkIdx keep control ids unique, and checkIdx counts only the checkboxes
            // emitted. rowCount tracks the rows used against MAX_MENU_ROWS.
            int sepIdx = 0;
            int checkIdx = 0;
            int rowCount = 0;
            foreach (var storeName in menuData.Keys)
            {
                // A new store needs room for its two header rows plus at least one folder. Example
                // with the limit of 13: if the earlier stores used 11 rows, 11 + 3 > 13, so an
                // ellipsis button replaces all remaining stores.
                if (rowCount + 3 > MAX_MENU_ROWS)
                {
                    xml += String.Format("<button id=\"openDialog{0}\" label=\"...\" ", checkIdx) +
                           "tag=\"open_dialog\" onAction=\"OnOpenDialogButtonAction\" />";
                    rowCount += 1;
                    break;
                }

                // <menuSeparator title="store" />
                xml += String.Format("<menuSeparator id=\"sep{0}\" title=\"{1}\" />", sepIdx, FilterXmlString(storeName));
                sepIdx += 1;
                rowCount += 2;  // for separator, and one row assumed for top name

                bool truncate = false;

                foreach (string key in menuData[storeName].Keys)
                {
                    // Example: a single store starts at 2 rows, so eleven checkboxes bring
                    // rowCount to 13. The twelfth folder is then replaced by the ellipsis button,
                    // and truncate stops the outer loop as well.
                    if (rowCount + 1 > MAX_MENU_ROWS)
                    {
                        xml += String.Format("<button id=\"openDialog{0}\" label=\"...\" ", checkIdx) +
                                "tag=\"open_dialog\" onAction=\"OnOpenDialogButtonAction\" />";
                        rowCount += 1;
                        truncate = true;
                        break;
                    }

                    AddinProtocol.EventFolderInfo entryInfo = menuData[storeName][key];
                    string name = entryInfo.Name;
                    // Entries with no name produce no checkbox and use no row.
                    if (!String.IsNullOrEmpty(name))
                    {
                        var fullPath = entryInfo.Path.Split('/').ToList();
                        var displayPath = entryInfo.DisplayPath.Split('/').ToList();
                        Util.FilterPathComponents(ref fullPath, ref displayPath);
                        // When both path lists line up and have more than one part, the first part
                        // is dropped and the remaining display parts are put before the name. For
                        // example, display parts A, B, C with name N give the label "B / C / N".
                        // Otherwise the bare name is used.
                        if(fullPath.Count == displayPath.Count && fullPath.Count > 1)
                        {
                            fullPath.RemoveAt(0);
                            displayPath.RemoveAt(0);
                            name = String.Join(" / ", displayPath) + " / " + entryInfo.Name;
                        }

                        // The tag holds the settings key that the pressed-state and action
                        // callbacks look up; the supertip shows the store name.
                        xml += String.Format("<checkBox id=\"check{0}\" label=\"{1}\" supertip=\"{2}\" ",
                            checkIdx, FilterXmlString(name), FilterXmlString(entryInfo.StoreName)) +
                            "tag=\"" + FilterXmlString(key) + "\" getPressed=\"GetCalendarSyncButtonPressed\" onAction=\"OnCalendarSyncButtonAction\" />";
                        checkIdx += 1;
                        rowCount += 1;
                    }
                };

                if (truncate)
                {
                    break;
                }
            }

            // The Options section is appended after the store entries whether or not the list was
            // truncated.
            xml += "<menuSeparator id=\"sepOther\" title=\"Options\" />";

            xml += "<checkBox id=\"checkSyncNew\" label=\"Sync new calendars\" tag=\"sync_new\" getPressed=\"GetSyncNewButtonPressed\" onAction=\"OnSyncNewButtonAction\" />";

            xml += "<button id=\"openDialog\" label=\"Show all...\" tag=\"open_dialog\" onAction=\"OnOpenDialogButtonAction\" />";

            xml += "</menu>";

            Serilog.Log.Information("RibbonXML:\n" + xml);
            return xml;
        }

        public bool GetCalendarSyncButtonPressed(Office.Core.IRibbonControl control)
        {
            // The tag comes back already XML-decoded. The replace turns the doubled ampersand made
            // by FilterXmlString back into one, restoring the original key.
            string key = System.Net.WebUtility.HtmlDecode(control.Tag).Replace("&&", "&");
            bool isSynced = false;
            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings){
                // The global sync-new flag is the default, so a key missing from the settings
                // shows the state that new folders would get.
                isSynced = settings.SyncNewEventFolders;
                if (settings.EventFolders.ContainsKey(key))
                {
                    isSynced = settings.EventFolders[key].IsSynced;
                }
            });
            return isSynced;
        }

        public bool GetSyncNewButtonPressed(Office.Core.IRibbonControl control)
        {
            bool syncNew = false;
            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings) {
                syncNew = settings.SyncNewEventFolders;
            });
            return syncNew;
        }

        public void OnCalendarSyncButtonAction(Office.Core.IRibbonControl control, bool pressed)
        {
            string key = System.Net.WebUtility.HtmlDecode(control.Tag).Replace("&&", "&");
            Serilog.Log.Information("Button action, tag '{0}'", key);
            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings)
            {
                if(settings.EventFolders.ContainsKey(key))
                {
                    // Only the in-memory flag changes inside the visitor. Store then writes the
                    // file and sends the reset-sync event, and it runs even when the key was not
                    // found.
                    settings.EventFolders[key].IsSynced = pressed;
                }
                else
                { 
                    Serilog.Log.Warning("No tag '" + key + "' possible tags: " + string.Join(", ", settings.EventFolders.Keys));
                }
            });
            EventFolders.Store();
        }

        public void OnSyncNewButtonAction(Office.Core.IRibbonControl control, bool pressed)
        {
            Serilog.Log.Information("button action, tag '{0}'", control.Tag);
            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings) {
                settings.SyncNewEventFolders = pressed;
            });
            EventFolders.Store();
        }

        public void OnOpenDialogButtonAction(Office.Core.IRibbonControl control)
        {
            Serilog.Log.Information("button action, tag '{0}'", control.Tag);

            // Figure out our parent HWND, needs to be the host of the ribbon
            // (in this case, Outlook) for proper modality. Outlook's C++ uses
            // ::GetActiveWindow for this, while VSTO always sets the dialog 
            // owner to "null" indicating that Outlook is the parent, so we need 
            // to make the explicit win32 call, as we do not have a nice managed
            // class that we can
            IntPtr ribbonControlParentHWnd = new IntPtr(0);
            // Any failure leaves the handle at zero, and the dialog is still shown with that
            // owner.
            try
            {
                var app = Globals.ThisAddIn.Application;
                var window = app.ActiveWindow();
                if( window != null)
                {
                    var owin = window as IOleWindow;
                    if(owin != null)
                    {
                        owin.GetWindow(out ribbonControlParentHWnd);
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error("couldn't get active window handle: {0}", e.Message);
            }

            var settingsForm = new SettingsWindow();
            settingsForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            // SimpleWindow wraps the raw handle so ShowDialog can use the Outlook window as the
            // owner. ShowDialog blocks until the dialog closes.
            settingsForm.ShowDialog(new SettingsWindow.SimpleWindow { Handle = ribbonControlParentHWnd });
            // A form shown with ShowDialog is hidden, not disposed, when it closes, so it is
            // released here.
            settingsForm.Dispose();
        }

        public void OnShowAboutButtonAction(Office.Core.IRibbonControl control)
        {
            Serilog.Log.Information("button action, tag '{0}'", control.Tag);

            // Figure out our parent HWND, needs to be the host of the ribbon
            // (in this case, Outlook) for proper modality. Outlook's C++ uses
            // ::GetActiveWindow for this, while VSTO always sets the dialog 
            // owner to "null" indicating that Outlook is the parent, so we need 
            // to make the explicit win32 call, as we do not have a nice managed
            // class that we can
            IntPtr ribbonControlParentHWnd = new IntPtr(0);
            try
            {
                var app = Globals.ThisAddIn.Application;
                var window = app.ActiveWindow();
                if (window != null)
                {
                    var owin = window as IOleWindow;
                    if (owin != null)
                    {
                        owin.GetWindow(out ribbonControlParentHWnd);
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error("couldn't get active window handle: {0}", e.Message);
            }

            var aboutForm = new AboutWindow();
            aboutForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            aboutForm.ShowDialog(new SettingsWindow.SimpleWindow { Handle = ribbonControlParentHWnd });
            aboutForm.Dispose();
        }

        /// <summary>
        /// New meeting button of the calendar: once the licence allows it, a meeting is created,
        /// displayed and handled as a Talrira meeting.
        /// </summary>
        public void OnNewMeetingButtonAction(Office.Core.IRibbonControl control)
        {
            Serilog.Log.Information("button action, tag '{0}'", control.Tag);
            if (!CheckLicense())
            {
                // The error box is parented to the active explorer window, or to no window when
                // the handle cannot be read.
                Meeting.ShowErrorMessage("wrong_license", true, GetWindowHandle(Globals.ThisAddIn.Application.ActiveWindow()));
                return;
            }

            var item = (AppointmentItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olAppointmentItem);
            // Setting the meeting status turns the plain appointment into a meeting with attendees
            // before it is shown.
            item.MeetingStatus = OlMeetingStatus.olMeeting;
            item.Display();
            Meeting.AddTalriraItem(item);
            Meeting.OnAppointmentCreated(item);
        }

        /// <summary>
        /// The same for the appointment open in the inspector.
        /// </summary>
        public void OnExistingMeetingButtonAction(Office.Core.IRibbonControl control)
        {
            Serilog.Log.Information("button action, tag '{0}'", control.Tag);
            if (!CheckLicense())
            {
                Meeting.ShowErrorMessage("wrong_license", true, GetWindowHandle(control.Context));
                return;
            }

            // Here the context is the inspector that hosts the ribbon, and its current item is the
            // appointment being edited.
            var item = (control.Context as Outlook.Inspector).CurrentItem as AppointmentItem;
            Meeting.AddTalriraItem(item);
            Meeting.OnAppointmentCreated(item);
        }

        /// <summary>
        /// The handle of an Outlook window, as the parent of a message box; zero when unknown.
        /// </summary>
        private static IntPtr GetWindowHandle(object window)
        {
            IntPtr hWnd = IntPtr.Zero;
            try
            {
                var owin = window as IOleWindow;
                if (owin != null)
                {
                    owin.GetWindow(out hWnd);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error("couldn't get window handle: {0}", e.Message);
            }
            return hWnd;
        }

        public bool CheckLicense()
        {
            // Only the two named tiers are refused; any other value, including null or empty,
            // passes.
            return ThisAddIn.AppLicense != "basic" && ThisAddIn.AppLicense != "essential";
        }

        internal void ItemSend(AppointmentItem item)
        {
            try
            {
                // The status is read by name through ItemProperties. Anything other than a
                // meeting, such as a plain appointment, is ignored. Any COM or cast failure is
                // logged and not rethrown.
                int stat = item.ItemProperties["MeetingStatus"].Value;

                Serilog.Log.Information(String.Format("Send item (status={0})", stat));
                if(stat != (int)OlMeetingStatus.olMeeting)
                {
                    return;
                }
                Meeting.OnAppointmentSent(item);
            }
            catch(Exception e)
            {
                Serilog.Log.Error("ItemSend failed: " + e.Message);
            }
        }

        /// <summary>
        /// The group is hidden when the add-in is off or has no app name, and also for items that
        /// already carry the meeting location prefix or that Meeting.IsTalriraItem recognizes. If
        /// the context is not an appointment inspector, the exception path leaves the group
        /// visible.
        /// </summary>
        public bool IsExistingMeetingGroupVisible(IRibbonControl control)
        {
            if (!ThisAddIn.IsEnabled || String.IsNullOrEmpty(ThisAddIn.AppName))
            {
                return false;
            }

            try
            {
                var item = ((control.Context as Outlook.Inspector).CurrentItem as AppointmentItem);
                // A null location is treated as empty so StartsWith cannot throw on it.
                var location = String.IsNullOrEmpty(item.Location) ? "" : item.Location;
                if (location.StartsWith("Talrira Collaboration") || Meeting.IsTalriraItem(item))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception: " + e.Message);
            }

            return true;
        }

        public System.Drawing.Bitmap GetNewMeetingButtonImage(IRibbonControl control)
        {
            Serilog.Log.Information("getting image");
            try
            {
                // The edition checks run in a fixed order, and the first that holds picks the
                // icon. If none holds, or a check throws, the default icon is returned.
                if (ThisAddIn.IsCollaboration6())
                {
                    return Properties.Resources.talrira_icon_64x64x32;
                }
                if (ThisAddIn.IsXbees())
                {
                    return Properties.Resources.x_bees_icon_64x64x32;
                }
                if (ThisAddIn.IsCollaboration7())
                {
                    return Properties.Resources.collaboration7_icon_64x64x32;
                }
                if (ThisAddIn.IsXhoppers())
                {
                    return Properties.Resources.x_hoppers_icon_64x64x32;
                }
            }
            catch { }
            return Properties.Resources.talrira_icon_64x64x32;
        }

        public string GetNewMeetingButtonLabel(IRibbonControl control)
        {
            Serilog.Log.Information("getting label");
            String label = "New Talrira Meeting";
            try
            {
                // The checks run in the same order as for the icon. If a check throws, the label
                // keeps whatever value it had at that point.
                if (ThisAddIn.IsCollaboration6())
                {
                    label = "New Talrira Conference";
                }
                else if (ThisAddIn.IsXbees())
                {
                    label = "New x-bees Conversation";
                }
                else if (ThisAddIn.IsCollaboration7())
                {
                    label = "New Talrira Conversation";
                }
                else if (ThisAddIn.IsXhoppers())
                {
                    label = "New x-hoppers Conversation";
                }
            }
            catch { }

            return label;
        }

        public bool IsTalriraGroupVisible(IRibbonControl control)
        {
            // Uses the same condition as the first check of IsExistingMeetingGroupVisible: the
            // add-in is enabled and has an app name.
            return ThisAddIn.IsEnabled && !String.IsNullOrEmpty(ThisAddIn.AppName);
        }

        private static string GetResourceText(string resourceName)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                // Names are matched without regard to case. The first match is read to the end as
                // text, and null is returned when no resource matches.
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }
    }
}
