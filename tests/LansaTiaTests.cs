/*
 * Runs the LansaTia executable as a child process with command-line switches and checks what it
 * leaves in the registry and home folder. The version switches print parts of the assembly
 * version, and install and uninstall add and remove per-user registration. The admin variants take
 * over an existing provider key under a reference count and give it back. A plain start registers
 * the running process and trims dumps, and a crash count makes a start fail. Two tests call
 * Service.ReadPortSettings and Settings in-process instead, and cleanup sits in finally blocks
 * where a failure could skip it.
 */
using System.IO;
using System.Reflection;
using LansaTia;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class LansaTiaTests
    {
        const string Provider = @"Software\IM Providers\TalriraIMIntegration";
        const string ClassKey = @"Software\Classes\CLSID\{8B8B8DF0-1BA4-4D99-8184-C653D9B6B158}";
        const string TeamsKey = @"Software\IM Providers\Teams";
        const string TeamsGuid = "{00425F68-FFC1-445F-8EDF-EF78B84BA1C7}";

        [Fact]
        public void VersionSwitchesPrintTheAssemblyVersion()
        {
            string version = typeof(App).Assembly.GetName().Version.ToString();
            string[] parts = version.Split('.');
            // Output is compared exactly, so the child prints the version with nothing around it.
            Assert.Equal(version, LansaTiaProcess.Run("--version"));
            Assert.Equal(parts[0], LansaTiaProcess.Run("--version_major"));
            Assert.Equal(parts[1], LansaTiaProcess.Run("--version_minor"));
            Assert.Equal(parts[2], LansaTiaProcess.Run("--version_patch"));
            // the first switch wins and later ones are not read
            Assert.Equal(parts[3], LansaTiaProcess.Run("--version_build --install"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Provider));
        }

        [Fact]
        public void InstallRegistersTheLocalServerAndTheProviderAndUninstallRemovesThem()
        {
            LansaTiaProcess.Run("--install");
            Assert.Equal("{8B8B8DF0-1BA4-4D99-8184-C653D9B6B158}", LansaTiaProcess.Value(Registry.CurrentUser, Provider, "GUID"));
            Assert.Equal("LansaTia.exe", LansaTiaProcess.Value(Registry.CurrentUser, Provider, "ProcessName"));
            // An empty value name reads the key's default value, here the executable path written
            // under LocalServer32.
            Assert.Equal(LansaTiaProcess.Exe, LansaTiaProcess.Value(Registry.CurrentUser, ClassKey + @"\LocalServer32", ""));

            LansaTiaProcess.Run("--uninstall");
            Assert.Null(Registry.CurrentUser.OpenSubKey(Provider));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ClassKey));
        }

        [Fact]
        public void InstallAdminPointsTeamsAtTheProxyUntilTheLastUninstall()
        {
            // Sets up an existing provider in HKLM for the admin install to take over.
            using (var key = Registry.LocalMachine.CreateSubKey(TeamsKey))
            {
                key.SetValue("GUID", TeamsGuid);
                key.SetValue("ProcessName", "Teams.exe");
            }
            try
            {
                LansaTiaProcess.Run("--install_admin");
                // Installed twice, yet ProxyCount is 1 and OldGUID still holds TeamsGuid. So the
                // second install neither counts again nor saves its own values as the old ones.
                LansaTiaProcess.Run("--install_admin");
                Assert.Equal("{8B8B8DF0-1BA4-4D99-8184-C653D9B6B158}", LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "GUID"));
                Assert.Equal(TeamsGuid, LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "OldGUID"));
                Assert.Equal("LansaTia.exe", LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "ProcessName"));
                Assert.Equal("Teams.exe", LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "OldProcessName"));
                Assert.Equal(1, LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "ProxyCount"));

                LansaTiaProcess.Run("--uninstall_admin");
                // After two uninstalls, the saved GUID and ProcessName are back and the Old and
                // ProxyCount values are gone.
                LansaTiaProcess.Run("--uninstall_admin");
                Assert.Equal(TeamsGuid, LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "GUID"));
                Assert.Equal("Teams.exe", LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "ProcessName"));
                Assert.Null(LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "OldGUID"));
                Assert.Null(LansaTiaProcess.Value(Registry.LocalMachine, TeamsKey, "ProxyCount"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(TeamsKey, false);
            }
        }

        [Fact]
        public void StartRegistersTheRunningProviderAndLogs()
        {
            // dumps over 4 GiB in all lose the oldest first (a sparse file takes no disk space)
            Directory.CreateDirectory(Util.GetDumpsPath());
            string oldDump = Path.Combine(Util.GetDumpsPath(), "1.0.0.0+ok_dump_1.dmp");
            string newDump = Path.Combine(Util.GetDumpsPath(), "1.0.0.0+ok_dump_2.dmp");
            // 5L << 30 is 5 × 2^30 bytes, so this one file alone passes 4 GiB. The newer dump
            // holds just the four bytes "MDMP".
            using (var dump = File.Create(oldDump)) dump.SetLength(5L << 30);
            File.WriteAllText(newDump, "MDMP");
            using (var process = LansaTiaProcess.Start(""))
            {
                try
                {
                    // Waits until the provider key names this child's process id, UpAndRunning is
                    // 2 and DefaultIMApp points at the provider. process.Id is boxed, so Equals
                    // compares it with the int the registry returns.
                    Assert.True(LansaTiaProcess.WaitFor(() =>
                        process.Id.Equals(LansaTiaProcess.Value(Registry.CurrentUser, Provider, "ProcessId")) &&
                        2.Equals(LansaTiaProcess.Value(Registry.CurrentUser, Provider, "UpAndRunning")) &&
                        "TalriraIMIntegration".Equals(LansaTiaProcess.Value(Registry.CurrentUser, @"Software\IM Providers", "DefaultIMApp"))));
                    // No TestService is running here, so the process logs that it could not
                    // connect, yet it stays up.
                    Assert.True(LansaTiaProcess.WaitFor(() => LansaTiaProcess.ReadShared(Util.GetHomePath() + "log.txt").Contains("couldn't connect to service")));
                    Assert.False(process.HasExited);
                    Assert.False(File.Exists(oldDump));
                    Assert.True(File.Exists(newDump));
                }
                finally
                {
                    // The started process keeps running, so it is killed and waited for before the
                    // registry keys and dumps it made are removed.
                    process.Kill();
                    process.WaitForExit();
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
                    Util.DeleteDirectory(Util.GetDumpsPath());
                }
            }
        }

        [Fact]
        public void CrashingCountCrashesTheStartAndCountsDown()
        {
            const string crashing = @"Software\Talrira\Integration Service\Crashing";
            using (var key = Registry.CurrentUser.CreateSubKey(crashing))
            {
                // With a crash count of 2, the start exits with a non-zero code, lowers the count
                // to 1 and writes one dump.
                key.SetValue("OutlookPresenceOnLaunch", 2, RegistryValueKind.DWord);
            }
            try
            {
                // Earlier dumps are removed so that Single counts only the dump from this start.
                if (Directory.Exists(Util.GetDumpsPath())) Util.DeleteDirectory(Util.GetDumpsPath());
                using (var process = LansaTiaProcess.Start(""))
                {
                    Assert.True(process.WaitForExit(30000));
                    Assert.NotEqual(0, process.ExitCode);
                }
                Assert.Equal(1, LansaTiaProcess.Value(Registry.CurrentUser, crashing, "OutlookPresenceOnLaunch"));
                string[] dumps = Directory.GetFiles(Util.GetDumpsPath());
                Assert.Single(dumps);
                // A dump's contents begin with the minidump signature MDMP.
                Assert.StartsWith("MDMP", File.ReadAllText(dumps[0]));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Talrira", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\IM Providers", false);
            }
        }

        [Fact]
        public void PortSettingsPreferTheWebsocketPort()
        {
            string folder = Path.Combine(Util.GetUserDataDirectory(), "Talrira", "WIService");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "wiscfg.txt");
            try
            {
                // The websocket entry wins even though an oa entry comes first, and the malformed
                // hk entry does not stop parsing.
                File.WriteAllText(file, "oa:57022;oiwss:57032;hk:57x");
                var settings = Service.ReadPortSettings();
                Assert.Equal(57032, settings.Port);
                Assert.True(settings.IsWebsocket);

                // An oiwss value that is not a number is skipped. Of the two oa entries, the later
                // one, 57023, is used.
                File.WriteAllText(file, "oa:57022;oiwss:x;oa:57023");
                settings = Service.ReadPortSettings();
                Assert.Equal(57023, settings.Port);
                Assert.False(settings.IsWebsocket);

                File.Delete(file);
                // With no file, the port is 0 and the connection is not a websocket.
                settings = Service.ReadPortSettings();
                Assert.Equal(0, settings.Port);
                Assert.False(settings.IsWebsocket);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SettingsLoadDefaultsAndSaveKeepsOtherKeys()
        {
            string file = Util.GetHomePath() + "settings.json";
            Directory.CreateDirectory(Util.GetHomePath());
            File.Delete(file);
            // With no settings.json, Load falls back to defaults: info logging, a CacheWipeTimeout
            // of 7, photos shown and "<default>" as LastDomain.
            Settings.Load();
            Settings.Data data = null;
            Settings.Visit(s => data = s);
            Assert.Equal("info", data.LogLevel);
            Assert.Equal(7, data.CacheWipeTimeout);
            Assert.True(data.ShowPhoto);
            Assert.Equal("<default>", data.LastDomain);

            File.WriteAllText(file, "{\"log_level\":\"debug\",\"event_folders\":{\"a\":{\"path\":\"/x\"}}}");
            Settings.Load();
            Settings.Visit(s => s.CacheWipeTimeout = 3);
            // Save rewrites the file with the changed timeout while keeping the loaded log level
            // and the event_folders entry from the file.
            Settings.Save();
            Settings.Load();
            Settings.Visit(s => data = s);
            Assert.Equal("debug", data.LogLevel);
            Assert.Equal(3, data.CacheWipeTimeout);
            Assert.Contains("\"event_folders\"", File.ReadAllText(file));
            // Deleting the file and loading again leaves defaults in place for later tests.
            File.Delete(file);
            Settings.Load();
        }
    }
}
