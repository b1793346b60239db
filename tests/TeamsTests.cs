/*
 * Tests the Teams presence path: answers built from Teams contact objects are fed to the model,
 * and the contacts that Outlook lookups return are checked for availability and change events. A
 * fake contact manager stands in for Teams, and reflection plants it into private static fields of
 * MsTeams and runs its private Update. The lookup test resets those fields to null in finally,
 * even when an assertion fails. The last test writes and removes IM provider keys in the
 * current-user and local-machine hives around the coexistence check.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using LansaTia;
using Microsoft.Office.Uc;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class TeamsTests
    {
        /// <summary>
        /// Teams' contact manager as the worker holds it once connected: each lookup is answered
        /// after a second, from another thread, by the Teams contact of that address, or by one
        /// without an e-mail. Its subscriptions report only the changes the test raises.
        /// </summary>
        class TeamsContactManager : ContactManager, ContactSubscription
        {
            /// <summary>
            /// Keyed by the exact lookup string, which the tests write in lower case.
            /// </summary>
            public readonly Dictionary<string, IMContact> Contacts = new Dictionary<string, IMContact>();
            /// <summary>
            /// Each call returns the same object, so the two subscriptions planted in the lookup
            /// test are one instance.
            /// </summary>
            public ContactSubscription CreateSubscription() { return this; }
            public void AddContact(Contact contact) { }
            public void RemoveContact(Contact contact) { }
            public void Subscribe(ContactSubscriptionRefreshRate freshness, ContactInformationType[] types) { }
            public Contact GetContactByUri(string uri) { return null; }
            public Contact GetSelfContact() { return null; }
            public AsynchronousOperation Lookup(string lookup, object callback = null, object state = null)
            {
                IMContact contact;
                if (!Contacts.TryGetValue(lookup, out contact)) contact = new IMContact { Uri = "sip:" + lookup };
                // The cast runs on the new thread, so a callback of another type throws there. The
                // lock makes pending answers arrive one at a time: three lookups each sleep 1000
                // ms, then call back in turn.
                new Thread(() => { Thread.Sleep(1000); lock (this) ((_IContactsAndGroupsCallback)callback).OnLookup(this, contact, null); }).Start();
                // No operation object is returned, so the answer arrives only through the
                // callback.
                return null;
            }
        }

        static void SetTeams(string field, object value)
        {
            // A misspelt field name makes GetField return null, and the call then throws
            // NullReferenceException.
            typeof(MsTeams).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        static void Update()
        {
            // Exceptions thrown inside Update surface wrapped in TargetInvocationException.
            typeof(MsTeams).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Teams' answer for an address, as the worker reads it from Teams' contact object.
        /// </summary>
        static MsTeams.ContactData TeamsAnswer(string email, ContactAvailability availability)
        {
            // The e-mail is upper-cased, so tests that feed this answer to the model check that it
            // still matches the lower-case address they looked up.
            var teamsContact = new IMContact { Uri = "sip:" + email, Availability = availability, Emails = new List<string> { email.ToUpper() } };
            var data = new MsTeams.ContactData();
            data.FillWith(teamsContact);
            data.Normalize();
            return data;
        }

        [Fact]
        public void TeamsPresenceReachesTheContactOutlookHolds()
        {
            IMContact contact = Model.LookupIMData("teams9@example.com");
            Assert.True(contact.IsFromTeams);
            var changes = new List<ContactInformationType>();
            // Collects every changed information type, so the test can check that the change was
            // announced as well as stored.
            contact.OnContactInformationChanged += (source, data) => changes.AddRange(data.ChangedContactInformation);

            Model.UpdateIMDataTeams(new List<MsTeams.ContactData> { TeamsAnswer("teams9@example.com", ContactAvailability.ucAvailabilityBusy) });

            Assert.Equal(ContactAvailability.ucAvailabilityBusy, contact.GetContactInformation(ContactInformationType.ucPresenceAvailability));
            Assert.Contains(ContactInformationType.ucPresenceAvailability, changes);
        }

        [Fact]
        public void PhoneSystemContactTakesOverFromTeams()
        {
            IMContact contact = Model.LookupIMData("takeover@example.com");
            Model.UpdateIMDataTeams(new List<MsTeams.ContactData> { TeamsAnswer("takeover@example.com", ContactAvailability.ucAvailabilityBusy) });
            // A phone-system setpresence message for the same address; afterwards the contact is
            // no longer marked as from Teams and shows away.
            new Service(new Service.PortSettings()).ParseMessage(ServiceTests.Roster("setpresence", "970", "takeover@example.com", "away"));
            Assert.False(contact.IsFromTeams);
            Assert.Equal(ContactAvailability.ucAvailabilityAway, contact.Availability);

            // A later Teams answer of free leaves away in place, so Teams no longer changes the
            // contact's availability once the phone system owns it.
            Model.UpdateIMDataTeams(new List<MsTeams.ContactData> { TeamsAnswer("takeover@example.com", ContactAvailability.ucAvailabilityFree) });
            Assert.Equal(ContactAvailability.ucAvailabilityAway, contact.Availability);
        }

        [Fact]
        public void LookupResultsAreMatchedByAddressBesideQueuedChangesWithoutBlockingCallers()
        {
            var teams = new TeamsContactManager();
            SetTeams("lyncClient_", new IMClient());
            SetTeams("contactManager_", teams);
            // Both list entries are the same fake instance.
            SetTeams("subscriptions_", new List<ContactSubscription> { teams.CreateSubscription(), teams.CreateSubscription() });
            try
            {
                IMContact queued = new IMContact { Uri = "sip:queued@example.com", Availability = ContactAvailability.ucAvailabilityBusy, Emails = new List<string> { "queued@example.com" } };
                teams.Contacts["queued@example.com"] = queued;
                IMContact outlookQueued = Model.LookupIMData("queued@example.com");
                // The assertion right after this call shows that Update waits for the one-second
                // lookup answer before returning.
                Update();
                Assert.Equal(ContactAvailability.ucAvailabilityBusy, outlookQueued.Availability);

                // a change that Teams reports while new addresses, one of them without an e-mail
                // in Teams, are looked up in the same interval
                queued.Availability = ContactAvailability.ucAvailabilityAway;
                queued.RaiseContactInformationChanged(true, false, false, false, false, false, false, false);
                // Teams holds this address with a mixed-case e-mail, yet its busy result must
                // reach the lower-case Outlook contact.
                teams.Contacts["upper@example.com"] = new IMContact { Uri = "sip:upper@example.com", Availability = ContactAvailability.ucAvailabilityBusy, Emails = new List<string> { "UPPER@Example.com" } };
                IMContact outlookUpper = Model.LookupIMData("upper@example.com");
                // Its answer has no e-mail, so it gives Update nothing to match by address.
                Model.LookupIMData("nomail@example.com");
                var worker = new Thread(Update);
                worker.Start();
                // Gives the worker time to start Update and wait on lookups that take a second.
                Thread.Sleep(300);
                var watch = Stopwatch.StartNew();
                MsTeams.AddLookups(new List<string> { "later@example.com" });
                // AddLookups must return within 300 ms while the worker is still waiting, so it
                // must not block on Update.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 300);
                worker.Join();
                // After the join, the queued change (away) and the mixed-case lookup (busy) have
                // both reached their Outlook contacts.
                Assert.Equal(ContactAvailability.ucAvailabilityAway, outlookQueued.Availability);
                Assert.Equal(ContactAvailability.ucAvailabilityBusy, outlookUpper.Availability);
            }
            finally
            {
                SetTeams("lyncClient_", null);
                SetTeams("contactManager_", null);
                SetTeams("subscriptions_", null);
            }
        }

        /// <summary>
        /// Mono shares one handle between a key's 32-bit and 64-bit views, and the second reads
        /// empty once the first is closed, so a proxied HKLM record counts as unproxied here; the
        /// states below are the ones that read the same as on Windows.
        /// </summary>
        [Fact]
        public void TeamsCoexistsOnlyAsDefaultProviderWithoutUnproxiedRecords()
        {
            const string teams = @"Software\IM Providers\Teams";
            try
            {
                // Passing false lets the delete succeed when the key is absent; with no IM
                // Providers key, the check reports no coexistence.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
                Assert.False(MsTeams.CheckTeamsCoexist());

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IM Providers"))
                {
                    // Teams as DefaultIMApp under HKCU alone makes the check true.
                    key.SetValue("DefaultIMApp", "Teams");
                }
                Assert.True(MsTeams.CheckTeamsCoexist());

                // A Teams record under HKLM makes the check false again, even with Teams still the
                // default.
                using (var key = Registry.LocalMachine.CreateSubKey(teams))
                {
                    key.SetValue("GUID", "{00425F68-FFC1-445F-8EDF-EF78B84BA1C7}");
                }
                Assert.False(MsTeams.CheckTeamsCoexist());
            }
            finally
            {
                // Both hives are cleaned even after a failed assertion, and neither delete throws
                // when its key is missing.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
                Registry.LocalMachine.DeleteSubKeyTree(teams, false);
            }
        }
    }
}
