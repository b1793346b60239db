using Microsoft.Office.Uc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LansaTia
{
    /// <summary>
    /// Paths, dumps and the text forms of presence shared by LansaTia and the add-in.
    /// </summary>
    public static class Util
    {
        private static readonly Random random = new Random();
        private const string RandomChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        // MINIDUMP_TYPE values for MiniDumpWriteDump.
        private const int MiniDumpNormal = 0x0;
        private const int MiniDumpWithFullMemory = 0x2;

        /// <summary>
        /// The user's roaming application data folder, where the service keeps wiscfg.txt.
        /// </summary>
        public static string GetUserDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Ends with a separator, so callers append file names directly.
        /// </summary>
        public static string GetHomePath()
        {
            return Path.Combine(GetUserDataDirectory(), "Talrira", "OutlookIntegration") + Path.DirectorySeparatorChar;
        }

        public static string GetCachePath()
        {
            return GetHomePath() + "cache" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// One cache folder per domain, without a trailing separator.
        /// </summary>
        public static string GetCacheDirectory(string domain)
        {
            var chars = (domain ?? "<default>").ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (var i = 0; i < chars.Length; i++)
            {
                if (invalid.Contains(chars[i])) chars[i] = '_';
            }
            return GetCachePath() + new string(chars);
        }

        public static string GetDumpsPath()
        {
            return GetHomePath() + "crash_dumps";
        }

        public static void DeleteDirectory(string path)
        {
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Writes a dump with the process memory; false when it can't be written.
        /// </summary>
        public static bool MiniDumpToFile(string fileName)
        {
            return WriteDump(fileName, MiniDumpWithFullMemory);
        }

        public static bool MiniDumpToFileFallback(string fileName)
        {
            return WriteDump(fileName, MiniDumpNormal);
        }

        private static bool WriteDump(string fileName, int dumpType)
        {
            try
            {
                using (var file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                {
                    var process = Process.GetCurrentProcess();
                    if (WinAPI.MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle, dumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e) { Log.Error("couldn't write dump '{0}', exception: {1}", fileName, e.Message); }
            try { File.Delete(fileName); }
            catch (Exception e) { }
            return false;
        }

        public static string GetRandomString(int length)
        {
            var chars = new char[length];
            lock (random)
            {
                for (var i = 0; i < length; i++)
                {
                    chars[i] = RandomChars[random.Next(RandomChars.Length)];
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Reads the presence words of the service ("type" and "show"); anything else is None.
        /// </summary>
        public static ContactAvailability AvailabilityFromString(string value)
        {
            switch ((value ?? "").Trim().ToLower())
            {
                case "available":
                case "online":
                case "chat":
                    return ContactAvailability.ucAvailabilityFree;
                case "busy":
                    return ContactAvailability.ucAvailabilityBusy;
                case "away":
                case "xa":
                    return ContactAvailability.ucAvailabilityAway;
                case "dnd":
                    return ContactAvailability.ucAvailabilityDoNotDisturb;
                case "unavailable":
                case "offline":
                    return ContactAvailability.ucAvailabilityOffline;
                default:
                    return ContactAvailability.ucAvailabilityNone;
            }
        }

        public static string AvailabilityToString(ContactAvailability availability)
        {
            switch (availability)
            {
                case ContactAvailability.ucAvailabilityFree:
                case ContactAvailability.ucAvailabilityFreeIdle:
                    return "available";
                case ContactAvailability.ucAvailabilityBusy:
                case ContactAvailability.ucAvailabilityBusyIdle:
                    return "busy";
                case ContactAvailability.ucAvailabilityDoNotDisturb:
                    return "dnd";
                case ContactAvailability.ucAvailabilityTemporarilyAway:
                case ContactAvailability.ucAvailabilityAway:
                    return "away";
                case ContactAvailability.ucAvailabilityOffline:
                    return "offline";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// The activity text shown for a presence word; null when there is none to show.
        /// </summary>
        public static string StatusFromString(string value)
        {
            switch (value)
            {
                case "available": return "Available";
                case "busy": return "Busy";
                case "dnd": return "Do not disturb";
                case "away": return "Away";
                case "offline": return "Offline";
                default: return null;
            }
        }

        public static string ActivityFromAvailability(ContactAvailability availability)
        {
            return StatusFromString(AvailabilityToString(availability));
        }

        /// <summary>
        /// Lookup form of an address: trimmed, lower case, without a "sip:" scheme; null when empty.
        /// </summary>
        public static string Normalize(string value)
        {
            if (value == null) return null;
            value = value.Trim().ToLower();
            if (value.StartsWith("sip:")) value = value.Substring(4);
            return value.Length > 0 ? value : null;
        }

        public static float GetScaleFactor(System.Windows.Forms.Control control)
        {
            using (var graphics = control.CreateGraphics())
            {
                return graphics.DpiX / 96.0f;
            }
        }

        public static int Scale(int value, float factor)
        {
            return (int)Math.Round(value * factor);
        }

        /// <summary>
        /// Leaves the folders above an event folder: empty components and the folder's own last
        /// component are dropped from both paths.
        /// </summary>
        public static void FilterPathComponents(ref List<string> fullPath, ref List<string> displayPath)
        {
            fullPath = fullPath.Where(c => c.Length > 0).ToList();
            displayPath = displayPath.Where(c => c.Length > 0).ToList();
            if (fullPath.Count > 0) fullPath.RemoveAt(fullPath.Count - 1);
            if (displayPath.Count > 0) displayPath.RemoveAt(displayPath.Count - 1);
        }
    }
}
