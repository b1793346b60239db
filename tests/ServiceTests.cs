/*
 * Checks how the add-in's service link receives and routes messages. Roster builds the service's
 * roster commands, with or without the M_OUTLOOK envelope, and Service.ParseMessage applies them
 * to the shared Model. Other tests open a real connection through ServiceManager, or through
 * ServiceWss on its own, against a TestService or a bare TcpListener, and watch authorization,
 * reconnection and http responses kept by id.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LansaTia;
using Microsoft.Office.Uc;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// A roster as the service sends it, under an envelope or as a bare command body.
        /// </summary>
        public static string Roster(string command, string extension, string email, string show, bool envelope = true)
        {
            // Presence type is always available. Only show varies, along with the name "N" plus
            // the extension.
            string body = "{\"command\":\"" + command + "\",\"domain\":\"test.domain\",\"msgdata\":[{\"email\":\"" + email + "\",\"extension\":\"" + extension +
                "\",\"name\":\"N" + extension + "\",\"mobilePhone\":\"\",\"officePhone\":\"\",\"picture\":\"\",\"presence\":{\"type\":\"available\",\"show\":\"" + show +
                "\",\"status\":\"\",\"until\":\"\",\"extra\":{\"device-show\":\"\",\"location\":{\"address\":\"\"}}}}]}";
            return envelope ? "{\"message\":\"M_OUTLOOK\",\"id\":\"x\",\"msgdata\":" + body + "}" : body;
        }

        [Fact]
        public void ServiceLinkAuthorizesAndARosterReachesTheModel()
        {
            using (var service = new TestService())
            {
                var manager = new ServiceManager();
                manager.Connect();
                try
                {
                    Assert.True(LansaTiaProcess.WaitFor(() => service.HasReceived("get_all_contacts")));
                    // The contact is fetched before the broadcast, and the same object is then
                    // seen to change. So the roster updates the existing entry in place.
                    IMContact contact = Model.LookupIMData("link@example.com");
                    service.Broadcast(Roster("setroster", "501", "link@example.com", "dnd"));
                    Assert.True(LansaTiaProcess.WaitFor(() => contact.Availability == ContactAvailability.ucAvailabilityDoNotDisturb));
                    Assert.Equal("N501", contact.Name);
                }
                finally
                {
                    manager.Disconnect();
                }
            }
        }

        [Fact]
        public void ParseMessageRoutesEnvelopedAndBareCommandsAndIgnoresOtherKinds()
        {
            var service = new Service(new Service.PortSettings());
            // An enveloped setroster with show online gives Free availability.
            service.ParseMessage(Roster("setroster", "511", "route1@example.com", "online"));
            service.ParseMessage(Roster("setpresence", "512", "route2@example.com", "away", envelope: false));
            // Only the envelope name changes, to M_WISERVICE, and the test expects that contact to
            // be marked IsFromTeams.
            service.ParseMessage(Roster("setpresence", "513", "route3@example.com", "away").Replace("M_OUTLOOK", "M_WISERVICE"));
            // An unknown message kind must be ignored without an exception.
            service.ParseMessage("{\"message\":\"X_OTHER\",\"id\":\"1\",\"msgdata\":{}}");

            Assert.Equal(ContactAvailability.ucAvailabilityFree, Model.LookupIMData("511").Availability);
            Assert.Equal(ContactAvailability.ucAvailabilityAway, Model.LookupIMData("512").Availability);
            Assert.True(Model.LookupIMData("513").IsFromTeams);

            // a command without a domain goes to the default domain, with or without an envelope
            foreach (bool envelope in new[] { true, false })
            {
                // A message with a domain comes first, so the check below proves that the
                // domain-less one replaced LastDomain with "<default>".
                service.ParseMessage(Roster("setpresence", "514", "route4@example.com", "away"));
                service.ParseMessage(Roster("setpresence", "515", "route5@example.com", "away", envelope).Replace("\"domain\":\"test.domain\",", ""));
                string domain = null;
                Settings.Visit(s => domain = s.LastDomain);
                Assert.Equal("<default>", domain);
            }
        }

        [Fact]
        public void SetRosterReplacesTheRosterAndSetPresenceAddsToIt()
        {
            var service = new Service(new Service.PortSettings());
            service.ParseMessage(Roster("setroster", "521", "r521@example.com", "online"));
            service.ParseMessage(Roster("setpresence", "522", "r522@example.com", "online"));
            Assert.Equal("N521", Model.LookupIMData("521").Name);
            Assert.Equal("N522", Model.LookupIMData("522").Name);

            service.ParseMessage(Roster("setroster", "523", "r523@example.com", "online"));
            // After the second setroster, lookups by email show only the new entry holding a name.
            // The earlier entries return an object whose Name is null.
            Assert.Equal("N523", Model.LookupIMData("r523@example.com").Name);
            Assert.Null(Model.LookupIMData("r521@example.com").Name);
            Assert.Null(Model.LookupIMData("r522@example.com").Name);
        }

        [Fact]
        public void ConnectAgainWaitsForTheLoopThatIsStillConnecting()
        {
            // a service that closes each connection unanswered after 6 s
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string config = Path.Combine(Util.GetUserDataDirectory(), "Talrira", "WIService", "wiscfg.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "oiwss:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            int accepted = 0, open = 0;
            // Each accepted client is counted and then closed by its own background thread after 6
            // s. The counters are changed with Interlocked because those threads run alongside the
            // test.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Interlocked.Increment(ref open);
                        Interlocked.Increment(ref accepted);
                        new Thread(() => { Thread.Sleep(6000); Interlocked.Decrement(ref open); client.Close(); }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            var manager = new ServiceManager();
            try
            {
                manager.Connect();
                Assert.True(LansaTiaProcess.WaitFor(() => accepted == 1));
                // This second Connect starts while the first connection is still open and
                // unanswered.
                manager.Connect();
                // the loop that was connecting has ended before the new one starts
                Assert.Equal(0, open);
            }
            finally
            {
                manager.Disconnect();
                listener.Stop();
                // The config file is deleted so later tests don't read this port.
                File.Delete(config);
            }
        }

        [Fact]
        public void AuthorizeRefusalClosesTheConnection()
        {
            // With the "denied" argument, the test service refuses authorization. The link is
            // expected to disconnect without ever being authorized.
            using (new TestService("denied"))
            {
                var link = new ServiceWss(Service.ReadPortSettings());
                link.Connect();
                Assert.True(LansaTiaProcess.WaitFor(() => link.IsDisconnected));
                Assert.False(link.IsAuthorized);
            }
        }

        [Fact]
        public void HttpResponsesAreKeptByIdAndTakenOnce()
        {
            var service = new Service(new Service.PortSettings());
            string response = "{\"message\":\"M_OUTLOOK\",\"id\":\"h1\",\"msgdata\":{\"command\":\"httpresponse\",\"status\":\"success\"}}";
            service.ParseMessage(response);
            // Responses are stored under their id, so the lookup for h2 is false.
            Assert.True(service.HasHttpResponseForId("h1"));
            Assert.False(service.HasHttpResponseForId("h2"));
            Assert.Equal(response, service.GetHttpResponseForId("h1"));
            // Getting a response removes it, so the second request for h1 returns null.
            Assert.Null(service.GetHttpResponseForId("h1"));
        }
    }
}
