using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs LansaTia.exe as its own process under Mono, with this test run's home and registry.
    /// </summary>
    public static class LansaTiaProcess
    {
        public static string Exe => typeof(LansaTia.App).Assembly.Location;

        public static Process Start(string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        public static string Run(string args)
        {
            using (var process = Start(args))
            {
                string output = process.StandardOutput.ReadToEnd();
                Xunit.Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        public static object Value(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (condition()) return true;
            }
            return condition();
        }

        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
