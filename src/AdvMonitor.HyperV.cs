/*
 * Runs a Hyper-V backup of a named set of VMs, and holds ConnectShare, which this backup and the
 * SQL backup use to reach UNC destinations. StartHyperVBackup parses the request, loads the VM
 * list and connects the share when the destination is UNC. It then checks the folder and backs up
 * the VMs one at a time. Each VM runs on a worker thread that is polled every five seconds. Each
 * poll turns the worker's percent file into a whole-set progress item, sends it over TCP, mirrors
 * it to HyperVProgress_ui.txt and then reads the term file. The finally block drops the share
 * connection and stores the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IDComponent;
using IDComponent.Localization;
using IDComponent.TCP;
using IDComponent.Utility;
using hypervbkplib.HypervOperations;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Hyper-V backup. sCmdArgs is read as StartVMwareBackup's: '\b'-separated destination, backup-set name (suffix
        /// "[Local]"/"[Express]" picks the progress type), session log, program subfolder, user name, optional share. The
        /// set's VMs are the lines of &lt;data&gt;\&lt;IBCOMMON&gt;\&lt;user&gt;\HyperV\&lt;set name&gt;.txt. The host is this
        /// machine, so the login on line 0 (sUserName) is not needed. Each VM is copied into &lt;destination&gt;\&lt;VM&gt; on its
        /// own thread while the term file is polled for "3". Returns true only when the user stopped the backup.
        /// </summary>
        public bool StartHyperVBackup(string sUserName, string sCmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {
            // Set by the term-file poll; it ends the VM loop and is the method's return value.
            bool isToggleEventOccurred = false;
            string sDrivename = string.Empty, Nu_ConnectionPath = string.Empty, username = string.Empty;
            Stopwatch swstpimg = null;
            try
            {
                // Empty fields are dropped, so fewer than five non-empty fields end the run below;
                // index 3 is not read.
                string[] sCmdArglist = sCmdArgs.Split(new char[] { (char)8 }, StringSplitOptions.RemoveEmptyEntries);
                if (sCmdArglist.Length <= 4)
                {
                    objUtil.Write_Trace("AdvMonitor.StartHyperVBackup: the request carries no backup arguments (destination, set, session log, folder, user).");
                    return false;
                }
                string sDestPath = sCmdArglist[0], sBackupSet = sCmdArglist[1], sSessionlog = sCmdArglist[2];
                username = sCmdArglist[4];
                // A sixth field names the share; without one, a destination such as \\srv\bk is
                // its own share, and a local destination gives an empty string, which also tells
                // the finally block not to disconnect.
                sDrivename = sCmdArglist.Length > 5 ? sCmdArglist[5] : sDestPath.StartsWith(@"\\") ? sDestPath : string.Empty;
                string setFile = strLocalPath + IBCOMMON + "\\" + username + "\\HyperV\\" + sBackupSet + ".txt";
                // Lines are trimmed and blank ones skipped; a missing file gives an empty list,
                // which stops the run.
                List<string> vms = File.Exists(setFile) ? File.ReadAllLines(setFile).Select(l => l.Trim()).Where(l => l != "").ToList() : new List<string>();
                if (vms.Count == 0)
                {
                    objUtil.Write_Trace("AdvMonitor.StartHyperVBackup: no VM in backup set " + setFile);
                    return false;
                }
                if (string.IsNullOrEmpty(sSessionFile))
                    Util.CreateTimeStampFile(ref sSessionlog);
                else
                    sSessionlog = sSessionFile;
                objUtil.Write_Log(sSessionlog, "[HEADER:]", (int)OpType.Info);
                // The suffix test ignores case, so a set named "Daily[LOCAL]" reports as
                // VMBackup_Local; any other name reports as VMBackup.
                ProgressType progressType = sBackupSet.ToLowerInvariant().EndsWith("[local]") ? ProgressType.VMBackup_Local
                    : sBackupSet.ToLowerInvariant().EndsWith("[express]") ? ProgressType.Vmbackup_Express : ProgressType.VMBackup;

                // Only UNC destinations need a connection; when it fails, ConnectShare has already
                // logged the reason and written map_perm.txt.
                if (sDestPath.StartsWith(@"\\") && !ConnectShare(sDrivename, "Hyper-V backup", sSessionlog, ref Nu_ConnectionPath))
                    return false;
                // Exactly one trailing backslash, so the log line can append the VM name straight
                // to the path.
                sDestPath = sDestPath.TrimEnd('\\') + "\\";
                try
                {
                    Directory.CreateDirectory(sDestPath);
                }
                catch (Exception ex)
                {
                    objUtil.Write_Log(sSessionlog, "Hyper-V Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + sDestPath + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, (int)OpType.Crit);
                    return false;
                }
                if (!objUtil.ChkforWriteAccess_Folder(sDestPath).Result)
                {
                    objUtil.Write_Log(sSessionlog, "Hyper-V Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + sDestPath, (int)OpType.Crit);
                    // "1" in map_perm.txt marks a write-permission failure, apart from
                    // ConnectShare's "2" and "3".
                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", "1");
                    return false;
                }

                objUtil.Write_Log(sSessionlog, "Hyper-V backup started to " + sDestPath, (int)OpType.Info1);
                string progressFile = strLocalPath + IBCOMMON + "\\HyperVProgress.txt";
                swstpimg = Stopwatch.StartNew();
                // Once a stop is seen, the current VM's thread is waited out and the remaining VMs
                // are skipped.
                for (int nDone = 0; nDone < vms.Count && !isToggleEventOccurred; nDone++)
                {
                    string vm = vms[nDone], sError = null;
                    // A new instance per VM, so Cancel below reaches only the VM being copied.
                    HyperVBackup hvBackup = new HyperVBackup();
                    // Removed before each VM so the poll does not read the previous VM's last
                    // percent as this one's.
                    Util.DeleteFileEx(progressFile);
                    // The worker reports a failure only through sError, which is read after the
                    // poll loop has seen the thread end.
                    Thread hvThread = new Thread(() =>
                    {
                        try { hvBackup.BackupVM(vm, sDestPath, progressFile); }
                        catch (Exception ex) { sError = ex.Message; }
                    });
                    hvThread.Start();
                    // Every 5 seconds (or when the VM is done): progress of the whole set, then the term file.
                    do
                    {
                        // Join returns early when the worker ends, so the last pass reports the
                        // finished state without a further wait.
                        hvThread.Join(5 * 1000);
                        string sProgress = string.Empty, termvalue = string.Empty;
                        // This reads the same file as progressFile; a missing or non-numeric value
                        // parses to 0.
                        objUtil.ReadUTF8file(strLocalPath + IBCOMMON + "\\", "HyperVProgress.txt", ref sProgress, -1);
                        int.TryParse(sProgress.Trim(), out int nVmPercent);
                        // Percent of the whole set by integer division: with 4 VMs, the second one
                        // (nDone 1) at 50% gives (100 + 50) / 4 = 37.
                        int nProgVal = (nDone * 100 + Math.Min(nVmPercent, 100)) / vms.Count;
                        // The estimate is a count of seconds, made into a TimeSpan for the
                        // hh:mm:ss fields.
                        TimeSpan tsLeft = TimeSpan.FromSeconds(Convert.ToDouble(CalculateEstimatedTimeVMwareBkp(nProgVal, swstpimg.Elapsed)));
                        string message = String.Format("<item desc=\"{0}\" fname=\"{1}\" totpers=\"{2}\" telapse=\"{3:hh\\:mm\\:ss}\" tleft=\"{4:hh\\:mm\\:ss}\" completedfiles=\"{5}\" remainingfiles=\"{6}\"/>",
                            "Hyper-V backup", vm, nProgVal, swstpimg.Elapsed, tsLeft, nDone, vms.Count - nDone);
                        // The progress type is sent as its number in front of "::", ahead of the
                        // XML item.
                        TCPIP.Instance.SendMessage(new ProgressResponse("", ((int)progressType).ToString() + "::" + message, OpType.VMBackupInfo, username, ""));
                        File.WriteAllText(strLocalPath + IBCOMMON + "\\HyperVProgress_ui.txt", message);
                        objUtil.ReadUTF8file(strLocalPath, termfile, ref termvalue, -1);
                        // The flag makes Cancel run only once; the loop then keeps polling until
                        // the worker thread returns.
                        if (termvalue.Trim() == "3" && !isToggleEventOccurred)
                        {
                            isToggleEventOccurred = true;
                            hvBackup.Cancel();
                            objUtil.Write_Trace("Hyper-V backup operation cancelled by user.");
                        }
                    } while (hvThread.IsAlive);

                    // A stop takes precedence over the VM's own error in the session log.
                    if (isToggleEventOccurred)
                        objUtil.Write_Log(sSessionlog, "Hyper-V backup stopped by the user.", (int)OpType.Info1);
                    else if (sError == null)
                        objUtil.Write_Log(sSessionlog, "VM '" + vm + "' backed up to " + sDestPath + vm, (int)OpType.Info1);
                    else
                        objUtil.Write_Log(sSessionlog, "Hyper-V backup of VM '" + vm + "' failed. Reason: " + sError, (int)OpType.Crit);
                }
            }
            catch (Exception exc)
            {
                // Any unexpected error returns false, even after a stop; the finally block still
                // runs.
                objUtil.Write_Trace("Error in AdvMonitor.StartHyperVBackup: " + exc.ToString());
                return false;
            }
            finally
            {
                // Runs even when ConnectShare failed, since sDrivename alone decides it.
                if (sDrivename.StartsWith(@"\\"))
                {
                    string sDriveName = string.Empty;
                    objUtil.CheckNetUse_Delete(Nu_ConnectionPath, ref sDriveName, "");
                }
                // TotalHours keeps runs past a day, e.g. 25 h 3 min 4 s gives "25:03:04".
                if (swstpimg != null)
                    objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", string.Format("{0:00}:{1:00}:{2:00}", (int)swstpimg.Elapsed.TotalHours, swstpimg.Elapsed.Minutes, swstpimg.Elapsed.Seconds), username);
            }
            return isToggleEventOccurred;
        }

        /// <summary>
        /// Connects the share with the credentials of the map information file, else of the map details file, looked up
        /// as given and with the host toggled between IP address and name. On failure the session log says so and
        /// map_perm.txt holds "2" when no stored login matches the share, "3" when net use failed.
        /// </summary>
        private bool ConnectShare(string sShare, string sOperation, string sSessionlog, ref string sConnection)
        {
            // Without the trailing backslash, the share compares equal to stored paths saved
            // either way.
            sShare = sShare.TrimEnd('\\');
            string sToggled = objUtil.ToggleIPAddressHostName(sShare);
            // Looked up first as given; the IP/name-toggled form is tried only when no UNC path
            // was found.
            MapDriveUNCInfo map = objUtil.ReadMapInformation(string.Empty, sShare, false, false);
            if (string.IsNullOrEmpty(map.UNCPath))
                map = objUtil.ReadMapInformation(string.Empty, sToggled, false, false);
            // A map entry with a drive letter supplies the login; otherwise the first map-details
            // entry whose remote path matches either form (ignoring case and trailing backslash)
            // does, or null when none matches.
            MapDetails login = !string.IsNullOrEmpty(map.DriveLetter) ? new MapDetails { UserName = map.UserName, Password = map.Password }
                : objUtil.GetMapDriveDetails().FirstOrDefault(m => new[] { sShare, sToggled }.Any(p => string.Equals(m.RemotePath.TrimEnd('\\'), p, StringComparison.OrdinalIgnoreCase)));
            List<string> lstErrors = new List<string>();
            // With no login, net use is never tried.
            if (login != null && objUtil.CheckNetUseCommand_upload(sShare, login.UserName, login.Password, ref lstErrors, ref sConnection, ""))
                return true;
            // The net use reason is appended only when net use was actually tried.
            string errormsg = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), sOperation, sShare)
                + (login == null ? "" : LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + objUtil.GetErrorByPriority(lstErrors));
            objUtil.Write_Trace(errormsg);
            objUtil.Write_Log(sSessionlog, errormsg, (int)OpType.Crit);
            // "2" means no stored login matched the share and "3" means net use failed.
            File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\map_perm.txt", login == null ? "2" : "3");
            return false;
        }
    }
}
