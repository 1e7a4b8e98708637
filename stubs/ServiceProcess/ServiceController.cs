// Stand-in for System.ServiceProcess.ServiceController (the Service Control Manager). Service states are lines
// "Name=State" (Running, Stopped, Paused, StartPending, StopPending) in the file named by STUB_SERVICES_FILE;
// Start() makes the service Running in that file. A service not in the file does not exist.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, Paused = 7 }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name) { this.name = name; }

        /// <summary>No handle is held: each call reads the state file.</summary>
        public void Dispose() { }

        private static string StateFile => Environment.GetEnvironmentVariable("STUB_SERVICES_FILE") ?? "";

        private string[] Lines => File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0];

        private int LineIndex
        {
            get
            {
                int at = Array.FindIndex(Lines, l => l.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                    throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                return at;
            }
        }

        public ServiceControllerStatus Status =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Lines[LineIndex].Split('=')[1].Trim(), true);

        public void Start()
        {
            string[] lines = Lines;
            lines[LineIndex] = name + "=Running";
            File.WriteAllLines(StateFile, lines);
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != status)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                System.Threading.Thread.Sleep(250);
            }
        }
    }
}
