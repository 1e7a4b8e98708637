/*
 * Runs an entire machine backup. It checks the preconditions, starts SystemBackUp.exe on a worker
 * thread, and then chooses an incremental or a full (initial) pass over the backed-up volumes.
 * StartSystemBackup talks to the child processes only through files: a termination file whose
 * content "3" means cancel, globalpath.txt under the startup path whose appearance ends each wait
 * and whose content "3" marks failure, and state.xml, which the child writes and which then gets
 * disk information merged in. Most shared state lives on the EntireMachineBackup singleton, whose
 * paths, flags and operation type are set here and read by ValidateDB and
 * ProcessDrivesForBitmapError. ProcessDrivesForBitmapError runs NtfsReaderSync.exe and reads its
 * outcome from a status file in the enumeration folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Management;
using System.Threading;
using IDComponent.Utility;


namespace BrimeRel
{
    internal partial class AdvMonitor
    {
        /// <summary>
        /// Function to call systembkprestore exe
        /// </summary>
        public bool StartSystemBackup(string sCmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {
            // The return value is true after most early stops: low system drive space, an empty
            // volume list, VSS disabled or failing, both snapshot attempts failing, or
            // cancellation while waiting. It is false when the OS version check fails or any
            // exception escapes. Otherwise it is isfailfound, which is true only if the
            // termination file reads "3" once state.xml exists. An incremental run keeps going on
            // its own thread after this method has returned.
            try
            {
                bool talkreturn = false;
                string data = string.Empty;
                bool isfailfound = false;
                string cmdArgs = string.Empty;
                string username = string.Empty;
                string sSessionlog = string.Empty;
                string ApplicationStartupPath = string.Empty;
                string volumesForALLVolumesMethod = string.Empty;
                // Cleared before volume discovery so that disk data from an earlier call is not
                // carried into this run.
                InternalDiskInfo.Clear();
                // getAllVolumes receives this document and list. Later the same document is loaded
                // with state.xml and the list's elements are appended to it. XmlNode.AppendChild
                // throws if a node was created by another document, so these elements must belong
                // to xmlReport.
                XmlDocument xmlReport = new XmlDocument();
                List<XmlElement> xmlelementList = new List<XmlElement>();
                string backupVolumesOption = "";
                bool isOnlineBackup = false;
                bool noBitmapError = false;
                string sCurrentUser = string.Empty;
                string IBCommonPath = string.Empty;
                string EmbFolder = string.Empty;
                objUtil.Write_Trace("Entered AdvMonitor.StartSystemBackup() diskinfo changes");
                // Arguments are separated by the backspace character, and empty entries are
                // dropped. Index 0 is the backup option, index 2 the application startup path and
                // index 3 the user name; index 1 is not read here. With one entry or none, the
                // startup path and user name stay empty.
                string[] cmdArgsArr = sCmdArgs.Split(new[] { '\b' }, StringSplitOptions.RemoveEmptyEntries);
                if (cmdArgsArr.Length > 1)
                {
                    backupVolumesOption = cmdArgsArr[0];
                    ApplicationStartupPath = cmdArgsArr[2];
                    username = cmdArgsArr[3];

                    // The comparison is exact and case-sensitive, so "IDMachineBkset[Local]" does
                    // not mark an online backup; only the bare "IDMachineBkset" does.
                    if (cmdArgsArr[0].Equals("IDMachineBkset"))
                    {
                        isOnlineBackup = true;
                    }
                }

                // When the caller passes no session log, a new time-stamped log is created and its
                // path is returned through the ref argument. All user-facing errors below go to
                // this log.
                if (string.IsNullOrEmpty(sSessionFile))
                    Util.CreateTimeStampFile(ref sSessionlog);
                else
                    sSessionlog = sSessionFile;

                objUtil.Write_Log(sSessionlog, "[HEADER:]", Util.LogType.Info);

                // The BitLocker volume list left by an earlier run is removed before volumes are
                // examined again.
                if (File.Exists(ApplicationStartupPath + "\\BitlockedVolumes.txt"))
                {
                    File.Delete(ApplicationStartupPath + "\\BitlockedVolumes.txt");
                }

                objUtil.Write_Trace("[TRACE ADDED][AdvMonitor.StartSystemBackup()] Before Del EMB Folder");
                // The EMB folder is <strLocalPath + IBCOMMON>\<current user>\EMB. Any failure
                // while deleting it is only traced and the backup continues. The second existence
                // check only records whether ForceDeleteDirectory removed the folder.
                try
                {
                    sCurrentUser = Util.CurrentUser(objUtil.APPDATA_PATH);
                    IBCommonPath = strLocalPath + IBCOMMON;
                    if (!IBCommonPath.EndsWith("\\"))
                    {
                        IBCommonPath += "\\";
                    }
                    EmbFolder = IBCommonPath + sCurrentUser + "\\EMB";
                    if (Directory.Exists(EmbFolder + "\\"))
                    {
                        ForceDeleteDirectory(EmbFolder + "\\");

                        objUtil.Write_Trace("[TRACE ADDED][AdvMonitor.StartSystemBackup()] Deleting EMB Folder");

                        if (Directory.Exists(EmbFolder + "\\"))
                        {
                            objUtil.Write_Trace("[TRACE ADDED][AdvMonitor.StartSystemBackup()] Folder exists after Util.ForceDeleteDirectory. " + EmbFolder);
                        }
                        else
                        {
                            objUtil.Write_Trace("[TRACE ADDED][AdvMonitor.StartSystemBackup()] Folder does not exists after Util.ForceDeleteDirectory. " + EmbFolder);
                        }
                    }
                }
                catch (Exception ex)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartSystemBackup-Util.ForceDeleteDirectory: " + ex.ToString());
                }
                objUtil.Write_Trace("[TRACE ADDED][AdvMonitor.StartSystemBackup()] After Del EMB Folder");
                //Entire Machine Backup
                if (string.IsNullOrEmpty(username))
                {
                    // When no user name came in the arguments, it is read from the ELMERAIDRIVE
                    // section of the profile ini under the APPDATA path.
                    objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref username);
                }
                //Get Backup status hence get whether it is 1st or 2nd backup
                int elmeRaStatus = IDComponent.BackupRestore.EntireMachineBackup.Instance.GetBackupStatus(username);

                //Set Emb flag to indicate second backup is going on. FInished or failed or aborted, it should be set to false
                IDComponent.BackupRestore.EntireMachineBackup.Instance.SetBackupStatus(username, true);
                //Delete the glob file first
                if (File.Exists(ApplicationStartupPath + "\\globalpath.txt"))
                {
                    // globalpath.txt is the completion signal for the wait loops below, which end
                    // as soon as the file exists. Removing a leftover copy stops the first wait
                    // from ending at once on a previous run's result.
                    Util.DeleteFileEx(ApplicationStartupPath + "\\globalpath.txt");
                }
                #region Fix For 9096 [24-5-2016] New code
                // The threshold is 419430400 bytes, which is 400 × 1024 × 1024 (400 MiB). At or
                // below it, the run writes "3" to globalpath.txt and returns true without taking a
                // snapshot.
                DriveInfo systemDriveInfo = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive"));
                if (systemDriveInfo.AvailableFreeSpace <= Convert.ToDouble(419430400))
                {
                    objUtil.Write_Log(sSessionlog, "Entire Machine Backup failure, Reason: Operating System Drive has insufficient space for Machine Backup snapshot creation, Please have Freespace more than 1 GB for successfull backup", Util.LogType.Error);
                    File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                    return true;
                }
                string span_disk_info = string.Empty;
                double dosVersion = 0.0;
                // The return value is the volume list for the first command line. Through ref
                // parameters the call also fills the '#'-separated list used for the fallback
                // command line and for EmbSize, a span/BitLocker indicator, and the OS version.
                string volumesList = getAllVolumes(ref xmlelementList, xmlReport, ref volumesForALLVolumesMethod, ref span_disk_info, ref dosVersion);
                objUtil.Write_Trace("AdvMonitor.StartSystemBackup() - Volumes: " + volumesList);


                // Example: a version of 6.0 stops here and 6.1 continues. Unlike the other
                // precondition exits, this one returns false.
                if (dosVersion <= 6)
                {
                    objUtil.Write_Log(sSessionlog, IDComponent.Localization.LocalizationResourceManager.GetLocalizedMessage("MSG_POPUP_CLONE_WIN7_ONLY"), Util.LogType.Error);
                    objUtil.Write_Trace("Entire Machine Backup supported for Windows 7 and above operating system, Skipping the Backup: " + dosVersion.ToString());
                    File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                    return false;
                }


                // An empty volume list always ends the run. span_disk_info "1" logs a span-disk
                // reason and "2" logs a BitLocker reason. Any other value, including empty, logs
                // only the generic volume error.
                if (string.IsNullOrEmpty(volumesList))
                {
                    if (!string.IsNullOrEmpty(span_disk_info))
                    {
                        if (span_disk_info == "1")
                        {
                            objUtil.Write_Log(sSessionlog, "Entire Machine Backup failure:: Span disk found, Skipping the Backup.Reason:Shadow Copy cannot be created for disk", Util.LogType.Error);
                            objUtil.Write_Trace("AdvMonitor.StartSystemBackup: Span disk found, Skiping the Backup");
                        }
                        else if (span_disk_info == "2")
                        {
                            objUtil.Write_Log(sSessionlog, "Failed to proceed with the entire machine backup. Reason: The OS drive is BitLocker-encrypted. As an alternative, we recommend performing a file/folder backup to ensure your data remains protected.", Util.LogType.Error);
                            objUtil.Write_Trace("AdvMonitor.StartSystemBackup: Os drive is bit locked, Skiping the Backup");
                            objUtil.Write_Trace("Failed to proceed with the entire machine backup. Reason: The OS drive is BitLocker-encrypted. As an alternative, we recommend performing a file/folder backup to ensure your data remains protected.");
                        }
                    }
                    objUtil.Write_Trace("AdvMonitor.StartSystemBackup: Volumes list is empty for disk ");
                    File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                    objUtil.Write_Log(sSessionlog, "Error while getting volumes from disk", Util.LogType.Error);
                    return true;
                }

                // SystemBackUp.exe is told to write this state file through /statefile, and the
                // method later waits for the file to appear before merging disk info into it.
                string strStateFile = strLocalPath + IBCOMMON + "\\state.xml";
                string cmdentireVol = "/statefile=\"" + strStateFile + "\"";
                string cmdverbose = "/verbosity=3";
                string cmdDrive = "/r";
                string cmdskip = "/skipdenied";
                string sourceVolume = volumesList;
                string sourceForVolumeWise = volumesForALLVolumesMethod;
                string systemvolumes = string.Empty;
                // A non-empty SystemVolumes profile value replaces the discovered list. The
                // replacement applies to the first command line and to the sourceVolume handed to
                // the bitmap and incremental steps. The fallback command line always uses
                // volumesForALLVolumesMethod.
                objUtil.ReadUserProfile(strLocalPath + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "SystemVolumes", ref systemvolumes);
                if (!string.IsNullOrEmpty(systemvolumes))
                {
                    sourceVolume = systemvolumes;
                }

                // Result shape: /statefile="<local>\<IBCOMMON>\state.xml" /verbosity=3 /r
                // /skipdenied <volumes>, followed by a trailing space.
                string strCmdLine = cmdentireVol + " " + cmdverbose + " " + cmdDrive + " " + cmdskip + " " + sourceVolume + " ";
                string strCmdLineVolumeList = cmdentireVol + " " + cmdverbose + " " + cmdDrive + " " + cmdskip + " " + sourceForVolumeWise + " ";

                objUtil.Write_Trace("AdvMonitor.StartSystemBackup() - strCmdLine: " + strCmdLine);


                cmdArgs = strCmdLine;
                #endregion
                //Check whether VSS is disabled 
                string osVSSstatus = string.Empty;
                // USEVSS is read from the profile under APPPATH. Only the exact value "0" stops
                // the run; an empty or missing value lets it continue.
                objUtil.ReadUserProfile(APPPATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "USEVSS", ref osVSSstatus);
                if ("0".Equals(osVSSstatus))
                {
                    objUtil.Write_Log(sSessionlog, "Cannot initialize VSS. User has disabled Open File Backup in Settings", Util.LogType.Error);
                    File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                    objUtil.Write_Trace("User has disabled Open File Backup in Settings");
                    return true;
                }
                //initialize the vss service
                talkreturn = initializevss();
                // A failed VSS initialisation is reported as a failed run in the same way as the
                // other precondition failures: "3" goes into globalpath.txt and the method returns
                // true.
                if (talkreturn == false)
                {
                    objUtil.Write_Log(sSessionlog, "Sytem Backup failure. Reason: Unable to create volume shadow copy snapshots, COM Failure.", Util.LogType.Error);
                    File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                    objUtil.Write_Trace("error in initilaising the vss service");
                    return true;
                }

                // get the iusn details for all the NTFS volumes
                UsnJournal.UsnProgram.GetUsnInfoForNtFsVolumes(volumesForALLVolumesMethod, objUtil);


                // EmbSize is the sum of used bytes over every '#'-separated entry, with the first
                // character taken as the drive letter. Example: C with 100 GB total and 40 GB free
                // plus D with 50 GB total and 10 GB free gives 60 + 40 = 100 GB. Any exception,
                // such as DriveInfo throwing for a drive that is not ready, writes 0 instead and
                // discards the partial sum.
                try
                {
                    long EmbSize = 0;
                    string[] volume = volumesForALLVolumesMethod.Split('#');
                    foreach (string drvChar in volume)
                    {
                        if (drvChar != string.Empty)
                        {
                            DriveInfo di = new DriveInfo(drvChar.Substring(0, 1));

                            EmbSize = EmbSize + (di.TotalSize - di.AvailableFreeSpace);
                        }
                    }
                    objUtil.WriteUserProfile(objUtil.APPDATA_PATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "EmbSize", EmbSize.ToString());
                }
                catch (Exception)
                {
                    int embsize_default = 0;
                    objUtil.WriteUserProfile(objUtil.APPDATA_PATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "EmbSize", embsize_default.ToString());
                }
                //launch the system backup process
                var t = new System.Threading.Thread(delegate() { LaunchSystemBkpProcess("\"" + ApplicationStartupPath + "\\SystemBackUp.exe\"", cmdArgs, termfile, strAdmStatus); });
                // The worker thread is started and never joined; progress is tracked only through
                // files. Once a second the termination file is read, and "3" cancels the run. The
                // loop ends when globalpath.txt exists, whatever it contains.
                t.Start();
                do
                {
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref data, -1);
                    if (data.Trim() == "3")
                    {
                        objUtil.Write_Trace("emb backup cancelled, breaking while loop1");
                        // On cancellation "3" is written into globalpath.txt before returning
                        // true.
                        File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                        return true;
                    }
                    else
                        Thread.Sleep(1000);
                } while (File.Exists(ApplicationStartupPath + "\\globalpath.txt") == false);

                string strContent1 = string.Empty;
                objUtil.Read_File(ApplicationStartupPath + "\\", "globalpath.txt", Encoding.ASCII, ref strContent1);
                // Content "3" means the snapshot attempt failed, and a second attempt is made with
                // the volume-wise command line. Any other content is treated as success.
                if (!string.IsNullOrEmpty(strContent1) && strContent1.Trim() == "3")
                {
                    objUtil.Write_Trace("error while creating the snapshots continuing with second method");
                    if (File.Exists(ApplicationStartupPath + "\\globalpath.txt") == true)
                    {
                        // The marker must be removed first; otherwise the second wait loop would
                        // see it and end at once.
                        Util.DeleteFileEx(ApplicationStartupPath + "\\globalpath.txt");
                    }

                    //launch the  systembackup process to backup the folder wise data
                    cmdArgs = strCmdLineVolumeList;
                    objUtil.Write_Trace("Continuing Fallback shadow copy with second method cmdargs::" + cmdArgs);
                    var t1 = new System.Threading.Thread(delegate() { LaunchSystemBkpProcess("\"" + ApplicationStartupPath + "\\SystemBackUp.exe\"", cmdArgs, termfile, strAdmStatus); });
                    // This second attempt is watched exactly like the first one, with the same
                    // per-second cancellation check.
                    t1.Start();
                    do
                    {
                        objUtil.ReadUTF8file(strLocalPath, termfile, ref data, -1);
                        if (data.Trim() == "3")
                        {
                            objUtil.Write_Trace("emb backup cancelled, breaking while loop2");
                            File.WriteAllText(ApplicationStartupPath + "\\globalpath.txt", "3");
                            return true;
                        }
                        else
                            Thread.Sleep(1000);
                    } while (File.Exists(ApplicationStartupPath + "\\globalpath.txt") == false);
                    strContent1 = string.Empty;
                    objUtil.Read_File(ApplicationStartupPath + "\\", "globalpath.txt", Encoding.ASCII, ref strContent1);
                    // A second failure ends the run with a logged COM failure. No third attempt is
                    // made.
                    if (!string.IsNullOrEmpty(strContent1) && strContent1.Trim() == "3")
                    {
                        objUtil.Write_Log(sSessionlog, "Entire Machine Backup failure. Reason: Unable to create volume shadow copy snapshots, COM failure.", Util.LogType.Error);
                        objUtil.Write_Trace("error while creating the snapshots , check systembkptrce file for more info");
                        return true;
                    }
                }
                // This wait only ends when state.xml exists. It has no timeout and does not read
                // the termination file, so it keeps looping if SystemBackUp.exe never writes the
                // file.
                do
                {
                    Thread.Sleep(1000);
                } while (File.Exists(strStateFile) == false);

                // set the flag IsDiskInfoUpdateFailed to false
                IDComponent.BackupRestore.EntireMachineBackup.Instance.isDiskInfoUpdateFailed = false;
                try
                {
                    // The singleton receives references to the same list and document, not copies.
                    // So the Load below changes what the singleton's stateXmlreport holds, and the
                    // Clear afterwards also empties its diskXmlelement.
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.diskXmlelement = xmlelementList;
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.stateXmlreport = xmlReport;

                    // Open the await statefile and write the DiskInfo which is of List Type <XmlElement>
                    xmlReport.Load(strStateFile);
                    // The disk elements go under the first "BriveDorCopyState" element. If that
                    // tag is absent, beforeList[0] is null and the resulting
                    // NullReferenceException is caught below, which sets isDiskInfoUpdateFailed.
                    XmlNodeList beforeList = xmlReport.GetElementsByTagName("BriveDorCopyState");
                    foreach (XmlElement item in xmlelementList)
                    {
                        beforeList[0].AppendChild(item);
                    }
                    xmlReport.Save(strStateFile);
                    xmlelementList.Clear();
                    // passing the root node and CompterName attribute value
                    objUtil.AddAttributeToStateXml(Util.GetHostName(), "ComputerName", strStateFile);
                }
                catch (Exception ex)
                {
                    // Since disk info is not a mandatory for EMB backup - set the flag to true
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.isDiskInfoUpdateFailed = true;
                    objUtil.Write_Trace("error while adding disk information to state.xml " + ex.ToString());
                }

                // After the state file exists, the termination file is checked once more. A "3"
                // here makes isfailfound true, which is also this method's final return value.
                Thread.Sleep(100);
                objUtil.ReadUTF8file(strLocalPath, termfile, ref data, -1);
                if (data.Trim() == "3")
                {
                    isfailfound = true;
                }
                Thread.Sleep(100);
                if (isfailfound)
                {
                    // The admin status file in the IBCOMMON folder gets "3" for a cancelled run
                    // and "1" otherwise, written as UTF-16.
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                }

                //Before going further we need to delete or reset certain variables in EMB object since Cancel SPecific file deletion is based on these variables
                //Which will be used on next round
                IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBBlockCurrentLocalBackup = false;
                //if Local bucket and Block is temporarility, then block only current backup not all.
                if (backupVolumesOption.ToLowerInvariant().Equals("IDMachineBkset[Local]".ToLowerInvariant()))
                {
                    // The option is compared without regard to case, so "idmachinebkset[local]"
                    // also matches. Only then does a set EMBLocalBackupBlock block this single
                    // backup.
                    if (IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBLocalBackupBlock == true)
                    {
                        IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBBlockCurrentLocalBackup = true;
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: EMB Local backup using USN is blocked", IDComponent.Utility.Util.Operation.EMB);
                    }
                }

                #region Control operation EMB
                //Get Common variables
                sCurrentUser = Util.CurrentUser(objUtil.APPDATA_PATH);
                // The common path and EMB folder are rebuilt from a fresh read of the current
                // user, in the same way as at the start of the method.
                IBCommonPath = strLocalPath + IBCOMMON;
                if (!IBCommonPath.EndsWith("\\"))
                {
                    IBCommonPath += "\\";
                }
                EmbFolder = IBCommonPath + sCurrentUser + "\\EMB";

                // The metadata database and its zip sit under
                // <IBCommonPath>\<username>\IDACLUpload\<comp name>\IDMachineBackup\<host>.
                // ValidateDB and ProcessDrivesForBitmapError read these paths from the singleton.
                IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath = IBCommonPath + "\\" + username + "\\IDACLUpload\\" + objUtil.GetCompName(username) + "\\IDMachineBackup\\" + Util.GetHostName() + @"\IDMetadata_db.dat";
                IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbZipPath = IBCommonPath + "\\" + username + "\\IDACLUpload\\" + objUtil.GetCompName(username) + "\\IDMachineBackup\\" + Util.GetHostName() + @"\IDMetadata.dat";

                // OperationType is reset to None here; the branches below set it to Incremental or
                // Initial.
                IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType = IDComponent.BackupRestore.EntireMachineBackupType.None;

                List<String> lstBitMapErrorDrives = new List<string>();
                // The call returns the volumes recorded in globalpath data and fills
                // lstBitMapErrorDrives. The dictionary decides whether an incremental run is
                // possible, and the list drives the RESCAN markers below.
                Dictionary<string, string> globalVolumes = GetVolumesFromGlobalPath(ApplicationStartupPath, lstBitMapErrorDrives);

                // Prepare the .edb file path for selected user 
                string zipFilePath = IBCommonPath + "\\" + username + "\\IDACLUpload\\";
                // The IDACLUpload folder for the user is created if needed before
                // Compress_Directory runs on it.
                if (!Directory.Exists(zipFilePath))
                    Directory.CreateDirectory(zipFilePath);

                IDComponent.BackupRestore.EntireMachineBackupProcessManager embProcessMgr = new IDComponent.BackupRestore.EntireMachineBackupProcessManager();
                embProcessMgr.Compress_Directory(zipFilePath);

                IDComponent.BackupRestore.EntireMachineBackup.Instance.Initialize(ApplicationStartupPath);

                if (Directory.Exists(EmbFolder + "\\"))
                {
                    // Unlike the deletion at the start, this one has no local try, so an exception
                    // here reaches the outer catch and the method returns false.
                    ForceDeleteDirectory(EmbFolder + "\\");
                }
                // A DBOperation.txt left in the enumeration folder is removed before the backup
                // type is decided.
                string DBOperationFilePath = IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath + "DBOperation.txt";
                if (File.Exists(DBOperationFilePath))
                {
                    Util.DeleteFileEx(DBOperationFilePath);

                }

                // elmeRaStatus 1 allows an incremental run, and 0 forces a full one. It is forced
                // to 0 for a non-dedup user, a missing DB zip, or 1 GiB or less free on the
                // IBCommonPath drive. When the local backup is blocked, none of these checks run
                // and the status from GetBackupStatus is kept.
                int backupCount = 0;
                if (IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBBlockCurrentLocalBackup == false)
                {
                    #region check for backup operation
                    if (IDComponent.Utility.UtilDedup.Instance.IsDedupServerUser(username))
                    {
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: Dedup User:" + username, IDComponent.Utility.Util.Operation.EMB);
                        // The second argument is true only when the option equals "IDMachineBkset"
                        // ignoring case, which also marks an online backup at the top.
                        backupCount = IDComponent.BackupRestore.EntireMachineBackup.Instance.GetBackupCount(username, backupVolumesOption.ToLowerInvariant() == ("IDMachineBkset").ToLowerInvariant());
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: backupCount:" + backupCount, IDComponent.Utility.Util.Operation.EMB);
                        if (File.Exists(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbZipPath) == false)
                        {
                            objUtil.Write_SystemBkpRestrTrace("AdvMonitor: EMB zip does not exist, going for full backup", IDComponent.Utility.Util.Operation.EMB);
                            elmeRaStatus = 0;
                        }
                        if (IsEnoughSpaceAvailableForDB(IBCommonPath) == false)
                        {
                            objUtil.Write_SystemBkpRestrTrace("AdvMonitor: enough space not available, going for full backup", IDComponent.Utility.Util.Operation.EMB);
                            elmeRaStatus = 0;
                        }
                        // Bitmap-error processing runs only when the status is still 1 and at
                        // least one earlier backup was counted. Its result is passed to the
                        // incremental thread as noBitmapError; otherwise that value stays false.
                        if ((elmeRaStatus == 1) && (backupCount > 0)) //To touch NTFS only for 2nd backup onwards whereas full backup for 1st time backup.
                        {
                            noBitmapError = ProcessDrivesForBitmapError(ApplicationStartupPath, sourceVolume, termfile, strAdmStatus,
                                                                    objUtil, globalVolumes, username, sSessionlog);
                        }
                    #endregion
                    }
                    else
                    {
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: Non Dedup User going for full backup:" + username, IDComponent.Utility.Util.Operation.EMB);
                        elmeRaStatus = 0;
                    }
                }
                if (elmeRaStatus == 1)
                {
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor:globalVolumes.Count:" + globalVolumes.Count, IDComponent.Utility.Util.Operation.EMB);
                    // All three conditions are needed for Incremental. When the local backup is
                    // blocked, backupCount stays 0, so the result is always Initial. Example:
                    // status 1 with an empty globalVolumes also gives Initial.
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType = ((globalVolumes.Count > 0) && (backupCount > 0) && (IDComponent.Utility.UtilDedup.Instance.IsDedupServerUser(username))) ? IDComponent.BackupRestore.EntireMachineBackupType.Incremental : IDComponent.BackupRestore.EntireMachineBackupType.Initial;
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor: EntireMachineBackup.Instance.OperationType:" + IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType.ToString(), IDComponent.Utility.Util.Operation.EMB);
                    // CheckIfFullScanRequired runs only for Incremental. If it returns true,
                    // control goes to the full-backup branch, which resets OperationType to
                    // Initial.
                    if ((IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType == IDComponent.BackupRestore.EntireMachineBackupType.Incremental) && (UsnJournal.UsnProgram.CheckIfFullScanRequired(globalVolumes, objUtil, username, isOnlineBackup) == false))
                    {
                        #region Incremental GAS: NO Full Scan: Incremental Backup conditions
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: System Backup considered for incremental backup of volumes:" + sourceVolume, IDComponent.Utility.Util.Operation.EMB);
                        objUtil.Write_Trace("AdvMonitor: System Backup considered for incremental backup of volumes:" + sourceVolume);
                        // The backup set is marked empty unless some drive had a bitmap error. In
                        // that case marker files are written and the flag is cleared after the
                        // drives are registered.
                        IDComponent.BackupRestore.EntireMachineBackup.Instance.isEmptyBackupSet = true;
                        //Perpare empyt backupset and upload
                        if (lstBitMapErrorDrives.Count > 0)
                        {
                            // For each such drive, its folder under EMB is recreated and holds one
                            // file, for example C_file1.txt for drive C, containing the single
                            // line RESCAN in UTF-16. The drive is then registered as already
                            // enumerated, with no snapshot path and zero files.
                            foreach (string drv in lstBitMapErrorDrives)
                            {
                                string driveEmbFolder = EmbFolder + "\\" + drv;
                                if (!driveEmbFolder.EndsWith("\\"))
                                {
                                    driveEmbFolder += "\\";
                                }

                                if (Directory.Exists(driveEmbFolder))
                                {
                                    ForceDeleteDirectory(driveEmbFolder);

                                }
                                Util.CreateDirStructure(driveEmbFolder);
                                using (FileStream outputStream = File.Open(driveEmbFolder + "\\" + drv + "_file1.txt", FileMode.Create, FileAccess.Write, FileShare.Write))
                                {
                                    using (StreamWriter sw = new StreamWriter(outputStream, System.Text.Encoding.Unicode))
                                    {
                                        sw.WriteLine("RESCAN");
                                    }
                                }

                                IDComponent.BackupRestore.EntireMachineBackup.Instance.AddDrive(new IDComponent.BackupRestore.EntireMachineBackupDriveInfo()
                                 {
                                     Drive = drv,
                                     EnumerationCompleteStatus = IDComponent.BackupRestore.EnumerationStatus.Enumerated,
                                     SnapshotPath = "",
                                     TotalFilesCount = 0
                                 });

                            }
                            IDComponent.BackupRestore.EntireMachineBackup.Instance.isEmptyBackupSet = false;
                        }

                        // The incremental backup runs on a thread that is not awaited. The method
                        // returns isfailfound while that thread is still working.
                        var IncrementalThread = new System.Threading.Thread(delegate() { IncrementalEMBBackup(ApplicationStartupPath, sourceVolume, termfile, strAdmStatus, objUtil, globalVolumes, username, isOnlineBackup, sSessionlog, noBitmapError); });
                        IncrementalThread.Start();



                        #endregion
                    }
                    else
                    {
                        #region Full Backup
                        objUtil.Write_SystemBkpRestrTrace("AdvMonitor: System Backup considered for Full backup:" + sourceVolume, IDComponent.Utility.Util.Operation.EMB);
                        objUtil.Write_Trace("AdvMonitor: System Backup considered for Full backup:" + sourceVolume);
                        // A full pass sets the backup count for the current backup to 0 and
                        // removes the existing database and its zip before the new backup.
                        IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType = IDComponent.BackupRestore.EntireMachineBackupType.Initial;
                        //Delete the edb file in client folder, so that it is not uploaded again
                        IDComponent.BackupRestore.EntireMachineBackup.Instance.SetBackupCountForCurrentBackup(username, isOnlineBackup, 0, true);

                        DeleteDBFile(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbZipPath,
                                                                            IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath, zipFilePath);
                        #endregion
                    }
                }
                else
                {
                    // This branch covers a status of 0, whether GetBackupStatus returned it or one
                    // of the checks above forced it. It takes the same full-backup steps as the
                    // branch above.
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor: System Backup considered for Full backup" + sourceVolume, IDComponent.Utility.Util.Operation.EMB);
                    objUtil.Write_Trace("AdvMonitor: System Backup considered for Full backup" + sourceVolume);
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.OperationType = IDComponent.BackupRestore.EntireMachineBackupType.Initial;
                    IDComponent.BackupRestore.EntireMachineBackup.Instance.SetBackupCountForCurrentBackup(username, isOnlineBackup, 0, true);
                    //Delete the edb file in client folder, so that it is not uploaded again
                    DeleteDBFile(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbZipPath,
                                                                        IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath, zipFilePath);
                }


                #endregion

                // Reached only after the backup type has been chosen. The value reflects only the
                // termination file check made after state.xml appeared.
                return isfailfound;
            }
            catch (Exception ex)
            {
                // Only the exception message is traced. The false returned here is the same value
                // the OS version check returns, so false alone does not show that a backup
                // started.
                objUtil.Write_Trace("Error in StartSystemBackup: " + ex.Message);
                return false;
            }
        }

        #region For Prerequesites for EMB
        /// <summary>
        /// Perpare for EMB backup (Only for CONTROL_OPERATION)
        /// </summary>
        /// <returns></returns>
        public bool IsEnoughSpaceAvailableForDB(string path)
        {
            // The result stays false for a null or empty path, for a failure to read the drive,
            // and when free space does not exceed the reserve.
            bool bRetStatus = false;
            // The reserve is 1 × 1024 × 1024 × 1024 = 1073741824 bytes (1 GiB).
            long bufferSize = (long)1 * 1024 * 1024 * 1024;//1 GB Space reserve
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    // The root is taken from the path: "D:\x\IBCommon\" gives "D:\", which becomes
                    // "d:\". A relative path yields an empty root, DriveInfo then throws, and the
                    // catch leaves the result false.
                    DriveInfo diskInfo = new DriveInfo(Path.GetPathRoot(path).ToLower());
                    // The comparison is strict, so exactly 1 GiB free counts as not enough.
                    // TotalFreeSpace is the drive's whole free space and does not account for
                    // per-user quotas.
                    if (diskInfo.TotalFreeSpace > bufferSize)
                    {
                        bRetStatus = true;
                        objUtil.Write_SystemBkpRestrTrace("IsEnoughSpaceAvailableForDB:YES: Total Free space available in drive:" + diskInfo.Name + " with space:" + diskInfo.TotalFreeSpace, IDComponent.Utility.Util.Operation.EMB);
                    }
                    else
                    {
                        objUtil.Write_SystemBkpRestrTrace("IsEnoughSpaceAvailableForDB:NO: Total Free space available in drive:" + diskInfo.Name + " with space:" + diskInfo.TotalFreeSpace, IDComponent.Utility.Util.Operation.EMB);
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_SystemBkpRestrTrace("Exception in IsEnoughSpaceAvailableForDB:" + ex.Message, IDComponent.Utility.Util.Operation.EMB);
            }
            return bRetStatus;

        }       

        /// <summary>
        /// Perpare for EMB backup (Only for CONTROL_OPERATION)
        /// </summary>
        /// <returns></returns>
        public bool ValidateDB()
        {
            bool bStatus = false;
            objUtil.Write_SystemBkpRestrTrace("AdvMonitor: Entered ValidateDB", IDComponent.Utility.Util.Operation.EMB);
            //Unzip the EMB DB file 
            string zipFilePath = Path.GetDirectoryName(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath);
            if (!zipFilePath.EndsWith("\\"))
            {
                zipFilePath = zipFilePath + "\\";
            }
            try
            {
                IDComponent.BackupRestore.EntireMachineBackupProcessManager embProcessMgr = new IDComponent.BackupRestore.EntireMachineBackupProcessManager();
                embProcessMgr.DotNetUnZipFile(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbZipPath, zipFilePath, false);
            }
            catch (Exception ex)
            {
                // An extraction failure makes the database invalid without any further check.
                objUtil.Write_SystemBkpRestrTrace("ValidateDB: DotNetUnZipFile failed:" + ex.Message, IDComponent.Utility.Util.Operation.EMB);
                return false;
            }

            // Check whether file exists and do validation
            if (File.Exists(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath))
            {
                IDComponent.BackupRestore.SystemBackupACL systembkprstr_data = null;
                try {
                    // Validation opens the database through SystemBackupACL and calls
                    // SetInitialFlagsForUpdate. Any exception counts as an invalid database, and
                    // DisposeItems is called on both the success and the failure paths.
                    systembkprstr_data = IDComponent.BackupRestore.SystemBackupACL.GetInstance(
                                                                    IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath,
                                                                    IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath);
                    systembkprstr_data.SetInitialFlagsForUpdate();
                    systembkprstr_data.DisposeItems();
                    objUtil.Write_SystemBkpRestrTrace("ValidateDB: Validation of DB passed", IDComponent.Utility.Util.Operation.EMB);
                    bStatus = true;
                }
                catch (Exception ex) {
                    objUtil.Write_SystemBkpRestrTrace("ValidateDB: Validation of DB failed:" + ex.Message, IDComponent.Utility.Util.Operation.EMB);
                    if (systembkprstr_data != null)
                        systembkprstr_data.DisposeItems();
                }
            }
            objUtil.Write_SystemBkpRestrTrace("AdvMonitor: Exiting ValidateDB", IDComponent.Utility.Util.Operation.EMB);
            return bStatus;
        }

        /// <summary>
        /// Perpare for EMB backup (Only for CONTROL_OPERATION)
        /// </summary>
        /// <returns></returns>
        private bool ProcessDrivesForBitmapError(string ApplicationStartupPath,
                                                 string sourceVolume,
                                                 string termfile, 
                                                 string strAdmStatus,
                                                 Util objUtil,
                                                 Dictionary<string, string> volumes,
                                                 string username,
                                                 string sSessionlog)
        {
            // The default is true. It becomes false only when the status reads FAILURE and the
            // error detail file exists.
            bool bRetVal = true;
            string ntfsReaderExeName = "NtfsReaderSync.exe";
            string sDBFilePath = IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBdbPath;// Instance of SystemBkpRestr.db file
            // The status path is also stored as EMBStatusPath, so both names below refer to the
            // same ntfsReaderProcessError.txt file.
            string sWriteToPathForCompletedEnum = IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsReaderProcessError.txt";
            // Arguments: the quoted database path, the quoted startup path with a trailing
            // backslash, the quoted enumeration folder with a trailing backslash, and the mode
            // word PROCESSBITMAPERROR.
            string ntfsCmdArgs = "\"" + sDBFilePath + "\"" + " " + "\"" + ApplicationStartupPath + "\\" + "\"" + " " + "\"" + IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath + "\\" + "\"" + " " + "PROCESSBITMAPERROR";

            string sLaunchInitiatedPath = IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath + "ntfsLaunched.txt";
            IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath = sWriteToPathForCompletedEnum;
            objUtil.Write_SystemBkpRestrTrace("AdvMonitor:ProcessDrivesForBitmapError Entered", IDComponent.Utility.Util.Operation.EMB);

            // The enumeration folder is created before launch because the launch marker and the
            // status files are expected inside it.
            IDComponent.Utility.Util.CreateDirStructure(IDComponent.BackupRestore.EntireMachineBackup.Instance.EnumerationFolderPath);
            var ntfsThread = new System.Threading.Thread(delegate() { LaunchDBProcess("\"" + ApplicationStartupPath + "\\NtfsReaderSync.exe\"", ntfsCmdArgs, termfile, strAdmStatus); });
            ntfsThread.Start();

            // The wait for ntfsLaunched.txt has no timeout; it ends only when that marker exists.
            do
            {
                System.Threading.Thread.Sleep(1000);
            } while (File.Exists(sLaunchInitiatedPath) == false);

            System.Threading.Thread.Sleep(2000);
            // After a 2 s pause the loop checks again and again, with no sleep, until the status
            // file appears. If NtfsReaderSync.exe is no longer running and no status exists,
            // FAILURE is written here so the read below still finds a result.
            do
            {
                if ((Util.IsExeRunning(ntfsReaderExeName, false) == false) && (File.Exists(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath) == false))
                {
                    objUtil.Write_SystemBkpRestrTrace("ProcessNTFSReaderForBitmapError: NTFSReader-ProcessError is not running", IDComponent.Utility.Util.Operation.EMB);
                    File.WriteAllText(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath, "FAILURE");
                    break;
                }
            } while (File.Exists(sWriteToPathForCompletedEnum) == false);

            // The launch marker is deleted so that a later call waits for a fresh one.
            IDComponent.Utility.Util.DeleteFileEx(sLaunchInitiatedPath);
            System.Threading.Thread.Sleep(2000);

            string sReadStatusFromFile = string.Empty;
            // A failed read is retried once after 5 s. A second failure throws to the caller, and
            // StartSystemBackup's catch then returns false.
            try
            {
                sReadStatusFromFile = File.ReadAllText(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath);
            }
            catch (Exception ex)
            {
                objUtil.Write_SystemBkpRestrTrace("ProcessNTFSReaderForBitmapError: NTFSReader Reading of status failed:" + IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath + ex.Message, IDComponent.Utility.Util.Operation.EMB);
                System.Threading.Thread.Sleep(5000);
                sReadStatusFromFile = File.ReadAllText(IDComponent.BackupRestore.EntireMachineBackup.Instance.EMBStatusPath);
            }

            // On FAILURE, details are read from "ntfsReaderProcessError.txt_error.txt". Text
            // containing "No Bitmap Data" is copied to the session log and the result becomes
            // false. FAILURE with no detail file still returns true.
            if (sReadStatusFromFile.Contains("FAILURE"))
            {
                objUtil.Write_SystemBkpRestrTrace("ProcessNTFSReaderForBitmapError: Setting Failure in status ", IDComponent.Utility.Util.Operation.EMB);
                if (File.Exists(sWriteToPathForCompletedEnum + "_error.txt"))
                {
                    string sErrdetails = File.ReadAllText(sWriteToPathForCompletedEnum + "_error.txt");
                    if (sErrdetails.Contains("No Bitmap Data"))
                    {
                        objUtil.Write_Log(sSessionlog, sErrdetails, Util.LogType.Error);
                    }
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor:ProcessDrivesForBitmapError:" + sErrdetails, IDComponent.Utility.Util.Operation.EMB);
                    bRetVal = false;
                }
            }



            objUtil.Write_SystemBkpRestrTrace("AdvMonitor:ProcessDrivesForBitmapError Exited", IDComponent.Utility.Util.Operation.EMB);
            return bRetVal;


        }
        #endregion
    }
}
