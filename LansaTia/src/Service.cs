/*
 * Holds the message protocol between this program and a local service, plus the handling of what
 * comes back. ReadPortSettings picks a port and transport from a semicolon-separated config file.
 * Transport is left to derived classes through the virtual Connect, Close, Send and SendText.
 * ParseMessage reads each incoming JSON text and routes it by its "message" kind to the response,
 * command or notification handlers, which push contacts, presence and user data into Model. HTTP
 * replies are kept as raw text keyed by message id until GetHttpResponseForId takes them. The
 * nested classes are the JSON shapes sent and received.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using System.IO;
using WebSocketSharp;
using Serilog;

namespace LansaTia
{
    /// <summary>
    /// Base class for a connection: the parsing and dispatch here are shared, while every transport
    /// member throws NotImplementedException unless a derived class overrides it.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Port and transport choice given at construction, usually the result of ReadPortSettings;
        /// protected so derived transports can read it when connecting.
        /// </summary>
        protected PortSettings Settings { get; set; }

        /// <summary>
        /// Both flags start false in the constructor; IsAuthorized turns true only when an
        /// authorize response carries status "authorized".
        /// </summary>
        public bool IsDisconnected { get; set; }
        public bool IsAuthorized { get; set; }

        /// <summary>
        /// Size limits and timing shared by derived transports; ReconnectTimeoutMs is in
        /// milliseconds, so 3000 is three seconds.
        /// </summary>
        public const int MaxMessageLength = 4096;
        public const int ReconnectTimeoutMs = 3000;
        /// <summary>
        /// MaxMessageLogLength caps how many characters of a message reach the Serilog log;
        /// MaxMessageLogFileLength is 10 × 1024 × 1024 bytes, the size past which netlog.txt is
        /// deleted and started again.
        /// </summary>
        public const int MaxMessageLogLength = 512;
        public const int MaxMessageLogFileLength = 10485760;

        /// <summary>
        /// Raw httpresponse command texts keyed by the incoming message id, filled by
        /// ProcessHttpResponseCommand and emptied one entry at a time by GetHttpResponseForId.
        /// </summary>
        private readonly Dictionary<string, string> HttpResponses = new Dictionary<string, string>();
        /// <summary>
        /// Every read and write of HttpResponses happens under this lock, so a store and a
        /// take-once read from different threads cannot interleave.
        /// </summary>
        private readonly object HttpResponsesLock = new object();
        public Service(PortSettings settings)
        {
            IsDisconnected = false;
            IsAuthorized = false;
            Settings = settings;
        }

        /// <summary>
        /// Calls the overridden Close; if it throws, the error is logged and IsDisconnected is set
        /// to false instead of the exception leaving this method.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("couldn't close connection: " + ex.Message);
                IsDisconnected = false;
            }
        }

        /// <summary>
        /// Starts from port 0 without websocket, so a missing or unreadable config file yields
        /// those values instead of an exception.
        /// </summary>
        public static PortSettings ReadPortSettings()
        {
            PortSettings settings = new PortSettings { Port = 0, IsWebsocket = false };

            //parse wiscfg.txt here to see if we should use websocket
            string cfgFilename = Util.GetUserDataDirectory() + "\\Talrira\\WIService\\wiscfg.txt";
            string cfgText = "";
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                using (FileStream fs = new FileStream(cfgFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        cfgText = reader.ReadToEnd();
                    }
                }   
            }
            catch (Exception e)
            {
                // On failure cfgText stays empty, the loop below finds no keys, and port 0 without
                // websocket is returned.
                Log.Error("couldn't read wiscfg: " + e.Message);
            }
            //oa:57022;oiwss:57032;hk:57x;cfs:443;cfv:5;aak:;prov:0;st:1;uap:u:p
            int port_oa = 0, port_oiwss = 0;
            // Each part is matched by a case-sensitive key prefix; a later duplicate key
            // overwrites an earlier one, and a value that does not parse sets its port to 0.
            foreach (var part in cfgText.Split(';'))
            {
                if (part.StartsWith("oa:"))
                {
                    int.TryParse(part.Substring(3), out port_oa);                    
                }
                if (part.StartsWith("oiwss:"))
                {
                    int.TryParse(part.Substring(6), out port_oiwss);
                }
            }
            // A positive oiwss port wins over oa: "oa:57022;oiwss:57032" gives port 57032 with
            // websocket, while "oa:57022;oiwss:" leaves oiwss at 0 and gives port 57022 without
            // websocket.
            if (port_oiwss > 0)
            {
                settings.Port = port_oiwss;
                settings.IsWebsocket = true;
            }
            else
            {
                settings.Port = port_oa;
                settings.IsWebsocket = false;
            }
            return settings;
        }

        public virtual void Connect() { throw new NotImplementedException(); }
        public virtual void Close() { throw new NotImplementedException(); }
        public virtual void Send(Message message) { throw new NotImplementedException(); }
        public virtual void SendText(string text) { throw new NotImplementedException(); }

        /// <summary>
        /// Writes each message twice: a cut-down copy to Serilog and the full text to netlog.txt in
        /// the home path.
        /// </summary>
        public void LogMessage(string message, bool incoming)
        {
            // A 2000-character message is logged with its full length 2000 but only its first 512
            // characters; shorter messages are logged whole.
            int cutLength = Math.Min(message.Length, MaxMessageLogLength);
            Log.Information("{0} [service] ({1}): {2}", incoming ? "recv" : "send", message.Length, message.Substring(0, cutLength));
            string filename = Util.GetHomePath() + "netlog.txt";
            try
            {
                FileInfo fi = new FileInfo(filename);
                // Size is checked before appending, so the file can grow past the limit by one
                // message before it is deleted on the next call.
                if (fi.Exists && fi.Length > MaxMessageLogFileLength)
                {
                    File.Delete(filename);
                }
                // Incoming messages are marked "->" and outgoing ones "<-", each followed by the
                // length and then the full text on an indented line.
                string direction = incoming ? "->" : "<-";
                File.AppendAllText(filename, string.Format("{0} {1}\r\n  {2}\r\n", direction, message.Length, message));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Entry point for incoming text. It deserializes once into the base Message only to read
        /// the kind, then hands the same string to a handler that deserializes it again into a
        /// richer type.
        /// </summary>
        public void ParseMessage(string messageString)
        {
            Message messageParsed = JsonConvert.DeserializeObject<Message>(messageString);

            // A text with no "message" key, or one that deserializes to null, is taken to be a
            // bare command object without the envelope.
            if (messageParsed == null || messageParsed.Kind == null)
            {
                ParseCommandUnwrapped(messageString);
                return;
            }

            // Response kinds "R_WISERVICE" and "R_OUTLOOK" share a handler, and so do event kinds
            // "E_WISERVICE" and "E_OUTLOOK"; any other kind is ignored.
            if (messageParsed.Kind == "M_OUTLOOK")
            {
                ParseCommand(messageString);
            }
            else if (messageParsed.Kind == "R_WISERVICE")
            {
                ParseResponse(messageString);
            }
            else if (messageParsed.Kind == "R_OUTLOOK")
            {
                ParseResponse(messageString);
            }
            else if (messageParsed.Kind == "E_WISERVICE")
            {
                ParseNotification(messageString);
            }
            else if (messageParsed.Kind == "E_OUTLOOK")
            {
                ParseNotification(messageString);
            }
        }
        /// <summary>
        /// Branches on msgdata.type; only "authorize" and "all_contacts" are acted on.
        /// </summary>
        public void ParseResponse(string messageString)
        {
            ResponseMessage responseMessageParsed = JsonConvert.DeserializeObject<ResponseMessage>(messageString);
            if (responseMessageParsed.MsgData.Type == "authorize")
            {
                ResponseAuthorize responseAuthorizeParsed = JsonConvert.DeserializeObject<ResponseAuthorize>(messageString);
                // Any status other than exactly "authorized", including a missing one, closes the
                // connection through the overridden Close.
                if (responseAuthorizeParsed.MsgData.Status != "authorized")
                {
                    Close();
                }
                else
                {
                    IsAuthorized = true;
                    Log.Information("connection has been authorized by service");

                    // The model is reset before the full contact list is requested, so the
                    // all_contacts reply is the first local data stored after authorization.
                    Model.Reset();

                    RequestAllContacts request = new RequestAllContacts();
                    // The constructor already sets a random id; it is replaced here with a new
                    // 16-character string.
                    request.Id = Util.GetRandomString(16);
                    Send(request);
                }
            }
            else if (responseMessageParsed.MsgData.Type == "all_contacts")
            {
                ResponseAllContacts responseAllContactsParsed = JsonConvert.DeserializeObject<ResponseAllContacts>(messageString);
                // A reply without a contacts array is turned into an empty list, so
                // Model.SetLocalData never receives null from this path.
                if (responseAllContactsParsed.MsgData.Contacts == null)
                {
                    responseAllContactsParsed.MsgData.Contacts = new List<Outlook.Contact>();
                }
                Model.SetLocalData(responseAllContactsParsed.MsgData.Contacts);
            }
        }
        /// <summary>
        /// Reads msgdata.command and msgdata.domain first, then deserializes the text again into
        /// the type that matches the command.
        /// </summary>
        public void ParseCommand(string messageString)
        {
            CommandMessage commandMessageParsed = JsonConvert.DeserializeObject<CommandMessage>(messageString);
            // A missing domain becomes the literal "<default>" so that every Process method below
            // gets a non-null domain.
            if (commandMessageParsed.MsgData.Domain == null)
            {
                commandMessageParsed.MsgData.Domain = "<default>";
            }
            if (commandMessageParsed.MsgData.Type == "setmypresence")
            {
                CommandSetMyPresence command = JsonConvert.DeserializeObject<CommandSetMyPresence>(messageString);
                // The second deserialization reads the domain from the JSON again, so a missing
                // one would be null; copying it from the first pass keeps the "<default>"
                // fallback.
                command.MsgData.Domain = commandMessageParsed.MsgData.Domain;
                ProcessSetMyPresenceCommand(command);
            }
            else if (commandMessageParsed.MsgData.Type == "setpresence")
            {
                CommandSetPresence command = JsonConvert.DeserializeObject<CommandSetPresence>(messageString);
                command.MsgData.Domain = commandMessageParsed.MsgData.Domain;
                ProcessSetPresenceCommand(command);
            }
            else if (commandMessageParsed.MsgData.Type == "setroster")
            {
                CommandSetRoster command = JsonConvert.DeserializeObject<CommandSetRoster>(messageString);
                command.MsgData.Domain = commandMessageParsed.MsgData.Domain;
                ProcessSetRosterCommand(command);
            }
            else if (commandMessageParsed.MsgData.Type == "httpresponse")
            {
                // The whole JSON text, not just its payload, is stored under the envelope id; if
                // the text had no "id", that is the random id from the Message constructor.
                ProcessHttpResponseCommand(commandMessageParsed.Id, "success", messageString);
            }
        }
        /// <summary>
        /// Same routing as ParseCommand for text whose top level is the command data itself
        /// (command, domain, msgdata). Each command is wrapped in an envelope with an empty id and
        /// kind "M_OUTLOOK" so the same Process methods can take it; types other than the three
        /// below are ignored.
        /// </summary>
        public void ParseCommandUnwrapped(string messageString)
        {
            CommandMessage.Data commandParsed = JsonConvert.DeserializeObject<CommandMessage.Data>(messageString);
            if (commandParsed.Domain == null)
            {
                commandParsed.Domain = "<default>";
            }
            if (commandParsed.Type == "setmypresence")
            {
                CommandSetMyPresence.Data command = JsonConvert.DeserializeObject<CommandSetMyPresence.Data>(messageString);
                command.Domain = commandParsed.Domain;
                CommandSetMyPresence wrapCommand = new CommandSetMyPresence { Id = "", Kind = "M_OUTLOOK", MsgData = command };
                ProcessSetMyPresenceCommand(wrapCommand);
            }
            else if (commandParsed.Type == "setpresence")
            {
                CommandSetPresence.Data command = JsonConvert.DeserializeObject<CommandSetPresence.Data>(messageString);
                command.Domain = commandParsed.Domain;
                CommandSetPresence wrapCommand = new CommandSetPresence { Id = "", Kind = "M_OUTLOOK", MsgData = command };
                ProcessSetPresenceCommand(wrapCommand);
            }
            else if (commandParsed.Type == "setroster")
            {
                CommandSetRoster.Data command = JsonConvert.DeserializeObject<CommandSetRoster.Data>(messageString);
                command.Domain = commandParsed.Domain;
                CommandSetRoster wrapCommand = new CommandSetRoster { Id = "", Kind = "M_OUTLOOK", MsgData = command };
                ProcessSetRosterCommand(wrapCommand);
            }
        }
        /// <summary>
        /// A roster replaces the remote data: the domain is selected and existing remote data
        /// cleared before the new list is stored, whereas setpresence only calls SetRemoteData.
        /// </summary>
        public void ProcessSetRosterCommand(CommandSetRoster command)
        {
            Model.SelectDomain(command.MsgData.Domain);
            Model.ClearRemoteData();
            Model.SetRemoteData(command.MsgData.Domain, command.MsgData.MsgData);
        }
        public void ProcessSetPresenceCommand(CommandSetPresence command)
        {
            Model.SetRemoteData(command.MsgData.Domain, command.MsgData.MsgData);
        }
        /// <summary>
        /// The single contact from setmypresence is wrapped in a one-element list so it reaches
        /// Model.SetRemoteData in the same form as setpresence.
        /// </summary>
        public void ProcessSetMyPresenceCommand(CommandSetMyPresence command)
        {
            List<Collaboration.Contact> list = new List<Collaboration.Contact> { command.MsgData.MsgData };
            Model.SetRemoteData(command.MsgData.Domain, list);
        }
        public void ProcessHttpResponseCommand(string id, string status, string message)
        {
            lock (HttpResponsesLock)
            {
                // Indexer assignment, so a second response with the same id replaces the first
                // instead of throwing.
                HttpResponses[id] = message;
            }
        }
        public bool HasHttpResponseForId(string id)
        {
            lock (HttpResponsesLock)
            {
                return HttpResponses.ContainsKey(id);
            }
        }

        /// <summary>
        /// Take-once read: the entry is removed as it is returned, so a second call with the same
        /// id returns null; an unknown id also gives null.
        /// </summary>
        public string GetHttpResponseForId(string id)
        {
            lock (HttpResponsesLock)
            {
                if (HttpResponses.ContainsKey(id))
                {
                    string message = HttpResponses[id];
                    HttpResponses.Remove(id);
                    return message;
                }
                return null;
            }
        }

        /// <summary>
        /// Branches on msgdata.type. The first deserialization is outside the try blocks, so only
        /// the type-specific parsing below has its errors logged and kept from propagating.
        /// </summary>
        public void ParseNotification(string messageString)
        {
            NotificationMessage notificationMessageParsed = JsonConvert.DeserializeObject<NotificationMessage>(messageString);
            if (notificationMessageParsed.MsgData.Type == "collaboration_data")
            {
                try
                {
                    NotificationCollaborationUserData notification = JsonConvert.DeserializeObject<NotificationCollaborationUserData>(messageString);
                    ProcessNotificationCollaborationUserData(notification);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("Failed to parse Collaboration user data: {0}", e));
                }
            }
            else if (notificationMessageParsed.MsgData.Type == "add_contacts"
                || notificationMessageParsed.MsgData.Type == "update_contacts")
            {
                try
                {
                    NotificationContacts notification = JsonConvert.DeserializeObject<NotificationContacts>(messageString);
                    
                    if (notification.MsgData.Contacts == null)
                    {
                        notification.MsgData.Contacts = new List<Outlook.Contact>();
                    }
                    Model.SetLocalData(notification.MsgData.Contacts);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("Failed to parse Collaboration user data: {0}", e));
                }
            }
        }

        /// <summary>
        /// Maps the notification fields onto a Model.CollaborationUser and hands it to
        /// Model.SetUserData.
        /// </summary>
        public void ProcessNotificationCollaborationUserData(NotificationCollaborationUserData notification)
        {
            // A missing feature list becomes empty, so the Contains check below gives false
            // instead of throwing.
            if (notification.MsgData.SupportedFeatures == null)
            {
                notification.MsgData.SupportedFeatures = new List<string> ();
            }
            // IsConferenceApiSupported needs the exact, case-sensitive entry "httprequest":
            // ["httprequest", "x"] gives true, while ["HttpRequest"] or an empty list gives false.
            Model.SetUserData(new Model.CollaborationUser
            {
                Host = notification.MsgData.HostName,
                Name = notification.MsgData.UserName,
                Extension = notification.MsgData.Extension,
                Language = notification.MsgData.Language,
                License = notification.MsgData.License,
                IsConferenceApiSupported = notification.MsgData.SupportedFeatures.Contains("httprequest"),
                App = notification.MsgData.App
            });
        }

        /// <summary>
        /// Json.NET converter for MessageKind that reads only and ignores the value on writing.
        /// </summary>
        public class MessageKindConverter : JsonConverter
        {
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(MessageKind);
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // JObject.Load consumes a whole JSON object, so the reader must be at an object
                // holding a "message" key rather than at the string itself.
                string kind = JObject.Load(reader)["message"].Value<string>();
                switch (kind)
                {
                    case "M_WISERVICE": return MessageKind.OutlookToServiceCommand;
                    case "M_OUTLOOK": return MessageKind.ServiceToOutlookCommand;
                    case "R_OUTLOOK": return MessageKind.OutlookToServiceResponse;
                    case "E_OUTLOOK": return MessageKind.OutlookToServiceEvent;
                    // Only the four listed kinds map to enum values; any other string, including
                    // the R_WISERVICE and E_WISERVICE kinds that ParseMessage accepts, throws
                    // NotSupportedException.
                    default: throw new NotSupportedException("Invalid message kind '" + kind + "'");
                }
            }
            /// <summary>
            /// Writes nothing, so a MessageKind value handled by this converter produces no JSON
            /// output.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }
        }

        public enum MessageKind
        {
            OutlookToServiceCommand,    //M_WISERVICE
            ServiceToOutlookCommand,    //M_OUTLOOK
            OutlookToServiceResponse,   //R_OUTLOOK
            OutlookToServiceEvent,      //E_OUTLOOK
        }
        /// <summary>
        /// Envelope shared by every message: the JSON "message" key holds the kind and "id" holds
        /// the id.
        /// </summary>
        public class Message
        {
            [JsonProperty(PropertyName = "message")]
            public string Kind { get; set; }
            [JsonProperty(PropertyName = "id")]
            public string Id { get; set; }
            

            public Message()
            {
                // Each new message gets a 16-character random id; when deserializing, an "id" in
                // the JSON overwrites it, and without one the random id stays.
                Id = Util.GetRandomString(16);
            }
        }
        public class EventMessage : Message
        {
            public EventMessage() : base()
            {
                Kind = "E_OUTLOOK";
            }
        }
        /// <summary>
        /// Command envelope; its data uses the JSON key "command" for the type, while responses and
        /// notifications use "type".
        /// </summary>
        public class CommandMessage : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;
            
            public CommandMessage() : base()
            {
                Kind = "M_OUTLOOK";
                MsgData = new Data();
            }

            /// <summary>
            /// Common command fields; CommandSetMyPresence.Data, CommandSetPresence.Data and
            /// CommandSetRoster.Data extend it with their payload.
            /// </summary>
            public class Data
            {
                [JsonProperty(PropertyName = "command")]
                public string Type { get; set; }                
                [JsonProperty(PropertyName = "domain")]
                public string Domain { get; set; }

                public Data() { }
            }
        }
        /// <summary>
        /// Response envelope read first by ParseResponse only to learn msgdata.type.
        /// </summary>
        public class ResponseMessage : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;

            public ResponseMessage() : base()
            {
                Kind = "R_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }

                public Data() { }
            }
        }
        

        //Client to Service
        public class RequestAuthorize : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }

            /// <summary>
            /// Authorization request of kind "M_WISERVICE"; its payload sits in a second "msgdata"
            /// inside the outer one, next to command "authorize".
            /// </summary>
            public RequestAuthorize() : base()
            {
                Id = Util.GetRandomString(16);
                Kind = "M_WISERVICE";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "command")]
                public string Command { get; set; }
                [JsonProperty(PropertyName = "msgdata")]
                public AuthorizeData MsgData { get; set; }

                public Data() 
                {
                    Command = "authorize";
                    MsgData = new AuthorizeData();
                }

                public class AuthorizeData
                {
                    [JsonProperty(PropertyName = "app")]
                    public string App { get; set; }
                    [JsonProperty(PropertyName = "version")]
                    public string Version { get; set; }
                    [JsonProperty(PropertyName = "pbx")]
                    public PbxData Pbx { get; set; }
                    [JsonProperty(PropertyName = "user")]
                    public UserData User { get; set; }

                    /// <summary>
                    /// Default payload: fixed app name, program version, local PBX settings and an
                    /// empty extension.
                    /// </summary>
                    public AuthorizeData()
                    {
                        App = "int_outlook_presence";
                        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
                        Version = string.Join(".", version[0], version[1], version[2]);
                        Pbx = new PbxData();
                        User = new UserData();
                    }

                    public class PbxData
                    {
                        [JsonProperty(PropertyName = "hostname")]
                        public string HostName { get; set; }
                        [JsonProperty(PropertyName = "port")]
                        public int Port { get; set; }
                        [JsonProperty(PropertyName = "secure")]
                        public bool IsSecure { get; set; }

                        /// <summary>
                        /// Defaults to host "localhost", port 0 and secure true until the caller
                        /// sets other values.
                        /// </summary>
                        public PbxData()
                        {
                            HostName = "localhost";
                            Port = 0;
                            IsSecure = true;
                        }
                    }
                    public class UserData
                    {
                        [JsonProperty(PropertyName = "extension")]
                        public string Extension { get; set; }

                        public UserData()
                        {
                            Extension = "";
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Read by ParseResponse after msgdata.type was found to be "authorize"; its status decides
        /// between Close and authorization.
        /// </summary>
        public class ResponseAuthorize : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public ResponseAuthorize() : base() { }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                [JsonProperty(PropertyName = "status")]
                public string Status { get; set; }
                public Data() { }
            }
        }
        /// <summary>
        /// Request for the full contact list, sent by ParseResponse right after authorization; the
        /// reply is handled by the "all_contacts" branch.
        /// </summary>
        public class RequestAllContacts : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public RequestAllContacts() : base()
            {
                Id = Util.GetRandomString(16);
                // Sent with kind "E_OUTLOOK", an event kind, even though a response is expected.
                Kind = "E_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                /// <summary>
                /// The property is named Command, but it is written to the JSON key "type".
                /// </summary>
                [JsonProperty(PropertyName = "type")]
                public string Command { get; set; }
                public Data()
                {
                    Command = "get_all_contacts";
                }
            }
        }
        public class ResponseAllContacts : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public ResponseAllContacts() : base() { }

            /// <summary>
            /// Inherits the "type" key, so the same JSON object yields both the type and the
            /// contacts array.
            /// </summary>
            public class Data : ResponseMessage.Data
            {
                [JsonProperty(PropertyName = "contacts")]
                public List<Outlook.Contact> Contacts { get; set; }
                public Data() { }
            }
        }
        /// <summary>
        /// Envelope read first by ParseNotification only to learn msgdata.type.
        /// </summary>
        public class NotificationMessage : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public NotificationMessage() : base() { }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                public Data() { }
            }
        }
        public class NotificationCollaborationUserData : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public NotificationCollaborationUserData() : base() { }

            /// <summary>
            /// Fields of a collaboration_data notification, using camelCase JSON keys, unlike the
            /// lower-case keys used elsewhere.
            /// </summary>
            public class Data : NotificationMessage.Data
            {
                [JsonProperty(PropertyName = "hostName")]
                public string HostName { get; set; }
                [JsonProperty(PropertyName = "userName")]
                public string UserName { get; set; }
                [JsonProperty(PropertyName = "extension")]
                public string Extension { get; set; }
                [JsonProperty(PropertyName = "language")]
                public string Language { get; set; }
                [JsonProperty(PropertyName = "license")]
                public string License { get; set; }
                [JsonProperty(PropertyName = "supportedFeatures")]
                public List<string> SupportedFeatures { get; set; }
                [JsonProperty(PropertyName = "app")]
                public string App { get; set; }
                public Data() { }
            }
        }
        public class NotificationContacts : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public NotificationContacts() : base() { }

            /// <summary>
            /// Payload of add_contacts and update_contacts; a missing contacts array is replaced
            /// with an empty list in ParseNotification.
            /// </summary>
            public class Data : NotificationMessage.Data
            {
                [JsonProperty(PropertyName = "contacts")]
                public List<Outlook.Contact> Contacts { get; set; }
                public Data() { }
            }
        }

        /// <summary>
        /// The kind is left unset here; it comes from the JSON, or from ParseCommandUnwrapped's
        /// wrapper. The outer msgdata holds command and domain, and a second msgdata inside it
        /// holds one contact.
        /// </summary>
        public class CommandSetMyPresence : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;
            public CommandSetMyPresence() : base()
            {
                MsgData = new Data();
            }

            public class Data : CommandMessage.Data
            {
                [JsonProperty(PropertyName = "msgdata")]
                public Collaboration.Contact MsgData { get; set; }

                public Data() : base()
                {
                    MsgData = new Collaboration.Contact();
                }
            }
        }
        /// <summary>
        /// Same shape as CommandSetMyPresence, but the inner msgdata is a list of contacts.
        /// </summary>
        public class CommandSetPresence : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;
            public CommandSetPresence() : base()
            {
                MsgData = new Data();
            }

            public class Data : CommandMessage.Data
            {
                [JsonProperty(PropertyName = "msgdata")]
                public List<Collaboration.Contact> MsgData { get; set; }

                public Data() : base()
                {
                    MsgData = new List<Collaboration.Contact>();
                }
            }
        }
        /// <summary>
        /// Same shape as CommandSetPresence; ProcessSetRosterCommand clears remote data before
        /// storing it.
        /// </summary>
        public class CommandSetRoster : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;
            public CommandSetRoster() : base()
            {
                MsgData = new Data();
            }

            public class Data : CommandMessage.Data
            {
                [JsonProperty(PropertyName = "msgdata")]
                public List<Collaboration.Contact> MsgData { get; set; }

                public Data() : base()
                {
                    MsgData = new List<Collaboration.Contact>();
                }
            }
        }
        
        //Service to Client
        public class ResponseGetLocalContact : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            /// <summary>
            /// Answer with an empty id and kind "R_OUTLOOK", starting with a null contact until the
            /// caller fills one in.
            /// </summary>
            public ResponseGetLocalContact() : base()
            {
                Kind = "R_OUTLOOK";
                Id = "";
                MsgData = new Data(null);
            }

            public class Data
            {
                [JsonProperty(PropertyName = "contact")]
                public Outlook.Contact Contact { get; set; }
                public Data(Outlook.Contact contact)
                {
                    Contact = contact;
                }
            }

            /// <summary>
            /// Error form of the answer: no contact and an "error" string. Json.NET serializes the
            /// runtime type, so assigning this to MsgData also writes the "error" key.
            /// </summary>
            public class ErrorData : Data
            {
                [JsonProperty(PropertyName = "error")]
                public string Error { get; set; }
                public ErrorData(string error) : base(null)
                {
                    Error = error;
                }
            }
        }
        /// <summary>
        /// Event of kind "E_OUTLOOK". The default constructor makes type "call" with an empty
        /// number; the other takes both values.
        /// </summary>
        public class EventCall : EventMessage
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;
            
            public EventCall() : base()
            {
                MsgData = new Data();
                MsgData.Type = "call";
                MsgData.Number = "";
            }
            public EventCall(string type, string number) : base()
            {
                MsgData = new Data();
                MsgData.Type = type;
                MsgData.Number = number;
            }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                [JsonProperty(PropertyName = "number")]
                public string Number { get; set; }

                public Data() { }
            }
        }

        /// <summary>
        /// Tells the service that the add-in's event folder settings changed, so it syncs anew.
        /// </summary>
        public class EventResetSync : EventMessage
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData;

            public EventResetSync() : base()
            {
                MsgData = new Data();
                MsgData.Type = "reset_sync";
            }

            /// <summary>
            /// Only carries msgdata.type, fixed to "reset_sync" by the constructor.
            /// </summary>
            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }

                public Data() { }
            }
        }

        /// <summary>
        /// Asks the service to make an HTTP request (type "httprequest") with the given URL,
        /// method, headers, timeout and conference body. The reply arrives as an httpresponse
        /// command, which ParseCommand keeps as raw text for GetHttpResponseForId.
        /// </summary>
        public class RequestPostConference : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public RequestPostConference() : base()
            {
                Id = Util.GetRandomString(16);
                Kind = "E_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                [JsonProperty(PropertyName = "params")]
                public ParamsData Params { get; set; }

                public Data()
                {
                    Type = "httprequest";
                    Params = new ParamsData();
                }

                public class ParamsData
                {
                    [JsonProperty(PropertyName = "url")]
                    public string Url { get; set; }
                    [JsonProperty(PropertyName = "method")]
                    public string Method { get; set; }
                    [JsonProperty(PropertyName = "headers")]
                    public Dictionary<string, string> Headers { get; set; }
                    [JsonProperty(PropertyName = "timeout")]
                    public int Timeout { get; set; }
                    [JsonProperty(PropertyName = "body")]
                    public JalvaLin.AddinProtocol.ConferenceData_Collaboration Body { get; set; }

                    /// <summary>
                    /// Headers and body start empty but not null, so callers can add to them
                    /// directly.
                    /// </summary>
                    public ParamsData()
                    {
                        Headers = new Dictionary<string, string>();
                        Body = new JalvaLin.AddinProtocol.ConferenceData_Collaboration();
                    }
                }
            }
        }

        /// <summary>
        /// Reads only type and status from a reply; any other fields are left out.
        /// </summary>
        public class ResponseGetConference : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public ResponseGetConference() : base() { }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                [JsonProperty(PropertyName = "status")]
                public string Status { get; set; }
                public Data() { }
            }
        }

        /// <summary>
        /// Same HTTP request shape as RequestPostConference but without a body.
        /// </summary>
        public class RequestGetDialInNumbers : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public RequestGetDialInNumbers() : base()
            {
                Id = Util.GetRandomString(16);
                Kind = "E_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "type")]
                public string Type { get; set; }
                [JsonProperty(PropertyName = "params")]
                public ParamsData Params { get; set; }

                public Data()
                {
                    Type = "httprequest";
                    Params = new ParamsData();
                }

                public class ParamsData
                {
                    [JsonProperty(PropertyName = "url")]
                    public string Url { get; set; }
                    [JsonProperty(PropertyName = "method")]
                    public string Method { get; set; }
                    [JsonProperty(PropertyName = "headers")]
                    public Dictionary<string, string> Headers { get; set; }
                    [JsonProperty(PropertyName = "timeout")]
                    public int Timeout { get; set; }

                    public ParamsData()
                    {
                        Headers = new Dictionary<string, string>();
                    }
                }
            }
        }

        /// <summary>
        /// Shape of an httpresponse command whose result is conference data; a raw text taken from
        /// GetHttpResponseForId can be deserialized into it.
        /// </summary>
        public class CommandHttpResponseConference : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public CommandHttpResponseConference() : base()
            {
                Id = Util.GetRandomString(16);
                Kind = "M_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "command")]
                public string Command { get; set; }
                [JsonProperty(PropertyName = "status")]
                public string Status { get; set; }
                [JsonProperty(PropertyName = "response")]
                public ResponseData Response { get; set; }

                public Data()
                {
                    Command = "httpresponse";
                }

                public class ResponseData
                {
                    [JsonProperty(PropertyName = "result")]
                    public JalvaLin.AddinProtocol.ConferenceData_Collaboration Result { get; set; }
                    public ResponseData() { }
                }
            }
        }

        /// <summary>
        /// Same as CommandHttpResponseConference, except that the result is a map from string keys
        /// to dial-in entries.
        /// </summary>
        public class CommandHttpResponseDialInNumbers : Message
        {
            [JsonProperty(PropertyName = "msgdata")]
            public Data MsgData { get; set; }
            public CommandHttpResponseDialInNumbers() : base()
            {
                Id = Util.GetRandomString(16);
                Kind = "M_OUTLOOK";
                MsgData = new Data();
            }

            public class Data
            {
                [JsonProperty(PropertyName = "command")]
                public string Command { get; set; }
                [JsonProperty(PropertyName = "status")]
                public string Status { get; set; }
                [JsonProperty(PropertyName = "response")]
                public ResponseData Response { get; set; }

                public Data()
                {
                    Command = "httpresponse";
                }

                public class ResponseData
                {
                    [JsonProperty(PropertyName = "result")]
                    public Dictionary<string, JalvaLin.AddinProtocol.DialInData> Result { get; set; }
                    public ResponseData() { }
                }
            }
        }

        /// <summary>
        /// Result of ReadPortSettings: a port of 0 means no usable port was found, and IsWebsocket
        /// is true only when the oiwss key gave a positive port.
        /// </summary>
        public class PortSettings
        {
            public int Port { get; set; }
            public bool IsWebsocket { get; set; }

            public PortSettings() { }
        }

    }
}
