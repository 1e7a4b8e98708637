using System;
using System.IO;
using System.Threading;
using IDComponent.AppResource;
using IDComponent.Utility;

namespace BrimeRel
{
    /// <summary>
    /// The agent's start: BrimeRel.exe &lt;data folder&gt;. The data folder holds the desktop app's request,
    /// status and ini files; the app path is the folder of this program.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".").TrimEnd('/', '\\') + "\\";
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "\\";

            new AdvMonitor(dataFolder, exeFolder).StartMonitorAdv();
            new AutoUpdateManager(dataFolder, exeFolder).Start();

            string guid = string.Empty;
            new Util(dataFolder, exeFolder).ReadUserProfile(dataFolder + ResourceDictionary.Resources.GetResource("IBCOMMON") + "\\",
                ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI"), ResourceDictionary.Resources.GetResource("ELMERAIDRIVE"), "GUID", ref guid);
            AutoSync autoSync = new AutoSync(dataFolder, exeFolder);
            new Thread(() => autoSync.StartAutoCleanup(guid)) { Name = "AutoCleanupThread" }.Start();
        }
    }
}
