/*
 * Gives each test of the agent's AdvMonitor its own surroundings: a unique temporary data folder
 * with the common subfolder inside it, and a loopback TCP listener whose port is put in the
 * BRIMEREL_TCP_PORT variable. A test writes a request file into the common folder and runs the
 * monitor's private request handler once through Dispatch. It then checks the status file, other
 * common-folder files and the text of every TCP connection received. Dispose stops the listener
 * and removes the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BrimeRel;
using IDComponent.AppResource;

// The agent keeps process-wide state (settings, counters, progress files): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeRel.Tests
{
    /// <summary>A fresh data folder, the program folder and a listener in the desktop app's place.</summary>
    internal sealed class TestEnv : IDisposable
    {
        public readonly string Data;
        public readonly string Common;
        public readonly string ExeFolder = Path.GetDirectoryName(typeof(TestEnv).Assembly.Location).TrimEnd('/', '\\') + "\\";
        public readonly List<string> TcpLines = new List<string>();
        private readonly TcpListener listener;

        public TestEnv()
        {
            // The GUID in "N" form (32 hex digits) keeps each test's folder apart from earlier
            // runs, and the trailing slash lets later paths be built by plain string
            // concatenation.
            Data = Path.Combine(Path.GetTempPath(), "brimerel-" + Guid.NewGuid().ToString("N")) + "/";
            Common = Data + ResourceDictionary.Resources.GetResource("IBCOMMON") + "/";
            Directory.CreateDirectory(Common);
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint only after Start.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("BRIMEREL_TCP_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            // As a background thread it does not keep the test process alive after the tests end.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            // Dispose stops the listener, which makes AcceptTcpClient throw; the empty catch then
            // ends the thread quietly.
            try
            {
                // Clients are served one at a time: all text up to the sender closing its side
                // becomes one entry, so a sender that never closes holds up every later one.
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                        lock (TcpLines) TcpLines.Add(reader.ReadToEnd());
            }
            catch { }
        }

        /// <summary>
        /// Takes the same lock as the listener thread, so a reading test never sees the list while
        /// an entry is being added.
        /// </summary>
        public string Tcp { get { lock (TcpLines) return string.Join("\n", TcpLines); } }

        public AdvMonitor Monitor() => new AdvMonitor(Data, ExeFolder);

        /// <summary>Writes the request file as the desktop app does (one line each).</summary>
        public void Request(params string[] lines) =>
            File.WriteAllText(Common + ResourceDictionary.Resources.GetResource("admadv"), string.Join("\n", lines) + "\n", Encoding.Unicode);

        public bool RequestPending => File.Exists(Common + ResourceDictionary.Resources.GetResource("admadv"));

        /// <summary>Runs the monitor's request handling once, as its poll loop does.</summary>
        public void Dispatch(AdvMonitor monitor) =>
            typeof(AdvMonitor).GetMethod("StartAdvBackup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(monitor, null);

        public string Status
        {
            get
            {
                string file = Common + ResourceDictionary.Resources.GetResource("admstatus");
                // The status file is read as UTF-16. A missing file gives null, so it is told
                // apart from an empty one, unlike Read below, which gives "".
                return File.Exists(file) ? File.ReadAllText(file, Encoding.Unicode) : null;
            }
        }

        public string Read(string name) => File.Exists(Common + name) ? File.ReadAllText(Common + name) : "";

        /// <summary>Writes into the agent ini (BrimeRel.ini) of the data folder.</summary>
        public void Ini(string section, string key, string value) =>
            new IDComponent.Utility.Util(Data, ExeFolder).WriteUserProfile(Common, ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI"), section, key, value);

        public void Dispose()
        {
            listener.Stop();
            // Deletion errors, such as a file still held open, are ignored so that cleanup never
            // fails a test.
            try { Directory.Delete(Data, true); } catch { }
        }
    }
}
