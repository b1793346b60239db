using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using AddinProtocol = JalvaLin.AddinProtocol;

namespace LansaTia
{
    /// <summary>
    /// Keeps one Service connection alive on a background thread, rebuilds it when it drops or when
    /// the watched port settings change, and passes sends and http-response lookups to whichever
    /// connection is current.
    /// </summary>
    public class ServiceManager
    {
        /// <summary>
        /// Only the first five connect failures in a row are logged. The counter keeps rising after
        /// that, and a successful Connect sets it back to zero.
        /// </summary>
        public const int MAX_CONNECTION_ERRORS_LOGGED = 5;
        /// <summary>
        /// Serves as the polling limit in SendForHttpResponse and, divided by 1000, as the timeout
        /// sent with each request, so 10000 ms goes out as 10.
        /// </summary>
        public const int HTTP_RESPONSE_TIMEOUT_MS = 10000;

        protected Service.PortSettings Settings { get; set; }
        protected bool IsRunning { get; set; }
        /// <summary>
        /// Null between connections. The send and lookup methods use it without a null check, so
        /// calls made while it is null fail inside their try blocks and are logged or swallowed.
        /// </summary>
        protected Service CurrentService { get; set; }
        protected Thread ServiceThread { get; set; }
        private int NumConnectionErrors { get; set; }

        /// <summary>
        /// One watcher is kept for the object's life and set up again on each RunService, so the
        /// same instance carries the handlers.
        /// </summary>
        private FileSystemWatcher PortWatcher = new FileSystemWatcher();

        public ServiceManager()
        {
            IsRunning = true;
            Settings = Service.ReadPortSettings();
        }

        private void SetupCfgWatcher()
        {
            // If this folder is missing, no watcher is set up, and changes to the settings file
            // only take effect when the loop reconnects.
            string path = Util.GetUserDataDirectory() + "\\Talrira\\WIService";
            if(!Directory.Exists(path)) {
                Log.Error("path '" + path + "' doesn't exist");
                return;
            }

            PortWatcher.Path = path;
            PortWatcher.NotifyFilter = NotifyFilters.LastAccess |
                                       NotifyFilters.LastWrite |
                                       NotifyFilters.FileName |
                                       NotifyFilters.DirectoryName;
            PortWatcher.Filter = "wiscfg.txt";
            // Each RunService sets the watcher up again, so the handlers of an earlier one go first.
            PortWatcher.Changed -= OnSettingsChanged;
            PortWatcher.Created -= OnSettingsChanged;
            PortWatcher.Deleted -= OnSettingsChanged;
            PortWatcher.Changed += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.Created += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.Deleted += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.EnableRaisingEvents = true;
        }

        private void OnSettingsChanged(object source, FileSystemEventArgs e) {
            Log.Information("wiscfg has been changed, reloading...");
            try {
                var s = Service.ReadPortSettings();
                // Only a change in port or websocket flag counts. A save that rewrites the file
                // with the same values does nothing, even when the watcher fires several events
                // for it.
                if(s.Port != Settings.Port || s.IsWebsocket != Settings.IsWebsocket) {
                    Settings = s;
                    Log.Information($"port settings have changed, new port={s.Port}" +
                                    $", isWebsocket={s.IsWebsocket}");
                    if(CurrentService != null) {
                        // This does not reconnect here. Disconnecting makes RunService see
                        // IsDisconnected, drop the service and build a new one from the new
                        // settings on its own thread.
                        CurrentService.Disconnect();
                    }
                }
            }
            catch(Exception ex) {
                Log.Error("couldn't reload wiscfg, exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs on ServiceThread until IsRunning turns false. It creates and connects a service
        /// when there is none, replaces it after a disconnect, and checks about once a second.
        /// </summary>
        private void RunService()
        {
            try {
                SetupCfgWatcher();
            } catch(Exception ex) {
                Log.Error("couldn't setup service port watcher: " + ex.Message);
            }

            while(IsRunning)
            {
                if(CurrentService == null)
                {
                    try
                    {
                        // Settings are re-read on every attempt, so a corrected settings file is
                        // picked up on the next retry without restarting.
                        Settings = Service.ReadPortSettings();

                        if(Settings.IsWebsocket)
                        {
                            CurrentService = new ServiceWss(Settings);
                        }
                        else
                        {
                            // Non-websocket settings are unsupported and count as a failed
                            // attempt: logged within the cap, then retried after the reconnect
                            // delay.
                            throw new Exception("invalid connection settings");
                        }

                        CurrentService.Connect();
                        NumConnectionErrors = 0;
                    }
                    catch (Exception e)
                    {
                        // With the cap of 5, failures one to five are logged, and later ones stay
                        // silent until a success resets the count.
                        if(NumConnectionErrors < MAX_CONNECTION_ERRORS_LOGGED) {
                            Log.Error("couldn't connect to service: " + e.Message);
                        }
                        NumConnectionErrors++;
                        Thread.Sleep(Service.ReconnectTimeoutMs);
                    }
                }
                else
                {
                    // A dropped connection is cleared and the loop waits the reconnect delay, so
                    // the next pass creates a fresh service.
                    if(CurrentService.IsDisconnected)
                    {
                        CurrentService = null;
                        Thread.Sleep(Service.ReconnectTimeoutMs);
                        continue;
                    }
                }

                Thread.Sleep(1000);
            }

            // Once IsRunning is false, the loop closes the last connection on this thread before
            // it ends.
            if(CurrentService != null)
            {
                try
                {
                    CurrentService.Disconnect();
                }
                catch(Exception e) {
                    Log.Error("couldn't disconnect from service: " + e.Message);
                }
            }
        }

        public void Connect()
        {
            // Stops any previous loop first and waits until it has ended, so two threads never
            // share CurrentService.
            Disconnect();
            if (ServiceThread != null) ServiceThread.Join();
            Settings = Service.ReadPortSettings();
            ServiceThread = new Thread(() => RunService());
            ServiceThread.IsBackground = true;
            // This must come after the join. Setting it earlier would let a still-running old loop
            // continue.
            IsRunning = true;
            ServiceThread.Start();
        }

        public void Disconnect()
        {
            IsRunning = false;
            if (ServiceThread != null) {
                try {
                    // Waits at most 5 s. The loop can be asleep for the reconnect delay plus a
                    // second, so the thread may still be alive afterwards, which is why Connect
                    // joins again without a limit.
                    ServiceThread.Join(5000);
                } catch(Exception e) {
                    Log.Error("couldn't join service thread: " + e.Message);
                }
            }
        }

        public void Send(Service.Message message)
        {
            try
            {
                CurrentService.Send(message);
            }
            catch(Exception e) {
                Log.Error("couldn't send message: " + e.Message);
            }
        }

        public void SendText(string text)
        {
            try
            {
                CurrentService.SendText(text);
            }
            catch(Exception e)
            {
                Log.Error("couldn't send message: " + e.Message);
            }
        }

        public bool HasHttpResponse(string id)
        {
            bool res = false;
            try
            {
                // Any failure, including no current service, reads as "no response yet".
                res = CurrentService.HasHttpResponseForId(id);
            }
            catch { }
            return res;
        }

        public string GetHttpResponse(string id)
        {
            string res = "";
            try
            {
                // Gives "" when the lookup fails.
                res = CurrentService.GetHttpResponseForId(id);
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Asks the service for a conference (an http request it makes to the PBX) and then for the
        /// dial-in numbers, each answered by an httpresponse under the request's id. Error is
        /// "not_supported" when the user data says the PBX has no conference API, "timeout" when
        /// no answer comes in time, else the status the service answers with.
        /// </summary>
        public AddinProtocol.ConferenceResponse_Collaboration SendConferenceRequest_Collaboration(AddinProtocol.ConferenceRequest_Collaboration request)
        {
            var user = Model.GetUserData();
            // The request's Id is echoed so the caller can match the answer to its request.
            // Language comes from the user data in every case, errors included.
            var response = new AddinProtocol.ConferenceResponse_Collaboration { Id = request.Id, Language = user.Language };
            if (!user.IsConferenceApiSupported)
            {
                response.Error = "not_supported";
                return response;
            }

            var conferenceRequest = new Service.RequestPostConference();
            conferenceRequest.MsgData.Params.Url = string.Format("https://{0}/api/v1/collaboration/conference", user.Host);
            conferenceRequest.MsgData.Params.Method = "POST";
            conferenceRequest.MsgData.Params.Headers["Content-Type"] = "application/json";
            conferenceRequest.MsgData.Params.Timeout = HTTP_RESPONSE_TIMEOUT_MS / 1000;
            conferenceRequest.MsgData.Params.Body = request.Conference;
            var conference = SendForHttpResponse<Service.CommandHttpResponseConference>(conferenceRequest);
            // The dial-in request is only sent once the conference request has succeeded.
            if (conference == null || conference.MsgData.Status != "success")
            {
                response.Error = conference == null ? "timeout" : conference.MsgData.Status;
                return response;
            }
            response.Conference = conference.MsgData.Response.Result;

            var dialInRequest = new Service.RequestGetDialInNumbers();
            dialInRequest.MsgData.Params.Url = string.Format("https://{0}/api/v1/collaboration/dialin", user.Host);
            dialInRequest.MsgData.Params.Method = "GET";
            dialInRequest.MsgData.Params.Timeout = HTTP_RESPONSE_TIMEOUT_MS / 1000;
            var dialIn = SendForHttpResponse<Service.CommandHttpResponseDialInNumbers>(dialInRequest);
            // A missing or unreadable dial-in answer gives an empty dictionary. The response still
            // carries the conference and no Error.
            response.DialInNumbers = dialIn?.MsgData.Response?.Result ?? new Dictionary<string, AddinProtocol.DialInData>();
            return response;
        }

        /// <summary>
        /// The channel request goes out like the conference request, with the channel as its body;
        /// nothing waits for its answer.
        /// </summary>
        public void SendConferenceRequest_Xbees(AddinProtocol.ConferenceRequest_Xbees request)
        {
            // A default request is serialized and its fields are overwritten by their JSON names.
            // This depends on the message serializing with "msgdata" and "params" keys; otherwise
            // indexing into the missing token throws.
            var message = JObject.FromObject(new Service.RequestPostConference());
            message["msgdata"]["params"]["url"] = string.Format("https://{0}/api/v1/xbees/channel", Model.GetUserData().Host);
            message["msgdata"]["params"]["method"] = "POST";
            message["msgdata"]["params"]["timeout"] = HTTP_RESPONSE_TIMEOUT_MS / 1000;
            message["msgdata"]["params"]["body"] = JObject.FromObject(request);
            // Goes out as raw text through SendText, so failures are only logged and no response
            // is looked up.
            SendText(message.ToString(Formatting.None));
        }

        /// <summary>
        /// Null when no answer came within HTTP_RESPONSE_TIMEOUT_MS or it could not be read.
        /// </summary>
        private T SendForHttpResponse<T>(Service.Message request) where T : class
        {
            Send(request);
            // Polls every 100 ms, which gives at most 100 checks (about 10 s plus the time the
            // checks take) before it gives up.
            for (int waited = 0; waited < HTTP_RESPONSE_TIMEOUT_MS; waited += 100)
            {
                if (HasHttpResponse(request.Id))
                {
                    try
                    {
                        // A body that can't be parsed is logged and returns null, which the caller
                        // cannot tell apart from a timeout.
                        return JsonConvert.DeserializeObject<T>(GetHttpResponse(request.Id));
                    }
                    catch (Exception e)
                    {
                        Log.Error("couldn't read http response: " + e.Message);
                        return null;
                    }
                }
                Thread.Sleep(100);
            }
            Log.Warning("no http response for request " + request.Id);
            return null;
        }
    }
}
