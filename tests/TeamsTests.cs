using System.Collections.Generic;
using LansaTia;
using Microsoft.Office.Uc;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class TeamsTests
    {
        /// <summary>
        /// Teams' answer for an address, as the worker reads it from Teams' contact object.
        /// </summary>
        static MsTeams.ContactData TeamsAnswer(string email, ContactAvailability availability)
        {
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
            new Service(new Service.PortSettings()).ParseMessage(ServiceTests.Roster("setpresence", "970", "takeover@example.com", "away"));
            Assert.False(contact.IsFromTeams);
            Assert.Equal(ContactAvailability.ucAvailabilityAway, contact.Availability);

            Model.UpdateIMDataTeams(new List<MsTeams.ContactData> { TeamsAnswer("takeover@example.com", ContactAvailability.ucAvailabilityFree) });
            Assert.Equal(ContactAvailability.ucAvailabilityAway, contact.Availability);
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
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
                Assert.False(MsTeams.CheckTeamsCoexist());

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IM Providers"))
                {
                    key.SetValue("DefaultIMApp", "Teams");
                }
                Assert.True(MsTeams.CheckTeamsCoexist());

                using (var key = Registry.LocalMachine.CreateSubKey(teams))
                {
                    key.SetValue("GUID", "{00425F68-FFC1-445F-8EDF-EF78B84BA1C7}");
                }
                Assert.False(MsTeams.CheckTeamsCoexist());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
                Registry.LocalMachine.DeleteSubKeyTree(teams, false);
            }
        }
    }
}
