using System;
using System.Diagnostics;
using IDComponent.BackupRestore;

namespace IDComponent.TCP
{
    public partial class ServerOperationsManager
    {
        /// <summary>
        /// Runs the disk image program for one image and waits for it. sInfo has the lines: kind, the quoted program,
        /// its arguments (up to " srcdrive="), source, image file, previous backup count. True when the program
        /// succeeds; the time it took goes into the DiskImageBackup counters.
        /// </summary>
        public bool StartDiskImageBackup(string sInfo, bool bIsSystemImage, string sDiskSize, string sUserName, string sProfileName)
        {
            string[] lines = sInfo.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length < 6)
                return false;
            string args = lines[2].Contains(" srcdrive=") ? lines[2].Substring(0, lines[2].IndexOf(" srcdrive=")) : lines[2];
            // Off Windows the argument string is split shell-style, where a backslash escapes the next character.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                args = args.Replace("\\", "\\\\");
            Stopwatch sw = Stopwatch.StartNew();
            System.Threading.Interlocked.Increment(ref runningOperations);
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(lines[1].Trim('"'), args) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    DiskImageBackup.timeTaken = sw.Elapsed;
                    DiskImageBackup.TotalTimeElapsed += sw.Elapsed;
                    DiskImageBackup.nCountValCompleted++;
                    return process.ExitCode == 0;
                }
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref runningOperations);
            }
        }
    }
}
