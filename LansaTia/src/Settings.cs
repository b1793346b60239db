using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;

namespace LansaTia
{
    /// <summary>
    /// settings.json in the home folder. Keys this class does not know (the add-in's old event
    /// folder settings) are kept as they are when it is saved again.
    /// </summary>
    public static class Settings
    {
        public class Data
        {
            [JsonProperty("log_level")]
            public string LogLevel { get; set; } = "info";

            [JsonProperty("last_domain")]
            public string LastDomain { get; set; } = "<default>";

            [JsonProperty("default_im_app")]
            public string DefaultIMApp { get; set; } = "";

            /// <summary>
            /// Days a cache session folder may stay unused.
            /// </summary>
            [JsonProperty("cache_wipe_timeout")]
            public int CacheWipeTimeout { get; set; } = 7;

            /// <summary>
            /// Seconds a contacts cache file stays valid.
            /// </summary>
            [JsonProperty("cache_refresh_timeout")]
            public int CacheRefreshTimeout { get; set; } = 86400;

            /// <summary>
            /// Seconds a cached photo stays valid.
            /// </summary>
            [JsonProperty("photo_refresh_timeout")]
            public int PhotoRefreshTimeout { get; set; } = 86400;

            [JsonProperty("show_photo")]
            public bool ShowPhoto { get; set; } = true;

            [JsonExtensionData]
            public Dictionary<string, JToken> OtherKeys { get; set; }
        }

        static Data StoredData = null;
        static readonly object DataLock = new object();

        public delegate void VisitorDelegate(Data settings);

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static void Load()
        {
            Data data = null;
            Log.Information("loading settings from '{0}'", Util.GetHomePath() + "settings.json");
            try
            {
                if (File.Exists(Util.GetHomePath() + "settings.json"))
                {
                    data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Util.GetHomePath() + "settings.json", System.Text.Encoding.UTF8));
                }
            }
            catch (Exception e) { Log.Error("couldn't load settings, exception: {0}", e.Message); }

            lock (DataLock)
            {
                StoredData = data ?? new Data();
            }
        }

        public static void Save()
        {
            lock (DataLock)
            {
                try
                {
                    Directory.CreateDirectory(Util.GetHomePath());
                    File.WriteAllText(Util.GetHomePath() + "settings.json", JsonConvert.SerializeObject(StoredData ?? new Data(), Formatting.Indented));
                }
                catch (Exception e) { Log.Error("couldn't save settings, exception: {0}", e.Message); }
            }
        }

        /// <summary>
        /// Visitor exceptions are logged and swallowed, as in the add-in's EventFolders.Visit.
        /// </summary>
        public static void Visit(VisitorDelegate vd)
        {
            lock (DataLock)
            {
                if (StoredData == null)
                {
                    StoredData = new Data();
                }

                try
                {
                    vd(StoredData);
                }
                catch (Exception e)
                {
                    Log.Error(String.Format("Settings visitor exception: {0}", e));
                }
            }
        }
    }
}
