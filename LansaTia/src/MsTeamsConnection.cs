using Microsoft.Office.Uc;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LansaTia
{
   public static partial class MsTeams
   {
      #region Lookup callback

      /// <summary>
      /// COM-visible callback handed to Teams' contact manager; every result goes on to the
      /// accumulator, on the worker thread that pumps the messages.
      /// </summary>
      [ComVisible(true)]
      [ClassInterface(ClassInterfaceType.None)]
      public class ContactManager_InvokeCallback : _IContactsAndGroupsCallback
      {
         private readonly _IContactsAndGroupsCallback target_;

         public ContactManager_InvokeCallback(_IContactsAndGroupsCallback target)
         {
            target_ = target;
         }

         public void OnAddCustomGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
            target_.OnAddCustomGroup(source, asyncOperation);
         }

         public void OnAddDistributionGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
            target_.OnAddDistributionGroup(source, asyncOperation);
         }

         public void OnRemoveContactFromAllGroups(ContactManager source, AsynchronousOperation asyncOperation)
         {
            target_.OnRemoveContactFromAllGroups(source, asyncOperation);
         }

         public void OnRemoveGroup(ContactManager source, AsynchronousOperation asyncOperation)
         {
            target_.OnRemoveGroup(source, asyncOperation);
         }

         public void OnSearch(ContactManager source, SearchResults searchResults, AsynchronousOperation asyncOperation)
         {
            target_.OnSearch(source, searchResults, asyncOperation);
         }

         public void OnLookup(ContactManager source, object lookupResult, AsynchronousOperation asyncOperation)
         {
            target_.OnLookup(source, lookupResult, asyncOperation);
         }
      }

      /// <summary>
      /// Starts a lookup of one address; Teams answers through the callback's OnLookup.
      /// </summary>
      private static AsynchronousOperation BeginLookup(this ContactManager contactManager, string lookup, ContactInformationType[] lookupCriteria, object state, ContactManager_InvokeCallback callback)
      {
         return contactManager.Lookup(lookup, callback, state);
      }

      #endregion

      #region Connection

      /// <summary>
      /// Activates Teams' own IM provider by its class id, as Outlook would: the first
      /// subscription takes the looked up contacts, the second the local user.
      /// </summary>
      private static void ConnectToTeams()
      {
         ImProviderSettings settings = GetImProviderSettings();
         if (!settings.UpAndRunning)
            throw new Exception("Teams is not running");

         settings.ClassId = GetTeamsClassId();
         Log.Information("connecting to Teams IM provider {0}", settings.ClassId);

         teamsIntegration_ = (UCOfficeIntegration)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(settings.ClassId), true));
         if (!IsConnected())
            throw new Exception("Teams refused the authentication");

         lyncClient_ = (LyncClient)teamsIntegration_.GetInterface(OfficeVersion, OIInterface.oiInterfaceILyncClient);
         contactManager_ = lyncClient_.ContactManager;

         subscriptions_ = new List<ContactSubscription> { contactManager_.CreateSubscription(), contactManager_.CreateSubscription() };
         localUserContact_ = contactManager_.GetSelfContact();
         subscriptions_[1].AddContact(localUserContact_);
         subscriptions_[1].Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, subscriptionInfo_);

         Log.Information("connected to Teams");
      }

      /// <summary>
      /// The proxy keeps Teams' class id as OldGUID; without the proxy, GUID is Teams' own.
      /// </summary>
      private static string GetTeamsClassId()
      {
         string classId = "{00425F68-FFC1-445F-8EDF-EF78B84BA1C7}";
         using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\IM Providers\Teams", false))
         {
            if (key != null)
            {
               string guid = key.GetValue("GUID", "").ToString();
               classId = guid.ToUpper() == ImClassGuid ? key.GetValue("OldGUID", classId).ToString() : guid;
            }
         }
         return classId;
      }

      #endregion
   }
}
