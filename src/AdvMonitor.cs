/*
 * Runs an Exchange database backup on a worker thread while the calling thread polls for progress,
 * watches for a stop request, and records the outcome in status files. The constructor resolves
 * file and folder names from the resource dictionary and builds the Util helper that every other
 * method uses, so it must run before StartExchangeBackup. StartExchangeBackup first turns a UNC
 * target into a mapped connection using two lookup sources, writing a code to map_perm.txt when
 * that fails. It then starts DoExchangeBackup on a thread and calls CalculateExchBackupProgress
 * every five seconds. That method reads the pipe-separated Exchange_BackupProgress.txt under
 * strLocalPath + IBCOMMON, sends it as XML over TCP and saves the same XML to
 * exchbkpprogress_ui.txt.
 */
using IDComponent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using IDComponent.Localization;
using IDComponent.TCP;
using IDComponent.Utility;

namespace BrimeRel
{
    internal partial class AdvMonitor
    {
        /// <summary>
        /// Base folder for the progress, termination and status files; each is addressed as
        /// strLocalPath + IBCOMMON + "\" + name.
        /// </summary>
        string strLocalPath;
        public int totalMailBox = 0;
        /// <summary>
        /// Subfolder name from resources, used under both strLocalPath and objUtil.APPDATA_PATH;
        /// the code always adds the separating backslash itself.
        /// </summary>
        private string IBCOMMON = string.Empty;
        /// <summary>
        /// Created in the constructor from strLocalPath and APPPATH; it handles tracing, session
        /// logs, profile reads and writes, and network connections for every method here.
        /// </summary>
        private Util objUtil = null;
        string APPPATH = "";
        string OPEN_FILE_STATUS_LAUNCH_FILE = string.Empty;
        string ADMIN_ADV_FILE = string.Empty;
        string ADMSTATUS = string.Empty;
        string ADMIN_ADV_FILE_DISKIMG = string.Empty;
        string ADMSTATUS_DISKIMG = string.Empty;
        string IBID_DISKIMAGEBACKUPEXE = string.Empty;
        string IBIDDISKIMAGEDATA = string.Empty;
        /// <summary>
        /// Unlike the other names, this one is a fixed literal rather than a resource value.
        /// </summary>
        string IBIDDISKIMAGEDATA_DEDUP = string.Empty;

        string IB_ID_SYSTEMBKPEXE = string.Empty;
        string IBIDSYSTEMIMAGEDATA = string.Empty;
        string IBWININI = string.Empty;
        string ELMERAIDRIVE = string.Empty;
        string IBWINIDRIVEINI = string.Empty;
        string IBWINSERVERINI = string.Empty;
        string IBACKUPIDRIVE = string.Empty;
        string strSessionFile = string.Empty;
        public Dictionary<string, DiskInfo> InternalDiskInfo = new Dictionary<string, DiskInfo>();

        /// <summary>
        /// Public overload taking a SafeHandle and a ref byte count; the private overload below
        /// binds the same kernel32 export with an IntPtr handle and an out count, and C# picks
        /// between them by argument types.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(
            SafeHandle hDevice,             // handle to a volume
            uint dwIoControlCode,           // dwIoControlCode
            IntPtr lpInBuffer,              // input buffer (const)
            uint nInBufferSize,             // size of input buffer
            [Out] IntPtr lpOutBuffer,       // output buffer   
            uint nOutBufferSize,            // size of output buffer
            ref uint lpBytesReturned,       // number of bytes returned
            IntPtr lpOverlapped);           // OVERLAPPED structure

        const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        // CreateFile()
        // To open the device file for writing
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr SecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile
        );

        /// <summary>
        /// Writes the volume name for a mount point into the StringBuilder, which must hold
        /// cchBufferLength characters.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint,
            [Out] StringBuilder lpszVolumeName, int cchBufferLength);

        // For the entire list and examples
        // http://pinvoke.net/search.aspx?expr=kernel32
        // Marshaling a method
        // http://pinvoke.net/default.aspx/kernel32.devicei​oControl
        // http://stackoverflow.com/a/13122002/241446
        // from readonly System.Runtime.InteropServices.SafeHandle to IntPtr
        // IntPtr must be Ex: (IntPtr)tmpDevice.DangerousGetHandle()
        // http://msdn.microsoft.com/en-us/library/system.intptr.aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        // For more information
        // http://pinvoke.net/search.aspx?search=CloseHandle&namespace=[All]
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Reads each resource value once, so later resource changes do not reach an existing
        /// instance.
        /// </summary>
        public AdvMonitor(string localPath, string sAppPath)
        {
            strLocalPath = localPath;
            this.APPPATH = sAppPath;
            this.IBCOMMON = AppResource.ResourceDictionary.Resources.GetResource("IBCOMMON");
            this.OPEN_FILE_STATUS_LAUNCH_FILE = AppResource.ResourceDictionary.Resources.GetResource("OpenFileLaunchStatus");


            this.ADMIN_ADV_FILE = AppResource.ResourceDictionary.Resources.GetResource("admadv");
            this.ADMSTATUS = AppResource.ResourceDictionary.Resources.GetResource("admstatus");
            this.ADMIN_ADV_FILE_DISKIMG = AppResource.ResourceDictionary.Resources.GetResource("ADMIN_ADV_FILE_DISKIMG");
            this.ADMSTATUS_DISKIMG = AppResource.ResourceDictionary.Resources.GetResource("ADMSTATUS_DISKIMG");
            this.IB_ID_SYSTEMBKPEXE = AppResource.ResourceDictionary.Resources.GetResource("IB_ID_SYSTEMBKPEXE");
            this.IBID_DISKIMAGEBACKUPEXE = AppResource.ResourceDictionary.Resources.GetResource("IBID_DISKIMAGEEXE");
            this.IBIDDISKIMAGEDATA = AppResource.ResourceDictionary.Resources.GetResource("IBIDDISKIMAGEDATA");
            this.IBIDDISKIMAGEDATA_DEDUP = "IDDriveImage";
            this.IBIDSYSTEMIMAGEDATA = AppResource.ResourceDictionary.Resources.GetResource("IBIDSYSTEMIMAGEDATA");

            // IBWININI and IBWINIDRIVEINI are both read from the "IBWINIDRIVEINI" key, so they
            // hold the same value.
            this.IBWININI = AppResource.ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI");
            this.ELMERAIDRIVE = AppResource.ResourceDictionary.Resources.GetResource("ELMERAIDRIVE");
            this.IBWINIDRIVEINI = AppResource.ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI");
            this.IBWINSERVERINI = AppResource.ResourceDictionary.Resources.GetResource("IBWINSERVERINI");
            this.IBACKUPIDRIVE = AppResource.ResourceDictionary.Resources.GetResource("IBACKUPIDRIVE");

            // Created last, after both paths are stored, because Util is built from them.
            objUtil = new Util(strLocalPath, APPPATH);
        }



        /// <summary>
        /// To start exchange backup
        /// </summary>
        /// <param name="exchBackupFile"></param>
        /// <param name="cmdArgs"></param>
        /// <param name="termfile"></param>
        /// <param name="strAdmStatus"></param>
        /// <param name="sSessionFile"></param>
        /// <returns></returns>
        public bool StartExchangeBackup(string exchBackupFile,
            string cmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {
            // Returns true only when the user asked to stop the run. A normal finish, a mapping or
            // permission failure, and any exception all return false. The status file strAdmStatus
            // is written only when the method reaches its end.
            try
            {
                string strTermFileData = string.Empty;
                bool bIsManualTermination = false;
                string strAppUserName = string.Empty;
                Stopwatch swStopWatch = null;
                ProgressType ptProgressType = ProgressType.CPPSyncWithoutBox;
                string sUncPath = string.Empty;
                string backuppath = string.Empty;
                string sMappedDriveConnection = string.Empty;

                // cmdArgs carries fields separated by the (char)8 character: [0] backup location,
                // [1] host info and an optional [2] UNC share. With fewer than two fields, the
                // indexing throws and the outer catch returns false.
                string[] arrCmdArgs = cmdArgs.Split((char)8);
                string sTmpInstallLocation = arrCmdArgs[0];
                string sHostInfo = arrCmdArgs[1];
                backuppath = sTmpInstallLocation;

                // A missing third field leaves sUncPath empty instead of failing.
                try
                {
                    sUncPath = arrCmdArgs[2]; // Mapped drive changes
                }
                catch
                {
                }

                objUtil.Write_Trace("StartExchangeBackup - Parameters: exchBackupFile: " + exchBackupFile + " tempLocation: " + sTmpInstallLocation + " strUNCPath: " + sUncPath + " cmdArgs: " + cmdArgs);
                ExchDBBkp.Exch_db objdb = new ExchDBBkp.Exch_db();

                if (objdb == null)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartExchangeBackup: Cannot initialize object.");
                    return false;
                }

                string sSessionFileName = string.Empty;
                // With no session file supplied, Util creates a time-stamped name through the ref
                // argument. The header line goes first so later errors are logged under it.
                if (string.IsNullOrEmpty(sSessionFile))
                {
                    Util.CreateTimeStampFile(ref sSessionFileName);
                }
                else
                {
                    sSessionFileName = sSessionFile;
                }
                objUtil.Write_Log(sSessionFileName, "[HEADER:]", Util.LogType.Info);

                Thread bkpThread;
                string sTimeElapsed;

                #region Mapped drive code
                // Runs only for a target beginning with "\\". Exceptions inside this region are
                // traced and swallowed, and the backup then goes ahead with backuppath as it
                // stands.
                try
                {
                    string sMapFileDirPath = objUtil.APPDATA_PATH + IBCOMMON + @"\MapIMDet.txt";

                    if (backuppath.StartsWith(@"\\")) // Mapped drive changes
                    {
                        bool bIsNetworkResolved = false, bIsDirResolved = false;

                        // Trailing backslashes are removed so the share matches stored map
                        // entries; "\\srv\share\" becomes "\\srv\share".
                        string sServerPath = sUncPath.TrimEnd('\\');
                        MapDriveUNCInfo objMapDriveUNCInfo;

                        //Trying with UNCPath obtained from MapIMinfo file with file name, 
                        //in case cloud setup directly on server with IP Address. In MapIMinfo there should be HOSTNAME+ShareName+password
                        objMapDriveUNCInfo = objUtil.ReadMapInformation("", sServerPath, false, false);
                        // A record with an empty UNCPath triggers one retry with the host name and
                        // IP address swapped. A null result gets no retry.
                        if(objMapDriveUNCInfo != null && string.IsNullOrEmpty(objMapDriveUNCInfo.UNCPath))
                        {
                            string sNewUNCPAth = objUtil.ToggleIPAddressHostName(sServerPath);
                            objMapDriveUNCInfo = objUtil.ReadMapInformation("", sNewUNCPAth, false, false);
                        }

                        // The first source counts as a match only when it yields a drive letter.
                        if (objMapDriveUNCInfo != null && !string.IsNullOrEmpty(objMapDriveUNCInfo.DriveLetter))
                        {
                            bIsNetworkResolved = true;
                            string strErrorCode = string.Empty, sErrorMsg = string.Empty;

                            List<string> arrErrPriorDesc = new List<string>();

                            // On success, sMappedDriveConnection receives the connection to use.
                            // On failure, arrErrPriorDesc collects error texts and the
                            // highest-priority one is reported.
                            if (!objUtil.CheckNetUseCommand_upload(sServerPath, objMapDriveUNCInfo.UserName, objMapDriveUNCInfo.Password, ref arrErrPriorDesc, ref sMappedDriveConnection, ""))
                            {
                                string sPriorError = objUtil.GetErrorByPriority(arrErrPriorDesc);

                                //Announcing failure here as well
                                string sAlertLogMsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Exchange server backup", sMappedDriveConnection)
                                        + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sPriorError;

                                objUtil.Write_Trace(sAlertLogMsg + " Because of Net Use error.");
                                objUtil.Write_Log(sSessionFileName, sAlertLogMsg, Util.LogType.Error);                                
                                // map_perm.txt codes in this method: "3" when the net use step
                                // fails, "2" when no map details match, "1" when write permission
                                // is denied.
                                File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "3");

                                return false;
                            }
                            // Util.nUncPaths is a shared static list; the connection is added only
                            // once. The second lookup source below does not add to it.
                            if (!Util.nUncPaths.Contains(sMappedDriveConnection))
                            {
                                objUtil.Write_Trace("(2)Adding new connection to list 'Util.nUncPath'. Connection:" + sMappedDriveConnection);
                                Util.nUncPaths.Add(sMappedDriveConnection);
                            }
                            // Swaps the UNC prefix for the connection and leaves exactly one
                            // trailing backslash. Example: "\\srv\share\bk\" with share
                            // "\\srv\share" and connection "Z:" becomes "Z:\bk\". The swap is
                            // case-sensitive, so a prefix that differs only in case is left
                            // unchanged.
                            backuppath = backuppath.Replace(sUncPath, sMappedDriveConnection);
                            backuppath = backuppath.TrimEnd('\\') + "\\";
                        }

                        // Second source: each stored map entry is compared with the share,
                        // case-insensitively.
                        if (!bIsNetworkResolved)
                        {
                            objUtil.Write_Trace("[StartExchangeBackup] : Did not find map data in First file. Trying in second file.");
                            List<MapDetails> lstMappedDriveDetails = objUtil.GetMapDriveDetails();
                            string sServerPath1 = sUncPath.TrimEnd('\\');

                            foreach (MapDetails objMapDetails in lstMappedDriveDetails)
                            {
                                string sTmpPathRowMap = objMapDetails.RemotePath;
                                sTmpPathRowMap = sTmpPathRowMap.TrimEnd('\\');
                                string sTmpPath1Map = sServerPath1;
                                // If the direct comparison fails, the share is compared again with
                                // host name and IP address swapped. The loop keeps going after a
                                // match, so every matching entry runs the net use step.
                                if (sTmpPath1Map.ToLowerInvariant() != sTmpPathRowMap.ToLowerInvariant())
                                {
                                    // Its possible briveDor push installation happened with IP and we are using HOSTNAME here or vice versa, so try with toggling also
                                    sTmpPath1Map = objUtil.ToggleIPAddressHostName(sServerPath1);                                   
                                }
                                if (sTmpPath1Map.ToLowerInvariant() == sTmpPathRowMap.ToLowerInvariant())
                                {
                                    bIsDirResolved = true;
                                    string strErrorCode = string.Empty, sErrorMsg = string.Empty;

                                    List<string> arrErrPriorDesc = new List<string>();
                                    if (!objUtil.CheckNetUseCommand(sServerPath1, objMapDetails.UserName, objMapDetails.Password, ref arrErrPriorDesc, ref sMappedDriveConnection, "", false))
                                    {
                                        string sPriorError = objUtil.GetErrorByPriority(arrErrPriorDesc);

                                        //Announcing failure here as well
                                        string sAlertLogMsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Exchange server backup", sMappedDriveConnection)
                                               + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sPriorError;

                                        objUtil.Write_Trace(sAlertLogMsg + " Because of Net Use error.");
                                        objUtil.Write_Log(sSessionFileName, sAlertLogMsg, Util.LogType.Error);                                        
                                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "3");
                                        return false;
                                    }
                                    backuppath = backuppath.Replace(sUncPath, sMappedDriveConnection);
                                    backuppath = backuppath.TrimEnd('\\') + "\\";
                                }
                            }
                        }

                        // Neither source produced a connection, so the backup cannot reach the
                        // share.
                        if (!bIsNetworkResolved && !bIsDirResolved)
                        {
                            string sAlertLogMsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Exchange server backup", sUncPath);


                            objUtil.Write_Trace(sAlertLogMsg + " Because Mapped drive details file not found.");
                            objUtil.Write_Log(sSessionFileName, sAlertLogMsg, Util.LogType.Error);

                            File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "2"); //User credentials might have got changed in server
                            return false;
                        }
                        // Creates the target folder if it is missing. A creation exception is
                        // logged to the session log and the method returns false.
                        if (!Directory.Exists(backuppath))
                        {
                            try
                            {
                                Directory.CreateDirectory(backuppath);
                            }
                            catch (Exception ex)
                            {
                                objUtil.Write_Log(sSessionFileName, "Exchange server Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + backuppath + @"\ " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, Util.LogType.Error);
                                objUtil.Write_Trace("AdvMonitor.StartExchangeBackup - Error in CreateDirectory:  " + backuppath + " Reason: " + ex.ToString());
                                return false;
                            }
                        }
                        // Checked again because a creation call that returned without error does
                        // not prove the folder is now reachable.
                        if (!Directory.Exists(backuppath))
                        {
                            objUtil.Write_Log(sSessionFileName, "Exchange server Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR_2") + backuppath, Util.LogType.Error);
                            objUtil.Write_Trace("AdvMonitor.StartExchangeBackup: Exchange server Backup: Unable to create the directory: " + backuppath);
                            return false;
                        }
                        // Waits synchronously on the Result of the write-access test before the
                        // backup may start.
                        bool bChkCreateFileWithAccess = (objUtil.ChkforWriteAccess_Folder(backuppath)).Result;
                        if (!bChkCreateFileWithAccess)
                        {
                            objUtil.Write_Log(sSessionFileName, "Exchange server Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + backuppath, Util.LogType.Error);
                            objUtil.Write_Trace("AdvMonitor.StartExchangeBackup: Exchange server Backup: Unable to continue backup. Reason: Permission denied to the path: " + backuppath);
                            File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "1"); //Permission denied
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartExchangeBackup, Mapped drive: " + ex.ToString());
                }
                #endregion


                // The host info suffix, compared case-insensitively, sets the progress type:
                // "[Local]" gives DISK_IMAGE_BACKUP_LOCAL, "[Express]" gives
                // Exchange_BACKUP_LOCAL_INITIAL, and anything else keeps CPPSyncWithoutBox.
                try
                {
                    if (sHostInfo.ToLowerInvariant().EndsWith("[Local]".ToLowerInvariant()))
                    {
                        // Launched from toolbar, so setting progress type as DISK_IMAGE_BACKUP_LOCAL to update on toolbar too
                        ptProgressType = ProgressType.DISK_IMAGE_BACKUP_LOCAL;
                    }
                    else if (sHostInfo.ToLowerInvariant().EndsWith("[Express]".ToLowerInvariant()))
                    {
                        ptProgressType = ProgressType.Exchange_BACKUP_LOCAL_INITIAL;
                    }

                    // The user name read here tags each TCP progress message and names the profile
                    // that receives the elapsed time.
                    objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + @"\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref strAppUserName);
                                        
                    // Removes progress files from an earlier run so the first poll cannot resend
                    // old figures.
                    Util.DeleteFileEx(strLocalPath + IBCOMMON + @"\exchbkpprogress_ui.txt");
                    Util.DeleteFileEx(strLocalPath + IBCOMMON + @"\Exchange_BackupProgress.txt");

                    // The stopwatch starts only after the setup steps above succeed; any exception
                    // in this block is swallowed.
                    swStopWatch = new Stopwatch();
                    swStopWatch.Reset();
                    swStopWatch.Start();
                }
                catch
                {
                }
                
                // The worker gets backuppath as it stands after the mapping step, so a UNC target
                // has already been replaced by the mapped connection.
                bkpThread = new Thread(() => DoExchangeBackup(objdb, exchBackupFile, backuppath));
                bkpThread.Name = "ExchBackupThread";
                bkpThread.Start();
                                               
                // Each pass sleeps first, so even a very short backup gets at least one progress
                // update.
                do
                {
                    Thread.Sleep(5000);
                    CalculateExchBackupProgress(strAppUserName, swStopWatch, ptProgressType);

                    objUtil.ReadUTF8file(strLocalPath, termfile, ref strTermFileData, -1);
                    // Only the exact text "3", ignoring surrounding whitespace, ends the loop. The
                    // loop then stops waiting, but nothing here stops the worker thread.
                    if (strTermFileData.Trim() == "3")
                    {
                        bIsManualTermination = true;
                        break;
                    }
                } while (bkpThread.IsAlive);

                // One more progress read after the worker ends, so the final figures are sent,
                // followed by a further wait.
                try
                {
                    Thread.Sleep(5000);
                    CalculateExchBackupProgress(strAppUserName, swStopWatch, ptProgressType);
                    Thread.Sleep(30000); //Fix for bug# 8174: exchbkpprogress.txt file data is not collected fully
                }
                catch
                {
                }

                Thread.Sleep(500);

                // Days count into the hours: a run of 1 day 2:05:03 prints as "26:05:03". The
                // total also includes the 35.5 seconds of waits above.
                sTimeElapsed = string.Format("{0:00}:{1:00}:{2:00}", (int)swStopWatch.Elapsed.TotalHours, swStopWatch.Elapsed.Minutes, swStopWatch.Elapsed.Seconds);

                // Stored under the DISKIMAGETIMEELAPSED key for this user, using the hour format
                // described above.
                objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", sTimeElapsed, strAppUserName);

                // The status file gets "3" for a user stop and "1" otherwise. It is written as
                // UTF-16 via Encoding.Unicode.
                if (bIsManualTermination)
                {
                    objUtil.WriteFile((strLocalPath + IBCOMMON + @"\"), strAdmStatus, "3", System.Text.Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile((strLocalPath + IBCOMMON + @"\"), strAdmStatus, "1", System.Text.Encoding.Unicode);
                }

                return bIsManualTermination;
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.StartExchangeBackup: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads the last progress line, turns it into an XML item, sends it to the UI over TCP and
        /// saves a copy. A missing or empty file, fewer than six fields, or a bad number only leads
        /// to a trace entry, so a bad poll is skipped.
        /// </summary>
        private void CalculateExchBackupProgress(string appUserName, Stopwatch swStopWatch, ProgressType progressType)
        {
            string sProgressData = string.Empty;
            string strXMLData = string.Empty;
            TimeSpan elapsedTime = TimeSpan.Zero;
            TimeSpan estimatedTime = TimeSpan.Zero;
            decimal dcEstimatedSeconds = 0;
            string cumsize = string.Empty;
            int currentCompletedFiles = 0;
            string strBackupType = string.Empty;
            try
            {
                if (File.Exists(strLocalPath + IBCOMMON + @"\Exchange_BackupProgress.txt"))
                {
                    // FileShare.ReadWrite lets the backup keep writing the file while it is being
                    // read here.
                    using (FileStream fs = new FileStream(strLocalPath + IBCOMMON + @"\Exchange_BackupProgress.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            sProgressData = reader.ReadToEnd().Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateExchBackupProgress reading Exchange_BackupProgress.txt file: " + ex.ToString());
            }
            if (string.IsNullOrEmpty(sProgressData))
            {
                objUtil.Write_Trace("AdvMonitor.CalculateExchBackupProgress sProgressData is empty.");
                return;
            }

            try
            {
                // Fields in order: database path, percent complete, total size, completed size,
                // completed files, total files. Extra fields are ignored.
                string[] arrProgData = sProgressData.Split('|');
                if (arrProgData.Length < 6)
                {
                    objUtil.Write_Trace("AdvMonitor.CalculateExchBackupProgress arrCmdArgs.Length: " + Convert.ToString(arrProgData.Length));
                    return;
                }

                string DatabasePath = arrProgData[0];
                int prcntComplete = Convert.ToInt32(arrProgData[1]);
                long totalSize = Convert.ToInt64(arrProgData[2]);
                long completedSize = Convert.ToInt64(arrProgData[3]);
                currentCompletedFiles = Convert.ToInt32(arrProgData[4]);
                int totalFiles = Convert.ToInt32(arrProgData[5]);
                elapsedTime = swStopWatch.Elapsed;

                // Uses the Hours component, so this wraps every 24 hours. For example, 25h 3m
                // shows as "01:03:00", whereas the final total in StartExchangeBackup shows
                // "25:03:00".
                string telapse = string.Format("{0:00}:{1:00}:{2:00}", elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds);

                // Receives the size fields as their raw strings and returns seconds, which become
                // the time-left text below.
                dcEstimatedSeconds = CalculateEstimatedTime(arrProgData[2], arrProgData[3], elapsedTime);
                estimatedTime = TimeSpan.FromSeconds(Convert.ToDouble(dcEstimatedSeconds));

                string tleft = string.Format("{0:00}:{1:00}:{2:00}", estimatedTime.Hours, estimatedTime.Minutes, estimatedTime.Seconds);

                // strBackupType stays empty in this method, so isincremental is always written as
                // "False". Remaining files carries the total file count.
                strXMLData = string.Format("<item desc=\"{0}\" totpers=\"{1}\" telapse=\"{2}\" tleft=\"{3}\"  isincremental=\"{4}\" completedfiles=\"{5}\" remainingfiles=\"{6}\" cumsize=\"{7}\" totrfsize=\"{8}\"/>", "ExchangeBkpProgress", prcntComplete, telapse, tleft, strBackupType.ToLower().Contains("incremental"), Convert.ToString(currentCompletedFiles), Convert.ToString(totalFiles), Convert.ToString(completedSize), Convert.ToString(totalSize));

                // The message body is the numeric progress type, then "::", then the XML, tagged
                // as ONLINE_BACKUP for the given user.
                TCPIP.Instance.SendMessage(new ProgressResponse("", ((int)progressType).ToString() + "::" + strXMLData, OpType.ONLINE_BACKUP, appUserName));
                File.WriteAllText(strLocalPath + IBCOMMON + @"\exchbkpprogress_ui.txt", strXMLData); //Saving to this file, tocompare in CheckExchBackupStatus(), if Progress in UI will be updated are now, e.g if incrementalfile sized xx/yy

                objUtil.Write_Trace("ExchangeBkpProgress: " + strXMLData + "\nTotalSize=" + Convert.ToString(totalSize) +
                    " CompletedSize=" + Convert.ToString(completedSize) + " TimeElaped=" + elapsedTime.TotalSeconds.ToString() +
                        "Time Left = " + dcEstimatedSeconds.ToString());
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateExchBackupProgress: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread started by StartExchangeBackup. Exceptions are traced by
        /// message only and not passed on, so the polling loop just sees the thread end, and a
        /// failed backup still leads to status "1".
        /// </summary>
        private void DoExchangeBackup(ExchDBBkp.Exch_db objdb, string exchBackupFile, string tempLocation)
        {
            try
            {
                objUtil.Write_Trace("Before calling objdb.ExchangeDatabaseBackup");
                objdb.ExchangeDatabaseBackup(exchBackupFile, tempLocation);
                objUtil.Write_Trace("After calling objdb.ExchangeDatabaseBackup");
                return;
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.DoExchangeBackup: " + ex.Message);
                return;
            }
        }
    }
}
