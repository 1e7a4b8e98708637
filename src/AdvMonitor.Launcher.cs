/*
 * Starts and watches external backup programs, reports how each run ended, and decides whether a
 * VMware backup can be incremental. Both launchers follow the same file-based exchange. They poll
 * a termination file under strLocalPath for the value 3, then write 1, 3 or ERROR to a status file
 * named by the caller inside the IBCOMMON folder. Before the system state program starts, its
 * destination is resolved, through two map sources and a net use check when it is a UNC path, and
 * the destination folder is emptied. The program's input file is also written. While that program
 * runs, CalculateSysStateBackupProgress turns its SystemProgress file into progress messages on
 * each pass. IsIncrementalBackupchk compares the snapshot names saved in backup.ini with the names
 * SnapNameCheck returns from the server.
 */
using IDComponent.Localization;
using IDComponent.TCP;
using IDComponent.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;


namespace BrimeRel
{
    internal partial class AdvMonitor
    {
        /// <summary>
        /// Returns true (incremental) only when backup.ini exists in the VM's backup folder, the
        /// last status there is success, and the snapshot check passes. A missing INI, a failed
        /// last run or any exception gives false, which means a full backup. A failed last run also
        /// deletes the VM's backup folder.
        /// </summary>
        private bool IsIncrementalBackupchk(string destPath, string dataCentre, string vmIP, string vmName, string username, string password, string port, string datacentername, string sserverip, string logintype)
        {
            // The password is masked with asterisks. logintype is the only other argument left out
            // of this trace.
            objUtil.Write_Trace("Entered into IsIncrementalBackupchk function :: values are :: " + destPath + " " + dataCentre + " " + vmIP + " " + vmName + " " + username + " " + "****" + " " + port + " " + datacentername + " " + sserverip);
            bool isIncremental = false;
            try
            {
                // The returned path always ends in a separator, so backup.ini can be appended
                // directly.
                string path = this.ConstructVMwareBackupFolderPath(destPath, dataCentre, vmIP, vmName);
                if (File.Exists(path + "backup.ini"))
                {
                    string backupStatus = string.Empty;
                    string currentSnapshot = string.Empty;
                    string vmxPath = string.Empty;
                    List<string> serverSnaps = new List<string>();
                    // All three keys are read from the INI section named after vmName. A key that
                    // is missing leaves its variable empty.
                    objUtil.ReadUserProfile(path, "backup.ini", vmName, "BackupStatus", ref backupStatus);
                    objUtil.ReadUserProfile(path, "backup.ini", vmName, "currentsnapshot", ref currentSnapshot);
                    objUtil.ReadUserProfile(path, "backup.ini", vmName, "vmxpath", ref vmxPath);

                    // For a vCenter login the server address, datacenter and vmIP are passed to
                    // the lookup. Otherwise vmIP goes in the server position and the last two
                    // arguments are null.
                    if (logintype.Trim().ToLowerInvariant() == "vcenter")
                    {
                        objUtil.WriteTrace("IsIncrementalBackupchk Login type is ::" + logintype);
                        serverSnaps = SnapNameCheck(sserverip, username, password, port, vmName, vmxPath, vmIP, datacentername);
                        if (serverSnaps.Count > 0)
                        {
                            for (int i = 0; i < serverSnaps.Count; i++)
                            {
                                objUtil.WriteTrace("from SnapNameCheck function  from server currentsnap ::" + serverSnaps[i]);
                            }
                        }
                    }
                    else
                    {
                        objUtil.WriteTrace("IsIncrementalBackupchk Login type is ::" + logintype);
                        serverSnaps = SnapNameCheck(vmIP, username, password, port, vmName, vmxPath, null, null);
                        if (serverSnaps.Count > 0)
                        {
                            for (int i = 0; i < serverSnaps.Count; i++)
                            {
                                objUtil.WriteTrace("from SnapNameCheck function  from server currentsnap ::" + serverSnaps[i]);
                            }

                        }
                    }

                    // The status comparison ignores case. An empty or missing BackupStatus counts
                    // as a failure and falls into the delete branch.
                    if (backupStatus.ToLower() == "success")
                    {
                        // ✅ STEP 1: If currentsnapshot exists in INI → use exact comparison
                        if (!string.IsNullOrEmpty(currentSnapshot))
                        {
                            objUtil.WriteTrace("from ini file  currentsnap ::" + currentSnapshot);
                            // The saved value is a comma list. For example, "a.vmdk, b.vmdk,"
                            // becomes ["a.vmdk", "b.vmdk"], because blank entries are dropped and
                            // each name is trimmed.
                            List<string> iniSnaps = currentSnapshot.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();

                            // Exact match check (case-sensitive)
                            if (iniSnaps.Count == serverSnaps.Count &&
                                iniSnaps.All(snap => serverSnaps.Any(c => string.Equals(c, snap))))
                            {
                                // The run is incremental when the two lists have the same count
                                // and every INI name appears in the server list. The comparison is
                                // ordinal and case-sensitive, so "VM.vmdk" against "vm.vmdk" gives
                                // a full backup.
                                isIncremental = true;  // Incremental
                            }
                            else
                            {
                                isIncremental = false; // Full
                            }
                        }
                        // ✅ STEP 2: Backward compatibility — if currentsnapshot missing, verify in server snapshots
                        else if (serverSnaps.Any(snap => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(snap), @"-00000\d+\.vmdk$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))

                        {
                            // This branch is reached when currentsnapshot is absent and a server
                            // snapshot's file name ends in -00000 followed by digits and .vmdk,
                            // ignoring case. For example, "disk-000003.vmdk" matches but
                            // "disk.vmdk" does not.
                            objUtil.WriteTrace("Backward compatibility: Server has snapshot with -0000xx pattern → Full Backup");
                            isIncremental = false; // Full Backup
                        }
                        else
                        {
                            // This branch also covers an empty server list: nothing matches the
                            // pattern, so the result is incremental.
                            objUtil.WriteTrace("Backward compatibility: No currentsnapshot in INI and server snapshots are base/underscore form → Incremental Backup");
                            isIncremental = true; // Incremental
                        }
                    }
                    else
                    {
                        // Removing the folder means the next run starts over with a full backup.
                        objUtil.Write_Trace("Failure BackupStatus deleting vmfolder" + path);
                        DeleteBackupsetfolder(path);
                        isIncremental = false;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception is only traced. isIncremental keeps its last value, which is false
                // unless it was set to true before the failure.
                objUtil.Write_Trace(objUtil.FormatExceptionData(exception));
            }
            return isIncremental;
        }

        private string ConstructVMwareBackupFolderPath(string destPath, string dataCentre, string vmIP, string vmName)
        {
            string path = destPath;
            try
            {
                // The test looks for a literal backslash, which is also what
                // DirectorySeparatorChar is on Windows.
                if (!path.EndsWith(@"\"))
                {
                    path = path + System.IO.Path.DirectorySeparatorChar;
                }

                if (!string.IsNullOrEmpty(dataCentre))
                {
                    path = path + dataCentre;
                }

                // After an empty dataCentre is skipped, the path already ends in a separator, so
                // this check adds no second one.
                if (!path.EndsWith(@"\"))
                {
                    path = path + System.IO.Path.DirectorySeparatorChar;
                }

                // The IP and the VM name are joined by a single space to form the folder name.
                path = path + vmIP + " " + vmName + System.IO.Path.DirectorySeparatorChar;
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
            }
            return path;
        }

        /// <summary>
        /// Runs the system backup program and polls the termination file once a second until the
        /// process exits or a cancel value appears. It then writes 1 (ended without cancel) or 3
        /// (cancelled) to the status file, or ERROR if anything throws.
        /// </summary>
        private void LaunchSystemBkpProcess(string sExePathAndName, string cmdline, string termfile, string strAdmStatus)
        {
            try
            {
                string sPureExeName = string.Empty;
                // This gets the bare executable name. For example, "\"C:\Prog\sys.exe\"" becomes
                // "\sys.exe\"", then "sys.exe\"", then "sys.exe". A path with no backslash makes
                // Substring(-1) throw, which ends in ERROR.
                sPureExeName = sExePathAndName.TrimEnd('\\');
                sPureExeName = sPureExeName.Substring(sPureExeName.LastIndexOf('\\'));
                sPureExeName = sPureExeName.Trim('\\');
                sPureExeName = sPureExeName.Replace("\"", "");
                objUtil.Write_Trace("LaunchSystemBkpProcess Parameters -  " + sExePathAndName + " cmdline: " + cmdline + " termfile: " + termfile + " strAdmStatus: " + strAdmStatus);
                // This check runs with true before the new process is started.
                IDComponent.Utility.Util.IsExeRunning(sPureExeName, true);
                // Only the surrounding quotes are trimmed from the executable path. The command
                // line is passed unchanged.
                ProcessStartInfo psInfo = new ProcessStartInfo(sExePathAndName.Trim('"'), cmdline);
                psInfo.UseShellExecute = false;
                psInfo.ErrorDialog = false;
                psInfo.CreateNoWindow = true;
                psInfo.RedirectStandardOutput = false;
                psInfo.Verb = "runas";
                psInfo.WindowStyle = ProcessWindowStyle.Hidden;
                objUtil.Write_Trace("AdvMonitor.LaunchSystemBkpProcess: Before exe launch.");
                Process objProcess = Process.Start(psInfo);
                bool backupSuccessflag = true;

                // The do-while reads the termination file at least once, even if the process has
                // already exited.
                do
                {
                    Thread.Sleep(1000);
                    string sTermRead = string.Empty;
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref sTermRead, -1L);

                    // The value 3 writes "1" into vsscomplete.txt under APPPATH and records 3 in
                    // the status file. The loop then exits without waiting for the process.
                    if (sTermRead.Trim() == "3")
                    {
                        objUtil.WriteFile(APPPATH, @"\vsscomplete.txt", "1", System.Text.Encoding.ASCII);
                        objUtil.Write_Trace("Canceled writing VSScomplete file ::" + APPPATH + @"\vsscomplete.txt");
                        objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "3", System.Text.Encoding.Unicode);
                        backupSuccessflag = false;
                        break;
                    }
                }
                while (!objProcess.HasExited);
                objUtil.Write_Trace("AdvMonitor.LaunchSystemBkpProcess: After exe ended.");
                Thread.Sleep(100);

                // Status 1 only means no cancel was seen. The process exit code is not read.
                if (backupSuccessflag)
                {
                    objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "1", System.Text.Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "3", System.Text.Encoding.Unicode);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the name extraction above, leaves ERROR as the
                // final status.
                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "ERROR", System.Text.Encoding.Unicode);
                objUtil.Write_Trace("ERROR LaunchSystemBkpProcess:" + ex.ToString());
            }
        }

        /// <summary>
        /// Prepares and runs one of several backup programs, chosen by executable name, then polls
        /// every five seconds until no process with that name is running or a cancel appears. The
        /// disk image program gets its output file name checked and possibly renamed. The system
        /// state program gets its destination resolved, its input file written and its folder
        /// emptied first. Any other program is launched directly. The final status file value is 1,
        /// 3 or ERROR.
        /// </summary>
        private void LaunchAdvanceProcess(string sExePathAndName, string cmdline, string termfile, string strAdmStatus)
        {
            try
            {
                string attachmentPath = string.Empty; //imgbkf file path
                string sPureExeName = string.Empty;
                // This uses the same name extraction as LaunchSystemBkpProcess. A path without a
                // backslash throws here and ends in ERROR.
                sPureExeName = sExePathAndName.TrimEnd('\\');
                sPureExeName = sPureExeName.Substring(sPureExeName.LastIndexOf('\\'));
                sPureExeName = sPureExeName.Trim('\\');
                sPureExeName = sPureExeName.Replace("\"", "");
                string permissionfilepath = string.Empty;
                bool diskimage = false;
                string sAppUserName = string.Empty;
                System.Diagnostics.Stopwatch sw = null;
                objUtil.Write_Trace("AdvMonitor.LaunchAdvanceProcess Parameters -  " + sExePathAndName + " cmdline: " + cmdline + " termfile: " + termfile + " strAdmStatus: " + strAdmStatus);
                // The name comparison ignores case on both sides.
                if (sPureExeName.ToLowerInvariant() == this.IBID_DISKIMAGEBACKUPEXE.ToLowerInvariant())
                {
                    IDComponent.Utility.Util.IsExeRunning(sPureExeName, true);
                    string newcmdline = string.Empty;
                    newcmdline = cmdline;

                    // The later parsing looks only for the lower-case keys srcdrive=, of= and bs=.
                    // It also expects srcdrive= to be the last key, because everything after it is
                    // taken as the drive.
                    if (newcmdline.ToLowerInvariant().Contains("srcdrive="))
                    {
                        diskimage = true;
                        // A stale DiskImgOpFile.txt from an earlier run is removed before a new
                        // output path is recorded.
                        if (System.IO.File.Exists(strLocalPath + this.IBCOMMON + @"\" + "DiskImgOpFile.txt"))
                        {
                            IDComponent.Utility.Util.DeleteBackupFile(strLocalPath + this.IBCOMMON + @"\" + "DiskImgOpFile.txt");
                        }

                        #region split cmdline

                        string outputfile = string.Empty;
                        // For "if=x of=E:\img\o.img bs=1M srcdrive=C:", drive becomes "C:". The
                        // command line is cut to "if=x of=E:\img\o.img bs=1M ", so the program
                        // never receives srcdrive=.
                        string drive = newcmdline.Substring(newcmdline.IndexOf("srcdrive="));
                        drive = drive.Replace("srcdrive=", "");
                        cmdline = cmdline.Substring(0, cmdline.IndexOf("srcdrive="));

                        // Continuing the example, the substring from of= is "of=E:\img\o.img bs=1M
                        // srcdrive=C:", and bs= sits at index 16. Substring(3, 16) gives
                        // "E:\img\o.img bs=", the next cut gives "E:\img\o.img ", and Trim gives
                        // "E:\img\o.img".
                        outputfile = newcmdline.Substring(newcmdline.IndexOf("of="));
                        outputfile = outputfile.Substring(3, outputfile.IndexOf("bs="));
                        outputfile = outputfile.Substring(0, outputfile.IndexOf("bs="));
                        outputfile = outputfile.Trim();

                        // For "E:\img\o.img" this gives "E:\img\permission.dat". Drivealpha is
                        // 'E'.
                        permissionfilepath = outputfile.Substring(0, outputfile.LastIndexOf("\\")) + "\\permission.dat";

                        string Drivealpha = outputfile[0].ToString();
                        // An existing output file is deleted, and the code waits one second. If
                        // the file is still there, a new timestamped name is used in the
                        // IBIDDISKIMAGEDATA folder on the same drive, and the command line is
                        // rewritten to point at it.
                        if (System.IO.File.Exists(outputfile))
                        {
                            IDComponent.Utility.Util.DeleteBackupFile(outputfile);
                            Thread.Sleep(1000);
                            if (System.IO.File.Exists(outputfile))
                            {
                                string createTimeStampFileName = string.Empty;
                                IDComponent.Utility.Util.CreateTimeStampFile(ref createTimeStampFileName);
                                // Hyphens and spaces are removed from the timestamp so it can form
                                // part of a name like DiskImage[C]_<stamp>.img.
                                createTimeStampFileName = createTimeStampFileName.Replace("-", "");
                                createTimeStampFileName = createTimeStampFileName.Replace(" ", "");
                                string filename = Drivealpha + ":\\" + this.IBIDDISKIMAGEDATA + @"\DiskImage[" + drive[0].ToString() + "]_" + createTimeStampFileName + ".img";
                                attachmentPath = filename;
                                cmdline = cmdline.Replace(outputfile, filename);
                                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", "DiskImgOpFile.txt", attachmentPath, System.Text.Encoding.Unicode);
                            }
                            else
                            {
                                attachmentPath = outputfile;
                            }
                        }
                        else
                        {
                            attachmentPath = outputfile;
                        }
                        // This always records the output path that was finally chosen. In the
                        // rename case the same value is written a second time.
                        objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", "DiskImgOpFile.txt", attachmentPath, System.Text.Encoding.Unicode);
                        #endregion split cmdline
                    }
                }
                else if (sPureExeName.ToLowerInvariant() == this.IB_ID_SYSTEMBKPEXE.ToLowerInvariant())
                {
                    string sdestPath = string.Empty;
                    string sOrigDestPath = string.Empty;
                    string UncPath = string.Empty;
                    string session = string.Empty;

                    // The destination is read once and sysdestpath.txt is deleted at once, so a
                    // later launch without a new file sees an empty destination.
                    objUtil.Read_File(strLocalPath + this.IBCOMMON + "\\", "sysdestpath.txt", Encoding.Unicode, ref sdestPath);
                    Util.DeleteFileEx(strLocalPath + this.IBCOMMON + "\\" + "sysdestpath.txt");

                    // This writes the app version first, whatever the destination turns out to be.
                    WriteAppVersion();
                    
                    // Only UNC destinations go through map lookup and net use. A local destination
                    // skips to writing the input file and to clearing and recreating the folder below.
                    if (!string.IsNullOrEmpty(sdestPath) && sdestPath.StartsWith(@"\\"))
                    {
                        //* -----[ Get UNCPath from map data ]----- 
                        sOrigDestPath = sdestPath;
                        // session is used only to tag the critical log entries written below.
                        objUtil.ReadUserProfile(strLocalPath + this.IBCOMMON + @"\", IBWININI, ELMERAIDRIVE, "SessionFile", ref session);
                        bool foundMatchinFirstfile = false;
                        bool  foundMatchinSecondfile = false;
                        // Trailing backslashes are removed so the path matches the stored map
                        // entries. The untrimmed path is kept in sOrigDestPath for the replacement
                        // later.
                        string destFolderPath_ = sOrigDestPath.TrimEnd(new char[] { '\\' });
                        MapDriveUNCInfo objUncInfo = objUtil.ReadMapInformation(string.Empty, destFolderPath_, false, false);
                        // Handles the scenario when using Computer Name instead of IP.
                        if(string.IsNullOrEmpty(objUncInfo.UNCPath))
                        {
                            string newPath = objUtil.ToggleIPAddressHostName(destFolderPath_);
                            objUncInfo = objUtil.ReadMapInformation(string.Empty, newPath, false, false);
                        }

                        // A non-empty drive letter is what counts as a match in the first map
                        // source.
                        if (objUncInfo != null && !string.IsNullOrEmpty(objUncInfo.DriveLetter))
                        {
                            // Found matching data in map file [1]
                            foundMatchinFirstfile = true;
                            List<string> lstOutput = new List<string>();
                            // The stored credentials are tried with net use. On success UncPath
                            // receives the connection path used for the destination.
                            if (!objUtil.CheckNetUseCommand_upload(destFolderPath_, objUncInfo.UserName, objUncInfo.Password, ref lstOutput, ref UncPath, ""))
                            {
                                string sErrMsg = objUtil.GetErrorByPriority(lstOutput);
                                string sEvent = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "System State backup", UncPath) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sErrMsg;
                                objUtil.Write_Trace(sEvent + " Because of Net Use error.");
                                objUtil.Write_Log(session, sEvent, (int)OpType.Crit);
                                // map_perm.txt carries the reason for each early return: 3 means
                                // net use failed, 2 means no map entry was found, and 1 means
                                // write permission was denied. These returns leave the status file
                                // unwritten.
                                System.IO.File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\" + @"map_perm.txt" , "3");
                                return;
                            }
                            // sdestPath still equals sOrigDestPath here, so it becomes UncPath
                            // followed by one trailing backslash.
                            sdestPath = sdestPath.Replace(sOrigDestPath, UncPath);
                            sdestPath = sdestPath.TrimEnd('\\') + "\\";
                        }


                        if (!foundMatchinFirstfile)
                        {
                            // Not found in map file [1]. Trying in map file [2]
                            objUtil.Write_Trace("[AdvMonitor.LaunchAdvanceProcess()]: System State backup: Did not find map data in First file. Trying in second file.");
                            // The second source is searched by comparing remote paths, without
                            // regard to case. When the direct form does not match, the IP and host
                            // name form is tried instead.
                            List<MapDetails> lstMapDetails = objUtil.GetMapDriveDetails();
                            string destFolderPath = destFolderPath_;
                            destFolderPath = destFolderPath.TrimEnd('\\');
                            foreach (MapDetails mapDetailObj in lstMapDetails)
                            {
                                string effectiveRemotePath = mapDetailObj.RemotePath;
                                effectiveRemotePath = effectiveRemotePath.TrimEnd('\\');
                                string modifiedFilePath = destFolderPath;
                                if(modifiedFilePath.ToLowerInvariant() != effectiveRemotePath.ToLowerInvariant())
                                {
                                    modifiedFilePath = objUtil.ToggleIPAddressHostName(destFolderPath);
                                }
                                // The loop does not stop at a match. Every matching entry repeats
                                // the net use step and the replacement.
                                if (modifiedFilePath.ToLowerInvariant() == effectiveRemotePath.ToLowerInvariant())
                                {
                                    // Found matching data in map file [2]
                                    foundMatchinSecondfile = true;
                                    List<string> lstOutput = new List<string>();
                                    if (!objUtil.CheckNetUseCommand_upload(destFolderPath, mapDetailObj.UserName, mapDetailObj.Password, ref lstOutput, ref UncPath, ""))
                                    {
                                        string sErrMsg = objUtil.GetErrorByPriority(lstOutput);
                                        string sEvent = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "System State backup", UncPath) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sErrMsg;
                                        objUtil.Write_Trace(sEvent + " Because of Net Use error.");
                                        objUtil.Write_Log(session, sEvent, (int)OpType.Crit);
                                        System.IO.File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\" + @"map_perm.txt", "3");
                                        return;
                                    }
                                    // Adding references (if not already added) to Util.nUncPaths
                                    if (!Util.nUncPaths.Contains(UncPath))
                                    {
                                        objUtil.Write_Trace("(2)Adding new connection to list 'Util.nUncPath'. Connection:" + UncPath);
                                        Util.nUncPaths.Add(UncPath);
                                    }

                                    // The replacement uses the connection path that net use
                                    // returned for this entry.
                                    sdestPath = sdestPath.Replace(sOrigDestPath, UncPath);
                                    sdestPath = sdestPath.TrimEnd('\\') + "\\";
                                }
                            }
                        }
                        if(!foundMatchinFirstfile && !foundMatchinSecondfile)
                        {
                            // Mapped drive letter could not be found in both map files [1] and [2]
                            string sEvent = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "System State backup", sOrigDestPath);
                            objUtil.Write_Trace(sEvent + " Because Mapped drive details file not found.");
                            objUtil.Write_Log(session, sEvent, (int)OpType.Crit);
                            System.IO.File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\" + @"map_perm.txt", "2");
                            return;
                        }

                        // A folder creation error is logged as critical and the method returns. No
                        // map_perm.txt code is written in this case.
                        if (!Directory.Exists(sdestPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(sdestPath);
                            }
                            catch (Exception ex)
                            {
                                objUtil.Write_Log(session, "System State Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + sdestPath + "\\ " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, (int)OpType.Crit);
                                objUtil.Write_Trace("AdvMonitor.LaunchAdvanceProcess() System State Backup - Error in CreateDirectory:  " + sdestPath + " Reason: " + ex.ToString());
                                return;
                            }
                        }

                        // This second existence check covers creation calls that return without
                        // error but leave no folder.
                        if (!Directory.Exists(sdestPath))
                        {
                            objUtil.Write_Log(session, "System State Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR_2") + sdestPath, (int)OpType.Crit);
                            objUtil.Write_Trace("AdvMonitor.LaunchAdvanceProcess(): System State Backup: Unable to create the directory: " + sdestPath);
                            return;
                        }

                        // The asynchronous access check is waited on synchronously through Result.
                        if (!objUtil.ChkforWriteAccess_Folder(sdestPath).Result)
                        {
                            objUtil.Write_Log(session, "System State Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + sdestPath, (int)OpType.Crit);
                            objUtil.Write_Trace("AdvMonitor.LaunchAdvanceProcess(): System State Backup: Unable to continue backup. Reason: Permission denied to the path: " + sdestPath);
                            System.IO.File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\" + @"map_perm.txt", "1");
                            return;
                        }
                    }
                    // This step runs for local destinations as well as resolved UNC paths. An
                    // empty destination skips both the input file and the folder reset.
                    if (!string.IsNullOrEmpty(sdestPath))
                    {
                        string requestPath_ = string.Format(@"{0}{1}", strLocalPath, "SysStateInput.dat");
                        // Any old request file is deleted first, so the program never reads input
                        // from an earlier run.
                        IDComponent.Utility.Util.Delete(false, requestPath_);
                        string requestPath_metadata_ = string.Format(@"{0}\{1}", sdestPath, "IBMetadata.xml");
                        string dryRunOption = @"-b";
                        string sInput = strLocalPath + "IBCOMMON\\" + "\u0008" + "sysbkptracefile.txt" + "\u0008" + "sysbkperrorfile.txt" + "\u0008" + "sysbkpstatusfile.txt" + "\u0008" + dryRunOption + "\u0008" + sdestPath + "\u0008" + requestPath_metadata_ + "\u0008";

                        objUtil.Write_Trace("AdvMonitor.LaunchAdvanceProcess(): System State Backup: System state Input data: " + sInput);
                        // The file is overwritten as UTF-16 (Encoding.Unicode) in strLocalPath.
                        using (StreamWriter sw_metadata = new StreamWriter(strLocalPath + @"SysStateInput.dat", false, Encoding.Unicode))
                        {
                            sw_metadata.Write(sInput);
                            sw_metadata.Close();
                        }
                    }
                    try
                    {
                        if (!String.IsNullOrEmpty(sdestPath))
                        {
                            // The destination is emptied before the backup. If the folder survives
                            // deletion, sysdestpathdel.txt records the path, the status is set to
                            // 1 and the program is not launched.
                            DeleteBackupsetfolder(sdestPath);
                            if (System.IO.Directory.Exists(sdestPath))
                            {
                                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", "sysdestpathdel.txt", "sysdestpathdel" + sdestPath, System.Text.Encoding.Unicode);
                                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "1", System.Text.Encoding.Unicode);
                                return;
                            }
                            // The folder is recreated empty. If creation silently fails, the
                            // reason goes to sysbkperrorfile.txt, the status is set to 1 and the
                            // method returns.
                            System.IO.Directory.CreateDirectory(sdestPath);
                            if (!System.IO.Directory.Exists(sdestPath))
                            {
                                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", "sysbkperrorfile.txt", "Unable to create the folder " + sdestPath, System.Text.Encoding.Unicode);
                                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "1", System.Text.Encoding.Unicode);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during the folder reset is only traced, and the launch
                        // still goes ahead.
                        objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
                    }
                }

                string sTaskID = string.Empty;
                ProgressType progressType = ProgressType.BACKUP;
                try
                {
                    if (cmdline.Contains("ClusterBackup") || cmdline.Contains("SysStateBackup"))
                    {
                        string[] arrCmdline = cmdline.Split(new char[] { '\u0008' });
                        sTaskID = arrCmdline[1];

                        if (arrCmdline[0] == "SysStateBackup")
                        {
                            // For system state backups the program is started with no arguments.
                            // Its input comes from SysStateInput.dat.
                            cmdline = "";
                        }
                        else
                        {
                            cmdline = arrCmdline[0];
                        }

                        // The suffix test ignores case. A task ID with neither suffix keeps
                        // BACKUP.
                        if (sTaskID.ToLowerInvariant().EndsWith(@"[Local]".ToLowerInvariant()))
                        {
                            progressType = ProgressType.LOCALBACKUP;
                        }
                        else if (sTaskID.ToLowerInvariant().EndsWith(@"[Express]".ToLowerInvariant()))
                        {
                            progressType = ProgressType.EXPRESSBACKUP;
                        }
                    }

                    // This user name goes into every progress message and into the elapsed time
                    // record written after the run.
                    objUtil.ReadUserProfile(objUtil.APPDATA_PATH + this.IBCOMMON + @"\", this.IBWINIDRIVEINI, this.ELMERAIDRIVE, "UserName", ref sAppUserName);

                    // Old progress files are removed so the interface does not show figures from
                    // an earlier run.
                    Util.DeleteFileEx(strLocalPath + this.IBCOMMON + "\\" + "exchbrickbkpprogress_ui.txt");
                    Util.DeleteFileEx(strLocalPath + this.IBCOMMON + "\\" + "ExchBrickBackupProgress.txt");

                    //creat stopwatch to calculate elapsed backup time
                    sw = new System.Diagnostics.Stopwatch();               
                    // Exceptions in this block are swallowed. One thrown before this point, such
                    // as a command line with no second field, leaves sw null.
                    sw.Reset();
                    sw.Start();
                }
                catch
                {
                    //Catching is to avoid any deep rooted issues with elapsed time or/and brick level backup SIs
                }

                // The executable path is passed exactly as received, with any quotes kept.
                Process objProcess = Process.Start(new ProcessStartInfo(sExePathAndName, cmdline)
                {
                UseShellExecute = false,
                ErrorDialog = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
                });
                bool backupSuccessflag = true;
                bool exeRunningFlag = false;
                // The running check is taken before the five-second sleep, so each exit decision
                // reflects the state at the start of the pass. The loop ends when no process with
                // this name is found.
                do
                {
                    exeRunningFlag = IDComponent.Utility.Util.IsExeRunning(sPureExeName, false);
                    Thread.Sleep(5000);
                    string sTermRead = string.Empty;
                    try
                    {
                        // Cluster progress is sent only while the reduced command line still
                        // contains ClusterBackup.
                        if (cmdline.Contains("ClusterBackup"))
                        {
                            //calculate progress info and copy to specified location where its needed by user interface module
                            this.CalculateExchBrickBackupProgress(sAppUserName, sw, progressType);
                        }
                    }
                    catch
                    {
                        //Catching is to avoid any deep rooted issues with elapsed time or/and brick level backup SIs
                    }

                    try
                    {
                        // System state progress is sent on every pass. Its errors are ignored,
                        // like those of the cluster progress.
                        if (sPureExeName.ToLowerInvariant() == this.IB_ID_SYSTEMBKPEXE.ToLowerInvariant())
                        {
                            this.CalculateSysStateBackupProgress(sAppUserName, sw, progressType);
                        }
                    }
                    catch
                    {
                        //Catching is to avoid any deep rooted issues with elapsed time or/and brick level backup SIs
                    }

                    objUtil.ReadUTF8file(strLocalPath, termfile, ref sTermRead, -1L);

                    // On a cancel the name check runs with true. If it returns false, the check is
                    // repeated with the lower-case name and the started process is killed, with
                    // any error from Kill ignored.
                    if (sTermRead.Trim() == "3")
	                {
                        exeRunningFlag = IDComponent.Utility.Util.IsExeRunning(sPureExeName, true);
                        if (!exeRunningFlag)
                        {
                            exeRunningFlag = IDComponent.Utility.Util.IsExeRunning(sPureExeName.ToLowerInvariant(), true);
                            System.GC.Collect();
                            try
                            {
                                objProcess.Kill();
                            }
                            catch
                            {}
                        }
                        objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "3", System.Text.Encoding.Unicode);
                        backupSuccessflag = false;
                        break;
                    }
                } while (exeRunningFlag);

                // This applies only when a disk image run produced no output file.
                // PermissionError.txt is then written with 3 if the permission.dat path cannot be
                // written.
                if (diskimage && !System.IO.File.Exists(attachmentPath))
                {
                    IDComponent.Utility.Util.DeleteFileEx(strLocalPath + this.IBCOMMON + "\\" + "PermissionError.txt");
                    if (!objUtil.CheckImgbkfWritePermission(permissionfilepath))
                    {
                        objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", "PermissionError.txt", "3", System.Text.Encoding.Unicode);
                    }
                }
                Thread.Sleep(100);

                if (sPureExeName.ToLowerInvariant() != this.IBID_DISKIMAGEBACKUPEXE.ToLowerInvariant())
                {
                    // Whole days count into the hours, so a run longer than a day is stored as 24
                    // hours or more.
                    string elapsedTime = string.Format("{0:00}:{1:00}:{2:00}", (int)sw.Elapsed.TotalHours, sw.Elapsed.Minutes, sw.Elapsed.Seconds);
                    // The run time is stored under DISKIMAGETIMEELAPSED for the user read earlier,
                    // but only for programs other than the disk image one.
                    objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", elapsedTime, sAppUserName);
                } 
                
                // Status 1 means the polling ended without a cancel. 3 means a cancel was seen.
                if (backupSuccessflag)
                {
                    objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "1", System.Text.Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "3", System.Text.Encoding.Unicode);
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught inside, including a null stopwatch reaching the elapsed
                // time line, ends with ERROR in the status file.
                objUtil.WriteFile(strLocalPath + this.IBCOMMON + @"\", strAdmStatus, "ERROR", System.Text.Encoding.Unicode);
                objUtil.Write_Trace("ERROR LaunchAdvanceProcess:" + ex.ToString());
            }
        }
        /// <summary>
        /// Writes the version text to appVersion.txt in the IBCOMMON folder under strLocalPath.
        /// Failures are only traced and do not stop the caller.
        /// </summary>
        private void WriteAppVersion()
        {
            try
            {
                string AppVersion = Util.GetAppVersion();
                File.WriteAllText(Path.Combine(strLocalPath, this.IBCOMMON, "appVersion.txt"), AppVersion);
                objUtil.Write_Trace("WriteAppVersion: " + AppVersion);
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.WriteAppVersion: " + ex.ToString());
            }
        }
        /// <summary>
        /// Sends one progress message for a system state backup on each polling pass of
        /// LaunchAdvanceProcess. When the SystemProgress file is missing, empty or unreadable, a
        /// message with zero counts and only the elapsed time is sent. Otherwise the file is parsed
        /// and the message is also saved to sysstatebkpprogress_ui.txt.
        /// </summary>
        private void CalculateSysStateBackupProgress(string appUserName, System.Diagnostics.Stopwatch swStopWatch, IDComponent.TCP.ProgressType progressType)
        {
            String sBkpProgress = string.Empty;

            try
            {
                string fileName = this.strLocalPath + IBCOMMON + "\\SystemProgress";
                if (System.IO.File.Exists(fileName))
                {
                    // FileShare.Read lets other readers share the file, but the open fails if
                    // another handle already has it open for writing. That failure is traced and
                    // treated as no progress.
                    using (System.IO.FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (System.IO.StreamReader sr = new StreamReader(fs))
                        {
                            sBkpProgress = sr.ReadToEnd().Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
            }

            // Progress file format: PROGRESS|CUMSIZE|FILECOUNT
            if (string.IsNullOrEmpty(sBkpProgress))
            {
                // A null stopwatch throws here, outside any try in this method. The empty catch in
                // the caller absorbs it.
                System.TimeSpan ts = swStopWatch.Elapsed;
                // Hours is the hour component of the elapsed time, so this display restarts at 00
                // after a full day.
                string elapsedTime = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
                String sPlainStringToXmlizedString = string.Empty;
                String sFileName = string.Empty;
                string remainingTimeInHHMMSS = "";
                int completedFiles = 0;
                int remainingFiles = 0;
                Int64 cumulativeSize = 0L;
                Int64 totalrefsize = 0L;
                string jobtype = string.Empty;
                Int32 percent = 0;
                IDComponent.TCP.OpType opType = IDComponent.TCP.OpType.SystemState;

                // The item carries the description, the current file name, the percentage, elapsed
                // and remaining time, the incremental flag, completed and remaining file counts,
                // the cumulative size and the total reference size.
                sPlainStringToXmlizedString = string.Format("<item desc=\"{0}\" fname=\"{1}\" totpers=\"{2}\" telapse=\"{3}\" tleft=\"{4}\"  isincremental=\"{5}\" completedfiles=\"{6}\" remainingfiles=\"{7}\" cumsize=\"{8}\" totrfsize=\"{9}\"/>", "SystemStateBkpProgress", sFileName, percent, elapsedTime, remainingTimeInHHMMSS, (jobtype.ToLower().Contains("incremental") ? true : false), System.Convert.ToString(completedFiles), System.Convert.ToString(remainingFiles), System.Convert.ToString(cumulativeSize), System.Convert.ToString(totalrefsize));
                // The payload is the numeric progress type, then "::", then the item XML. It is
                // sent through the shared TCPIP instance.
                IDComponent.TCPIP.Instance.SendMessage(new IDComponent.TCP.ProgressResponse("", ((int)progressType).ToString() + "::" + sPlainStringToXmlizedString, opType, appUserName, "", null));
                return;
            }

            try
            {
                string[] arrCmdArgs = sBkpProgress.Split(new char[] { '|' });
                // A line with fewer than three fields is only traced, and no message is sent for
                // this pass.
                if (arrCmdArgs.Length < 3)
                {
                    objUtil.Write_Trace("AdvMonitor.CalculateSysStateBackupProgress arrCmdArgs.Length: " + System.Convert.ToString(arrCmdArgs.Length));
                    return;
                }

                string sItemDesc = arrCmdArgs[0];
                // A non-numeric size or count throws in Convert. The catch below traces the error,
                // and this pass sends nothing.
                Int64 i64bytes = System.Convert.ToInt64(arrCmdArgs[1]);
                int completedFiles = System.Convert.ToInt32(arrCmdArgs[2]);

                System.TimeSpan ts = swStopWatch.Elapsed;
                string elapsedTime = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
                string remainingTimeInHHMMSS = "";
                String sPlainStringToXmlizedString = string.Empty;
                String sFileName = sItemDesc;
                int remainingFiles = 0;
                Int64 cumulativeSize = i64bytes;
                Int64 totalrefsize = 0L;
                string jobtype = string.Empty;
                Int32 percent = 0;
                IDComponent.TCP.OpType opType = IDComponent.TCP.OpType.SystemState;

                // For "C:\Windows\a.dll|1048576|120", fname is "C:\Windows\a.dll", cumsize is
                // 1048576 and completedfiles is 120. totpers, remainingfiles and totrfsize stay 0.
                sPlainStringToXmlizedString = string.Format("<item desc=\"{0}\" fname=\"{1}\" totpers=\"{2}\" telapse=\"{3}\" tleft=\"{4}\"  isincremental=\"{5}\" completedfiles=\"{6}\" remainingfiles=\"{7}\" cumsize=\"{8}\" totrfsize=\"{9}\"/>", "SystemStateBkpProgress", sFileName, percent, elapsedTime, remainingTimeInHHMMSS, (jobtype.ToLower().Contains("incremental") ? true : false), System.Convert.ToString(completedFiles), System.Convert.ToString(remainingFiles), System.Convert.ToString(cumulativeSize), System.Convert.ToString(totalrefsize));
                IDComponent.TCPIP.Instance.SendMessage(new IDComponent.TCP.ProgressResponse("", ((int)progressType).ToString() + "::" + sPlainStringToXmlizedString, opType, appUserName, "", null));

                // The same XML is written for the user interface, replacing the previous contents.
                System.IO.File.WriteAllText(strLocalPath + IBCOMMON + @"\" + "sysstatebkpprogress_ui.txt", sPlainStringToXmlizedString);
            }
            catch (System.Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateSysStateBackupProgress: " + ex.ToString());
            }
        }
    }
}
