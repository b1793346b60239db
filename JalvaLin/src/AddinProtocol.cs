/*
 * Defines the JSON message shapes exchanged with an add-in: request and response pairs for reading
 * and writing settings, and payloads for conference requests and responses. Every request and
 * response derives from an empty base class, so callers can handle them generically. The wire
 * names come from the JsonProperty attributes, not the C# property names, so changing an attribute
 * string changes the protocol. Constructors set defaults that stay in place when Json.NET
 * deserializes JSON that lacks the matching field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalvaLin
{
    public static class AddinProtocol
    {
        public class Message
        {
        }

        public class RequestMessage : Message
        {
            /// <summary>
            /// A delegate cannot be serialized, so JsonIgnore keeps this handler out of the JSON.
            /// It lives only in memory and takes a ResponseMessage.
            /// </summary>
            [JsonIgnore]
            public Action<ResponseMessage> ResponseCallback { get; set; }
        }

        public class ResponseMessage : Message
        {
        }

        public class GetSettingsRequest : RequestMessage
        {
        }

        public class GetSettingsResponse : ResponseMessage
        {
            [JsonProperty("settings")]
            public SettingsData Settings { get; set; }
        }

        public class SetSettingsRequest : RequestMessage
        {
            [JsonProperty("settings")]
            public SettingsData Settings { get; set; }
        }

        public class SetSettingsResponse : ResponseMessage
        {
        }

        public class EventFolderInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("display_path")]
            public string DisplayPath { get; set; }

            [JsonProperty("store_name")]
            public string StoreName { get; set; }

            [JsonProperty("is_synced")]
            public bool IsSynced { get; set; }

            [JsonProperty("is_displayed")]
            public bool IsDisplayed { get; set; }

            /// <summary>
            /// Json.NET calls this parameterless constructor when it deserializes. A folder without
            /// "is_synced" in the JSON therefore stays unsynced.
            /// </summary>
            public EventFolderInfo()
            {
                IsSynced = false;
            }

            public EventFolderInfo(bool isSynced)
            {
                IsSynced = isSynced;
            }

            /// <summary>
            /// Copies only Path and IsSynced. Name, DisplayPath, StoreName and IsDisplayed keep
            /// their defaults of null or false.
            /// </summary>
            public EventFolderInfo(EventFolderInfo other)
            {
                Path = other.Path;
                IsSynced = other.IsSynced;
            }
        }

        public class SettingsData
        {
            /// <summary>
            /// The constructor sets Version to 0, not this value. A new SettingsData therefore
            /// reports version 0 until a caller or the deserialized "version" field sets it.
            /// </summary>
            public const int CurrentVersion = 1;
            [JsonProperty("version")]
            public int Version { get; set; }

            [JsonProperty("debug")]
            public bool DebugMode { get; set; }

            [JsonProperty("log_level")]
            public string LogLevel { get; set; }

            /// <summary>
            /// The constructor creates an empty dictionary. JSON without "event_folders" therefore
            /// yields no entries rather than null.
            /// </summary>
            [JsonProperty("event_folders")]
            public Dictionary<string, EventFolderInfo> EventFolders { get; set; }

            [JsonProperty("sync_new_event_folders")]
            public bool SyncNewEventFolders { get; set; }

            [JsonProperty("is_migrating")]
            public bool IsMigrating { get; set; }

            /// <summary>
            /// These defaults fill in every field missing from incoming settings JSON. For example,
            /// "{}" gives log level "info", syncing of new folders on, debug and migration off, and
            /// version 0.
            /// </summary>
            public SettingsData()
            {
                Version = 0;
                DebugMode = false;
                LogLevel = "info";
                EventFolders = new Dictionary<string, EventFolderInfo>();
                SyncNewEventFolders = true;
                IsMigrating = false;
            }
        }

        /// <summary>
        /// Carries a conference under an id. ConferenceRequest_Xbees below instead carries a
        /// channel, a subject and a member list.
        /// </summary>
        public class ConferenceRequest_Collaboration : RequestMessage
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("conference")]
            public ConferenceData_Collaboration Conference { get; set; }
        }

        public class ConferenceRequest_Xbees : RequestMessage
        {
            [JsonProperty("channelId")]
            public string ChannelId { get; set; }

            [JsonProperty("subject")]
            public string Subject { get; set; }

            [JsonProperty("members")]
            public List<string> Members { get; set; }

            /// <summary>
            /// The member list starts empty, so a request without "members" has an empty list
            /// rather than null.
            /// </summary>
            public ConferenceRequest_Xbees()
            {
                Members = new List<string>();
            }
        }

        public class ConferenceResponse_Collaboration : ResponseMessage
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("conference")]
            public ConferenceData_Collaboration Conference { get; set; }

            /// <summary>
            /// The key is a string and each value groups the phones and languages for one country.
            /// Nothing initializes this property, so it is null when the response omits
            /// "dialInNumbers".
            /// </summary>
            [JsonProperty("dialInNumbers")]
            public Dictionary<string, DialInData> DialInNumbers { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// A string field that the response can fill alongside or instead of the conference
            /// data.
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }
        }

        public class DialInData
        {
            [JsonProperty("countryName")]
            public string CountryName { get; set; }

            [JsonProperty("phones")]
            public List<string> Phones { get; set; }

            [JsonProperty("languages")]
            public List<string> Languages { get; set; }
        }

        public class ConferenceData_Collaboration
        {
            [JsonProperty("room")]
            public string Room { get; set; }

            [JsonProperty("pin")]
            public string Pin { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }

            [JsonProperty("passwordPin")]
            public string PasswordPin { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("subject")]
            public string Subject { get; set; }

            [JsonProperty("owner")]
            public string Owner { get; set; }

            [JsonProperty("participants")]
            public List<ParticipantData> Participants { get; set; }

            [JsonProperty("schedule")]
            public ScheduleData Schedule { get; set; }

            [JsonProperty("passwordChanged")]
            public bool PasswordChanged { get; set; }

            /// <summary>
            /// Participants and Schedule are created here. Conference JSON that omits
            /// "participants" or "schedule" still gives an empty list and an empty ScheduleData,
            /// not null.
            /// </summary>
            public ConferenceData_Collaboration()
            {
                Participants = new List<ParticipantData>();
                Schedule = new ScheduleData();
            }

            public class ParticipantData
            {
                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("jid")]
                public string Jid { get; set; }

                [JsonProperty("extension")]
                public string Extension { get; set; }

                [JsonProperty("avatar")]
                public string Avatar { get; set; }
            }

            /// <summary>
            /// Start, End and the other schedule values travel as raw strings. This class does no
            /// date or time-zone parsing.
            /// </summary>
            public class ScheduleData
            {
                [JsonProperty("start")]
                public string Start { get; set; }

                [JsonProperty("end")]
                public string End { get; set; }

                [JsonProperty("recurrence")]
                public string Recurrence { get; set; }

                [JsonProperty("description")]
                public string Description { get; set; }

                [JsonProperty("enabled")]
                public bool Enabled { get; set; }

                [JsonProperty("country")]
                public string Country { get; set; }

                [JsonProperty("timezone")]
                public string Timezone { get; set; }

                [JsonProperty("lang")]
                public string Lang { get; set; }

                /// <summary>
                /// Unlike the string-keyed dictionary on ConferenceResponse_Collaboration, this is
                /// a plain list of strings. Nothing initializes it, so it stays null when
                /// "dialInNumbers" is absent.
                /// </summary>
                [JsonProperty("dialInNumbers")]
                public List<string> DialInNumbers { get; set; }
            }
        }
    }
}
