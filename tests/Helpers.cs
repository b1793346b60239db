/*
 * Shared helpers for the tests. LansaTiaProcess runs the built LansaTia assembly under mono, reads
 * registry values, polls conditions and reads files another process holds open. TestService hosts
 * a WebSocket server on a free loopback port and writes "oiwss:<port>" to wiscfg.txt so the code
 * under test connects to it. TestService keeps its received messages, user and answer hook in
 * static fields, shared by every session and reset by each constructor, so tests must not run in
 * parallel.
 */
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
            // The assembly path is quoted so a path containing spaces stays one argument. Output
            // is redirected so Run can capture it.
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
                // Standard output is read to its end before waiting, so a child that writes a lot
                // cannot block on a full pipe. A child still running after 30 seconds fails the
                // test.
                string output = process.StandardOutput.ReadToEnd();
                Xunit.Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        public static object Value(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                // Returns null when the key is absent as well as when the value is. DWORD values
                // come back as int, which is what the tests compare against.
                return key?.GetValue(name);
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms until the deadline, then checks once more so that a condition met
            // during the last sleep still counts. Returns false rather than throwing.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (condition()) return true;
            }
            return condition();
        }

        public static string ReadShared(string path)
        {
            // Sharing ReadWrite and Delete lets this open a log that the running process still
            // holds open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Tests
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using Newtonsoft.Json.Linq;
    using WebSocketSharp;
    using WebSocketSharp.Server;

    /// <summary>
    /// The test's own integration service: a WebSocket server on this machine whose port is
    /// written to wiscfg.txt. It answers authorize with AuthorizeStatus and keeps what it receives.
    /// </summary>
    public class TestService : IDisposable
    {
        public class Session : WebSocketBehavior
        {
            /// <summary>
            /// Every message is recorded. An authorize command gets an R_OUTLOOK reply with the
            /// same id and AuthorizeStatus, followed, if User is set, by a collaboration_data
            /// event; only after that does the Answer hook run.
            /// </summary>
            protected override void OnMessage(MessageEventArgs e)
            {
                var message = JObject.Parse(e.Data);
                lock (Received) Received.Add(message);
                if ((string)message["msgdata"]?["command"] == "authorize")
                {
                    Send(new JObject { ["message"] = "R_OUTLOOK", ["id"] = message["id"], ["msgdata"] = new JObject { ["type"] = "authorize", ["status"] = AuthorizeStatus } }.ToString());
                    if (User != null)
                    {
                        // Cloned so that adding the type field leaves the shared User as the test
                        // set it.
                        var user = (JObject)User.DeepClone();
                        user["type"] = "collaboration_data";
                        Send(new JObject { ["message"] = "E_OUTLOOK", ["id"] = "user", ["msgdata"] = user }.ToString());
                    }
                }
                Answer?.Invoke(this, message);
            }

            /// <summary>
            /// Send is protected on WebSocketBehavior, so Answer handlers reply through this
            /// method.
            /// </summary>
            public void Reply(string text)
            {
                Send(text);
            }
        }

        public static string AuthorizeStatus = "authorized";
        public static JObject User;
        public static Action<Session, JObject> Answer;
        /// <summary>
        /// Filled from server threads, so every access takes a lock on the list.
        /// </summary>
        public static readonly List<JObject> Received = new List<JObject>();

        readonly WebSocketServer server;
        readonly string config = Path.Combine(LansaTia.Util.GetUserDataDirectory(), "Talrira", "WIService", "wiscfg.txt");

        public TestService(string authorizeStatus = "authorized")
        {
            AuthorizeStatus = authorizeStatus;
            User = null;
            Answer = null;
            lock (Received) Received.Clear();
            // Port 0 lets the system choose a free port, which is released and then handed to the
            // server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new WebSocketServer(IPAddress.Loopback, Port, false);
            server.AddWebSocketService<Session>("/");
            server.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "oiwss:" + Port);
        }

        public int Port { get; }

        /// <summary>
        /// The http requests received, newest last.
        /// </summary>
        public List<JObject> HttpRequests()
        {
            lock (Received) return Received.FindAll(m => (string)m["msgdata"]?["type"] == "httprequest");
        }

        public bool HasReceived(string type)
        {
            // Matches either msgdata.type or msgdata.command. Messages without msgdata never
            // match.
            lock (Received) return Received.Exists(m => (string)m["msgdata"]?["type"] == type || (string)m["msgdata"]?["command"] == type);
        }

        public void Broadcast(string text)
        {
            server.WebSocketServices["/"].Sessions.Broadcast(text);
        }

        public void Dispose()
        {
            // Received and the static hooks keep their contents until the next constructor clears
            // them.
            server.Stop();
            File.Delete(config);
        }
    }
}
