/*
 * Runs a VMware backup set from a monitor process. StartVMwareBackup parses the argument string
 * and loads the set's VM list. It then prepares the VDDK files and the destination, connecting to
 * the share first when the destination is a UNC path. Each VM is then copied by DoVMwareBackup on
 * a worker thread while the caller polls every five seconds for progress and for a cancel request.
 * CalculateTotalVmSize fixes the byte total up front, and CalculateVMwareBackupProgress turns the
 * worker's percentage file into messages sent over TCP and written to a UI file, with
 * CalculateEstimatedTimeVMwareBkp giving time left. IsIncrementalBackup checks a VM folder's
 * backup.ini and removes the folder through DeleteBackupsetfolder and ForceDeleteDirectory when
 * the recorded status is not success.
 */
#region Using Directives
using IDComponent;
using IDComponent.Utility;
using IDComponent.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Threading;
using System.ServiceProcess;

using VmwareBackup;
using AdvanceBackup;

#endregion

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Method to start the VMware backup.
        /// </summary>
        /// <param name="sCmdArgs">Backup arguments</param>
        /// <param name="termfile">Temp file name</param>
        /// <param name="strAdmStatus">0:Unknown, 1:Finished, 2:Failed, 3:UnInitialized, 4:Queued, 5:Running, 6:Incomplete, 7:StartingUp, 8:ShuttingDown</param>
        /// <returns>Returns true if user stops the backup operation, otherwise returns false</returns>
        public bool StartVMwareBackup(string sCmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {

            // Per-VM connection and target values; they are reassigned for each VM in the loop
            // below and captured by the worker thread's lambda.
            string sIPAddress = String.Empty;
            string sDataCentre = String.Empty;
            string sVmIP = String.Empty;
            string sPort = String.Empty;
            string sUsername = String.Empty;
            string sPassword = String.Empty;
            string sDestPath = String.Empty;
            string vmname = String.Empty;
            string vmxpath = String.Empty;
            string sVmSize = String.Empty;

            // Byte counts: free space at the destination, the current VM's size, and the total the
            // whole set is expected to write, which is the base for the cumulative size in
            // progress messages.
            long nDiskFreeSpace = 0;
            long nVmSize = 0;
            ulong nTotSizeOfAllVm = 0;
            string sErrMessage = String.Empty;

            // Set when the terminate file reads 3 during a VM backup; it stops the VM loop and
            // becomes the method's return value, so true means a user cancel and every other exit
            // returns false.
            bool isToggleEventOccurred = false;

            string sSessionlog = string.Empty;
            string username = "";
            string sBackupSet = "";
            string sProgramFolder = "";
            string sDrivename = string.Empty;
            // Receives the connection path from the net use check; the finally block disconnects
            // it when the drive name is a UNC path.
            string Nu_ConnectionPath = string.Empty;
            // Stays null until timing starts just before the VM loop, so an early return saves no
            // elapsed time.
            Stopwatch swstpimg = null;

            // Counters reported with each progress message; skipped VMs are counted as successful
            // too.
            int nSuccessfullyVms = 0;
            int nRemainingVms = 0;
            try
            {
                // Fields are separated by the character with code 8 and empty fields are dropped,
                // so an empty field shifts later ones down. With fewer than five fields every
                // value stays empty and the backup set lookup runs with empty names.
                string[] sCmdArglist = sCmdArgs.Split(new char[] { (char)8 }, StringSplitOptions.RemoveEmptyEntries);
                if (sCmdArglist.Length > 4)
                {
                    sDestPath = sCmdArglist[0];
                    sBackupSet = sCmdArglist[1];
                    sSessionlog = sCmdArglist[2];
                    sProgramFolder = sCmdArglist[3];
                    username = sCmdArglist[4];
                    // A sixth field gives the drive or share name. Without it, a UNC destination
                    // serves as its own share name, and a local destination leaves the name empty
                    // so no disconnection happens at the end.
                    if (sCmdArglist.Length > 5)
                    {
                        sDrivename = sCmdArglist[5];
                    }
                    else if (sDestPath.StartsWith(@"\\"))
                    {
                        sDrivename = sDestPath;
                    }
                }
                // An empty or missing VM list ends the run before any logging or destination work,
                // returning false as for a failure.
                List<Util.VMListDetails> VmListDetailsArray = objUtil.GetVMwareBackupsetContent(username, sBackupSet);
                if (VmListDetailsArray == null || VmListDetailsArray.Count <= 0)
                {
                    return false;
                }
                // Without a session file from the caller, a new timestamped log name is derived
                // from the third argument. Otherwise the caller's file is reused so entries join
                // its existing log.
                if (string.IsNullOrEmpty(sSessionFile))
                {
                        Util.CreateTimeStampFile(ref sSessionlog);
                }
                else
                {
                        sSessionlog = sSessionFile;
                }

                // The header goes into the session log before any error entry can be written
                // there.
                objUtil.Write_Log(sSessionlog, "[HEADER:]", (int)IDComponent.TCP.OpType.Info);
                IDComponent.TCP.ProgressType progressType = IDComponent.TCP.ProgressType.VMBackup;
                // Exceptions while checking the VDDK files are only traced, so the backup goes on;
                // only an explicit false from the checks stops the run.
                try
                {
                    // Suffix matching is case-insensitive: a set named 'Daily [LOCAL]' selects
                    // VMBackup_Local, one ending in '[Express]' selects Vmbackup_Express, and
                    // anything else keeps VMBackup.
                    if (sBackupSet.ToLowerInvariant().EndsWith("[Local]".ToLowerInvariant()))
                    {
                        progressType = IDComponent.TCP.ProgressType.VMBackup_Local;
                    }
                    else if (sBackupSet.ToLowerInvariant().EndsWith("[Express]".ToLowerInvariant()))
                    {
                        progressType = IDComponent.TCP.ProgressType.Vmbackup_Express;
                    }
                    // The VDDK version is taken from the first VM only and applied to the whole
                    // set; an empty version takes the vCenter check instead.
                    string vmversion = VmListDetailsArray[0].vmSrvDetails.VMVersion;
                    if (string.IsNullOrEmpty(vmversion))
                    {
                        objUtil.Write_Trace("VMversion is empty in StartVMwareBackup. Hence downloading both 5.5 and 6.5 vddk zip files");
                        if (!AdvanceBackupInterface.CheckVddkFileExistVCenter(progressType))
                        {
                            objUtil.Write_Trace("AdvMonitor.StartVMwareBackup: Error in CheckVddkFileExistVCenter()");
                            return false;
                        }
                    }
                    else
                    {
                        objUtil.Write_Trace("VMversion in StartVMwareBackup for downloading vddk zip file: " + vmversion);
                        if (!AdvanceBackupInterface.CheckVddkFileExist(vmversion, progressType))
                        {
                            objUtil.Write_Trace("AdvMonitor.StartVMwareBackup: Error in CheckVddkFileExist()");
                            return false;
                        }
                    }
                    AdvanceBackupInterface.CopyVMwareExe();
                    
                }
                catch (Exception ee)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartVMwareBackup Check for vddk: " + ee.ToString());
                }
                // Removes the UI progress file left from an earlier run before anything new is
                // reported.
                Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\vmwareprogress_ui.txt");

                bool isuncByDrive = false;
                bool isuncByUnc = false;


                // Network destinations need an authenticated connection first. Credentials are
                // looked up by share path in the map information, retried with the host part
                // swapped between IP address and host name when no UNC path comes back, and
                // finally searched in the mapped drive list.
                if (sDestPath.StartsWith(@"\\"))
                {
                    string sDrivePath = sDrivename.TrimEnd('\\');
                    MapDriveUNCInfo objMapDriveDetails = objUtil.ReadMapInformation(string.Empty, sDrivePath, false, false);

                    if (string.IsNullOrEmpty(objMapDriveDetails.UNCPath))
                    {
                        string toggledUNC2 = objUtil.ToggleIPAddressHostName(sDrivePath);
                        objMapDriveDetails = objUtil.ReadMapInformation(string.Empty, toggledUNC2, false, false);
                    }

                    if (objMapDriveDetails != null)
                    {
                        if (!string.IsNullOrEmpty(objMapDriveDetails.DriveLetter))
                        {
                            isuncByDrive = true;

                            List<string> lstMapDrive = new List<string>();
                            // A failed net use writes 3 to map_perm.txt and ends the run; the
                            // message carries the error chosen by priority from the collected
                            // command output.
                            if (!objUtil.CheckNetUseCommand_upload(sDrivePath, objMapDriveDetails.UserName, objMapDriveDetails.Password, ref lstMapDrive, ref Nu_ConnectionPath, ""))
                            {
                                string sNuError = objUtil.GetErrorByPriority(lstMapDrive);
                                string errormsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "VMware backup", Nu_ConnectionPath) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sNuError;
                                objUtil.Write_Trace(errormsg + " Because of Net Use error.");
                                objUtil.Write_Log(sSessionlog, errormsg, (int)IDComponent.TCP.OpType.Crit);
                                File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "3");
                                return false;
                            }

                            sDestPath = sDestPath.TrimEnd('\\') + "\\";
                        }
                    }

                    // Fallback search: each mapped entry's remote path is compared
                    // case-insensitively with the share, first directly and then in its toggled
                    // IP/host form. A match connects with that entry's credentials and adds the
                    // connection to Util.nUncPaths once.
                    if (!isuncByDrive)
                    {
                        objUtil.Write_Trace("[AdvMonitor.StartVMwareBackup()] : Did not find map data in First file. Trying in second file.");
                        List<MapDetails> lstMapDriveDetail = objUtil.GetMapDriveDetails();

                        string sDestnPath = sDrivename.TrimEnd('\\');
                        foreach (MapDetails map in lstMapDriveDetail)
                        {

                            string sUncPath = map.RemotePath;
                            sUncPath = sUncPath.TrimEnd('\\');

                            string toggledUNC = sDestnPath;
                            if (toggledUNC.ToLowerInvariant() != sUncPath.ToLowerInvariant())
                            {
                                toggledUNC = objUtil.ToggleIPAddressHostName(sDestnPath);
                            }

                            if (toggledUNC.ToLowerInvariant() == sUncPath.ToLowerInvariant())
                            {
                                isuncByUnc = true;

                                List<string> lstMapDrive = new List<string>();
                                if (!objUtil.CheckNetUseCommand_upload(sDestnPath, map.UserName, map.Password, ref lstMapDrive, ref Nu_ConnectionPath, ""))
                                {
                                    string sNuError = objUtil.GetErrorByPriority(lstMapDrive);
                                    string errormsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "VMware backup", Nu_ConnectionPath) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + sNuError;
                                    objUtil.Write_Trace(errormsg + " Because of Net Use error.");
                                    objUtil.Write_Log(sSessionlog, errormsg, (int)IDComponent.TCP.OpType.Crit);
                                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "3");
                                    return false;
                                }
                                
                                if (!Util.nUncPaths.Contains(Nu_ConnectionPath))
                                {
                                    objUtil.Write_Trace("(2)Adding new connection to list 'Util.nUncPath'. Connection:" + Nu_ConnectionPath);
                                    Util.nUncPaths.Add(Nu_ConnectionPath);
                                }

                                sDestPath = sDestPath.TrimEnd('\\') + "\\";

                            }
           
                        }
                    }

                    // When neither source supplied credentials, map_perm.txt gets 2 and the run
                    // stops.
                    if (!isuncByDrive && !isuncByUnc)
                    {
                        string errormsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "VMware backup", sDrivename);
                        objUtil.Write_Trace(errormsg + " Because Mapped drive details file not found.");
                        objUtil.Write_Log(sSessionlog, errormsg, (int)IDComponent.TCP.OpType.Crit);
                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "2");
                        return false;
                    }

                    // The folder is created only after connecting, because creating it on the
                    // share needs the connection. The second Exists check catches a creation that
                    // raised no error but left no folder.
                    if (!Directory.Exists(sDestPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(sDestPath);
                        }
                        catch (Exception ex)
                        {
                            objUtil.Write_Log(sSessionlog, "Vmware Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + sDestPath + "\\ " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, (int)IDComponent.TCP.OpType.Crit);
                            objUtil.Write_Trace("AdvMonitor.StartVMwareBackup() - Error in CreateDirectory:  " + sDestPath + " Reason: " + ex.ToString());
                            return false;
                        }
                    }

                    if (!Directory.Exists(sDestPath))
                    {
                        objUtil.Write_Log(sSessionlog,"VMware Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR_2") + sDestPath, (int)IDComponent.TCP.OpType.Crit);
                        objUtil.Write_Trace("AdvMonitor.StartVMwareBackup(): VMware Backup: Unable to create the directory: " + sDestPath);
                        return false;
                    }

                    // A destination that exists but is not writable writes 1 to map_perm.txt
                    // before returning.
                    if (!objUtil.ChkforWriteAccess_Folder(sDestPath).Result)
                    {
                        objUtil.Write_Log(sSessionlog, "VMware Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + sDestPath, (int)IDComponent.TCP.OpType.Crit);
                        objUtil.Write_Trace("AdvMonitor.StartVMwareBackup(): VMware Backup: Unable to continue backup. Reason: Permission denied to the path: " + sDestPath);
                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "1");
                        return false;
                    }
                }

                // Normalizes to exactly one trailing backslash so later concatenations such as
                // viminfo.ini and the VM folders form valid paths; for example 'D:\Backup\\'
                // becomes 'D:\Backup\'.
                sDestPath = sDestPath.TrimEnd('\\') + "\\";

                // Local destinations are created here, since UNC ones already exist by now.
                // Leftover cancel markers from a previous run are deleted so they cannot cancel
                // this one. Any error in this block is ignored.
                try
                {
                    if (!Directory.Exists(sDestPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(sDestPath);
                        }
                        catch (Exception ex)
                        {
                            objUtil.Write_Log(sSessionlog, "VMware Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + sDestPath + " " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, (int)IDComponent.TCP.OpType.Crit);
                            objUtil.Write_Trace("AdvanceBackupInterface.StartVMwareBackup() - Error in CreateDirectory:  " + sDestPath + " Reason: " + ex.ToString());
                            return false;
                        }
                    }
                    if (File.Exists(strLocalPath + "\\sch_term_vmware.txt"))
                    {
                        File.Delete(strLocalPath + "\\sch_term_vmware.txt");
                    }

                    if (File.Exists(strLocalPath + "\\sch_term_vmware_cmp.txt"))
                    {
                        File.Delete(strLocalPath + "\\sch_term_vmware_cmp.txt");
                    }
                }
                catch
                {
                }


                // The write check is repeated for every destination, local ones included, and also
                // writes 1 to map_perm.txt on failure.
                if (!objUtil.ChkforWriteAccess_Folder(sDestPath).Result)
                {
                    objUtil.Write_Trace("Error: Unable to continue VMware backup. Reason: Write permission denied to the folder: " + sDestPath);
                    objUtil.Write_Log(sSessionlog, "Error: Unable to continue VMware backup. Reason: Write permission denied to the folder: " + sDestPath, (int)IDComponent.TCP.OpType.Crit);
                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "1");
                    return false;
                }

                
                // viminfo.ini in the destination records the first VM's login type and a cancel
                // flag reset to 0; the polling loop sets that flag to 1 on cancel.
                objUtil.WriteUserProfile(sDestPath, string.Format(@"\{0}", @"\viminfo.ini"), "vmbackup", "LoginType", VmListDetailsArray[0].vmSrvDetails.LoginType.Trim().ToLowerInvariant());
                objUtil.WriteUserProfile(sDestPath, string.Format(@"\{0}", @"\viminfo.ini"), "vmbackup", "chk_cancel", "0");

                objUtil.Write_Trace("Started VMware Backup to " + sDestPath);
                objUtil.Write_Log(sSessionlog, LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_VMWARE_START_TO") + sDestPath, (int)IDComponent.TCP.OpType.Info1);

                // One stopwatch spans all VMs, so elapsed time and estimates in the progress
                // messages refer to the whole set, not the current VM.
                swstpimg = new Stopwatch();
                swstpimg.Reset();
                swstpimg.Start();
                
                // Stale progress and size files are removed so the progress calculation finds no
                // percentage until the current run writes one; CalculateTotalVmSize recreates the
                // total size file.
                Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\VMWareProgress.txt");
                Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\VMBackupBackedupSize.txt");
                Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\VMWareTotalBackupsetSize.txt");
                nRemainingVms = VmListDetailsArray.Count();
                nSuccessfullyVms = 0;

                // Computed before any VM is copied, with the same full-or-difference rule as the
                // per-VM check, so the cumulative size in progress messages is a share of this
                // total.
                nTotSizeOfAllVm = CalculateTotalVmSize(VmListDetailsArray, sDestPath);

                foreach (Util.VMListDetails lstItem in VmListDetailsArray)
                {
                    sDataCentre = lstItem.vm_datacentre;
                    sVmIP = lstItem.vm_ip;
                    sIPAddress = lstItem.vmSrvDetails.Server;
                    sPort = lstItem.vmSrvDetails.Port;
                    sUsername = lstItem.vmSrvDetails.Username;
                    sPassword = lstItem.vmSrvDetails.Password;
                    vmname = lstItem.vm_name;
                    vmxpath = lstItem.vm_vmxpath;
                    sVmSize = lstItem.vm_size;

                    // Free space is read anew for each VM, so space used by earlier VMs in the set
                    // is taken into account.
                    nDiskFreeSpace = Convert.ToInt64(Util.GetDriveFreeSpace(sDestPath));
                    string cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                    System.Threading.Thread.Sleep(10);
                    objUtil.Write_Trace("[StartVMwareBackup]: Current Culture: " + cultureName + " vmsize: " + sVmSize);
                    System.Threading.Thread.Sleep(10);
                    nVmSize = Util.ConvertSizeToBytes(sVmSize);
                    System.Threading.Thread.Sleep(10);
                    objUtil.Write_Trace("[StartVMwareBackup]: nVmSize from first call: " + nVmSize.ToString());
                    System.Threading.Thread.Sleep(10);

                    // A full backup requires the whole VM size; an incremental one with an
                    // existing local copy requires the difference between VM size and local size.
                    // For example, 50 GB reported and 30 GB local require 20 GB, while 50 GB
                    // reported and 60 GB local require 10 GB.
                    long nRequiredVmSize = nVmSize;

                    
                    // A VM whose size converts to zero or less is skipped but counted as
                    // successful. The note is appended to vmwarebkptrace.txt in each bin folder
                    // where that file already exists.
                    if (nVmSize <= 0)
                    {
                        sErrMessage = "Selected VM '" + vmname + "' size is: 0 bytes. Hence skipping the backup.";
                        objUtil.Write_Trace(sErrMessage);
                        objUtil.Write_Log(sSessionlog, sErrMessage, (int)IDComponent.TCP.OpType.Info1);
                        if (File.Exists(sProgramFolder + @"\bin 6.5\vmwarebkptrace.txt"))
                        {
                            objUtil.File_WriteAppend(sProgramFolder + @"\bin 6.5\", "vmwarebkptrace.txt", sErrMessage, true, true, (int)IDComponent.TCP.OpType.Info1, Encoding.ASCII);
                        }
                        if (File.Exists(sProgramFolder + @"\bin\vmwarebkptrace.txt"))
                        {
                            objUtil.File_WriteAppend(sProgramFolder + @"\bin\", "vmwarebkptrace.txt", sErrMessage, true, true, (int)IDComponent.TCP.OpType.Info1, Encoding.ASCII);
                        }
                        nSuccessfullyVms++;
                        nRemainingVms--;
                        continue;
                    }
                    // The VM's own folder under the destination, built from data centre, VM IP and
                    // name; its local vmdk size drives the incremental requirement.
                    string vmPath = ConstructVMwareBackupFolderPath(sDestPath, sDataCentre, sVmIP, vmname);
                    bool isIncremental = IsIncrementalBackupchk(sDestPath, sDataCentre, sVmIP, vmname, sUsername, sPassword, sPort, sDataCentre, sIPAddress, lstItem.vmSrvDetails.LoginType);
                    if (isIncremental)
                    {
                        long localVmdkSize = objUtil.GetVMBackupLocalSize(vmPath);
                        objUtil.Write_Trace("AdvMonitor.StartVMwareBackup - Local vmdk files size in folder " + vmPath + " is: " + Convert.ToString(localVmdkSize));
                        if (localVmdkSize > 0) //Backup Exists
                        {
                            // Together the two branches give the absolute difference, so the
                            // requirement is never negative when both sizes are non-negative.
                            if (nVmSize >= localVmdkSize)
                            {
                                nRequiredVmSize = nVmSize - localVmdkSize;
                            }
                            else if (nVmSize < localVmdkSize)
                            {
                                nRequiredVmSize = localVmdkSize - nVmSize;
                            }
                        }
                    }
                    objUtil.Write_Trace("[StartVMwareBackup]: isIncremental: " + isIncremental.ToString());
                    System.Threading.Thread.Sleep(10);
                    objUtil.Write_Trace("[StartVMwareBackup]: nDiskFreeSpace: " + nDiskFreeSpace.ToString() + " requiredVmSize: " + nRequiredVmSize.ToString());
                    System.Threading.Thread.Sleep(10);
                    // When space is short, the status is cleared and NoFreeSpace is set in
                    // the VM folder's backup.ini.
                    if (nDiskFreeSpace < nRequiredVmSize)
                    {
                        objUtil.WriteUserProfile(vmPath, "\\backup.ini", vmname, "BackupStatus", "");
                        objUtil.WriteUserProfile(vmPath, "\\backup.ini", vmname, "NoFreeSpace", "true");
                        // The message reports the full VM size, not the reduced incremental
                        // requirement that was actually compared with free space.
                        sErrMessage = "Available free disk space " + Util.FormatSizeWithCulture(nDiskFreeSpace) + " at " + sDestPath + " is less than vm size " + Util.FormatSizeWithCulture(nVmSize) + ".\nHence skipping the backup of vmname: " + vmname + " vmxpath: " + vmxpath;
                        objUtil.Write_Trace(sErrMessage);
                        objUtil.Write_Log(sSessionlog, sErrMessage, (int)IDComponent.TCP.OpType.Info1);
                        if (File.Exists(sProgramFolder + @"\bin 6.5\vmwarebkptrace.txt"))
                        {
                            objUtil.File_WriteAppend(sProgramFolder + @"\bin 6.5\", "vmwarebkptrace.txt", sErrMessage, true, true, (int)IDComponent.TCP.OpType.Info1, Encoding.ASCII);
                        }
                        if (File.Exists(sProgramFolder + @"\bin\vmwarebkptrace.txt"))
                        {
                            objUtil.File_WriteAppend(sProgramFolder + @"\bin\", "vmwarebkptrace.txt", sErrMessage, true, true, (int)IDComponent.TCP.OpType.Info1, Encoding.ASCII);
                        }
                        // Skipped VMs advance the counters like completed ones, so the remaining
                        // count still reaches zero.
                        nSuccessfullyVms++;
                        nRemainingVms--;
                        continue;
                    }
                    string vmdiskProcessName = "vmdisk.exe";
                    string vmdisk65ProcessName = "vmdisk6.5.exe";
                    Util.IsExeRunning(vmdiskProcessName, true);
                    Util.IsExeRunning(vmdisk65ProcessName, true);
                    

                    objUtil.Write_Trace("Started VMware backup. cmdarglist - sIPAddress: " + sIPAddress + " sUsername: " + sUsername + " sPassword: " + Util.EncryptPwd(sPassword) + " sPort: " + sPort + " vmname: " + vmname + " vmxpath: " + vmxpath + " sDestPath: '" + sDestPath + "'  sDataCentre: " + sDataCentre + " sVmIP: " + sVmIP);
                    objUtil.Write_Log(sSessionlog, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_VMWARE_START_TO"), vmname, vmxpath, sDestPath), (int)IDComponent.TCP.OpType.Info1);

                    // Each VM is copied on its own worker thread. The lambda captures the method's
                    // locals, which works because the polling loop below waits for the thread to
                    // end before the next iteration reassigns them.
                    Thread vmwareBackupThread = new Thread(
                    () => DoVMwareBackup(sIPAddress, sUsername, sPassword, sPort, vmname, vmxpath, string.Empty, sDestPath, sDataCentre, sVmIP, lstItem.vmSrvDetails.LoginType, sSessionlog,termfile));
                    vmwareBackupThread.Start();

                    // Polls every five seconds while the worker runs. The body runs at least once,
                    // so progress is reported even for a worker that finishes within the first
                    // sleep.
                    do
                    {
                        Thread.Sleep(5 * 1000);
                        // Progress uses the completed and remaining counts as they stood when this
                        // VM started.
                        CalculateVMwareBackupProgress(username, vmname, swstpimg, nSuccessfullyVms, nRemainingVms, isIncremental, nTotSizeOfAllVm, progressType);
                        string termvalue = string.Empty;
                        objUtil.ReadUTF8file(strLocalPath, termfile, ref termvalue, -1);

                        // A terminate value of 3 marks a user cancel: the flag in viminfo.ini
                        // becomes 1 and sch_term_vmware.txt gets 3. Polling continues until the
                        // worker exits, and these writes repeat on each later poll while the file
                        // still reads 3.
                        if (termvalue.Trim() == "3")
                        {
                            isToggleEventOccurred = true;
                            objUtil.WriteUserProfile(sDestPath, string.Format(@"\{0}", @"\viminfo.ini"), "vmbackup", "chk_cancel", "1");
                            objUtil.WriteFile(strLocalPath + @"\", "sch_term_vmware.txt", "3", Encoding.ASCII);
                            objUtil.Write_Trace("VMware backup operation cancelled by user.");
                        }
                    } while (vmwareBackupThread.IsAlive);
                    objUtil.Write_Trace("VMware backup: After while loop.");

                    // After a cancel no further VMs are started and the counters are left as they
                    // were.
                    if (isToggleEventOccurred)
                    {
                        break;
                    }

                    

                    // A VM counts as successful once its worker thread ends, whatever the worker's
                    // own outcome.
                    nSuccessfullyVms++;
                    nRemainingVms--;
                    
                }
                objUtil.Write_Trace("AdvMonitor.End of VMware backup.");
            }
            catch (Exception exc)
            {
                // Any unexpected error returns false; the finally block still disconnects the
                // share and saves the elapsed time.
                objUtil.Write_Trace("Error in AdvMonitor.StartVMwareBackup: " + exc.ToString());
                return false;
            }
            finally
            {
                
                // Keyed on the drive name rather than on whether a connection was made, so it also
                // runs after early returns; Nu_ConnectionPath is then whatever the net use check
                // left in it, possibly empty.
                if (sDrivename.StartsWith(@"\\"))
                {
                    string sDriveName = string.Empty;
                    objUtil.CheckNetUse_Delete(Nu_ConnectionPath, ref sDriveName, "");
                }

                // The elapsed time is saved only when timing actually started.
                if (swstpimg != null)
                {
                    // TotalHours keeps runs longer than a day intact: 26 hours, 5 minutes and 3
                    // seconds are saved as 26:05:03.
                    string diskimagefinaltime = string.Format("{0:00}:{1:00}:{2:00}", (int)swstpimg.Elapsed.TotalHours, swstpimg.Elapsed.Minutes, swstpimg.Elapsed.Seconds);
                    objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", diskimagefinaltime, username);
                }


            }
            return isToggleEventOccurred;
        }
        /// <summary>
        /// Sums the bytes each VM in the set needs, using the same full-or-difference rule as
        /// StartVMwareBackup, and writes the total in KB to VMWareTotalBackupsetSize.txt. For
        /// example, required sizes of 20 GB and 10 GB give 30 GB, written as 31457280. On an
        /// exception the partial sum so far is returned and the file may be left unwritten.
        /// </summary>
        private ulong CalculateTotalVmSize(List<Util.VMListDetails> lstVMDetailsList, string sDestPath)
        {
            ulong nTotSizeOfAllVm = 0;
            try
            {
                foreach (Util.VMListDetails lstItem in lstVMDetailsList)
                {
                    string sDataCentre = lstItem.vm_datacentre;
                    string sIPAddress = lstItem.vmSrvDetails.Server;
                    string sVmIP = lstItem.vm_ip;
                    string vmname = lstItem.vm_name;
                    string sVmSize = lstItem.vm_size;
                    string sPort = lstItem.vmSrvDetails.Port;
                    string sUsername = lstItem.vmSrvDetails.Username;
                    string sPassword = lstItem.vmSrvDetails.Password;

                    long nVmSize = Util.ConvertSizeToBytes(sVmSize);
                    long nRequiredVmSize = nVmSize;
                    // The folder path is built only when the incremental check says a previous
                    // backup may exist.
                    string vmPath = string.Empty;
                    bool isIncremental = IsIncrementalBackupchk(sDestPath, sDataCentre, sVmIP, vmname, sUsername, sPassword, sPort, sDataCentre, sIPAddress, lstItem.vmSrvDetails.LoginType);
                    if (isIncremental)
                    {
                        vmPath = ConstructVMwareBackupFolderPath(sDestPath, sDataCentre, sVmIP, vmname);
                        long localVmdkSize = objUtil.GetVMBackupLocalSize(vmPath);
                        if (localVmdkSize > 0) //Backup Exists
                        {
                            if (nVmSize >= localVmdkSize)
                            {
                                nRequiredVmSize = nVmSize - localVmdkSize;
                            }
                            else if (nVmSize < localVmdkSize)
                            {
                                nRequiredVmSize = localVmdkSize - nVmSize;
                            }
                        }
                    }
                    objUtil.Write_Trace("[CalculateTotalVmSize]: requiredVmSize: " + nRequiredVmSize.ToString());
                    nTotSizeOfAllVm = nTotSizeOfAllVm + Convert.ToUInt64(nRequiredVmSize);
                }
                using (StreamWriter sw = new StreamWriter(strLocalPath + IBCOMMON + "\\VMWareTotalBackupsetSize.txt", false))
                {
                    // Integer division truncates the total to whole KB.
                    sw.WriteLine(nTotSizeOfAllVm / 1024);
                }
            }
            catch (Exception er)
            {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateTotalVmSize: " + er.ToString());
            }
            return nTotSizeOfAllVm;
        }
        /// <summary>
        /// Builds one progress snapshot from the percentage in VMWareProgress.txt and sends it.
        /// With no such file it returns without reporting, so nothing is shown until a percentage
        /// exists.
        /// </summary>
        private void CalculateVMwareBackupProgress(string userName,string strVmName, Stopwatch swStopWatch, int nCompletedFiles, int nRemainingFiles, bool isIncremental, ulong nTotSizeOfAllVm, IDComponent.TCP.ProgressType progressType)
        {
            string strProgVal = String.Empty;
            string strTimeElapsed = String.Empty;
            TimeSpan tsTimeSpent = TimeSpan.Zero;
            TimeSpan tsTimeLeft = TimeSpan.Zero;
            string strTimeLeft = String.Empty;
            string message = String.Empty;
            IDComponent.TCP.OpType opType = IDComponent.TCP.OpType.VMBackupInfo;

            ulong ncumsize = 0;
            try
            {
                if (File.Exists(strLocalPath + IBCOMMON + @"\VMWareProgress.txt"))
                {
                    using (StreamReader sr = new StreamReader(strLocalPath + IBCOMMON + @"\VMWareProgress.txt"))
                    {
                        strProgVal = sr.ReadToEnd().Trim();
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex2)
            {
                // A read failure leaves the percentage text empty, which then fails conversion and
                // reports 0%.
                objUtil.Write_Trace(objUtil.FormatExceptionData(ex2));
            }
            try
            {
                int nProgVal = 0;
                try
                {
                    // Values above 100 are clamped to 100; unparseable text leaves 0.
                    nProgVal = Convert.ToInt32(strProgVal);
                    if (nProgVal > 100)
                    {
                        nProgVal = 100;
                    }
                }
                catch (Exception ex)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartVMwareBackup - CalculateVMwareBackupProgress - Percentage Value: " + ex.ToString());
                }
                try
                {
                    // Cumulative bytes are the percentage share of the set total, multiplied
                    // before dividing to keep precision; for example 37% of 1,000,000 bytes gives
                    // 370,000.
                    ncumsize = (nTotSizeOfAllVm * (ulong)nProgVal) / 100;
                }
                catch
                {
                }
                
                tsTimeSpent = swStopWatch.Elapsed;
                strTimeElapsed = String.Format("{0:00}:{1:00}:{2:00}", tsTimeSpent.Hours, tsTimeSpent.Minutes, tsTimeSpent.Seconds);

                // Time left is extrapolated from elapsed time and percentage; at 0% the estimate
                // is zero.
                tsTimeLeft = TimeSpan.FromSeconds(Convert.ToDouble(CalculateEstimatedTimeVMwareBkp(nProgVal, tsTimeSpent)));
                strTimeLeft = String.Format("{0:00}:{1:00}:{2:00}", tsTimeLeft.Hours, tsTimeLeft.Minutes, tsTimeLeft.Seconds);
                

                // The same XML item is sent over TCP with the numeric progress type and '::'
                // prepended, and is written to VMWareProgress_ui.txt.
                message = String.Format("<item desc=\"{0}\" fname=\"{1}\" totpers=\"{2}\" telapse=\"{3}\" tleft=\"{4}\"  isincremental=\"{5}\" completedfiles=\"{6}\" remainingfiles=\"{7}\" cumsize=\"{8}\" totrfsize=\"{9}\"/>", "VMware backup", strVmName, nProgVal, strTimeElapsed, strTimeLeft, isIncremental?"true":"false", Convert.ToString(nCompletedFiles), Convert.ToString(nRemainingFiles), Convert.ToString(ncumsize), Convert.ToString(nTotSizeOfAllVm));

                IDComponent.TCPIP.Instance.SendMessage(new IDComponent.TCP.ProgressResponse("", ((int)progressType).ToString() + "::" + message, opType, userName,""));
                File.WriteAllText(strLocalPath + IBCOMMON + @"\VMWareProgress_ui.txt", message);

            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.StartVMwareBackup - CalculateVMwareBackupProgress: " + ex.ToString());
            }
        }

        /// <summary>
        /// Asks the VMware library for a file list for the VM, passing the optional vCenter address
        /// and name through. Any exception is traced and an empty list is returned, so a caller
        /// cannot tell an error from an empty result.
        /// </summary>
        public List<string> SnapNameCheck(String Ipaddress, string username, string password, string port, string vmname, String vmxpath, string vcenterip = null, string vmcentername = null)
        {
            List<string> checkfilename = new List<string>();
            try
            {
                VmwareBackup.Vmware vmbk = new VmwareBackup.Vmware();
                checkfilename = vmbk.Vm_backupNew(Ipaddress, username, password, port, vmname, vmxpath, vcenterip, vmcentername);
                if (checkfilename.Count > 0)
                {
                    objUtil.Write_Trace("Count for checkfilename :: " + checkfilename.Count.ToString());
                }
            }
            catch (Exception e)
            {
                objUtil.Write_Trace("Error in SnapNameCheck :: " + e.ToString());
            }
            return checkfilename;
        }
        /// <summary>
        /// Linear extrapolation in whole seconds: remaining = (100 - percent) × elapsed ÷ percent,
        /// computed in integer arithmetic and therefore truncated. At 25% after 300 s this gives 75
        /// × 300 ÷ 25 = 900 s. At 0% the division throws and the catch returns zero.
        /// </summary>
        private decimal CalculateEstimatedTimeVMwareBkp(int nProgVal, TimeSpan ts)
        {
            decimal estTime = new decimal();
            try
            {
                long nElapsedSec = (long)ts.TotalSeconds;
                estTime = (((100 - nProgVal) * nElapsedSec) / nProgVal);
            }
            catch (Exception)
            {
            }
            return estTime;
        }

        /// <summary>
        /// Deletes a directory tree even when items are read-only or hidden. A stack walks every
        /// subfolder, clearing ReadOnly, Hidden and Archive on folders and files and deleting each
        /// file it can. The final recursive delete then removes the emptied folders. All errors are
        /// swallowed, so callers check existence afterwards.
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
                stack.Push(directory);
                while (stack.Count > 0)
                {
                    var currentDirectory = stack.Pop();
                    // Attributes are cleared before deletion because read-only entries cannot be
                    // deleted as they are.
                    currentDirectory.Attributes = currentDirectory.Attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden
                                          & ~FileAttributes.Archive;
                    foreach (var childDirectory in currentDirectory.GetDirectories())
                        stack.Push(childDirectory);
                    foreach (var file in currentDirectory.GetFiles())
                    {
                        file.Attributes = file.Attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden
                                        & ~FileAttributes.Archive;
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
                try
                {
                    directory.Delete(true);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes a VM backup folder, retrying until it is gone or seven attempts have failed.
        /// </summary>
        public static void DeleteBackupsetfolder(string Folderpath)
        {
            try
            {
                // Paths of three characters or fewer, such as 'D:\', are refused so a drive root
                // is never deleted.
                if (Folderpath.Length <= 3) //Path should be "C:\Hyper-v" or "D:\vmware"
                {
                    return;
                }
                if (!Directory.Exists(Folderpath))
                {
                    return;
                }
                // Each attempt waits one second first. A folder that still exists, or an
                // exception, counts as a failed attempt, and after seven failures the method gives
                // up silently.
                int deleteRetry = 0;
                while (true)
                {
                    try
                    {
                        if (deleteRetry >= 7)
                            break;
                        System.Threading.Thread.Sleep(1000);
                        
                        ForceDeleteDirectory(Folderpath);
                        if (Directory.Exists(Folderpath))
                        {
                            deleteRetry++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch
                    {
                        deleteRetry++;
                    }
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Reports whether the VM folder holds a completed previous backup. A backup.ini status of
        /// success, in any letter case, gives true. Any other status deletes the whole VM folder
        /// and gives false. Without a backup.ini the result is false and the folder is kept.
        /// </summary>
        private bool IsIncrementalBackup(string destPath, string dataCentre, string vmIP, string vmName)
        {
            bool isIncrementalBackup = false;
            try
            {
                string backupPath = ConstructVMwareBackupFolderPath(destPath, dataCentre, vmIP, vmName);
                if (File.Exists(backupPath + @"backup.ini"))
                {
                    string backupstatus = string.Empty;
                    string currentsnapshot = string.Empty;
                    objUtil.ReadUserProfile(backupPath, "backup.ini", vmName, "BackupStatus", ref backupstatus);
                    objUtil.ReadUserProfile(backupPath, "backup.ini", vmName, "currentsnapshot", ref currentsnapshot);
                    if (backupstatus.ToLower() == "success")
                    {
                        isIncrementalBackup = true;
                    }
                    else
                    {
                        objUtil.Write_Trace("Failure BackupStatus deleting vmfolder" + backupPath);
                        DeleteBackupsetfolder(backupPath);
                        isIncrementalBackup = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and the method reports a non-incremental backup.
                objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
            }
            return isIncrementalBackup;
        }
    }
}
