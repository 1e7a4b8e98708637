using System;
using System.Collections.Generic;
using System.IO;
using IDComponent.Utility;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Backs up one VM (StartVMwareBackup's thread) through the VMware library into the VM's folder under the
        /// destination: only the changed disks when IsIncrementalBackupchk allows it, else all of them. VMWareProgress.txt
        /// gets the percent of the whole set: KB done by the earlier VMs (VMBackupBackedupSize.txt) and by this one, of
        /// VMWareTotalBackupsetSize.txt. backup.ini records BackupStatus, currentsnapshot and vmxpath for the next run.
        /// chk_cancel=1 in viminfo.ini or sch_term_vmware.txt (set by the caller's term-file poll) stops it. sReserved is always empty.
        /// </summary>
        private void DoVMwareBackup(string sIPAddress, string sUsername, string sPassword, string sPort, string vmname, string vmxpath, string sReserved, string sDestPath, string sDataCentre, string sVmIP, string sLoginType, string sSessionlog, string termfile)
        {
            string vmPath = ConstructVMwareBackupFolderPath(sDestPath, sDataCentre, sVmIP, vmname);
            bool isVCenter = sLoginType.Trim().ToLowerInvariant() == "vcenter";
            try
            {
                bool isIncremental = IsIncrementalBackupchk(sDestPath, sDataCentre, sVmIP, vmname, sUsername, sPassword, sPort, sDataCentre, sIPAddress, sLoginType);
                List<string> snapshots = SnapNameCheck(isVCenter ? sIPAddress : sVmIP, sUsername, sPassword, sPort, vmname, vmxpath, isVCenter ? sVmIP : null, isVCenter ? sDataCentre : null);
                Directory.CreateDirectory(vmPath);
                if (!isIncremental)
                    foreach (string disk in Directory.GetFiles(vmPath, "*.vmdk"))
                        File.Delete(disk);
                objUtil.WriteUserProfile(vmPath, "backup.ini", vmname, "BackupStatus", "");

                string sTotal = string.Empty, sDone = string.Empty, sCancel = string.Empty;
                objUtil.Read_File(strLocalPath + IBCOMMON + "\\", "VMWareTotalBackupsetSize.txt", System.Text.Encoding.UTF8, ref sTotal);
                objUtil.Read_File(strLocalPath + IBCOMMON + "\\", "VMBackupBackedupSize.txt", System.Text.Encoding.UTF8, ref sDone);
                ulong.TryParse(sTotal.Trim(), out ulong totalKb);
                ulong.TryParse(sDone.Trim(), out ulong doneKb);
                Action<long> writeProgress = n => File.WriteAllText(strLocalPath + IBCOMMON + "\\VMWareProgress.txt",
                    (totalKb == 0 ? 100 : Math.Min(100, (doneKb + (ulong)n / 1024) * 100 / totalKb)).ToString());

                long copied = new VmwareBackup.Vmware().Vm_backupDisks(isVCenter ? sIPAddress : sVmIP, sUsername, sPassword, sPort, vmname, vmPath, isIncremental, n =>
                {
                    writeProgress(n);
                    objUtil.ReadUserProfile(sDestPath, string.Format(@"\{0}", @"\viminfo.ini"), "vmbackup", "chk_cancel", ref sCancel);
                    return sCancel != "1" && !File.Exists(strLocalPath + "\\sch_term_vmware.txt");
                });
                writeProgress(copied);
                File.WriteAllText(strLocalPath + IBCOMMON + "\\VMBackupBackedupSize.txt", (doneKb + (ulong)copied / 1024).ToString());
                objUtil.WriteUserProfile(vmPath, "backup.ini", vmname, "currentsnapshot", string.Join(",", snapshots));
                objUtil.WriteUserProfile(vmPath, "backup.ini", vmname, "vmxpath", vmxpath);
                objUtil.WriteUserProfile(vmPath, "backup.ini", vmname, "BackupStatus", "success");
                objUtil.Write_Log(sSessionlog, "VM '" + vmname + "' backed up to " + vmPath + " (" + (isIncremental ? "incremental" : "full") + ", " + Util.FormatSizeWithCulture(copied) + " copied).", (int)IDComponent.TCP.OpType.Info1);
            }
            catch (Exception ex)
            {
                objUtil.WriteUserProfile(vmPath, "backup.ini", vmname, "BackupStatus", "failure");
                objUtil.Write_Log(sSessionlog, "VMware backup of VM '" + vmname + "' failed. Reason: " + ex.Message, (int)IDComponent.TCP.OpType.Crit);
                objUtil.Write_Trace("Error in AdvMonitor.DoVMwareBackup: " + ex.ToString());
            }
        }
    }
}
