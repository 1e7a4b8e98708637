/*
 * Runs an incremental whole-machine backup: a USN journal scan on one thread, then the external
 * NtfsReaderSync.exe on other threads, with all of them coordinated through marker and status
 * files in the enumeration folder. IncrementalEMBBackup starts the journal scan and, when
 * isEmptyBackupSet is set, waits on emptyBkpsetEvent. It then runs two reader passes: first UPDATE
 * or UPDATENTFS, then UPDATEACL or UPDATEACLNTFS. LaunchDBProcess starts each pass, writes the
 * ntfsLaunched.txt marker the caller polls for, and watches the termination file and
 * SystemBackUp.exe. State is shared through EntireMachineBackup.Instance, and EMBStatusPath moves
 * from the first-pass status file to the completion file between passes. Other helpers read NTFS
 * volumes from globalpath.txt, read a volume's first disk extent length, and query BitLocker
 * protection through WMI.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using IDComponent.BackupRestore;
using IDComponent.Utility;
using Microsoft.Win32.SafeHandles;
#endregion

namespace BrimeRel
{
    /// <summary>
    /// Provides methods for monitoring and performing advanced file system operations
    /// related to backup and disk extents.
    /// </summary>
    internal partial class AdvMonitor
    {
        #region Incremental Backup

        /// <summary>
        /// Performs an incremental EMB backup by invoking NTFSReaderSync.exe and managing backup state, volumes, and database updates.
        /// </summary>
        /// <param name="ApplicationStartupPath">The application startup path.</param>
        /// <param name="source">The source file path.</param>
        /// <param name="termfile">The terminated file name.</param>
        /// <param name="strAdmStatus">The AdmStatus file name.</param>
        /// <param name="objUtil">Instance of the Util class.</param>
        /// <param name="volumes">Dictionary of volume letters and paths.</param>
        /// <param name="username">The current user's username.</param>
        /// <param name="isOnlineBackup">Indicates if the backup is online.</param>
        /// <param name="sSessionlog">The session log file name.</param>
        /// <param name="NoBitmapError">Indicates if there is no bitmap error.</param>
        private void IncrementalEMBBackup(string ApplicationStartupPath, string source, string termfile, string strAdmStatus, Util objUtil, Dictionary<string, string> volumes, string username, bool isOnlineBackup, string sSessionlog, bool NoBitmapError)
        {
            // Declared outside the try so the catch block can write FAILURE into it; it names the
            // completion file only once the assignment inside the try has run.
            string NTFSSyncStatusfile = string.Empty;

            try
            {
                const string NtfsReaderFileName = "NtfsReaderSync.exe";
                string NtfsReaderFile = ApplicationStartupPath + "\\" + NtfsReaderFileName;
                string dbfile = EntireMachineBackup.Instance.EMBdbPath;
                // ntfsReaderSync.txt carries the first pass result, ntfsReaderSyncComplete.txt the
                // final result, and UsnStatus.txt is waited for before the first pass is judged.
                string ntfsstatusfile = EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsReaderSync.txt";
                NTFSSyncStatusfile = EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsReaderSyncComplete.txt";
                string usnstatusfile = EntireMachineBackup.Instance.EnumerationFolderPath + "UsnStatus.txt";

                // Arguments are the db path, the startup folder, the enumeration folder and a mode
                // word; the trailing backslash before each closing quote is stripped by the regex
                // in LaunchDBProcess, and this first value is replaced before any launch.
                string ntfsCmdArgs = "\"" + dbfile + "\" \"" + ApplicationStartupPath + "\\\" \"" + EntireMachineBackup.Instance.EnumerationFolderPath + "\\\" UPDATE";
                // LaunchDBProcess writes this marker right after starting the reader, so its
                // existence tells this method that a launch has happened.
                string ntfsBootFile = EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsLaunched.txt";
                string ntfsBackupScript = EntireMachineBackup.Instance.EMBdbPath + "_NTFS";
                // Any _FAT file beside the db is deleted after the first pass succeeds in
                // producing its status file.
                string fatBackupScript = EntireMachineBackup.Instance.EMBdbPath + "_FAT";

                // Stale status files are removed first, because the loops below treat a file's
                // existence as completion and would otherwise end at once.
                if (File.Exists(ntfsstatusfile))
                {
                    Util.DeleteFileEx(ntfsstatusfile);
                }

                if (File.Exists(NTFSSyncStatusfile))
                {
                    Util.DeleteFileEx(NTFSSyncStatusfile);
                }

                string applocalpath = objUtil.APPDATA_PATH + objUtil.IBCOMMON;
                string userId = Util.CurrentUser(objUtil.APPDATA_PATH);

                if (!applocalpath.EndsWith("\\"))
                {
                    applocalpath = applocalpath + "\\";
                }

                string embpath = applocalpath + userId;

                if (!embpath.EndsWith("\\"))
                {
                    embpath = embpath + "\\";
                }

                embpath = embpath + "EMB";
                ForceDeleteDirectory(embpath);

                // Whether the folder survived deletion is only logged; the backup continues either
                // way.
                if (Directory.Exists(embpath))
                {
                    objUtil.Write_SystemBkpRestrTrace("directory exists after deletion::" + embpath, Util.Operation.write);
                }
                else
                {
                    objUtil.Write_SystemBkpRestrTrace("directory does not exists after deletion::" + embpath, Util.Operation.write);
                }

                // Start Ntfs Sync
                EntireMachineBackup.Instance.EMBStatusPath = ntfsstatusfile;

                // Reset before the journal thread starts, so that WaitOne below blocks until the
                // event is set again.
                EntireMachineBackup.Instance.emptyBkpsetEvent.Reset();
                // The journal scan is never joined; this method synchronizes with it only through
                // emptyBkpsetEvent and the UsnStatus.txt file.
                Thread usnProcessThread = new Thread(() => { UsnJournal.UsnProgram.GetJournalService(volumes, objUtil, false, username, isOnlineBackup); });
                usnProcessThread.Start();

                // The flag is read twice: a true value first causes a wait for the signal, and the
                // flag is then re-read, so a set that turns out non-empty still runs the reader
                // passes.
                if (EntireMachineBackup.Instance.isEmptyBackupSet)
                {
                    objUtil.Write_SystemBkpRestrTrace("waiting for signal to deteremine empty set or not", Util.Operation.write);
                    EntireMachineBackup.Instance.emptyBkpsetEvent.WaitOne();
                    objUtil.Write_SystemBkpRestrTrace("signalled to deteremine empty set or not", Util.Operation.write);
                }

                if (!EntireMachineBackup.Instance.isEmptyBackupSet)
                {
                    // NoBitmapError selects the mode word, UPDATE when set and UPDATENTFS
                    // otherwise.
                    if (NoBitmapError)
                    {
                        ntfsCmdArgs = "\"" + dbfile + "\" \"" + ApplicationStartupPath + "\\\" \"" + EntireMachineBackup.Instance.EnumerationFolderPath + "\\\" UPDATE";
                    }
                    else
                    {
                        ntfsCmdArgs = "\"" + dbfile + "\" \"" + ApplicationStartupPath + "\\\" \"" + EntireMachineBackup.Instance.EnumerationFolderPath + "\\\" UPDATENTFS";
                    }

                    // The lambda captures the variable ntfsCmdArgs, not its value, so it must not
                    // be reassigned before this thread has called LaunchDBProcess; the waits below
                    // keep the ACL reassignment well after that.
                    Thread NtfsProcessThread = new Thread(() => { LaunchDBProcess("\"" + ApplicationStartupPath + "\\NtfsReaderSync.exe\"", ntfsCmdArgs, termfile, strAdmStatus); });
                    NtfsProcessThread.Start();

                    // Polls once a second with no timeout until the status file appears.
                    do
                    {
                        Thread.Sleep(1000);
                    } while (!File.Exists(usnstatusfile));

                    // A "fullscan" status, matched case-insensitively, kills the reader just
                    // started, deletes the db, resets the backup count to zero and writes "rescan"
                    // back to the status file.
                    if (File.Exists(usnstatusfile) && File.ReadAllText(usnstatusfile).ToLowerInvariant().Contains("fullscan"))
                    {
                        // Passing true ends the running reader, as the cancel paths in the launch
                        // methods also use it.
                        Util.IsExeRunning(NtfsReaderFileName, true);

                        if (File.Exists(dbfile))
                        {
                            Util.DeleteFileEx(dbfile);
                            objUtil.Write_SystemBkpRestrTrace("AdvMonitor:IncrementalEMBBackup:fullscan case:Deleting db", Util.Operation.write);
                            // The delete is attempted twice, and a db that still exists is only
                            // logged.
                            Util.DeleteFileEx(dbfile);

                            if (File.Exists(dbfile))
                            {
                                objUtil.Write_SystemBkpRestrTrace("AdvMonitor:IncrementalEMBBackup:fullscan case:db still exists", Util.Operation.write);
                            }

                            EntireMachineBackup.Instance.SetBackupCountForCurrentBackup(username, isOnlineBackup, 0, true);
                        }

                        File.WriteAllText(usnstatusfile, "rescan");
                    }

                    // Waits for the launch marker, then gives the reader five more seconds before
                    // its process state is checked.
                    do
                    {
                        Thread.Sleep(1000);
                    } while (!File.Exists(ntfsBootFile));

                    Thread.Sleep(5000);

                    // Loops without sleeping until ntfsReaderSync.txt exists; if the reader is no
                    // longer running and the file is still missing, FAILURE is written to it so
                    // the read below sees a failure.
                    do
                    {
                        if (!Util.IsExeRunning(NtfsReaderFileName, false))
                        {
                            if (!File.Exists(ntfsstatusfile))
                            {
                                objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader is not running", Util.Operation.write);
                                File.WriteAllText(EntireMachineBackup.Instance.EMBStatusPath, "FAILURE");
                                break;
                            }
                        }
                    } while (!File.Exists(ntfsstatusfile));

                    objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader UPDATE completed", Util.Operation.write);
                    //// check if there is existing fat file
                    if (File.Exists(fatBackupScript))
                    {
                        if (!Util.DeleteFileEx(fatBackupScript))
                        {
                            objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup:UpdateForIncrementalBackup:Client FATDB exist:" + fatBackupScript, Util.Operation.write);
                        }
                        else
                        {
                            objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup:UpdateForIncrementalBackup:FATDB deleted from client ", Util.Operation.write);
                        }
                    }

                    // Deleting the marker makes the wait after the ACL launch block until the
                    // second launch writes it again, rather than ending on the first pass's
                    // marker.
                    Util.DeleteFileEx(ntfsBootFile);
                    Thread.Sleep(5000);
                    string statusContent;

                    // A failed read is retried once after five seconds; a second failure goes to
                    // the outer catch, which writes FAILURE to the completion file.
                    try
                    {
                        statusContent = File.ReadAllText(EntireMachineBackup.Instance.EMBStatusPath);
                    }
                    catch (Exception ex)
                    {
                        objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader Reading of status failed:" + EntireMachineBackup.Instance.EMBStatusPath + ex.Message, Util.Operation.write);
                        Thread.Sleep(5000);
                        statusContent = File.ReadAllText(EntireMachineBackup.Instance.EMBStatusPath);
                    }

                    // Switched before the second launch so LaunchDBProcess uses the completion
                    // file as its failure file and the writes below go there too.
                    EntireMachineBackup.Instance.EMBStatusPath = NTFSSyncStatusfile;

                    // On first pass failure, a "No Bitmap Data" message from the error file is
                    // copied into the session log at level 2; the ACL pass is skipped and the
                    // completion file gets FAILURE.
                    if (statusContent.Contains("FAILURE"))
                    {
                        if (File.Exists(ntfsstatusfile + "_error.txt"))
                        {
                            string error = File.ReadAllText(ntfsstatusfile + "_error.txt");

                            if (error.Contains("No Bitmap Data"))
                            {
                                objUtil.Write_Log(sSessionlog, error, 2);
                            }
                        }

                        File.WriteAllText(EntireMachineBackup.Instance.EMBStatusPath, "FAILURE");
                        objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: Setting Failure in status " + EntireMachineBackup.Instance.EMBStatusPath, Util.Operation.write);
                        return;
                    }

                    // Start Ntfs db update with ACL Sync
                    if (NoBitmapError)
                    {
                        ntfsCmdArgs = "\"" + dbfile + "\" \"" + ApplicationStartupPath + "\\\" \"" + EntireMachineBackup.Instance.EnumerationFolderPath + "\\\" UPDATEACL";
                    }
                    else
                    {
                        ntfsCmdArgs = "\"" + dbfile + "\" \"" + ApplicationStartupPath + "\\\" \"" + EntireMachineBackup.Instance.EnumerationFolderPath + "\\\" UPDATEACLNTFS";
                    }

                    Thread NtfsAclProcessThread = new Thread(() => { LaunchDBProcess("\"" + ApplicationStartupPath + "\\NtfsReaderSync.exe\"", ntfsCmdArgs, termfile, strAdmStatus); });
                    NtfsAclProcessThread.Start();

                    do
                    {
                        Thread.Sleep(1000);
                    } while (!File.Exists(ntfsBootFile));

                    Thread.Sleep(5000);

                    // EMBStatusPath and NTFSSyncStatusfile name the same file here, so the loop
                    // ends when the reader creates it, or when the reader has stopped and FAILURE
                    // is written into it.
                    do
                    {
                        if (!Util.IsExeRunning(NtfsReaderFileName, false))
                        {
                            if (!File.Exists(EntireMachineBackup.Instance.EMBStatusPath))
                            {
                                objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader-Updateacl is not running", Util.Operation.write);
                                File.WriteAllText(EntireMachineBackup.Instance.EMBStatusPath, "FAILURE");
                                break;
                            }
                        }
                    } while (!File.Exists(NTFSSyncStatusfile));

                    // A missing zip of the db is logged but does not change the result.
                    if (!File.Exists(EntireMachineBackup.Instance.EMBdbZipPath))
                    {
                        objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader-DB does not exist:" + EntireMachineBackup.Instance.EMBdbZipPath, Util.Operation.write);
                    }

                    objUtil.Write_SystemBkpRestrTrace("IncrementalEMBBackup: NTFSReader UPDATEACL completed", Util.Operation.write);
                }
                else
                {
                    // With an empty backup set both reader passes are skipped and the completion
                    // file is set to SUCCESS directly.
                    objUtil.Write_SystemBkpRestrTrace("no changes found  from usn , skipping ntfsreader ", Util.Operation.write);
                    File.WriteAllText(NTFSSyncStatusfile, "SUCCESS");
                }
            }
            catch (Exception ex)
            {
                // Any exception above, including a second failed status read, ends here; threads
                // already started keep running.
                objUtil.Write_Trace("Error in IncrementalEMBBackup: " + ex.Message);

                File.WriteAllText(NTFSSyncStatusfile, "FAILURE");
                objUtil.Write_Trace("Created ntfs reader sync file: " + NTFSSyncStatusfile);
            }
        }
        #endregion

        #region USN Journal and Volume Methods

        /// <summary>
        /// Gets a dictionary of volumes and their paths from the global path file.
        /// </summary>
        /// <param name="ApplicationStartupPath">The application startup path.</param>
        /// <param name="rescanVolumes">List to store volumes that need rescanning.</param>
        /// <returns>Dictionary of volume letters and paths.</returns>
        private Dictionary<string, string> GetVolumesFromGlobalPath(string ApplicationStartupPath, List<string> rescanVolumes)
        {
            // Each line of globalpath.txt is split on '#', with field 0 as the path and field 1 as
            // the drive letter; only one-character letters are used.
            Dictionary<string, string> volumes = new();
            string globalpath = ApplicationStartupPath + "\\globalpath.txt";

            try
            {
                using StreamReader reader = new(globalpath);
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    // A line without '#' throws on parts[1] and ends in the catch, which clears
                    // the dictionary; letters already added to rescanVolumes are kept.
                    string[] parts = line.Split('#');

                    if (parts[1].Length == 1)
                    {
                        DriveInfo di = new(parts[1]);

                        // NTFS drives go into the result keyed as "D:"; other formats, such as
                        // FAT32, add just the letter to rescanVolumes. A duplicate letter or a
                        // drive whose format can't be read also throws into the catch.
                        if (di.DriveFormat.ToLower().Equals("ntfs"))
                        {
                            volumes.Add(parts[1] + ":", parts[0]);
                        }
                        else
                        {
                            rescanVolumes.Add(parts[1]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_SystemBkpRestrTrace("error in GetVolumesFromGlobalPath::" + ex.ToString(), Util.Operation.write);
                volumes.Clear();
            }

            return volumes;
        }
        #endregion

        #region External Process Methods
        /// <summary>
        /// Launches the USN process and monitors its execution and termination.
        /// </summary>
        /// <param name="sExePathAndName">The executable path and name.</param>
        /// <param name="cmdLine">The command line arguments.</param>
        /// <param name="termfile">The terminated file name.</param>
        /// <param name="strAdmStatus">The AdmStatus file name.</param>
        private void LaunchUSNProcess(string sExePathAndName, string cmdLine, string termfile, string strAdmStatus)
        {
            try
            {
                // Reduces the path to the exe name: "\"C:\App\Tool.exe\"" gives "\Tool.exe\"",
                // then "Tool.exe\"", then "Tool.exe"; a path with no backslash makes Substring
                // throw and the catch writes ERROR.
                string sProcessName = string.Empty;
                sProcessName = sExePathAndName.TrimEnd('\\');
                sProcessName = sProcessName.Substring(sProcessName.LastIndexOf('\\'));
                sProcessName = sProcessName.Trim('\\');
                sProcessName = sProcessName.Replace("\"", "");

                objUtil.Write_Trace("LaunchUSNProcess Parameters -  " + sExePathAndName + " cmdLine: " + cmdLine + " termfile: " + termfile + " strAdmStatus: " + strAdmStatus);

                // Outer quotes are trimmed from the exe path, and the regex turns one or more
                // backslashes before a quote into just the quote, so "\"C:\App\\\"" becomes
                // "\"C:\App\"".
                ProcessStartInfo startInfo = new(sExePathAndName.Trim('"'), System.Text.RegularExpressions.Regex.Replace(cmdLine, @"\\+""", "\""));
                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = false;
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                objUtil.Write_Trace("AdvMonitor.LaunchUSNProcess: Before exe launch.");
                using Process p = Process.Start(startInfo);
                bool exitStatus = true;

                // Each second the termination file under strLocalPath is read; content "3" kills
                // the process, writes "3" to the AdmStatus file and leaves the loop early.
                do
                {
                    Util.IsExeRunning(sProcessName, false);
                    Thread.Sleep(1000);

                    string termContents = string.Empty;
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref termContents, -1);

                    if (termContents.Trim() == "3")
                    {
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor.LaunchUSNProcess:Cancelled, Killing USN", Util.Operation.write);
                        Util.IsExeRunning(sProcessName, true);
                        objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                        exitStatus = false;

                        break;
                    }
                } while (!p.HasExited);

                objUtil.Write_Trace("AdvMonitor.LaunchUSNProcess: After exe ended.");
                Thread.Sleep(100);

                // AdmStatus ends as "1" for a normal exit, "3" for a cancel, and "ERROR" when an
                // exception reaches the catch.
                if (exitStatus)
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                }
            }
            catch (Exception ex)
            {
                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "ERROR", Encoding.Unicode);
                objUtil.Write_Trace("ERROR LaunchUSNProcess:" + ex.ToString());
            }
        }
 
        /// <summary>
        /// Launches the NTFSReaderSync process and monitors its execution and termination.
        /// </summary>
        /// <param name="sExePathAndName">The executable path and name.</param>
        /// <param name="cmdLine">The command line arguments.</param>
        /// <param name="termfile">The terminated file name.</param>
        /// <param name="strAdmStatus">The AdmStatus file name.</param>
        private void LaunchDBProcess(string sExePathAndName, string cmdLine, string termfile, string strAdmStatus)
        {
            try
            {
                string sProcessName = string.Empty;
                sProcessName = sExePathAndName.TrimEnd('\\');
                sProcessName = sProcessName.Substring(sProcessName.LastIndexOf('\\'));
                sProcessName = sProcessName.Trim('\\');
                sProcessName = sProcessName.Replace("\"", "");

                objUtil.Write_Trace("LaunchDBProcess Parameters -  " + sExePathAndName + " cmdLine: " + cmdLine + " termfile: " + termfile + " strAdmStatus: " + strAdmStatus);

                // Captured at call time, so a later change of EMBStatusPath by the caller does not
                // move where this call writes FAILURE.
                string Failurefile = EntireMachineBackup.Instance.EMBStatusPath;

                // Any instance of the same exe already running is ended before a new one starts.
                Util.IsExeRunning(sProcessName, true);

                ProcessStartInfo startInfo = new(sExePathAndName.Trim('"'), System.Text.RegularExpressions.Regex.Replace(cmdLine, @"\\+""", "\""));

                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = false;
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                objUtil.Write_Trace("AdvMonitor.LaunchDBProcess: Before exe launch.");

                // The folder must exist because the launch marker is written into it right after
                // Process.Start.
                if (!Directory.Exists(EntireMachineBackup.Instance.EnumerationFolderPath))
                {
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor.LaunchDBProcess:EnumerationFolderPath does not exists, creating:" + EntireMachineBackup.Instance.EnumerationFolderPath, Util.Operation.write);
                    Util.CreateDirStructure(EntireMachineBackup.Instance.EnumerationFolderPath);
                }

                using Process p = Process.Start(startInfo);

                // The caller's wait loops poll for this marker to know the reader has been
                // started.
                File.WriteAllText(EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsLaunched.txt", "launched");

                bool exitStatus = true;
                int count = 0;

                do
                {
                    // The counter rises about once a second, so SystemBackUp.exe is checked
                    // roughly every 100 seconds; if it is gone, the reader is killed, FAILURE is
                    // written to the captured file and AdmStatus becomes "3".
                    count++;

                    if (count == 100)
                    {
                        count = 0;

                        if (!Util.IsExeRunning("SystemBackUp.exe", false))
                        {
                            Util.IsExeRunning(sProcessName, true);
                            objUtil.Write_SystemBkpRestrTrace("LaunchDBProcess: Setting Failure in status " + EntireMachineBackup.Instance.EMBStatusPath, Util.Operation.write);
                            File.WriteAllText(Failurefile, "FAILURE");
                            exitStatus = false;

                            break;
                        }
                    }

                    Util.IsExeRunning(sProcessName, false);
                    Thread.Sleep(1000);

                    string termContents = string.Empty;
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref termContents, -1);

                    // A "3" in the termination file means cancel: the reader is killed and
                    // AdmStatus is set to "3".
                    if (termContents.Trim() == "3")
                    {
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor.LaunchDBProcess:Cancelled, Killing NTFSReader", Util.Operation.write);
                        Util.IsExeRunning(sProcessName, true);
                        objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                        exitStatus = false;
                        break;
                    }
                } while (!p.HasExited);

                objUtil.Write_Trace("AdvMonitor.LaunchDBProcess: After exe ended.");
                Thread.Sleep(100);

                if (exitStatus)
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                }
            }
            catch (Exception ex)
            {
                // Besides writing ERROR, the catch recreates the folder if needed and writes the
                // launch marker, so the caller's wait for the marker still ends after a failed
                // launch.
                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "ERROR", Encoding.Unicode);
                objUtil.Write_Trace("ERROR LaunchDBProcess:" + ex.ToString());

                if (!Directory.Exists(EntireMachineBackup.Instance.EnumerationFolderPath))
                {
                    objUtil.Write_SystemBkpRestrTrace("Exception:AdvMonitor.LaunchDBProcess:EnumerationFolderPath does not exists, creating:" + EntireMachineBackup.Instance.EnumerationFolderPath, Util.Operation.write);
                    Util.CreateDirStructure(EntireMachineBackup.Instance.EnumerationFolderPath);
                }

                File.WriteAllText(EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsLaunched.txt", "launched");
            }
        }

        #endregion

        #region Disk Extents & Bitlocker Methods

        /// <summary>
        /// Retrieves the total size of a locked volume in bytes.
        /// </summary>
        /// <param name="driveLetter">The drive letter of the volume.</param>
        /// <returns>The total size in bytes, or -1 if unavailable.</returns>
        public long GetLockedVolumeTotalSize(string driveLetter)
        {
            // " D:\ " is trimmed to "D" and opened as the device path "\\.\D:"; an invalid handle
            // logs the error and returns -1.
            string volumePath = driveLetter.Trim().TrimEnd(':', '\\'); // Strip colon and trailing backslash
            SafeFileHandle hVolume = CreateFile(
                @"\\.\" + volumePath + ":", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);

            if (hVolume == null || hVolume.IsInvalid)
            {
                objUtil.Write_Trace(string.Format("Failed to open volume {0}. Error: {1}", driveLetter, Marshal.GetLastWin32Error()));

                return -1;
            }

            using (hVolume)
            {
                // Allocate - buffer for volume disk extents
                int bufferSize = Marshal.SizeOf(typeof(VOLUME_DISK_EXTENTS)) + Marshal.SizeOf(typeof(DISK_EXTENT)) * 10;
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                uint bytesReturned = 0;
                long totalSize = -1;

                // The result stays -1 when the ioctl fails; the buffer is freed in finally and the
                // handle is disposed by the using block.
                try
                {
                    // Call DeviceIoControl to get the total size
                    if (DeviceIoControl(hVolume.DangerousGetHandle(),
                        IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                        IntPtr.Zero, 0,
                        buffer, (uint)bufferSize,
                        out bytesReturned, IntPtr.Zero))
                    {
                        // Extract total size from the first extent
                        VOLUME_DISK_EXTENTS volumeExtents = (VOLUME_DISK_EXTENTS)Marshal.PtrToStructure(buffer, typeof(VOLUME_DISK_EXTENTS));
                        totalSize = volumeExtents.Extents[0].ExtentLength; // Total deice size in bytes
                    }
                    else
                    {
                        objUtil.Write_Trace(string.Format("Failed to get total size for {0}. Error: {1}", driveLetter, Marshal.GetLastWin32Error()));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }

                return totalSize;
            }
        }

        /// <summary>
        /// Determines whether the specified drive is protected by BitLocker.
        /// </summary>
        /// <param name="sourceDrive">The source drive letter.</param>
        /// <returns><c>true</c> if BitLocker is enabled; otherwise, <c>false</c>.</returns>
        public bool IsDriveBitLockerEnabled(string sourceDrive)
        {
            try
            {
                // A null or blank argument returns false after logging.
                string drive = (sourceDrive ?? string.Empty).Trim();

                if (string.IsNullOrEmpty(drive))
                {
                    objUtil.Write_Trace("Error: sourceDrive is null or empty");

                    return false;
                }

                // The first letter anywhere in the input becomes the drive, so "e:\" gives "e:";
                // input with no letter, such as "1", returns false.
                char driveLetter = drive.FirstOrDefault(c => char.IsLetter(c));

                if (driveLetter == '\0')
                {
                    objUtil.Write_Trace("Error: No valid drive letter found in sourceDrive: " + sourceDrive);

                    return false;
                }

                drive = $"{driveLetter}:"; // Ensure X: format

                objUtil.Write_Trace("Checking BitLocker status for drive: " + drive);
                string wmiQuery = "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + drive + "'";

                // The query runs in the volume-encryption WMI namespace; only the first matching
                // volume is examined, because every case of the switch returns.
                using (var searcher = new ManagementObjectSearcher(@"Root\CIMV2\Security\MicrosoftVolumeEncryption", wmiQuery))
                {
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        try
                        {
                            uint protectionStatus = (uint)disk["ProtectionStatus"];

                            // Per the log messages, 2 means protected and returns true, 1 means
                            // protected but unlocked and returns false, and any other value
                            // returns false.
                            switch (protectionStatus)
                            {
                                case 2:
                                    objUtil.Write_Trace("Drive " + drive + " is BitLocker protected.");
                                    return true;
                                case 1:
                                    objUtil.Write_Trace("Drive " + drive + " is  BitLocker protected but in unlocked state");
                                    return false;
                                default:
                                    return false;
                            }
                        }
                        finally
                        {
                            // Each WMI object is disposed even when the switch returns from inside
                            // the loop.
                            disk.Dispose();
                        }
                    }
                }

                // No matching volume also gives false, as do WMI and other errors below, so
                // callers cannot tell an unprotected drive from a failed query.
                objUtil.Write_Trace("No BitLocker information found for drive " + drive);
                return false;
            }
            catch (ManagementException ex)
            {
                objUtil.Write_Trace("WMI Error in IsDriveBitLockerEnabled: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("General Error in IsDriveBitLockerEnabled: " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
