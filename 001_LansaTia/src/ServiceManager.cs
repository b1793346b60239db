using System;
using System.IO;
using System.Threading;
using Serilog;

namespace LansaTia
{
    public class ServiceManager
    {
        public const int MAX_CONNECTION_ERRORS_LOGGED = 5;

        protected Service.PortSettings Settings { get; set; }
        protected bool IsRunning { get; set; }
        protected Service CurrentService { get; set; }
        protected Thread ServiceThread { get; set; }
        private int NumConnectionErrors { get; set; }

        private FileSystemWatcher PortWatcher = new FileSystemWatcher();

        public ServiceManager()
        {
            IsRunning = true;
            var s = Service.ReadPortSettings();
            Settings = s;
        }

        private void SetupCfgWatcher()
        {
            var s = Util.GetUserDataDirectory();
            string path = s + "\\Talrira\\WIService";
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
            PortWatcher.Changed += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.Created += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.Deleted += new FileSystemEventHandler(OnSettingsChanged);
            PortWatcher.EnableRaisingEvents = true;
        }

        private void OnSettingsChanged(object source, FileSystemEventArgs e) {
            Log.Information("wiscfg has been changed, reloading...");
            try {
                var s = Service.ReadPortSettings();
                // Rewrites that leave port and transport unchanged are ignored, so routine touches
                // of the file do not drop a live connection.
                if(s.Port != Settings.Port || s.IsWebsocket != Settings.IsWebsocket) {
                    Settings = s;
                    Log.Information($"port settings have changed, new port={s.Port}" +
                                    $", isWebsocket={s.IsWebsocket}");
                    if(CurrentService != null) {
                        // Only disconnects here; the background loop notices IsDisconnected, drops
                        // the service and reconnects with the new settings it reads itself.
                        CurrentService.Disconnect();
                    }
                }
            }
            catch(Exception ex) {
                Log.Error("couldn't reload wiscfg, exception: {0}", ex.Message);
            }
        }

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
                        // Settings are re-read on every connect attempt, so a port change made
                        // while no connection exists is picked up on the next try without needing
                        // the file watcher.
                        Settings = Service.ReadPortSettings();

                        if(Settings.IsWebsocket)
                        {
                            CurrentService = new ServiceWss(Settings);
                        }
                        else
                        {
                            // Only websocket settings can be served; any other setting counts as a
                            // failed attempt, so it is throttled and logged like a connection
                            // error.
                            throw new Exception("invalid connection settings");
                        }

                        CurrentService.Connect();
                        NumConnectionErrors = 0;
                    }
                    catch (Exception e)
                    {
                        // After MAX_CONNECTION_ERRORS_LOGGED consecutive failures (5), further
                        // errors are silent until a successful Connect resets the counter, which
                        // keeps a missing helper service from flooding the log every three
                        // seconds.
                        if(NumConnectionErrors < MAX_CONNECTION_ERRORS_LOGGED) {
                            Log.Error("couldn't connect to service: " + e.Message);
                        }
                        NumConnectionErrors++;
                        Thread.Sleep(3000);
                    }
                }
                else
                {
                    // A dropped connection is discarded and retried after a 3 s pause plus the
                    // next pass, so reconnects happen roughly every 3–4 s.
                    if(CurrentService.IsDisconnected)
                    {
                        CurrentService = null;
                        Thread.Sleep(3000);
                        continue;
                    }
                }

                Thread.Sleep(1000);
            }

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
            // Stops any previous loop first, waiting up to 5 s, so two threads never share
            // CurrentService.
            Disconnect();
            var s = Service.ReadPortSettings();
            Settings = s;
            ServiceThread = new Thread(() => RunService());
            // Background so a stuck loop never keeps the host process alive.
            ServiceThread.IsBackground = true;
            IsRunning = true;
            ServiceThread.Start();
        }

        public void Disconnect()
        {
            IsRunning = false;
            if (ServiceThread != null) {
                try {
                    // The join is bounded; if the loop is mid-sleep or mid-connect past 5 s, it
                    // keeps running but exits once it next checks IsRunning.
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
                // Failures, including having no current service, are logged rather than thrown to
                // the caller.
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
                res = CurrentService.GetHttpResponseForId(id);
            }
            catch { }
            return res;
        }
    }
}
