/*
 * Drives the Outlook add-in through its ribbon buttons against a scripted test service and checks
 * the conference or channel each new meeting gets. AnswerConferences is installed as
 * TestService.Answer and plays the service's side of each http request, while NewMeeting and Body
 * pull out the appointment and invitation text that the asserts read. The service's answers and
 * the requests the add-in sent are checked together: location, invitation text, links, and the
 * JSON bodies in host.Service.HttpRequests(). Each test sets its own answer, licence and language
 * before it presses a button, because those decide what the add-in asks for and writes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using JalvaLin;
using LansaTia;
using LorroRix;
using Newtonsoft.Json.Linq;
using OutlookStandIn;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    public class MeetingTests
    {
        /// <summary>
        /// One phone per country, so each country's number identifies which dial-in countries the
        /// invitation listed. This is the whole reply to a dial-in request, which has no body.
        /// </summary>
        static readonly JObject DialIn = JObject.Parse(@"{
            'gb': { 'countryName': 'United Kingdom', 'phones': ['+4420'] }, 'it': { 'countryName': 'Italy', 'phones': ['+3902'] },
            'de': { 'countryName': 'Germany', 'phones': ['+4930'] }, 'at': { 'countryName': 'Austria', 'phones': ['+431'] },
            'us': { 'countryName': 'United States', 'phones': ['+1212'] }, 'ca': { 'countryName': 'Canada', 'phones': ['+1416'] } }");

        /// <summary>
        /// The service's side of the http requests: a conference gets the room it names or a new
        /// one, and a PIN; the dial-in request gets the numbers above.
        /// </summary>
        static void AnswerConferences(TestService.Session session, JObject message)
        {
            // Replies are only sent to http requests, and requests whose body carries a channelId
            // get none. For those requests the add-in sees no answer at all.
            if ((string)message["msgdata"]["type"] != "httprequest") return;
            var body = message["msgdata"]["params"]["body"] as JObject;
            if (body != null && body["channelId"] != null) return;
            JToken result = DialIn;
            if (body != null)
            {
                // Empty or missing room and PIN become the defaults room1 and 4321, so a new
                // meeting ends up as room1:4321. Values the add-in supplied are echoed back
                // unchanged.
                body["room"] = string.IsNullOrEmpty((string)body["room"]) ? "room1" : body["room"];
                body["pin"] = string.IsNullOrEmpty((string)body["pin"]) ? "4321" : body["pin"];
                // The url is built from the final room, so a new meeting gets a link ending in
                // /c/room1.
                body["url"] = "https://pbx.test/c/" + body["room"];
                result = body;
            }
            // The reply reuses the request's id, which is how the add-in pairs the response with
            // its pending request.
            session.Reply(new JObject
            {
                ["message"] = "M_OUTLOOK", ["id"] = message["id"],
                ["msgdata"] = new JObject { ["command"] = "httpresponse", ["status"] = "success", ["response"] = new JObject { ["result"] = result } },
            }.ToString());
        }

        /// <summary>
        /// The assert proves the button added exactly one appointment. The last value is then taken
        /// to be that new meeting.
        /// </summary>
        static Appointment NewMeeting(AddinHost host)
        {
            int count = host.Outlook.Calendar.Appointments.Count;
            host.Ribbon.OnNewMeetingButtonAction(new RibbonControl());
            Assert.Equal(count + 1, host.Outlook.Calendar.Appointments.Count);
            return host.Outlook.Calendar.Appointments.Values.Last();
        }

        static string Body(Appointment item)
        {
            // The invitation text as one string, which the Contains checks below search.
            return item.Inspector.Body.Text.ToString();
        }

        [Fact]
        public void TalriraMeetingGetsAConferenceWithItsInvitation()
        {
            // With the Italian language, only the Italy entry (+3902) should appear in the dial-in
            // list, and not the UK one.
            using (var host = new AddinHost(license: "business", language: "it"))
            {
                TestService.Answer = AnswerConferences;
                Appointment item = NewMeeting(host);

                // The location joins the room and PIN that AnswerConferences filled in, with a
                // colon between them.
                Assert.Equal("Talrira Collaboration: room1:4321", item.Location);
                Assert.Contains(new LocalizedStrings().StringsByLanguageCode["it"].JoinByLink, Body(item));
                // The number is followed by a comma and the PIN, and the country name is in
                // brackets.
                Assert.Contains("+3902,4321 (Italy),", Body(item));
                Assert.DoesNotContain("+4420", Body(item));
                Assert.Contains("https://pbx.test/c/room1", item.Inspector.Body.Links);
                Assert.Contains("tel:+3902", item.Inspector.Body.Links);
                // The first recorded request is the conference request. For a brand-new meeting
                // the test expects passwordChanged to be true.
                var request = host.Service.HttpRequests().First()["msgdata"]["params"]["body"];
                Assert.Equal("Conference", (string)request["subject"]);
                Assert.Equal("me@example.com", (string)request["owner"]);
                Assert.True((bool)request["passwordChanged"]);
            }
        }

        [Fact]
        public void XbeesMeetingGetsAChannelAndSendsItsMembers()
        {
            // This add-in variant creates a channel, and no TestService.Answer is set here. That
            // is fine because AnswerConferences would ignore channel requests anyway.
            using (var host = new AddinHost(ThisAddIn.Xbees, "business"))
            {
                Appointment item = NewMeeting(host);
                // The channel id takes exactly 32 characters after the prefix. That is the length
                // of the cut UUID checked in ChannelIdsAreVersion4UuidsCut.
                Match location = Regex.Match(item.Location, "^x-bees: (.{32})$");
                Assert.True(location.Success, item.Location);
                string channel = location.Groups[1].Value;
                Assert.Contains("https://app.product-one.example/inbox/" + channel + "?join", item.Inspector.Body.Links);
                Assert.Contains("IMPORTANT: To access x-bees", Body(item));

                // This recipient list holds a duplicate, the user's own address and an entry that
                // is not an address. Only the one other person may survive into the members list.
                foreach (string address in new[] { "other@example.com", "me@example.com", "no-address", "other@example.com" })
                {
                    ((Collection)item.Recipients).Add(new Person(address));
                }
                Assert.True(host.Outlook.Send(item));
                // Sending returns before the channel request is recorded, so the test waits for
                // the request instead of reading it at once.
                Assert.True(LansaTiaProcess.WaitFor(() => host.Service.HttpRequests().Count > 0));
                var request = host.Service.HttpRequests().Single()["msgdata"]["params"]["body"];
                Assert.Equal(channel, (string)request["channelId"]);
                Assert.Equal("Outlook Meeting", (string)request["subject"]);
                // Duplicates, the sender's own address and the non-address have all been filtered
                // out of the members.
                Assert.Equal(new[] { "other@example.com" }, request["members"].Select(m => (string)m));
            }
        }

        [Fact]
        public void LanguagePicksTheStringsAndTheDialInCountries()
        {
            // The add-in is created without a language, so the user data's Language setting
            // decides the strings and the countries.
            using (var host = new AddinHost(license: "business"))
            {
                TestService.Answer = AnswerConferences;
                var user = Model.GetUserData();
                // Each case gives a language, a phrase from its strings, and two numbers. For "de"
                // those are Germany and Austria, for "en-us" the US and Canada, and for the
                // unknown "xx" it falls back to English with the UK number twice.
                foreach (var expected in new[] { new[] { "de", "Einwahlnummer", "+4930", "+431" }, new[] { "en-us", "Dial-in number", "+1212", "+1416" }, new[] { "xx", "Dial-in number", "+4420", "+4420" } })
                {
                    user.Language = expected[0];
                    // The setting is written back before the button is pressed, so each new
                    // meeting reads the new language.
                    Model.SetUserData(user);
                    string body = Body(NewMeeting(host));
                    Assert.Contains(expected[1], body);
                    Assert.Contains(expected[2], body);
                    Assert.Contains(expected[3], body);
                    // Exactly one of the four lead numbers appears in the body, so only one
                    // language's country group is listed.
                    Assert.Equal(1, new[] { "+3902", "+4930", "+1212", "+4420" }.Count(body.Contains));
                }
            }
        }

        [Fact]
        public void ExistingConferenceLocationKeepsItsConference()
        {
            using (var host = new AddinHost(license: "business"))
            {
                TestService.Answer = AnswerConferences;
                var item = (Appointment)host.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                // The spaces around the second colon are part of the test. The request below shows
                // they are trimmed, giving room r9 and PIN 999.
                item.Location = "Talrira Collaboration: r9 : 999";
                item.Display();
                host.Ribbon.OnExistingMeetingButtonAction(new RibbonControl { Context = item.Inspector });

                var request = host.Service.HttpRequests().First()["msgdata"]["params"]["body"];
                Assert.Equal("r9", (string)request["room"]);
                Assert.Equal("999", (string)request["pin"]);
                // A reused conference reports passwordChanged as false, and its location and empty
                // body stay as they were.
                Assert.False((bool)request["passwordChanged"]);
                Assert.Equal("Talrira Collaboration: r9 : 999", item.Location);
                Assert.Equal("", Body(item));
                // Once the meeting has its conference, the group offering to add one is hidden.
                Assert.False(host.Ribbon.IsExistingMeetingGroupVisible(new RibbonControl { Context = item.Inspector }));
            }
        }

        [Fact]
        public void SubjectChangeOfATalriraMeetingAsksAgain()
        {
            using (var host = new AddinHost(license: "business"))
            {
                TestService.Answer = AnswerConferences;
                Appointment item = NewMeeting(host);
                // The request count before the edit is kept, so that index `requests` in the list
                // is the first request caused by the subject change.
                int requests = host.Service.HttpRequests().Count;
                item.Subject = "Review";
                Assert.True(LansaTiaProcess.WaitFor(() => host.Service.HttpRequests().Count > requests));
                var request = host.Service.HttpRequests()[requests]["msgdata"]["params"]["body"];
                Assert.Equal("Review", (string)request["subject"]);
                // The new request keeps the room already assigned and carries only the new
                // subject.
                Assert.Equal("room1", (string)request["room"]);
            }
        }

        [Fact]
        public void ItemSendActsOnlyForMeetings()
        {
            using (var host = new AddinHost(ThisAddIn.Xbees, "business"))
            {
                Appointment item = NewMeeting(host);
                ((Collection)item.Recipients).Add(new Person("other@example.com"));
                // The first send is not a meeting and must record no request. The second one is a
                // meeting.
                item.MeetingStatus = Outlook.OlMeetingStatus.olNonMeeting;
                host.Outlook.Send(item);
                item.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                host.Outlook.Send(item);
                Assert.True(LansaTiaProcess.WaitFor(() => host.Service.HttpRequests().Count > 0));
                // The pause gives a stray second request time to arrive before Single checks that
                // only one was recorded.
                System.Threading.Thread.Sleep(300);
                Assert.Single(host.Service.HttpRequests());
            }
        }

        [Fact]
        public void MeetingButtonsShowTheLicenceMessageAndCreateNothingWithoutALicence()
        {
            // Both licence levels run the same checks, each with its own host and its own owner
            // window.
            foreach (string license in new[] { "basic", "essential" })
            using (var host = new AddinHost(license: license))
            using (var outlookWindow = new Form())
            {
                // The form's handle is set as the window used by the add-in, so the message boxes
                // have a real window here.
                Window.Handle = outlookWindow.Handle;
                TestService.Answer = AnswerConferences;
                var item = (Appointment)host.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                item.Display();
                int count = host.Outlook.Calendar.Appointments.Count, boxes = 0;
                // the licence message box is modal: a timer on this thread closes it
                using (var timer = new Timer { Interval = 200 })
                {
                    // The modal box runs its own message loop on this thread, and that loop lets
                    // the Tick handler run and close it. Each closed modal form is counted.
                    timer.Tick += (sender, e) =>
                    {
                        foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                        {
                            box.Close();
                            boxes++;
                        }
                    };
                    timer.Start();
                    host.Ribbon.OnNewMeetingButtonAction(new RibbonControl());
                    host.Ribbon.OnExistingMeetingButtonAction(new RibbonControl { Context = item.Inspector });
                }
                // Both buttons showed the message, one box each, and the later asserts show that
                // nothing was created or sent.
                Assert.Equal(2, boxes);
                Assert.Equal(count, host.Outlook.Calendar.Appointments.Count);
                Assert.Null(item.Location);
                Assert.Empty(host.Service.HttpRequests());
            }
        }

        [Fact]
        public void ConferenceErrorsComeBackAsTheMeetingNamesThem()
        {
            using (var host = new AddinHost())
            {
                // An empty conference is enough, because only the error returned for each service
                // state is checked.
                var request = new AddinProtocol.ConferenceRequest_Collaboration { Id = "1", Conference = new AddinProtocol.ConferenceData_Collaboration() };
                TestService.Answer = (session, message) => session.Reply(new JObject
                {
                    ["message"] = "M_OUTLOOK", ["id"] = message["id"], ["msgdata"] = new JObject { ["command"] = "httpresponse", ["status"] = "failed" },
                }.ToString());
                // A reply with status "failed" comes back as Error "failed".
                Assert.Equal("failed", ThisAddIn.Service.SendConferenceRequest_Collaboration(request).Error);

                // Without an answer nothing replies, so the call ends with Error "timeout" and
                // still reports Language "en".
                TestService.Answer = null;
                var response = ThisAddIn.Service.SendConferenceRequest_Collaboration(request);
                Assert.Equal("timeout", response.Error);
                Assert.Equal("en", response.Language);

                var user = Model.GetUserData();
                // This change is stored in the user data. Once the API is marked unsupported, the
                // request reports "not_supported".
                user.IsConferenceApiSupported = false;
                Model.SetUserData(user);
                Assert.Equal("not_supported", ThisAddIn.Service.SendConferenceRequest_Collaboration(request).Error);
            }
        }

        [Fact]
        public void ChannelIdsAreVersion4UuidsCut()
        {
            // The loop runs 20 times so that the random version and variant digits are checked on
            // more than one sample.
            for (int i = 0; i < 20; i++)
            {
                string uuid = Meeting.UuidV4();
                // The 13th hex digit is always 4 (the version), and the first digit of the fourth
                // group is 8, 9, a or b (the variant).
                Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", uuid);
                // The channel id keeps only 8 of the last group's 12 digits. Counting dashes that
                // is 8+1+4+1+4+1+4+1+8 = 32 characters, the length the meeting location test
                // expects.
                Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{8}$", Meeting.GenerateUniqueChannelId());
            }
        }
    }
}
