/*
 * Tracks the Outlook appointments the add-in has taken over and, when they are created, changed or
 * sent, turns them into online meetings. It does this by writing a location, inserting join text
 * into the Word body and sending conference requests through ThisAddIn.Service. The public On*
 * handlers pick a branch from the ThisAddIn mode flags: the Collaboration6 branch runs
 * HandleAppointmentChanged_Collaboration for create, change and send alike, while the Xbees-based
 * branch writes a new channel id on create and sends the member list on send. The static
 * meetingItems dictionary, guarded by meetingItemsLock, is the shared state, and an appointment
 * must be registered with AddTalriraItem before the Collaboration handler acts on it. Item-change
 * notifications arrive by id and are handled on a separate STA thread.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Serilog;
using LansaTia;
using static JalvaLin.AddinProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Exception = System.Exception;
using Action = System.Action;

namespace LorroRix
{
    public class Meeting
    {
        #region Meeting storage

        /// <summary>
        /// Registered appointments keyed by item.GlobalAppointmentID; a key being present is what
        /// marks an appointment as handled, and its MeetingData holds the last subject acted on. It
        /// is static and reached both from Outlook's thread and from threads started by
        /// RunInThread, so every access goes through meetingItemsLock.
        /// </summary>
        static Dictionary<string, MeetingData> meetingItems = new Dictionary<string, MeetingData>();
        static object meetingItemsLock = new object();
        public class MeetingData
        {
            /// <summary>
            /// Null for a freshly registered entry; the change handler turns an empty value into
            /// "???" so the first real subject always counts as a change.
            /// </summary>
            public string Subject { get; set; }
        }
        public static bool IsTalriraItem(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            var ret = false;
            // The lock is needed because OnItemChanged reaches this state from a worker thread;
            // the result is only a membership test.
            lock (meetingItemsLock)
            {
                ret = meetingItems.ContainsKey(item.GlobalAppointmentID);
            }
            return ret;
        }
        public static void AddTalriraItem(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            lock (meetingItemsLock)
            {
                // Existing entries are kept, so registering the same appointment twice never
                // resets its stored subject.
                if (!meetingItems.ContainsKey(item.GlobalAppointmentID))
                {
                    meetingItems.Add(item.GlobalAppointmentID, new MeetingData());
                }
            }
        }
        public static MeetingData GetMeetingData(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            MeetingData ret = null;
            lock (meetingItemsLock)
            {
                // Returns the stored object itself, since MeetingData is a class, so field changes
                // by the caller are seen by other threads even before SetMeetingData; null for
                // unregistered items is the caller's "not ours" signal.
                if (meetingItems.ContainsKey(item.GlobalAppointmentID))
                {
                    ret = meetingItems[item.GlobalAppointmentID];
                }
            }
            return ret;
        }
        public static void SetMeetingData(Microsoft.Office.Interop.Outlook.AppointmentItem item, MeetingData data)
        {
            lock (meetingItemsLock)
            {
                // Indexer assignment adds or replaces, unlike AddTalriraItem, which never
                // overwrites.
                meetingItems[item.GlobalAppointmentID] = data;
            }
        }

        #endregion

        // Collaboration operations
        #region Collaboration events

        static void AppendConferenceText_Collaboration(Microsoft.Office.Interop.Outlook.AppointmentItem item, ConferenceData_Collaboration data, Dictionary<string, DialInData> dialInNumbers, string language)
        {
            // The language code chooses both the localized heading set and the country keys whose
            // dial-in numbers are listed. For example, "de" gives German headings and numbers
            // stored under "de" and then "at", while any code not listed here, including null,
            // falls back to "en" with "gb".
            var resultLanguage = "en";
            var countryKeys = new List<string>();

            if (language == "it") {
                resultLanguage = "it";
                countryKeys.Add("it");
            } else if (language == "fr") {
                resultLanguage = "fr";
                countryKeys.Add("fr");
            } else if (language == "de") {
                resultLanguage = "de";
                countryKeys.Add("de");
                countryKeys.Add("at");
            } else if (language == "es") {
                resultLanguage = "es";
                countryKeys.Add("es");
            } else if (language == "et") {
                resultLanguage = "et";
                countryKeys.Add("ee");
            } else if (language == "en-us") {
                resultLanguage = "en-us";
                countryKeys.Add("us");
                countryKeys.Add("ca");
            } else {
                resultLanguage = "en";
                countryKeys.Add("gb");
            }

            // Every heading below is read from strings[resultLanguage], so each language code
            // chosen above needs an entry there.
            var locstr = new LocalizedStrings();
            var strings = locstr.StringsByLanguageCode;
            
            Log.Information($"Appending text to item");

            // Writes through the inspector's Word editor. Selecting the whole document and
            // collapsing to its end puts the cursor after the existing body, so text is appended
            // rather than replacing it.
            var doc = item.GetInspector.WordEditor as Microsoft.Office.Interop.Word.Document;
            doc.Select();

            var selection = doc.Application.Selection;
            selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            object missing = System.Reflection.Missing.Value;

            // Three blank lines separate the block from earlier body text. InsertAfter extends the
            // selection over the new text, and the following MoveDown collapses it onto the next
            // line, so each insert lands after the previous one.
            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n" + strings[resultLanguage].JoinByLink + ":\n");
            // EndKey collapses the selection at the end of the heading line just written, so the
            // following newline goes after the heading.
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // The hyperlink is added on the collapsed selection range, so Word inserts it at the
            // cursor with the URL as its display text.
            doc.Hyperlinks.Add(selection.Range, data.Url, missing, missing, data.Url, missing);

            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // Keeps only the dial-in entries for the chosen country keys, in countryKeys order;
            // keys absent from dialInNumbers are skipped, so a heading below may end up with no
            // numbers under it.
            var usedDialInNumbers = new Dictionary<string, DialInData>();
            foreach (var countryKey in countryKeys) {
                if (dialInNumbers.ContainsKey(countryKey)) {
                    usedDialInNumbers.Add(countryKey, dialInNumbers[countryKey]);
                }
            }
            
            selection.InsertAfter("\n" + strings[resultLanguage].DialInNumberWithPin + ":\n");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // Each phone becomes a tel: link followed by ",pin (country),". For example, phone P,
            // pin 42 and country name C give "P,42 (C),". All phones of one country share a line,
            // with a newline after each country.
            foreach (var pair in usedDialInNumbers) {
                foreach (var phone in pair.Value.Phones) {
                    doc.Hyperlinks.Add(selection.Range, "tel:" + phone, missing, missing, phone, missing);

                    selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);
                    selection.InsertAfter("," + data.Pin + " (" + pair.Value.CountryName + "),");
                }
                selection.InsertAfter("\n");
                selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);
            }

            selection.InsertAfter("\n" + strings[resultLanguage].DialInNumber + ":\n");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // Second listing of the same numbers, with only the country name after each phone and
            // no PIN.
            foreach (var pair in usedDialInNumbers) {
                foreach (var phone in pair.Value.Phones) {
                    doc.Hyperlinks.Add(selection.Range, "tel:" + phone, missing, missing, phone, missing);

                    selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);
                    selection.InsertAfter(" (" + pair.Value.CountryName + "),");
                }
                selection.InsertAfter("\n");
                selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);
            }

            selection.InsertAfter("\n" + strings[resultLanguage].MorePhoneNumbers + ":\n");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // The same fixed page link is written for every language.
            doc.Hyperlinks.Add(selection.Range, "https://conference.example/audiocall.html", missing, missing, "https://conference.example/audiocall.html", missing);
            
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);
            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // The conference id printed here is data.Pin, the same value appended after each
            // number in the first listing.
            selection.InsertAfter("\n" + strings[resultLanguage].ConferenceIdNumber + ":");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);
            selection.InsertAfter(data.Pin + "\n");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // Reselecting the document and collapsing to its start leaves the cursor at the top of
            // the body instead of after the inserted block.
            doc.Select();
            selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
        }

        /// <summary>
        /// The join and chat links are built from channelId on a domain chosen by the mode flags,
        /// with the default domain used when neither IsCollaboration7 nor IsXhoppers holds; handle
        /// here is only display text in the sign-in notice. For example, channel id abc gives a
        /// join link ending in /inbox/abc?join and a chat link ending in /inbox/abc.
        /// </summary>
        static void AppendConferenceText_Xbees(Microsoft.Office.Interop.Outlook.AppointmentItem item, string channelId)
        {
            Log.Information($"Appending text to item");

            var domain = "app.product-one.example";
            var handle = "x-bees";

            if (ThisAddIn.IsCollaboration7()) {
                domain = "app.product-two.example";
                handle = "Collaboration 7";
            } else if (ThisAddIn.IsXhoppers()) {
                domain = "app.product-three.example";
                handle = "x-hoppers";
            }

            var doc = item.GetInspector.WordEditor as Microsoft.Office.Interop.Word.Document;
            doc.Select();

            var selection = doc.Application.Selection;
            selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            object missing = System.Reflection.Missing.Value;

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("Please join the meeting at your scheduled time using the link: ");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            // The ?join query is the only difference between the video join link and the plain
            // channel link built further down from the same path.
            var joinUrl = $"https://{domain}/inbox/{channelId}?join";
            doc.Hyperlinks.Add(selection.Range, joinUrl, missing, missing, joinUrl, missing);

            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("By clicking the link you will enter a video conference.");
            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("If you want to chat before the meeting, please use this link: ");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            var channelUrl = $"https://{domain}/inbox/{channelId}";
            doc.Hyperlinks.Add(selection.Range, channelUrl, missing, missing, channelUrl, missing);

            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter($"IMPORTANT: To access {handle}, log in using the email address that this invitation was sent to.");
            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("For dial-in numbers and conference ID(to access the conference) please follow the link:");
            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            selection.InsertAfter("\n");
            selection.MoveDown(Microsoft.Office.Interop.Word.WdUnits.wdLine);

            var conferenceUrl = $"https://conference.example/audiocall.html";
            // Same fixed page as in the Collaboration text, here as the only source of dial-in
            // details.
            doc.Hyperlinks.Add(selection.Range, conferenceUrl, missing, missing, conferenceUrl, missing);

            selection.EndKey(Microsoft.Office.Interop.Word.WdUnits.wdLine);
            selection.InsertAfter("\n");

            doc.Select();
            selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
        }

        /// <summary>
        /// Maps a service error code to dialog text, and unknown codes get the generic message.
        /// Only "wrong_license" switches to the information icon; the other codes keep the error
        /// icon. The dialog appears only when isNew is true, so errors for appointments that
        /// already carry a room and PIN are logged but not shown. hWnd, the inspector window, is
        /// used as the dialog's owner.
        /// </summary>
        public static void ShowErrorMessage(string error, bool isNew, IntPtr hWnd)
        {
            var meetingName = "Talrira Conference";
            // The meeting and license names depend on IsCollaboration6, IsXbees and IsXhoppers and
            // only change the wording of the messages.
            if (!ThisAddIn.IsCollaboration6()) {
                meetingName = "Talrira Meeting";
            }

            var licenseName = "UC-Business";
            if (ThisAddIn.IsXbees()) {
                licenseName = "x-bees-Standard";
            } else if (ThisAddIn.IsXhoppers()) {
                licenseName = "HelperHopper";
            }

            var owner = new ThisAddIn.MessageBoxParent(hWnd);
            var icon = MessageBoxIcon.Error;
            Log.Information($"Showing error: {error}");

            string text = "Unsupported operation";
            if (error == "timeout") {
                text = $"Collaboration is not connected.\nLog in to your Collaboration account and keep it open while creating {meetingName}.";
            } else if (error == "not_supported") {
                text = $"Unsupported PBX version.\nTo create {meetingName}, the PBX has to be upgraded to version 6.02.20230116.1 or higher.\nContact your system administrator for further details.";
            } else if (error == "wrong_license") {
                text = $"No permission to create {meetingName}.\nYou have to be assigned with min. {licenseName} license.\nContact your system administrator for further details.";
                icon = MessageBoxIcon.Information;
            }

            if (isNew) {
                MessageBox.Show(owner, text ?? "", "Talrira", MessageBoxButtons.OK, icon);
            }
        }
        #endregion

        // Events received for Outlook items
        #region Outlook Events

        public static void OnItemChanged(string itemId, string storeId)
        {
            // The lookup and handling run on a new STA thread, so this returns at once and
            // exceptions inside are logged rather than thrown back to the caller. Items that are
            // not appointments are ignored.
            RunInThread(() => {
                try {
                    var item = Globals.ThisAddIn.Application.Session.GetItemFromID(itemId, storeId);
                    if (item == null) {
                        Log.Warning($"Couldn't find appointment {itemId} in store {storeId}");
                        return;
                    }

                    if (item is AppointmentItem) {
                        OnAppointmentChanged(item as AppointmentItem);
                    }
                }
                catch (Exception e) {
                    Log.Error($"Exception in item change handler: {e}");
                }
            });
        }

        /// <summary>
        /// Acts only on registered appointments whose subject differs from the stored one. It then
        /// asks the service for a conference and, for a new one, writes the room and PIN into the
        /// location and appends the dial-in text. The stored subject is updated before the request,
        /// so a failed request is not repeated until the subject changes again.
        /// </summary>
        static void HandleAppointmentChanged_Collaboration(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            try {
                Log.Information($"Checking appointment '{item.Subject}'");
                var data = GetMeetingData(item);
                if (data == null) {
                    Log.Verbose("Not a Talrira appointment");
                    return;
                }

                // With the placeholder, a new entry differs from any real subject, including a
                // null one; only an item whose subject is exactly "???" is seen as unchanged on
                // its first check.
                if (string.IsNullOrEmpty(data.Subject)) {
                    data.Subject = "???";
                }

                var changed = false;
                // Subject is the only field compared, so edits to time, location or body alone
                // never reach the service.
                if (data.Subject != item.Subject) {
                    Log.Information($"Appointment 'Subject' field has changed: '{data.Subject}' -> '{item.Subject}'");
                    changed = true;
                }

                if (!changed) {
                    Log.Verbose("Appointment didn't change");
                    return;
                }

                data.Subject = item.Subject;
                SetMeetingData(item, data);

                // Get window
                var inspector = item.GetInspector;
                if (inspector == null) {
                    Log.Error("No inspector");
                    return;
                }

                // The inspector's native window handle is needed only as the owner for error
                // dialogs.
                var ow = inspector as IOleWindow;
                if (ow == null) {
                    Log.Error("No IOleWindow");
                    return;
                }
                
                ow.GetWindow(out IntPtr hWnd);

                var currentUser = Globals.ThisAddIn.Application.Session.CurrentUser;
                // For Exchange entries ("EX") Address holds an Exchange distinguished name rather
                // than an SMTP address, so the Exchange user's primary SMTP address is sent as the
                // owner.
                var resolvedUser = currentUser.AddressEntry.Type.ToUpper() == "EX" ? currentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress : currentUser.Address;
                Log.Information($"Add/modify meeting for user {resolvedUser}");

                var pin = "";
                var room = "";
                // A location in the form prefix: room: pin, as written further down, is how an
                // existing conference is recognized. For example, parts trimming to the exact
                // prefix, "r1" and "42" give room r1 and pin 42. A room or pin that contains ':'
                // yields more than three parts, and the item then counts as new.
                var parts = (item.Location ?? "").Split(':');
                for (int i = 0; i < parts.Length; ++i) {
                    parts[i] = parts[i].Trim();
                }

                if (parts.Length == 3 && parts[0] == "Talrira Collaboration" && !string.IsNullOrWhiteSpace(parts[1]) && !string.IsNullOrWhiteSpace(parts[2])) {
                    pin = parts[2]; // The 3rd part is the PIN-code
                    room = parts[1]; // The 2nd part is the room
                }

                // isNew means no room and PIN were found in the location. It decides whether
                // errors are shown and whether the location and body are written after the
                // response.
                var isNew = string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(room);

                var attrs = "";

                if (item.AllDayEvent) {
                    attrs += "olType=olAllDayEvent";
                } else if (item.IsRecurring) {
                    attrs += $"olType={item.GetRecurrencePattern().RecurrenceType.ToString()}";
                }

                // EntryID is empty until the item has been saved, in which case "0000" is sent as
                // the request id; an empty subject is sent as "Conference".
                var response = ThisAddIn.Service.SendConferenceRequest_Collaboration(
                    new ConferenceRequest_Collaboration() {
                        Id = string.IsNullOrEmpty(item.EntryID) ? "0000" : item.EntryID,

                        ResponseCallback = null,
                        Conference = new ConferenceData_Collaboration() {
                            Room = room,
                            Pin = pin,
                            Password = "",
                            PasswordPin = "",
                            PasswordChanged = string.IsNullOrWhiteSpace(room), // only send room password along with room name to create room
                            Subject = string.IsNullOrWhiteSpace(item.Subject) ? "Conference" : item.Subject,
                            Owner = resolvedUser,
                            Participants = null,
                            Schedule = null,
                        },
                    });

                // A null response does nothing. An error string goes to ShowErrorMessage, and a
                // response without a room is reported as the timeout case.
                if (response != null) {
                    Log.Information($"Received conference response");

                    if (!string.IsNullOrEmpty(response.Error)) {
                        ShowErrorMessage(response.Error, isNew, hWnd);
                    } else {
                        if (string.IsNullOrWhiteSpace(response.Conference.Room)) {
                            ShowErrorMessage("timeout", isNew, hWnd);
                            return; // it'll be our first response
                        }

                        if (isNew) {
                            // Writing the location in the exact form parsed above means later
                            // events for this item find the room and PIN, so isNew is false and
                            // the body text is not appended a second time.
                            item.Location = $"Talrira Collaboration: {response.Conference.Room}:{response.Conference.Pin}";
                            AppendConferenceText_Collaboration(item, response.Conference, response.DialInNumbers, response.Language);
                        }
                    }
                }
            }
            catch (Exception e) {
                Log.Error($"{e}");
            }
        }

        // Xbees operations
        #region Xbees events

        // rfc4122 v4
        public static string UuidV4()
        {
            // Each '0', '1' or '8' in the template becomes a random hex digit and every other
            // character is copied, which keeps the hyphens and the version digit 4; one byte per
            // digit comes from a cryptographic generator.
            var template = "10000000-1000-4000-8000-100000000000";
            var d = new byte[1];
            var sb = new System.Text.StringBuilder(template.Length);
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                foreach (char c in template)
                {
                    if (c == '1' || c == '0' || c == '8')
                    {
                        int x = c - '0';
                        rng.GetBytes(d);
                        // By C# precedence this is x ^ (d[0] & (15 >> (x / 4))): for '0' and '1'
                        // the mask is 15, giving any digit 0 to f, and for '8' the mask is 3,
                        // giving 8, 9, a or b, the RFC 4122 variant digit.
                        int n = x ^ d[0] & 15 >> x / 4;
                        sb.Append(n.ToString("x"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            return sb.ToString();
        }

        public static string GenerateUniqueChannelId()
        {
            // Keeps the first 32 of the 36 characters, which still include the four hyphens, so
            // the last group holds 8 of its 12 hex digits. The id contains no ':' and so parses
            // back from the location as a single part.
            return UuidV4().Substring(0, 32);
        }

        /// <summary>
        /// A fresh channel id goes into the location as "handle: id" and the join text is appended;
        /// HandleAppointmentSent_Xbees later reads the id back from that location.
        /// </summary>
        static void HandleAppointmentCreate_Xbees(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            try {
                var channelId = GenerateUniqueChannelId();
                var handle = "x-bees";

                // This choice must match the one in HandleAppointmentSent_Xbees, which accepts the
                // location only when its first part equals the handle exactly;
                // AppendConferenceText_Xbees uses a different label for the same mode, but only as
                // body text.
                if (ThisAddIn.IsCollaboration7()) {
                    handle = "Talrira Collaboration 7";
                } else if (ThisAddIn.IsXhoppers()) {
                    handle = "x-hoppers";
                }

                item.Location = $"{handle}: {channelId}";

                AppendConferenceText_Xbees(item, channelId);
            }
            catch (Exception e) {
                Log.Error($"{e}");
            }
        }

        static void HandleAppointmentSent_Xbees(Microsoft.Office.Interop.Outlook.AppointmentItem item)
        {
            var meetingStatus = item.MeetingStatus;
            Log.Information($"Sent meeting status: {meetingStatus}");

            // Any status other than olMeeting returns without a request.
            if (meetingStatus != OlMeetingStatus.olMeeting) {
                return;
            }

            try {
                var ownEmails = new List<string>();
                // Collects the user's own address from every configured account, resolving
                // Exchange entries to their primary SMTP address, so those addresses can be taken
                // out of the member list below.
                foreach (var accountObj in Globals.ThisAddIn.Application.Session.Accounts) {
                    var account = (Account)accountObj;
                    var currentUser = account.CurrentUser;
                    var resolvedUser = currentUser.AddressEntry.Type.ToUpper() == "EX" ? currentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress : currentUser.Address;
                    ownEmails.Add(resolvedUser);
                }

                var channelId = "";
                // For example, a location whose two parts trim to the handle and abc gives
                // channelId abc. Any other shape, such as a different handle or a third
                // colon-separated part, leaves it empty and nothing is sent.
                var parts = item.Location.Split(':');
                for (int i = 0; i < parts.Length; ++i) {
                    parts[i] = parts[i].Trim();
                }

                var handle = "x-bees";
                if (ThisAddIn.IsCollaboration7()) {
                    handle = "Talrira Collaboration 7";
                } else if (ThisAddIn.IsXhoppers()) {
                    handle = "x-hoppers";
                }

                if (parts.Length == 2 && parts[0] == handle) {
                    channelId = parts[1];
                }
                if (string.IsNullOrWhiteSpace(channelId)) {
                    Log.Error($"Invalid channel id: location was '{item.Location}'");
                    return;
                }

                // Addresses are resolved by entry type: Exchange users to their primary SMTP
                // address, SMTP entries as they are, and contacts to the first non-empty of their
                // three email fields. Other entry types give no address, and values without '@'
                // are dropped. The set uses the default case-sensitive comparer, so duplicates and
                // own addresses match only when spelled with the same case.
                var emails = new HashSet<string>();
                foreach (Recipient recipient in item.Recipients) {
                    string email = null;
                    if(recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry) {
                        var exchangeUser = recipient.AddressEntry.GetExchangeUser();
                        if (exchangeUser != null) {
                            email = exchangeUser.PrimarySmtpAddress;
                        }
                    } else if(recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olSmtpAddressEntry) {
                        email = recipient.AddressEntry.Address;
                    } else if (recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olOutlookContactAddressEntry) {
                        var contact = recipient.AddressEntry.GetContact();
                        if (contact != null) {
                            email = contact.Email1Address;
                            if (string.IsNullOrEmpty(email)) {
                                email = contact.Email2Address;
                            }
                            if (string.IsNullOrEmpty(email)) {
                                email = contact.Email3Address;
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(email) && email.Contains('@')) {
                        Log.Information($"Adding recipient: {email}");
                        emails.Add(email);
                    }
                }
                // Takes the user's own addresses out so the organizer is not sent as a member.
                foreach (var email in ownEmails) {
                    emails.Remove(email);
                }

                Log.Information(@"Sending conference request (x-bees)");
                // ResponseCallback is null and the return value is not used, so the outcome is not
                // reported back; an empty subject is sent as a fixed title.
                ThisAddIn.Service.SendConferenceRequest_Xbees(new ConferenceRequest_Xbees() { 
                    ResponseCallback = null,
                    ChannelId = channelId,
                    Subject = string.IsNullOrEmpty(item.Subject) ? "Outlook Meeting" : item.Subject,
                    Members = emails.ToList()
                });
            } catch (Exception e) {
                Log.Error($"{e}");
            }
        }

        #endregion

        public static void OnAppointmentChanged(Microsoft.Office.Interop.Outlook.AppointmentItem appointment)
        {
            // Mode checks run in order, so IsCollaboration6 takes precedence over IsXbeesBased,
            // and handler exceptions are logged, never rethrown.
            try {
                if (ThisAddIn.IsCollaboration6()) { // *UC-Suite
                    HandleAppointmentChanged_Collaboration(appointment);
                } else if (ThisAddIn.IsXbeesBased()) { // *Xbees
                }
            }
            catch (Exception e) {
                Log.Error($"Exception in Appointment change handler: {e}");
            }
        }
        public static void OnAppointmentCreated(Microsoft.Office.Interop.Outlook.AppointmentItem appointment)
        {
            try {
                // In the Collaboration6 branch, create, change and send all run the same handler;
                // its subject comparison keeps an unchanged subject from producing a second
                // request.
                if (ThisAddIn.IsCollaboration6()) { // *UC-Suite
                    HandleAppointmentChanged_Collaboration(appointment);
                } else if (ThisAddIn.IsXbeesBased()) { // *Xbees
                    HandleAppointmentCreate_Xbees(appointment);
                }
            }
            catch (Exception e) {
                Log.Error($"Exception in Appointment create handler: {e}");
            }
        }
        public static void OnAppointmentSent(Microsoft.Office.Interop.Outlook.AppointmentItem appointment)
        {
            try {
                if (ThisAddIn.IsCollaboration6()) { // *UC-Suite
                    HandleAppointmentChanged_Collaboration(appointment);
                } else if (ThisAddIn.IsXbeesBased()) { // *Xbees
                    // In the Xbees-based branch, sending is when the channel id and member list go
                    // to the service; creation only wrote the location and body.
                    HandleAppointmentSent_Xbees(appointment);
                }
            }
            catch (Exception e) {
                Log.Error($"Exception in Appointment send handler: {e}");
            }
        }
        public static void OnAppointmentInspectorClosed(Microsoft.Office.Interop.Outlook.AppointmentItem appointment)
        {
            // Only logs; the appointment's entry in meetingItems stays registered after its
            // inspector closes.
            Log.Information($"Appointment inspector closed: '{appointment.EntryID}'");
        }
        #endregion
        #region Utils

        /// <summary>
        /// Starts a new thread in the single-threaded apartment, as Outlook and Word COM objects
        /// expect, and does not wait for it. Exceptions inside the action are logged by message
        /// only, and failures to create or start the thread are logged separately.
        /// </summary>
        static void RunInThread(Action function)
        {
            try {
                System.Threading.Thread t = new System.Threading.Thread(() => {
                    try {
                        function();
                    } catch (Exception e) {
                        Log.Error($"Couldn't run action: " + e.Message);
                    }
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
            } catch (Exception e) {
                Log.Error($"Couldn't run async action: " + e.Message);
            }
        }
        #endregion
    }
}
