/*
 * Passes Microsoft Teams presence into the application through the Office UC COM interfaces, and
 * edits the IM Providers\Teams registry entries. Setting IsEnabled starts or stops a background
 * STA worker thread. While it is not connected, that thread tries ConnectToTeams every
 * ConnectInterval seconds; while connected, it runs Update every FetchInterval seconds. Callers
 * queue addresses through AddLookups, RemoveLookups and ClearLookups under lookupsLock_, and
 * Update drains those queues. Lookup results and contact-change events collect in
 * updatedContacts_, which ProcessContactUpdates compares with contacts_ before handing them to
 * Model. The registry methods install, reference-count and restore proxy values, and
 * CheckTeamsCoexist reads them back.
 */
using Microsoft.Office.Uc;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LansaTia
{
   #region MsTeams

   public static partial class MsTeams
   {
      #region Data

      /// <summary>
      /// Snapshot returned by GetImProviderSettings. UpAndRunning ends true only when the registry
      /// value is 2 and a matching process named teams is running.
      /// </summary>
      public class ImProviderSettings
      {
         public bool UpAndRunning { get; set; }
         public int ProcessId { get; set; }
         public string ClassId { get; set; }
      }

      /// <summary>
      /// One contact's presence snapshot, keyed by Uri. The same type holds both the current state
      /// in contacts_ and a pending update in updatedContacts_.
      /// </summary>
      public class ContactData
      {
         // normalization
         public void Normalize()
         {
            // Trimming and lower-casing the email lets it match lookup addresses, which AddLookups
            // normalizes the same way. A null email stays null.
            if (Email != null)
               Email = Email.Trim().ToLower();
         }

         public ContactData()
         {
            // Lookups starts as an empty list rather than null, so ProcessAddedLookups and
            // ProcessContactUpdates can Add to it without a check.
            Lookups = new List<string>();
            DisplayName = null;
            LocationName = null;
            IsNew = false;
         }

         // compare
         public bool CompareEqual(ContactData other)
         {
            // Compares the COM Contact reference and the presence fields. Lookups and IsNew are
            // not compared, so a change in lookups alone does not count as a difference in
            // ProcessContactUpdates. Throws if other is null.
            return
               Contact == other.Contact &&
               Uri == other.Uri &&
               Email == other.Email &&
               Availability == other.Availability &&
               DisplayName == other.DisplayName &&
               LocationName == other.LocationName;
         }

         // synchronously fills contact info
         public void FillWith(Contact contact)
         {
            // One batch call fetches four fields. Keys and Values are parallel arrays, so index i
            // pairs a type with its value. A field the batch does not return keeps its earlier
            // value, which is null or default on a new instance.
            Contact = contact;
            Uri = contact.Uri;
            ContactInformationDictionary infoDictionary =
            contact.BatchGetContactInformation(new[]
            {
               ContactInformationType.ucPresencePrimaryEmailAddress,
               ContactInformationType.ucPresenceAvailability,
               ContactInformationType.ucPresenceDisplayName,
               ContactInformationType.ucPresenceLocationName
            });
            ContactInformationType[] keys = infoDictionary.Keys;
            object[] values = infoDictionary.Values;
            for (int i = 0; i < keys.Length; ++i)
            {
               // The email test stands outside the else-if chain. Each key equals only one type,
               // so this gives the same result as a single chain.
               if (keys[i] == ContactInformationType.ucPresencePrimaryEmailAddress)
                  Email = (string)values[i];
               if (keys[i] == ContactInformationType.ucPresenceAvailability)
                  Availability = (ContactAvailability)values[i];
               else if (keys[i] == ContactInformationType.ucPresenceDisplayName)
                  DisplayName = (string)values[i];
               else if (keys[i] == ContactInformationType.ucPresenceLocationName)
                  LocationName = (string)values[i];
            }
         }

         // data
         public Contact Contact { get; set; }
         public string Uri { get; set; }
         public string Email { get; set; }
         public ContactAvailability Availability { get; set; }
         public string DisplayName { get; set; }
         public string LocationName { get; set; }
         public List<string> Lookups { get; set; }
         public bool IsNew { get; set; }
      }

      /// <summary>
      /// Callback sink for BeginLookup, wrapped in ContactManager_InvokeCallback by
      /// ProcessAddedLookups. Only OnLookup does any work; every other callback is empty.
      /// ProcessAddedLookups compares Contacts.Count with the number of requests to tell when all
      /// results have arrived.
      /// </summary>
      public class LookupAccumulator : _IContactsAndGroupsCallback
      {
         public LookupAccumulator()
         {
            Contacts = new List<Contact>();
         }
         public void OnAddCustomGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
         }

         public void OnAddDistributionGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
         }

         public void OnRemoveContactFromAllGroups(ContactManager source, AsynchronousOperation asyncOperation)
         {
         }

         public void OnRemoveGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
         }

         public void OnSearch(ContactManager source, SearchResults searchResults, AsynchronousOperation asyncOperation)
         {
         }

         public void OnLookup(ContactManager source, object lookupResult, AsynchronousOperation asyncOperation)
         {
            // The result is cast straight to Contact, so a result of any other type throws inside
            // the callback and is not added.
            Contact contact = (Contact)lookupResult;
            Log.Verbose("on Teams lookup: {0}", contact.Uri);
            Contacts.Add(contact);
         }

         public List<Contact> Contacts { get; set; }
      }
      #endregion

      #region Registry constants

      /// <summary>
      /// Class id wrapped in braces. Registry GUID values are upper-cased before they are compared
      /// with this string; the string itself is not.
      /// </summary>
      private static String ImClassGuid = String.Format("{{{0}}}", IMOfficeIntegration.ClassId);

      #endregion

      #region Worker thread

      /// <summary>
      /// The single worker thread. Only Enable creates or replaces it.
      /// </summary>
      private static Thread workerThread_ = null;

      #endregion

      #region Members

      /// <summary>
      /// Version string passed to GetAuthenticationInfo in IsConnected.
      /// </summary>
      private const string OfficeVersion = "15.0.0.0";
      /// <summary>
      /// Loop condition of WorkerThread. Enable sets it, and the worker clears it when it exits or
      /// when DisconnectFromTeams throws.
      /// </summary>
      private static bool isEnabled_ = false;
      private static UCOfficeIntegration teamsIntegration_ = null;
      private static LyncClient lyncClient_ = null;
      private static ContactManager contactManager_ = null;

      /// <summary>
      /// CleanupTeams removes the local user contact from index 1. Index 0 receives every newly
      /// looked-up contact in ProcessAddedLookups.
      /// </summary>
      private static List<ContactSubscription> subscriptions_ = null;
      private static Contact localUserContact_ = null;
      /// <summary>
      /// Fields requested on each Subscribe call made for a new contact in ProcessAddedLookups.
      /// </summary>
      private static ContactInformationType[] subscriptionInfo_ = new ContactInformationType[] {
         ContactInformationType.ucPresenceAvailability,
         ContactInformationType.ucPresenceLocationName,
         ContactInformationType.ucPresenceTimeZone,
         ContactInformationType.ucPresenceTimeZoneBias,
         ContactInformationType.ucPresenceMeetingSubject,
         ContactInformationType.ucPresenceMeetingLocation,
         ContactInformationType.ucPresenceActivityId,
         ContactInformationType.ucPresenceIdleStartTime,
         ContactInformationType.ucPresenceDisplayName,
         ContactInformationType.ucPresenceInstantMessageAddresses,
         ContactInformationType.ucPresencePrimaryEmailAddress,
         ContactInformationType.ucPresenceCustomActivity,
         ContactInformationType.ucPresenceHomePageUrl,
         ContactInformationType.ucPresenceDefaultNoteType,
         ContactInformationType.ucPresencePersonalNote,
         ContactInformationType.ucPresenceOutOfficeNote,
         ContactInformationType.ucPresenceSourceNetwork,
         ContactInformationType.ucPresenceContactEndpoints,
         ContactInformationType.ucPresenceCapabilityString,
         ContactInformationType.ucPresenceTitle,
         ContactInformationType.ucPresenceCompany,
         ContactInformationType.ucPresenceDepartment,
         ContactInformationType.ucPresenceOffice,
         ContactInformationType.ucPresenceCurrentCalendarState,
         ContactInformationType.ucPresenceNextCalendarState,
         ContactInformationType.ucPresenceNextCalendarStateStartTime,
         ContactInformationType.ucPresenceIconUrl,
         ContactInformationType.ucPresencePhoto,
         ContactInformationType.ucPresenceDescription,
         ContactInformationType.ucPresenceContactType,
         ContactInformationType.ucPresenceAttributionString,
         ContactInformationType.ucPresenceFirstName,
         ContactInformationType.ucPresenceLastName
      };
      /// <summary>
      /// Current contacts keyed by Uri. ProcessContactUpdates writes to it and CleanupTeams
      /// releases and clears it.
      /// </summary>
      private static Dictionary<String, ContactData> contacts_ = new Dictionary<string, ContactData>();
      /// <summary>
      /// Pending snapshots keyed by Uri, filled by lookup results and by change events. Each
      /// ProcessContactUpdates pass hands them to the model and clears the map.
      /// </summary>
      private static Dictionary<String, ContactData> updatedContacts_ = new Dictionary<string, ContactData>();
      /// <summary>
      /// Maps a normalized address to the Uri of the contact it resolved to. It is guarded by
      /// lookupsLock_.
      /// </summary>
      private static Dictionary<String, String> lookups_ = new Dictionary<string, string>();
      /// <summary>
      /// Queue of addresses to look up. Public callers fill it and ProcessAddedLookups drains it,
      /// both under lookupsLock_.
      /// </summary>
      private static List<String> addedLookups_ = new List<String>();
      private static List<String> removedLookups_ = new List<String>();

      /// <summary>
      /// Guards lookups_, addedLookups_ and removedLookups_ between caller threads and the worker.
      /// </summary>
      private static readonly  object lookupsLock_ = new object();
      #endregion

      #region Constants

      /// <summary>
      /// Seconds between Update passes while connected. ConnectInterval is the number of seconds
      /// between connection attempts.
      /// </summary>
      private const double FetchInterval = 3.0;
      private const double ConnectInterval = 10.0;

      #endregion

      #region Public interface

      /// <summary>
      /// Setting the current value again does nothing. Any other value stops the worker, and
      /// setting true then starts a new one.
      /// </summary>
      public static bool IsEnabled
      {
         get { return isEnabled_; }
         set { Enable(value); }
      }

      public static void AddLookups(List<String> lookups)
      {
         lock (lookupsLock_)
         {
            foreach(string lookup in lookups)
            {
               string trimmedLookup = lookup.Trim().ToLower();
               // Only duplicates in the pending queue are dropped. An address already mapped in
               // lookups_ is queued again and looked up again.
               if (!addedLookups_.Contains(trimmedLookup))
               {
                  Log.Information("adding Teams lookup '{0}'", trimmedLookup);

                  addedLookups_.Add(trimmedLookup);
               }
            }
         }
      }

      public static void RemoveLookups(List<String> lookups)
      {
         lock (lookupsLock_)
         {
            foreach(string lookup in lookups)
            {
               // Normalized the same way as additions, so the address matches the keys of
               // lookups_.
               string trimmedLookup = lookup.Trim().ToLower();
               if (!removedLookups_.Contains(trimmedLookup))
               {
                  Log.Information("removing Teams lookup '{0}'", trimmedLookup);

                  removedLookups_.Add(trimmedLookup);
               }
            }
         }
      }

      public static void ClearLookups()
      {
         lock (lookupsLock_)
         {
            Log.Information("clearing all Teams lookups");

            // Every mapped address is queued for removal instead of lookups_ being cleared here,
            // so the change happens on the worker's next Update. Pending additions stay queued.
            removedLookups_.AddRange(lookups_.Keys);
         }
      }
      #endregion

      #region Implementation

      /// <summary>
      /// Returns true only when HKCU DefaultIMApp is exactly "Teams" and every HKLM Teams provider
      /// key found has GUID equal to ImClassGuid. With no keys found, 0 &lt; 0 is false, so it
      /// returns true. Example: two keys found, one carrying the proxy GUID, gives proxyCount 1
      /// &lt; teamsCount 2, so false.
      /// </summary>
      public static bool CheckTeamsCoexist()
      {
         string imApp = "";
         try
         {
            // teams is the default provider
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\IM Providers", false);
            // If the subkey is missing, key is null and the call throws. The catch logs it, imApp
            // stays "", and the method returns false.
            imApp =  key.GetValue("DefaultIMApp", "").ToString();
            key.Close();
         }
         catch (Exception e)
         {
            Log.Error("couldn't access registry key 'HKCU\\Software\\IM Providers', exception: {0}", e.Message);
         }

         if (imApp != "Teams")
            return false;

         // check the system wide settings
         string[] imKeys = new string[]
         {
            @"Software\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\IM Providers\Teams",
            @"Software\IM Providers\Teams",
         };
         List<RegistryKey> keys = new List<RegistryKey>();
         foreach(string imKey in imKeys)
         {
            // try 32 bit first
            try
            {
               // OpenSubKey returns null for a missing key. The null is still added and skipped
               // later. In a 64-bit process the default view is also the 64-bit view, so one key
               // can be listed twice and counted in both tallies.
               keys.Add(Registry.LocalMachine.OpenSubKey(imKey, false));
            }
            catch(Exception) { }

            // try 64 bit
            if (Environment.Is64BitOperatingSystem)
            {
               try
               {
                  keys.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(imKey, false));
               }
               catch (Exception) { }
            }
         }

         int teamsCount = 0, proxyCount = 0;

         foreach(RegistryKey key in keys)
         {
            if (key != null)
            {
               teamsCount++;

               // check if already installed

               string oldGuid = "";
               try
               {
                  // A missing GUID value returns the "" default, so the comparison below gets an
                  // empty string.
                  oldGuid = key.GetValue("GUID", oldGuid).ToString();
               }
               catch (Exception) { }

               if (oldGuid == null)
                  oldGuid = "";

               bool proxyInstalled = oldGuid.ToUpper() == ImClassGuid;
               Log.Verbose("{0} record at {1}{2}", proxyInstalled ? "proxy" : "Teams", key.Name, key.View == RegistryView.Registry64 ? " (64bit)" : "");

               if (proxyInstalled)
                  proxyCount++;

               try
               {
                  key.Close();
               }
               catch (Exception) { }
            }
         }

         Log.Verbose("teams records - {0}, proxy records - {1}", teamsCount, proxyCount);

         // One key not pointing at the proxy is enough to report that the two do not coexist.
         if (proxyCount < teamsCount)
            return false;
         return true;
      }

      /// <summary>
      /// For each HKLM Teams key opened writable in each registry view, a GUID that differs from
      /// ImClassGuid is saved to OldGUID and then replaced. A ProcessName other than LansaTia.exe
      /// is saved to OldProcessName and then replaced. ProxyCount goes up by one each time, so
      /// repeated setups are counted and CleanProxyRegistry can undo them one by one. A key that
      /// cannot be opened is logged as error and skipped.
      /// </summary>
      public static void SetupProxyRegistry()
      {
         // update or set missing registry settings
         string[] imKeys = new string[]
         {
            @"Software\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\IM Providers\Teams",
            @"Software\IM Providers\Teams"
         };
         List<RegistryKey> keys = new List<RegistryKey>();
         foreach(string imKey in imKeys)
         {
            // open key read/write 32 bit
            bool error = false;
            string log = string.Format("checking registry key {0}...", imKey);
            try
            {
               keys.Add(Registry.LocalMachine.OpenSubKey(imKey, true));
            }
            catch (Exception)
            {
               error = true;
            }

            // error is tested first, so keys.Last() is not evaluated after a throw. In that case
            // nothing was added, and the list may even be empty.
            log += error || keys.Last() == null ? "error" : "ok";
            Log.Information("{0}" , log);

            // open key read/write 64 bit
            if (Environment.Is64BitOperatingSystem)
            {
               error = false;
               log = string.Format("checking registry key {0} (64bit)...", imKey);
               try
               {
                  keys.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(imKey, true));
               }
               catch (Exception)
               {
                  error = true;
               }
               log += error || keys.Last() == null ? "error" : "ok";
               Log.Information("{0}", log);
            }
         }

         foreach(RegistryKey key in keys)
         {
            if (key != null)
            {
               Log.Information("accessing key {0}{1}", key.Name, key.View == RegistryView.Registry64 ? " (64bit)" : "");

               // check if already installed
               string oldGuid = "";
               try
               {
                  oldGuid = key.GetValue("GUID", oldGuid).ToString();
               }
               catch (Exception) { }

               // A missing or empty GUID is left alone. A key already pointing at the proxy keeps
               // its saved OldGUID, so a repeat setup does not overwrite the original with
               // ImClassGuid.
               if (!string.IsNullOrEmpty(oldGuid) && oldGuid.ToUpper() != ImClassGuid)
               {
                  Log.Information("setting GUID values");

                  try
                  {
                     key.SetValue("OldGUID", oldGuid);
                     key.SetValue("GUID", ImClassGuid);
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't set GUID values: {0}", e.Message);
                  }
               }

               string oldProcessName = "";
               try
               {
                  oldProcessName = key.GetValue("ProcessName", oldProcessName).ToString();
               }
               catch (Exception) { }

               // Same guard for the process name: OldProcessName only ever holds a name other than
               // LansaTia.exe.
               if (!string.IsNullOrEmpty(oldProcessName) && oldProcessName != "LansaTia.exe")
               {
                  Log.Information("setting ProcessName values");
                  try
                  {
                     key.SetValue("OldProcessName", oldProcessName);
                     key.SetValue("ProcessName", "LansaTia.exe");
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't set ProcessName values: {0}", e.Message);
                  }
               }

               int count = 0;
               try
               {
                  // A missing ProxyCount reads as the default 0, so it becomes 1; an existing 2
                  // becomes 3. If the value is not a DWORD, the cast throws, count stays 0, and 0
                  // is written.
                  count = (Int32)key.GetValue("ProxyCount", count) + 1;
               }
               catch (Exception e)
               {
                  Log.Error("couldn't get ProxyCount value: {0}", e.Message);
               }

               Log.Information("setting ProxyCount to {0}", count);

               try
               {
                  key.SetValue("ProxyCount", count);
                  key.Close();
               }
               catch (Exception e)
               {
                  Log.Error("couldn't set ProxyCount value: {0}", e.Message);
               }
            }
         }
      }

      /// <summary>
      /// Reverses SetupProxyRegistry on each HKLM Teams key. A ProxyCount above 1 is only
      /// decremented. At 1 or missing, ProxyCount is deleted, and GUID and ProcessName are restored
      /// from OldGUID and OldProcessName when they still point at the proxy. Example: ProxyCount 3
      /// becomes 2 with nothing else changed; ProxyCount 1 is deleted and the originals are
      /// restored.
      /// </summary>
      public static void CleanProxyRegistry()
      {
         // update or delete registry settings
         string[] imKeys = new string[]
         {
            @"Software\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\IM Providers\Teams",
            @"Software\IM Providers\Teams"
         };
         List<RegistryKey> keys = new List<RegistryKey>();
         foreach(string imKey in imKeys)
         {
            // open key read/write 32 bit
            bool error = false;
            string log = string.Format("checking registry key {0}...", imKey);
            try
            {
               keys.Add(Registry.LocalMachine.OpenSubKey(imKey, true));
            }
            catch (Exception)
            {
               error = true;
            }

            log += error || keys.Last() == null ? "error" : "ok";
            Log.Information("{0}", log);

            // open key read/write 64 bit
            if (Environment.Is64BitOperatingSystem)
            {
               error = false;
               log = string.Format("checking registry key {0} (64bit)...", imKey);
               try
               {
                  keys.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(imKey, true));
               }
               catch (Exception)
               {
                  error = true;
               }
               log += error || keys.Last() == null ? "error" : "ok";
               Log.Information("{0}", log);
            }
         }

         foreach (RegistryKey key in keys)
         {
            if (key != null)
            {
               Log.Information("accessing key {0}{1}", key.Name, key.View == RegistryView.Registry64 ? " (64bit)" : "");

               // get proxy count
               int count = 0;
               try
               {
                  // A missing ProxyCount reads as 0 and takes the delete-and-restore path below.
                  count = (Int32)key.GetValue("ProxyCount", count);
               }
               catch (Exception) { }

               Log.Information("ProxyCount is {0}", count);

               if (count > 1)
               {
                  // just decrement the count
                  Log.Information("setting ProxyCount to {0}", count);

                  try
                  {
                     // Both branches continue, so a key still counted by other setups keeps its
                     // proxy GUID and process name.
                     key.SetValue("ProxyCount", count - 1);
                     key.Close();
                     continue;
                  }
                  catch(Exception e)
                  {
                     Log.Error("couldn't set ProxyCount value: {0}", e.Message);
                     continue;
                  }
               }

               // delete proxy count
               Log.Information("deleting ProxyCount value");
               try
               {
                  key.DeleteValue("ProxyCount", false);
               }
               catch(Exception e)
               {
                  Log.Error("couldn't delete ProxyCount value: {0}", e.Message);
               }

               // check if need to restore
               string guid = "";
               try
               {
                  guid = key.GetValue("GUID", guid).ToString();
               }
               catch (Exception) { }

               // Restored only while GUID still equals ImClassGuid. A key whose GUID was changed
               // since setup is left as it is.
               if (guid.ToUpper() == ImClassGuid)
               {
                  // Fixed fallback written as GUID when OldGUID is absent.
                  string oldGuid = "{00425F68-FFC1-445F-8EDF-EF78B84BA1C7}";
                  try
                  {
                     oldGuid = key.GetValue("OldGUID", oldGuid).ToString();
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't get OldGUID value: {0}", e.Message);
                  }

                  Log.Information("restoring old GUID '{0}'", oldGuid);
                  try
                  {
                     key.SetValue("GUID", oldGuid);
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't set GUID value: {0}", e.Message);
                  }
                  try
                  {
                     key.DeleteValue("OldGUID", false);
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't delete OldGUID value: {0}", e.Message);
                  }
               }

               // check if need to restore
               string oldImProcess = "";
               try
               {
                  oldImProcess = key.GetValue("ProcessName", oldImProcess).ToString();
               }
               catch (Exception) { }

               // Same rule for the process name: it is restored only while it still names
               // LansaTia.exe, with Teams.exe as the fallback.
               if (oldImProcess == "LansaTia.exe")
               {
                  string oldName = "Teams.exe";
                  try
                  {
                     oldName = key.GetValue("OldProcessName", oldName).ToString();
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't get OldProcessName value: {0}", e.Message);
                  }

                  Log.Information("restoring old ProcessName '{0}'", oldName);
                  try
                  {
                     key.SetValue("ProcessName", oldName);
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't set ProcessName value: {0}", e.Message);
                  }
                  try
                  {
                     key.DeleteValue("OldProcessName", false);
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't delete OldProcessName value: {0}", e.Message);
                  }
               }

               try
               {
                  key.Close();
               }
               catch (Exception) { }
            }
         }
      }

      /// <summary>
      /// Reads UpAndRunning and ProcessId from the HKCU Teams provider key. When CheckTeamsCoexist
      /// is true, any process named teams counts; otherwise only the process whose id matches
      /// ProcessId counts. A missing key makes key null, the read throws, and the defaults (false,
      /// 0) are returned.
      /// </summary>
      private static ImProviderSettings GetImProviderSettings()
      {
         bool checkProcessId = CheckTeamsCoexist();

         ImProviderSettings newSettings = new ImProviderSettings();

         // read the proxy IM Provider setup
         string imKey = @"Software\IM Providers\Teams";

         RegistryKey key = null;
         try
         {
            // check if Teams is running
            Log.Debug("checking UpAndRunning status of the Teams app");

            key = Registry.CurrentUser.OpenSubKey(imKey);
            // Only a stored value of exactly 2 counts as running. The int casts need DWORD values
            // and throw otherwise.
            newSettings.UpAndRunning = (int)key.GetValue("UpAndRunning", 0) == 2;
            newSettings.ProcessId = (int)key.GetValue("ProcessId", 0);
            key.Close();

            bool found = false;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
               // When checkProcessId is true, the stored ProcessId is ignored.
               if (checkProcessId || p.Id == newSettings.ProcessId)
               {
                  if (p.ProcessName.ToLower() == "teams")
                     found = true;
               }
            }
            if (!found)
               newSettings.UpAndRunning = false;
         }
         catch (Exception e)
         {
            Log.Debug("couldn't check for Teams UpAndRunning status, exception: {0}", e.Message);
         }

         return newSettings;
      }
      #endregion

      #region Accessors

      /// <summary>
      /// Called on every pass of the worker loop. It counts as connected only if
      /// GetAuthenticationInfo returns exactly "&lt;authenticationinfo&gt;". A null integration or
      /// a thrown exception means not connected.
      /// </summary>
      private static bool IsConnected()
      {
         // check connection by querying Teams
         if (teamsIntegration_ != null)
         {
            string authInfo = "";
            try
            {
               authInfo = teamsIntegration_.GetAuthenticationInfo(OfficeVersion);
            }
            catch (Exception e)
            {
               Log.Debug("couldn't authentication info, exception: {0}", e.Message);
            }
            return authInfo == "<authenticationinfo>";
         }
         return false;
      }

      #endregion

      #region Teams related

      private static void DisconnectFromTeams()
      {
         CleanupTeams();
      }

      /// <summary>
      /// Releases the COM objects in turn: contacts, the local user contact (after removing it from
      /// subscription 1), subscriptions, contact manager, client, then integration. Each release
      /// has its own try, so one failure does not stop the rest. Every field ends null, so
      /// IsConnected turns false and the next connection starts fresh. lookups_ and
      /// updatedContacts_ are not cleared.
      /// </summary>
      private static void CleanupTeams()
      {
         // warn about contacts that were not released
         if (contacts_.Count > 0)
            Log.Warning("{0} unreleased Teams contacts", contacts_.Count);

         // release the contacts we have saved
         foreach (var contactData in contacts_.Values)
         {
            if (contactData.Contact != null)
            {
               try
               {
                  Marshal.ReleaseComObject(contactData.Contact);
               }
               catch (Exception) { }
            }
            // Contact is cleared before contacts_.Clear so entries still referenced elsewhere do
            // not hold a released COM object.
            contactData.Contact = null;
         }
         contacts_.Clear();

         // detach the local contact
         if (localUserContact_ != null)
         {
            // detach the subscription
            if (subscriptions_ != null && subscriptions_.Count > 1)
            {
               try
               {
                  subscriptions_[1].RemoveContact(localUserContact_);
               }
               catch (Exception) { }
            }

            // release the contact object
            try
            {
               Marshal.ReleaseComObject(localUserContact_);
            }
            catch (Exception) { }
         }
         localUserContact_ = null;

         // cleanup local data objects
         if (subscriptions_ != null)
         {
            foreach (ContactSubscription contactSubscription in subscriptions_)
            {
               try
               {
                  Marshal.ReleaseComObject(contactSubscription);
               }
               catch (Exception) { }
            }
            subscriptions_.Clear();
         }
         subscriptions_ = null;

         // release the ContactManager
         if (contactManager_ != null)
         {
            try
            {
               Marshal.ReleaseComObject(contactManager_);
            }
            catch (Exception) { }
         }
         contactManager_ = null;

         // release the LyncClient
         if (lyncClient_ != null)
         {
            try
            {
               Marshal.ReleaseComObject(lyncClient_);
            }
            catch (Exception) { }
         }
         lyncClient_ = null;

         // release the teams connection
         if (teamsIntegration_ != null)
         {
            try
            {
               Marshal.ReleaseComObject(teamsIntegration_);
            }
            catch (Exception) { }
         }
         teamsIntegration_ = null;
      }

      /// <summary>
      /// Handler attached to each new contact in ProcessAddedLookups. It ignores eventData and
      /// takes a fresh FillWith snapshot, then queues it by Uri. A later event for the same Uri
      /// before the next Update replaces this one. Its Lookups start empty and are merged from
      /// contacts_ in ProcessContactUpdates.
      /// </summary>
      private static void OnContactInformationChanged(Contact eventSource, ContactInformationChangedEventData eventData)
      {
         string uri = eventSource.Uri;

         ContactData contactData = new ContactData();
         contactData.FillWith(eventSource);
         // With IsNew false, ProcessContactUpdates drops the snapshot as a zombie when its Uri is
         // not in contacts_.
         contactData.IsNew = false;

         contactData.Normalize();

         updatedContacts_[contactData.Uri] = contactData;

         Log.Debug("contact '{0}' information changed {1}", uri, contactData.Availability.ToString());
      }

      /// <summary>
      /// For each pending Uri, snapshots that are neither new nor known are skipped. The rest are
      /// applied when the contact is unknown, new, or has different fields: old lookups are merged
      /// in and unmapped addresses are mapped to the Uri. Example: a known contact with Lookups [a]
      /// whose availability changed gets Lookups [a], a stays mapped, and contacts_ is replaced.
      /// </summary>
      private static void ProcessContactUpdates()
      {
         // apply the updates
         foreach(string uri in updatedContacts_.Keys)
         {
            ContactData contactData = updatedContacts_[uri];

            // zombie contact?
            if (!contactData.IsNew && !contacts_.ContainsKey(uri))
            {
               Log.Warning("contact '{0}' is a zombie contact", uri);
               continue;
            }

            bool documented = contacts_.ContainsKey(uri);

            // update is needed?
            if (!documented || contactData.IsNew || !contacts_[uri].CompareEqual(contactData))
            {
               // update the current info
               Log.Information("updating Teams contact '{0}' {1}" , uri, updatedContacts_[uri].Availability.ToString());

               // accumulate lookups
               List<String> accLookups = updatedContacts_[uri].Lookups;
               // Without this merge, storing an event snapshot, whose Lookups are empty, would
               // lose the addresses gathered before.
               if (documented)
               {
                  foreach (string lookup in contacts_[uri].Lookups)
                  {
                     if (!accLookups.Contains(lookup))
                        accLookups.Add(lookup);
                  }
               }

               // add/update the lookup address
               lock (lookupsLock_)
               {
                  foreach (string lookup in accLookups)
                  {
                     // An address already mapped, even to a different Uri, keeps its existing
                     // mapping.
                     if (!lookups_.ContainsKey(lookup))
                     {
                        Log.Information("adding lookup '{0}' to Teams contact '{1}'", lookup, uri);

                        lookups_[lookup] = uri;
                     }
                  }
               }

               // update the current contact info
               contacts_[uri] = contactData;
            }
         }

         // update the data model
         Model.UpdateIMDataTeams(new List<ContactData>(updatedContacts_.Values));

         // The model received a copy of the values, so clearing the map afterwards does not empty
         // that list. All pending entries go to the model, including skipped and unchanged ones.
         updatedContacts_.Clear();
      }


      #region Update data from Lync

      /// <summary>
      /// Removals run before additions. An address removed and re-added in the same cycle loses its
      /// old mapping and then gets a new one; the reverse order would remove the new mapping.
      /// Contact updates run last, so lookup results from this cycle reach the model in the same
      /// pass.
      /// </summary>
      private static void Update()
      {
         ProcessRemovedLookups();
         ProcessAddedLookups();
         ProcessContactUpdates();
      }
      #endregion

      #region Thread entry point
      /// <summary>
      /// Runs while isEnabled_ is set and pumps Windows messages about every 100 ms, which the COM
      /// callbacks on this STA thread rely on. A failed connection attempt cleans up partial state.
      /// A failed Update tears the connection down, so the next pass reconnects.
      /// </summary>
      private static void WorkerThread()
      {
         Thread.CurrentThread.Name = "MsTeamsWorker";

         // Both timestamps are set back by their interval, so the first connection attempt and the
         // first Update happen on the first pass.
         DateTime lastConnectCheck = DateTime.UtcNow.AddSeconds(-ConnectInterval);
         DateTime lastCheck = DateTime.UtcNow.AddSeconds(-FetchInterval);

         while (isEnabled_)
         {
            // process Windows events
            Application.DoEvents();
            Thread.Sleep(100);

            if (!IsConnected())
            {
               // check connection
               if ((DateTime.UtcNow.Subtract(lastConnectCheck)).TotalSeconds >= ConnectInterval)
               {
                  // connect to the instant messager
                  bool error = false;
                  try
                  {
                     ConnectToTeams();
                  }
                  catch (Exception e)
                  {
                     Log.Debug("couldn't connect to Teams, exception: {0}", e.Message);
                     error = true;
                  }

                  if (error)
                  {
                     try
                     {
                        CleanupTeams();
                     }
                     catch (Exception) { }
                  }
                  // Updated after success as well as failure. The next attempt waits
                  // ConnectInterval, and happens only if IsConnected is false again.
                  lastConnectCheck = DateTime.UtcNow;
               }
            }
            else
            {
               bool error = false;

               // check status
               DateTime currentTime = DateTime.UtcNow;
               if ((currentTime.Subtract(lastCheck)).TotalSeconds >= FetchInterval)
               {
                  try
                  {
                     Update();
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't update Teams contacts, exception: {0}", e.Message);
                     error = true;
                  }
                  // Set after Update returns, so FetchInterval counts from the end of one pass; a
                  // long lookup wait delays the next pass.
                  lastCheck = DateTime.UtcNow;
               }

               // handle errors
               if (error)
               {
                  try
                  {
                     // If this throws, isEnabled_ is cleared and the loop ends after the current
                     // pass.
                     DisconnectFromTeams();
                  }
                  catch (Exception e)
                  {
                     Log.Error("couldn't disconnect from Teams, exception: {0}", e.Message);

                     // disable the API
                     isEnabled_ = false;
                  }
               }
            }
         }

         // Cleared on exit so IsEnabled shows that no worker is running, for example after a
         // failed disconnect. A later IsEnabled = true then starts a new thread.
         isEnabled_ = false;
      }

      #endregion

      #region Lookup handling

      /// <summary>
      /// Only the address mappings are dropped; the contact stays in contacts_ and in its
      /// subscription. Addresses that are not mapped are ignored, and the queue is always emptied.
      /// </summary>
      private static void ProcessRemovedLookups()
      {
         lock (lookupsLock_)
         {
            foreach(string lookup in removedLookups_)
            {
               if (lookups_.ContainsKey(lookup))
               {
                  Log.Information("removing lookup '{0}'", lookup);

                  lookups_.Remove(lookup);
               }
            }
            removedLookups_.Clear();
         }
      }

      /// <summary>
      /// Runs under lookupsLock_. It issues one BeginLookup per queued address, moves the queue
      /// into a local copy, waits for results, and matches each result's normalized email against
      /// the requested addresses.
      /// </summary>
      private static void ProcessAddedLookups()
      {
         lock (lookupsLock_)
         {
            if (addedLookups_.Count > 0)
            {
               // Returning without clearing addedLookups_ keeps the addresses queued, so the next
               // Update pass tries them again.
               if (lyncClient_ == null || contactManager_ == null)
               {
                  Log.Debug("requested Teams lookups, but not connected");
                  return;
               }

               try
               {
                  ContactInformationType[] lookupCriteria = new ContactInformationType[]
                  {
                     ContactInformationType.ucPresencePrimaryEmailAddress
                  };

                  LookupAccumulator accumulator = new LookupAccumulator();
                  ContactManager_InvokeCallback sourceCallback = new ContactManager_InvokeCallback(accumulator);

                  foreach (string lookup in addedLookups_)
                  {
                     Log.Verbose("looking up address '{0}'", lookup);
                     contactManager_.BeginLookup(lookup, lookupCriteria, "asyncOpState", sourceCallback);
                  }

                  // The copy is taken and the queue cleared before the lock is released, so
                  // addresses added during the wait go to the next cycle.
                  List<string> addedLookups = new List<string>(addedLookups_);
                  addedLookups_.Clear();

                  Log.Debug("waiting for lookup results");

                  // Lookups wait up to 50 seconds, pumping messages in 0.1 s slices, until one
                  // result has arrived per requested address; results can only arrive while this
                  // loop pumps because OnLookup runs on this thread. The lock is released for the
                  // wait, so AddLookups and RemoveLookups do not block their callers meanwhile.
                  double timeout = 50.0;
                  DateTime timeoutTime = DateTime.UtcNow.AddSeconds(timeout);
                  Monitor.Exit(lookupsLock_);
                  try
                  {
                     // Example: 3 addresses requested and 2 results by 50 s, so the loop ends at
                     // the timeout and only those 2 are processed. A later result lands in this
                     // local accumulator, which is no longer read.
                     while(DateTime.UtcNow <= timeoutTime && accumulator.Contacts.Count < addedLookups.Count)
                     {
                        DateTime loopTime = DateTime.UtcNow.AddSeconds(0.1);
                        while (DateTime.UtcNow < loopTime)
                           Application.DoEvents();
                     }
                  }
                  finally
                  {
                     // Re-entered in finally so the enclosing lock statement still exits a lock it
                     // holds, even if pumping throws.
                     Monitor.Enter(lookupsLock_);
                  }

                  if (accumulator.Contacts.Count < addedLookups.Count)
                  {
                     Log.Debug("lookup results timed out after {0}s", timeout);
                  }

                  foreach(Contact contact in accumulator.Contacts)
                     Log.Information("accumulated lookup result {0}", contact.Uri);

                  foreach(Contact contact in accumulator.Contacts)
                  {
                     ContactData newContactData = new ContactData();
                     newContactData.FillWith(contact);
                     newContactData.Normalize();

                     foreach (string lookup in addedLookups)
                     {
                        // Matching is by primary email. A result whose email differs from the
                        // requested text, such as one looked up by another address, maps no
                        // lookup.
                        if (lookup == newContactData.Email)
                        {
                           string uri = contact.Uri;

                           Log.Debug("adding lookup result {0}", uri);

                           // A contact already queued in this cycle only gains the address. Any
                           // other result is queued for ProcessContactUpdates with the address; a
                           // contact not documented yet is new, so it is subscribed and its changes
                           // come through OnContactInformationChanged. The lookup then maps to the
                           // uri so ProcessRemovedLookups can drop it by address.
                           if (updatedContacts_.ContainsKey(uri))
                           {
                              updatedContacts_[uri].Lookups.Add(lookup);
                           }
                           else
                           {
                              newContactData.IsNew = !contacts_.ContainsKey(uri);
                              if (newContactData.IsNew)
                              {
                                 contact.OnContactInformationChanged += OnContactInformationChanged;
                                 // Needs subscriptions_ with at least one entry. Otherwise the
                                 // exception is caught below and this cycle's work is dropped.
                                 subscriptions_[0].AddContact(contact);
                                 subscriptions_[0].Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, subscriptionInfo_);
                              }
                              newContactData.Lookups.Add(lookup);
                              updatedContacts_[uri] = newContactData;
                           }
                           // Written for every matched address, replacing any earlier mapping of
                           // the same address.
                           lookups_[lookup] = uri;
                        }
                     }
                  }
               }
               catch(Exception e)
               {
                  Log.Error("Teams exception: {0}", e.Message);

                  // Any exception drops every pending update and every queued addition, including
                  // addresses added during the wait. Mappings already written to lookups_ remain.
                  updatedContacts_.Clear();
                  addedLookups_.Clear();
               }
            }
         }
      }
      #endregion

      #region Enable/Disable

      /// <summary>
      /// Setting the current value returns at once. Otherwise any running worker is stopped first:
      /// isEnabled_ is cleared so its loop ends, with a wait of up to 2 s and then Abort. When
      /// enabling, a new worker is started.
      /// </summary>
      private static void Enable(bool isEnabled)
      {
         if (isEnabled_ == isEnabled)
            return;

         Log.Information("{0} Microsoft Teams presence passthrough", isEnabled ? "enabling" : "disabling");

         // disable
         isEnabled_ = false;
         if (workerThread_ != null && workerThread_.IsAlive)
         {
            // try to join
            bool joined = false;
            try
            {
               joined = workerThread_.Join(2000);
            }
            catch (Exception e)
            {
               Log.Error("couldn't join worker thread, exception: {0}", e.Message);
            }

            // abort the thread 
            if (!joined)
            {
               try
               {
                  workerThread_.Abort();
               }
               catch (Exception) { }
            }

            workerThread_ = null;
         }

         // enable
         isEnabled_ = isEnabled;
         if (isEnabled_)
         {
            // create and start the worker thread
            workerThread_ = new Thread(()=>{ WorkerThread(); });
            // As a background thread, the worker does not keep the process alive on exit.
            workerThread_.IsBackground = true;
            // Must be set before Start. The COM objects and the DoEvents pumping run on this
            // single-threaded apartment.
            workerThread_.SetApartmentState(ApartmentState.STA);
            workerThread_.Start();
         }
      }

      #endregion
   }
   #endregion

   #endregion
}
