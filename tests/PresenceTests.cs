/*
 * Feeds presence into the add-in through Service.ParseMessage and reads it back through the Lync
 * client COM interfaces that Outlook uses, as values, change events, photo streams and call
 * events. Roster builds the service's setpresence message for one person, and Client reaches the
 * contact manager through IMOfficeIntegration. Entries added by one test stay in the model for
 * later lookups, which is why each test uses its own extensions and addresses. The conversation
 * test is the only one that connects a ServiceManager to a TestService. It resets the static
 * App.Service when it is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using LansaTia;
using Microsoft.Office.Uc;
using Xunit;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Tests
{
    public class PresenceTests
    {
        /// <summary>
        /// The interface version passed to every GetInterface call in these tests.
        /// </summary>
        const string Version = "15.0.0.0";

        static LyncClient Client()
        {
            var integration = new IMOfficeIntegration();
            // A fresh integration object is made per call. The tests in this file show the
            // contacts it returns are the same wherever they are looked up.
            return (LyncClient)integration.GetInterface(Version, OIInterface.oiInterfaceILyncClient);
        }

        /// <summary>
        /// Writes one contact with display name "N" plus the extension and location "Desk " plus
        /// the extension. The values are pasted into the JSON unescaped, so callers pass text
        /// without quotes or backslashes.
        /// </summary>
        static void Roster(string extension, string email, string type, string show, string device = "", string until = "", string mobile = "", string picture = "")
        {
            new Service(new Service.PortSettings()).ParseMessage(
                "{\"message\":\"M_OUTLOOK\",\"id\":\"x\",\"msgdata\":{\"command\":\"setpresence\",\"domain\":\"test.domain\",\"msgdata\":[{\"email\":\"" + email +
                "\",\"extension\":\"" + extension + "\",\"name\":\"N" + extension + "\",\"mobilePhone\":\"" + mobile + "\",\"officePhone\":\"\",\"picture\":\"" + picture +
                "\",\"presence\":{\"type\":\"" + type + "\",\"show\":\"" + show + "\",\"status\":\"\",\"until\":\"" + until +
                "\",\"extra\":{\"device-show\":\"" + device + "\",\"location\":{\"address\":\"Desk " + extension + "\"}}}}]}}");
        }

        /// <summary>
        /// Makes a single Read of up to 65,536 bytes. The COM call writes the byte count into a
        /// 4-byte unmanaged int, which is read and freed before the buffer is trimmed to that
        /// count.
        /// </summary>
        static byte[] ReadAll(IStream stream)
        {
            var buffer = new byte[1 << 16];
            IntPtr count = Marshal.AllocHGlobal(4);
            stream.Read(buffer, buffer.Length, count);
            int read = Marshal.ReadInt32(count);
            Marshal.FreeHGlobal(count);
            return buffer.Take(read).ToArray();
        }

        [Fact]
        public void PresenceTypedIntoTheServiceReachesOutlookAsValuesAndEvents()
        {
            LyncClient client = Client();
            // Signing in has to succeed before the contact manager is used.
            Assert.True(client.SignIn().IsSucceeded);
            ContactManager contacts = client.ContactManager;
            Contact contact = contacts.GetContactByUri("sip:j6@example.com");
            var changes = new List<ContactInformationType>();
            contact.OnContactInformationChanged += (source, data) => changes.AddRange(data.ChangedContactInformation);
            ContactSubscription subscription = contacts.CreateSubscription();
            subscription.AddContact(contact);
            subscription.Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, new[] { ContactInformationType.ucPresenceAvailability });
            // Subscribing may itself raise change events, so the list is cleared first. Only the
            // roster's changes are checked below.
            changes.Clear();

            // Type available with show away maps to Away availability and the activity text
            // "Away".
            Roster("601", "j6@example.com", "available", "away", mobile: "+39601");
            Assert.Contains(ContactInformationType.ucPresenceAvailability, changes);
            Assert.Equal(ContactAvailability.ucAvailabilityAway, contact.GetContactInformation(ContactInformationType.ucPresenceAvailability));
            Assert.Equal("N601", contact.GetContactInformation(ContactInformationType.ucPresenceDisplayName));
            Assert.Equal("Away", contact.GetContactInformation(ContactInformationType.ucPresenceActivity));
            Assert.Equal("Desk 601", contact.GetContactInformation(ContactInformationType.ucPresenceLocationName));
            Assert.Equal(new[] { "j6@example.com" }, contact.GetContactInformation(ContactInformationType.ucPresenceEmailAddresses));
            Assert.Equal("+39601", contact.GetContactInformation(ContactInformationType.ucPresenceCellPhoneNumber));
            // the same person is matched by extension and by mobile number
            Assert.Equal("N601", contacts.GetContactByUri("601").GetContactInformation(ContactInformationType.ucPresenceDisplayName));
            // The mobile number is looked up with a tel: prefix and reaches the same person as the
            // extension.
            Assert.Equal("N601", contacts.GetContactByUri("tel:+39601").GetContactInformation(ContactInformationType.ucPresenceDisplayName));
        }

        [Fact]
        public void ConversationsSendTheCallEventWithTheExtension()
        {
            using (var service = new TestService())
            {
                // The static App.Service is set so the conversations below send through this
                // connected manager. The finally block clears it again.
                App.Service = new ServiceManager();
                App.Service.Connect();
                try
                {
                    // get_all_contacts arriving at the test service shows the link is up before
                    // any event is sent.
                    Assert.True(LansaTiaProcess.WaitFor(() => service.HasReceived("get_all_contacts")));
                    Roster("701", "j7@example.com", "available", "online");
                    var automation = (IAutomation)new IMOfficeIntegration().GetInterface(Version, OIInterface.oiInterfaceIAutomation);
                    // The audio call goes to a known contact, so its event carries the extension
                    // 701 instead of the sip URI.
                    automation.StartConversation(AutomationModalities.uiaConversationModeAudio, new[] { "sip:j7@example.com" }, new AutomationModalitySettings[0], new object[0]);
                    // This contact is unknown, so its video event keeps the URI as its number.
                    automation.StartConversation(AutomationModalities.uiaConversationModeVideo, new[] { "sip:nobody@example.com" }, new AutomationModalitySettings[0], new object[0]);
                    // The remote endpoint setting 702 replaces the contact's own extension in the
                    // chat event.
                    automation.StartConversation(AutomationModalities.uiaConversationModeInstantMessage, new[] { "sip:j7@example.com" },
                        new[] { AutomationModalitySettings.uiaConversationContextRemoteEndpointUri }, new object[] { "702" });
                    Assert.True(LansaTiaProcess.WaitFor(() => service.HasReceived("chat")));
                    // TestService.Received is locked while it is filtered, because the service
                    // adds to it from another thread.
                    lock (TestService.Received)
                    {
                        var calls = TestService.Received.Where(m => (string)m["message"] == "E_OUTLOOK" && m["msgdata"]["number"] != null)
                            .Select(m => (string)m["msgdata"]["type"] + " " + (string)m["msgdata"]["number"]).ToArray();
                        // The order of the events matches the order in which the conversations
                        // were started.
                        Assert.Equal(new[] { "call 701", "video sip:nobody@example.com", "chat 702" }, calls);
                    }
                }
                finally
                {
                    App.Service.Disconnect();
                    App.Service = null;
                }
            }
        }

        [Fact]
        public void PhotoIsDownloadedHandedOutAsAStreamAndCached()
        {
            string picture = Path.Combine(Path.GetTempPath(), "j8-" + Guid.NewGuid() + ".png");
            // 3000 bytes counting 0 to 255 and wrapping around, so any lost or shifted byte
            // changes the comparison.
            byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(picture, bytes);
            // The picture is given as a file URI to the temporary file.
            Roster("801", "j8@example.com", "available", "online", picture: new Uri(picture).AbsoluteUri);

            ContactManager contacts = Client().ContactManager;
            Contact contact = contacts.GetContactByUri("sip:j8@example.com");
            IStream stream = null;
            // The photo arrives after a download that is not finished when the roster is parsed,
            // so the test polls until an IStream is returned.
            Assert.True(LansaTiaProcess.WaitFor(() => (stream = contact.GetContactInformation(ContactInformationType.ucPresencePhoto) as IStream) != null));
            Assert.Equal(bytes, ReadAll(stream).Take(bytes.Length));
            // the download enables no protocol older than TLS 1.2
            Assert.Equal(0, (int)(ServicePointManager.SecurityProtocol & (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11)));

            // The file is deleted before the lookup by extension. The bytes returned next must
            // therefore come from the cache and not from a new read of the file.
            File.Delete(picture);
            Contact byExtension = contacts.GetContactByUri("801");
            Assert.True(LansaTiaProcess.WaitFor(() => (stream = byExtension.GetContactInformation(ContactInformationType.ucPresencePhoto) as IStream) != null));
            Assert.Equal(bytes, ReadAll(stream).Take(bytes.Length));
        }

        [Fact]
        public void PresenceRulesGiveAvailabilityActivityAndLocation()
        {
            // No email is given, so each contact is keyed and looked up by its extension alone.
            Roster("901", "", "available", "online");
            Roster("902", "", "available", "dnd", until: "2026-12-31T18:00:00");
            Roster("903", "", "unavailable", "", device: "registered");
            Roster("904", "", "available", "online", device: "talking");
            Roster("905", "", "unavailable", "away");
            Roster("906", "", "available", "online", device: "ringing");
            // Each extension is paired with the availability and activity text the rules should
            // give. unavailable with a registered device becomes Away, "Offline / Reachable by
            // phone". A talking device makes the contact Busy, and a ringing one leaves it Free
            // with "/ Ringing" added.
            var expected = new Dictionary<string, Tuple<ContactAvailability, string>>
            {
                { "901", Tuple.Create(ContactAvailability.ucAvailabilityFree, "Available") },
                { "902", Tuple.Create(ContactAvailability.ucAvailabilityDoNotDisturb, "Do not disturb - until 31/12/2026 18:00") },
                { "903", Tuple.Create(ContactAvailability.ucAvailabilityAway, "Offline / Reachable by phone") },
                { "904", Tuple.Create(ContactAvailability.ucAvailabilityBusy, "On the phone") },
                { "905", Tuple.Create(ContactAvailability.ucAvailabilityAway, "Away / Offline") },
                { "906", Tuple.Create(ContactAvailability.ucAvailabilityFree, "Available / Ringing") },
            };
            foreach (var entry in expected)
            {
                IMContact contact = Model.LookupIMData(entry.Key);
                Assert.Equal(entry.Value.Item1, contact.Availability);
                Assert.Equal(entry.Value.Item2, contact.GetContactInformation(ContactInformationType.ucPresenceActivity));
            }
        }

        [Fact]
        public void ContactsAreFoundByUriPartsAndTheProviderNameIsTheSelfContact()
        {
            ContactManager contacts = Client().ContactManager;
            Contact contact = contacts.GetContactByUri("sip:Parts@Example.com");
            // Lookups ignore case and the sip: prefix and return the same object, whose Uri is
            // lower case and starts with sip:.
            Assert.Same(contact, contacts.GetContactByUri("parts@example.com"));
            Assert.Equal("sip:parts@example.com", contact.Uri);
            // A bare extension becomes a sip URI on a fixed domain.
            Assert.Equal("sip:950@talrira.com", contacts.GetContactByUri("950").Uri);
            // The provider name resolves to the self contact.
            Assert.Same(contacts.GetSelfContact(), contacts.GetContactByUri("TalriraIMIntegration"));
        }

        [Fact]
        public void SubscriptionRefreshRaisesEventsAndDropsAThrowingHandler()
        {
            ContactManager contacts = Client().ContactManager;
            Contact contact = contacts.GetContactByUri("refresh@example.com");
            int good = 0, bad = 0;
            contact.OnContactInformationChanged += (source, data) => good++;
            contact.OnContactInformationChanged += (source, data) => { bad++; throw new InvalidOperationException(); };
            ContactSubscription subscription = contacts.CreateSubscription();
            subscription.AddContact(contact);
            // Subscribe is called twice and each call raises the event once, so the good handler
            // counts to 2.
            subscription.Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, new ContactInformationType[0]);
            subscription.Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, new ContactInformationType[0]);
            Assert.Equal(2, good);
            // The throwing handler ran once and was then dropped. Its exception did not escape
            // from Subscribe.
            Assert.Equal(1, bad);
        }
    }
}
