/*
 * Main reads the command line and either prints part of the assembly version, runs the install or
 * uninstall routines, or starts the application. To start, it configures Serilog from settings,
 * trims old crash dumps and calls Init. Init takes a named mutex so only one instance runs,
 * creates folders under roaming AppData, sets up COM and registry integration, and connects the
 * service manager and Outlook. Run then drives a one-second timer beside the WinForms message
 * loop. When the loop ends, Main saves settings, Deinit tears things down in reverse order and
 * releases the mutex, and a restart is launched if one was requested.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Serilog;

namespace LansaTia
{
    public static partial class App
    {
        private static string applicationName;
        private static string applicationVersion;
        /// <summary>
        /// Held from Init until Deinit; owning it is what marks this process as the running
        /// instance.
        /// </summary>
        private static Mutex instanceMutex;

        /// <summary>
        /// Used only by TestCrashing, which raises a native exception through it right after
        /// writing a dump.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, IntPtr lpArguments);

        public static ServiceManager Service { get; set; }
        /// <summary>
        /// Counts timer ticks that arrived more than 5 s after the previous one; see OnTimedEvent.
        /// </summary>
        public static int NumFreezes { get; set; } = 0;
        public static bool IsVerbose { get; set; } = false;
        /// <summary>
        /// Read once, at the very end of Main after Deinit; Init clears it, so only a request made
        /// while the app runs leads to a restart.
        /// </summary>
        private static bool needRestart = false;

        /// <summary>
        /// Set in Main from the assembly version; also prefixes every dump file name in DumpMemory.
        /// </summary>
        private static string versionString;
        private static string homePath;
        private static string homePathCache;
        private static string homePathDumps;
        private static string homePathWIS;

        private static void Init()
        {
            Log.Information("initializing");

            // single instance

            needRestart = false;

            // Ownership is requested at creation. The zero-timeout WaitOne then succeeds at once
            // for the owner and returns false when another process already holds the mutex.
            instanceMutex = new Mutex(true, "{6911E02E-8ED2-43E9-8D4C-33AFFF26C38A}");

            if (!instanceMutex.WaitOne(TimeSpan.Zero, true))
            {
                // Main catches this, logs it and returns before Run and Deinit, so nothing owned
                // by the other instance is touched.
                throw new ApplicationException("there is another instance running");
            }

            // init directories

            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // homePath and homePathWIS are sibling folders under one AppData parent; cache and
            // crash_dumps are nested inside homePath.
            homePath = System.IO.Path.Combine(appDataPath, "Talrira", "OutlookIntegration");
            homePathWIS = System.IO.Path.Combine(appDataPath, "Talrira", "WIService");
            homePathCache = System.IO.Path.Combine(homePath, "cache");
            homePathDumps = System.IO.Path.Combine(homePath, "crash_dumps");

            Log.Information("Creating home directories at: " + homePath);
            // Each creation is guarded separately, so one failure does not skip the rest; errors
            // are swallowed, and WipeOldCache checks the cache folder exists before using it.
            try { System.IO.Directory.CreateDirectory(homePath); }
            catch (Exception e) { }
            try { System.IO.Directory.CreateDirectory(homePathCache); }
            catch (Exception e) { }
            try { System.IO.Directory.CreateDirectory(homePathDumps); }
            catch (Exception e) { }

            // init app info

            applicationName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            // Both values come from the file version resource of the executable, not from the
            // assembly version used for versionString.
            applicationVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            // COM and registry setup come before the service and Outlook; Deinit undoes all four
            // in the opposite order.
            IMOfficeIntegration.SetupCOM();

            IMOfficeIntegration.SetupRegistry();

            // If the registry crash counter for this context is positive, the process dumps and
            // dies here, before the service connects.
            TestCrashing("OutlookPresenceOnLaunch");

            Service = new ServiceManager(); Service.Connect();

            Outlook.Init();

            MsTeams.IsEnabled = true;
        }

        private static void Deinit()
        {
            // An exception in any step skips the later ones; Main logs it, and the mutex is then
            // only released when the process exits.
            Outlook.Shutdown();

            Service.Disconnect();

            IMOfficeIntegration.CleanupRegistry();

            System.Threading.Thread.Sleep(1000);

            IMOfficeIntegration.CleanupCOM();

            // A mutex must be released by the thread that acquired it; Main calls Init and Deinit
            // on the same thread.
            instanceMutex.ReleaseMutex();
        }

        private static void WipeOldCache()
        {
            // Default of 7 days, replaced by the settings value if Settings.Visit runs the
            // delegate.
            int cacheWipeTimeout = 7;
            Settings.Visit(delegate(Settings.Data settings)
            {
                cacheWipeTimeout = settings.CacheWipeTimeout;
            });

            // The imcache folder is removed whole whenever it exists, whatever its age.
            if (System.IO.Directory.Exists(Util.GetHomePath() + @"\imcache"))
            {
                Log.Information("deleting obsolete cache dir: {0}", Util.GetHomePath() + @"\imcache");

                try { Util.DeleteDirectory(Util.GetHomePath() + @"\imcache"); }
                catch (Exception e) { Log.Error("couldn't delete obsolete cache dir, exception: {0}", e.Message); }
            }

            if (System.IO.Directory.Exists(homePathCache) == false) return;

            // delete all app sessions that are older than n days

            string[] subdirs = System.IO.Directory.EnumerateDirectories(homePathCache).ToArray();
            foreach (string session in subdirs)
            {
                Log.Information("found cache dir '{0}'", session);
                // Whole days, truncated. With a timeout of 7, a folder last written 6.9 days ago
                // gives 6 and is kept, while 7.2 days gives 7 and is deleted; a timeout of 0
                // deletes every session folder.
                var days = (int)((System.DateTime.Now - System.IO.Directory.GetLastWriteTime(session)).TotalDays);
                if (days >= cacheWipeTimeout)
                {
                    Log.Warning("cache dir '{0}' hasn't been used for {1} days, deleting...", session, days);
                    try { Util.DeleteDirectory(session); }
                    catch (Exception e) { Log.Error("couldn't delete cache dir, exception: {0}", e.Message); }
                }
            }
        }

        private static DateTime lastTime = DateTime.UtcNow;
        private static DateTime lastRegistryRefresh = DateTime.UtcNow;
        /// <summary>
        /// Freeze detection ignores ticks until this passes 10, so start-up slowness is not
        /// counted.
        /// </summary>
        private static int numIterations = 0;

        public static void TestCrashing(string context)
        {
            string keyPath = @"Software\Talrira\Integration Service\Crashing";

            try
            {
                RegistryKey hkcu = null;
                RegistryKey talriraKey = null;

                try { hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64); }
                catch (Exception e) { }

                // The hook stays inert unless the key already exists; it is never created here.
                if (hkcu == null) return;

                try { talriraKey = hkcu.OpenSubKey(keyPath, true); }
                catch (Exception e) { }

                if (talriraKey == null) return;

                int? counter = null;
                // A missing value yields the default 0 as a boxed int, so counter is null only
                // when the value exists with a non-integer type; that case is reset to 0 below.
                try { counter = talriraKey.GetValue(context, 0) as int?; }
                catch (Exception e) { Log.Error($"Counter failed: {e}"); }
                if (counter != null)
                {
                    var intValue = counter.Value;
                    // Clamped to 0..10. A stored 25 becomes 10, 9 is written back and the process
                    // crashes; each later launch takes one more until the value reaches 0.
                    // Negative values act as 0 and are left as they are.
                    intValue = Math.Max(Math.Min(intValue, 10), 0);
                    if (intValue > 0)
                    {
                        // The decrement is written and the key closed before crashing, so each
                        // launch uses up one count even though the process dies.
                        talriraKey.SetValue(context, intValue - 1, RegistryValueKind.DWord);
                        talriraKey.Close();

                        DumpMemory();
                        RaiseException(0xC0000005, 0, 0, new IntPtr(1));
                    }
                }
                else talriraKey.SetValue(context, 0, RegistryValueKind.DWord);
                talriraKey.Close();
                hkcu.Close();
            }
            catch (Exception e) { Log.Error($"Exception while processing TestCrashing hook: {e}"); }
        }

        public static void SetNeedRestart(bool value)
        {
            needRestart = value;
        }

        /// <summary>
        /// Runs on a thread-pool thread each second. If lastTime was 7 s ago after 11 or more
        /// ticks, one freeze is counted.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            var utcNow = DateTime.UtcNow;

            var diff = utcNow.Subtract(lastTime);
            if (diff.TotalSeconds > 5 && numIterations > 10)
            {
                NumFreezes++;
                Log.Warning("last iteration was {0} seconds ago", diff.TotalSeconds);
            }

            // With one-second ticks and a strict >3 s test, the registry refresh happens on about
            // every fourth tick. Its exceptions are swallowed so the tick bookkeeping below still
            // runs.
            if (utcNow.Subtract(lastRegistryRefresh).TotalSeconds > 3)
            {
                try { IMOfficeIntegration.RefreshRegistry(); }
                catch (Exception exc) { }
                lastRegistryRefresh = utcNow;
            }

            lastTime = utcNow;
            numIterations++;
        }

        public static void Run()
        {
            var aTimer = new System.Timers.Timer();
            aTimer.Interval = 1 * 1000;
            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;

            // With no form passed in, this blocks until something else calls Application.Exit or
            // ExitThread.
            Application.Run();

            // Stopped with the loop, so no refresh writes the registry back while Deinit cleans it.
            aTimer.Stop();
        }

        public static void Restart()
        {
            // Two pings to localhost take about one second, which gives this process time to
            // finish Main and release the mutex before the quoted executable path starts again.
            System.Diagnostics.Process.Start(new ProcessStartInfo()
            {
                Arguments = "/C ping 127.0.0.1 -n 2 && \"" + Application.ExecutablePath + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
        }

        public static bool shouldDisplayOutlookVersionError = false;

        public static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            // Any SSL policy error rejects the server. Because Main adds this to
            // ServicePointManager, it applies to every connection made through that class in the
            // process.
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// WinForms and the COM objects created in Init need the main thread to be a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Registered first, so an unhandled exception at any later point tries to write a
            // dump.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            WinAPI.OutputDebugString("Starting");

            versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] components = versionString.Split('.');
            int startupDelay = 0;
            // Arguments are checked in order and the first informational or install switch returns
            // at once, so "--install --version" only installs. These paths return before Serilog
            // is configured, so their Log calls go to Serilog's default silent logger.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--delay="))
                {
                    // Substring(8) drops "--delay="; a value that does not parse leaves 0.
                    // "--delay=45" becomes 45 and is capped to 30 below.
                    Int32.TryParse(arg.Substring(8), out startupDelay);
                }
                else if (arg == "--version")
                {
                    Console.Write(versionString);
                    return;
                }
                else if (arg == "--version_major")
                {
                    Console.Write(components[0]);
                    return;
                }
                else if (arg == "--version_minor")
                {
                    Console.Write(components[1]);
                    return;
                }
                else if (arg == "--version_patch")
                {
                    Console.Write(components[2]);
                    return;
                }
                else if (arg == "--version_build")
                {
                    Console.Write(components[3]);
                    return;
                }
                else if (arg == "--install")
                {
                    WinAPI.OutputDebugString("Received '--install' argument");
                    // --install calls Uninstall and then Install; --install_admin does the same
                    // with the admin variants.
                    Uninstall();
                    Install();
                    return;
                }
                else if (arg == "--uninstall")
                {
                    WinAPI.OutputDebugString("Received '--uninstall' argument");
                    Uninstall();
                    return;
                }
                else if (arg == "--install_admin")
                {
                    WinAPI.OutputDebugString("Received '--install_admin' argument");
                    UninstallAdmin();
                    InstallAdmin();
                    return;
                }
                else if (arg == "--uninstall_admin")
                {
                    WinAPI.OutputDebugString("Received '--uninstall_admin' argument");
                    UninstallAdmin();
                    return;
                }
            }

            if (startupDelay > 0)
            {
                if (startupDelay > 30) startupDelay = 30;
                Log.Information("waiting {0} seconds before start", startupDelay);
                System.Threading.Thread.Sleep(startupDelay * 1000);
            }

            // A log over 10 MiB (10,485,760 bytes) is deleted before the logger opens it, so each
            // start begins a fresh file once the limit has been reached.
            if (System.IO.File.Exists(Util.GetHomePath() + "log.txt"))
            {
                try
                {
                    var fileInfo = new System.IO.FileInfo(Util.GetHomePath() + "log.txt");
                    if (fileInfo.Length > 10 * 1024 * 1024) // 10Mb
                    {
                        System.IO.File.Delete(Util.GetHomePath() + "log.txt");
                    }
                }
                catch (Exception e) { }
            }

            Settings.Load();
            var logLevelString = "info";
            Settings.Visit(delegate(Settings.Data settings)
            {
                logLevelString = settings.LogLevel;
            });

            Serilog.Events.LogEventLevel logLevel = Serilog.Events.LogEventLevel.Information;
            // The comparison is case-sensitive against "debug" and "verbose", so "Debug", "info"
            // or any other value keeps the Information level.
            if (logLevelString == Serilog.Events.LogEventLevel.Debug.ToString().ToLower()) logLevel = Serilog.Events.LogEventLevel.Debug;
            else if (logLevelString == Serilog.Events.LogEventLevel.Verbose.ToString().ToLower()) logLevel = Serilog.Events.LogEventLevel.Verbose;
            IsVerbose = logLevel == Serilog.Events.LogEventLevel.Verbose;
            // The sink's own minimum is Verbose, so the level switch alone filters events. The
            // file is capped at 10 MiB with no rolling on size and an infinite interval, so
            // Serilog stops writing to it once it is full until the next start deletes it.
            Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.ControlledBy(new Serilog.Core.LoggingLevelSwitch(logLevel))
                        .WriteTo.File(
                            Util.GetHomePath() + "log.txt",
                            Serilog.Events.LogEventLevel.Verbose,
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            null,
                            (10 * 1024 * 1024),
                            null,
                            false,
                            false,
                            null,
                            Serilog.RollingInterval.Infinite,
                            false,
                            1,
                            null
                        )
                        .CreateLogger();

            Log.Information("----------------------");
            Log.Information("Outlook Integration v{0}", versionString);
            try
            {
                ComputerInfo info = new ComputerInfo();
                Log.Information("os: {0}/{1}/{2}", info.OSFullName, info.OSVersion, info.OSPlatform);
                Log.Information("culture: {0}", info.InstalledUICulture);
                // Integer division gives whole mebibytes; 8,589,934,592 bytes logs as 8192.
                Log.Information("ram: {0}/{1}", info.AvailablePhysicalMemory / 1024 / 1024, info.TotalPhysicalMemory / 1024 / 1024);
            }
            catch (Exception e) { Log.Error($"couldn't get system info: {e}"); }
            Log.Information("process name: {0}", Process.GetCurrentProcess().ProcessName + ".exe");

            try
            {
                // Runs before Init; any exception, such as a missing dump folder, is ignored so
                // start-up continues.
                SanitizeDumps();
            }
            catch (Exception exc) { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            Settings.Load();

            // If Init fails, Main returns at once: Run, Settings.Save and Deinit are all skipped.
            try { Init(); }
            catch (Exception e)
            {
                Log.Error("couldn't init application, exception: {0}", e.ToString());
                return;
            }
            try{ WipeOldCache(); }
            catch(Exception e){ Log.Error($"couldn't wipe old cache: {e}"); }

            // Resets the freeze baseline so the first tick measures from the start of the loop,
            // not from the process start.
            lastTime = DateTime.UtcNow;

            try { Run(); }
            catch (Exception e) { Log.Error("main thread terminated with exception: {0}", e.ToString()); }

            // Runs whether Run returned normally or threw.
            Settings.Save();

            try { Deinit(); }
            catch (Exception e)
            {
                Log.Error("couldn't deinit application, exception: {0}", e.ToString());
            }

            // Launched only after Deinit has released the mutex, so the relaunched copy can
            // acquire it after the ping delay.
            if (needRestart) Restart();
        }

        private static void DumpMemory()
        {
            // Timestamp to ten-thousandths of a second. The "+ok_dump_" marker in the name is what
            // SanitizeDumps uses to find dumps; the "_f" file is written only when MiniDumpToFile
            // returns false.
            string timestamp = System.DateTime.UtcNow.ToString("yyyyMMddHHmmssffff");
            string dumpFileName = System.IO.Path.Combine(App.homePathDumps, App.versionString + "+ok_dump_" + timestamp + ".dmp");
            string dumpFileNameFallback = System.IO.Path.Combine(App.homePathDumps, App.versionString + "+ok_dump_" + timestamp + "_f.dmp");
            if (!Util.MiniDumpToFile(dumpFileName))
            {
                Util.MiniDumpToFileFallback(dumpFileNameFallback);
            }
        }

        /// <summary>
        /// Sums the lengths of the listed files that still exist, with missing ones counting as 0;
        /// the loop in SanitizeDumps calls it again on every pass.
        /// </summary>
        private static long GetFilesSize(string directory, System.Collections.Generic.List<string> files)
        {
            long totalSize = 0;
            foreach (var f in files)
            {
                if (System.IO.File.Exists(f))
                {
                    totalSize += new System.IO.FileInfo(f).Length;
                }
            }
            return totalSize;
        }

        private static void SanitizeDumps()
        {
            // 4 × 1024³ = 4,294,967,296 bytes, which is larger than int.MaxValue, hence the long
            // literals.
            const long FOUR_GB = 4L * 1024L * 1024L * 1024L;

            string[] dumpFiles = System.IO.Directory.GetFiles(Util.GetDumpsPath());
            System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>();
            foreach (var f in dumpFiles)
            {
                // Lower-casing makes the marker match case-insensitively.
                var ff = System.IO.Path.GetFileName(f).ToLower().Trim();
                if (ff.Contains("+ok_dump_")) {
                    files.Add(f);
                }
            }
            // This is a string sort of full paths: dumps of one version order oldest first by
            // timestamp, while across versions the text decides, so "1.10…" sorts, and is deleted,
            // before "1.9…".
            files.Sort();

            // Dumps at the front of the sorted list are deleted while the total stays above 4 GiB.
            // An empty list totals 0, so the loop always ends.
            while (GetFilesSize(App.homePathDumps, files) > FOUR_GB)
            {
                Log.Information("dumps folder is too large, removing crash dump '"+files[0]+"'");
                System.IO.File.Delete(files[0]);
                files.RemoveAt(0);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Any failure is swallowed so the handler itself never throws; the runtime still
                // ends the process after it returns.
                DumpMemory();
            }
            catch (Exception exc) { }
        }
    }
}
