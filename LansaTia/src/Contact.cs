/*
 * Newtonsoft.Json data classes for a contact record, mapped by JsonProperty names: contact fields
 * plus nested presence data, whose extra part can carry a device state and a location. Normalize
 * puts the contact-detail fields into a canonical form so they can be compared as plain strings.
 */
using Newtonsoft.Json;

namespace LansaTia {
    public static class Collaboration {
        public class Contact {
            public class PresenceData {
                [JsonProperty("show")]
                public string Show { get; set; }
                [JsonProperty("status")]
                public string Status { get; set; }
                [JsonProperty("type")]
                public string Type { get; set; }
                /// <summary>
                /// Kept as the raw JSON string; nothing here parses it as a time.
                /// </summary>
                [JsonProperty("until")]
                public string Until { get; set; }
                [JsonProperty("extra")]
                public PresenceExtra Extra { get; set; }
            }

            public class PresenceExtra {
                /// <summary>
                /// The hyphenated JSON name cannot be a C# identifier, so the attribute supplies
                /// it.
                /// </summary>
                [JsonProperty("device-show")]
                public string DeviceShow { get; set; }
                [JsonProperty("location")]
                public Location Location { get; set; }
            }

            public class Location {
                /// <summary>
                /// Coordinates stay as strings, just as they appear in the JSON.
                /// </summary>
                [JsonProperty("lat")]
                public string Latitude { get; set; }
                [JsonProperty("lng")]
                public string Longitude { get; set; }
                [JsonProperty("address")]
                public string Address { get; set; }
            }

            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("email")]
            public string Email { get; set; }
            [JsonProperty("extension")]
            public string Extension { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("language")]
            public string Language { get; set; }
            [JsonProperty("faxNumber")]
            public string FaxNumber { get; set; }
            [JsonProperty("mobilePhone")]
            public string MobilePhone { get; set; }
            [JsonProperty("officePhone")]
            public string OfficePhone { get; set; }
            [JsonProperty("picture")]
            public string Picture { get; set; }
            [JsonProperty("presence")]
            public PresenceData Presence { get; set; }

            public void Normalize()
            {
                if (Extension    == null) Extension    = "";
                if (MobilePhone  == null) MobilePhone  = "";
                if (OfficePhone  == null) OfficePhone  = "";
                if (FaxNumber    == null) FaxNumber    = "";
                if (Email        == null) Email        = "";

                Extension    = Extension.   Trim().ToLower();
                MobilePhone  = MobilePhone. Trim().ToLower();
                OfficePhone  = OfficePhone. Trim().ToLower();
                FaxNumber    = FaxNumber.   Trim().ToLower();
                Email        = Email.       Trim().ToLower();
            }
        }
    }
}
