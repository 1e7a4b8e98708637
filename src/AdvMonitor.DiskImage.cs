/*
 * Runs a disk image backup over a list of volumes, reports progress to a text file, checks for
 * cancellation between volumes and records the outcome. StartDiskImageBackup first walks the
 * volume list once to sum the total size. It then walks the list again, calling DoDiskImageBackup
 * for each volume and scanning Disk_trace.txt to explain any failure. After the loop it sends a
 * result message over TCP, stores the elapsed time in the user profile and writes a status code to
 * the admin status file. DeleteDisk_traceFile archives the per-volume trace before each volume so
 * that the scan sees only that volume's output.
 */
using System;
using System.Text;
using System.IO;
using IDComponent.Utility;
using System.Threading;
using BriveDor.DiskImageBackup;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Returns true only when the run is cancelled through termfile; it returns false on normal
        /// completion, when a volume entry has fewer than three fields, or when an exception
        /// escapes. Volumes in sCmdArgs are separated by "||", and fields inside a volume by the
        /// '\b' character, in the order destination, source drive, disk id and optional size.
        /// </summary>
        public bool StartDiskImageBackup(string sCmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {
            try
            {
                objUtil.Write_Trace("Entered AdvMonitor.StartDiskImageBackup: 1");

                string strDestinationPath = string.Empty;
                string strSourceDiveLetter = string.Empty;
                string strDiskId = string.Empty;
                string strDiskSize = string.Empty;
                long iTotalSize = 0;
                long iSize = 0;
                long nTotalSize = 0;
                long nCompletedSize = 0;
                string strTotalSize = string.Empty;
                bool bCancel = false;
                string strCancelFile = string.Empty;
                bool ishivvol = false;
                string sFilepath = string.Empty;
                string strUserName = string.Empty;
                bool bSuccess = false;
                int iCompletedFilesCount = 0;
                // Without a session file a new timestamped log file is created, and every log line
                // of this run goes to sFilepath.
                if (string.IsNullOrEmpty(sSessionFile))
                {
                    IDComponent.Utility.Util.CreateTimeStampFile(ref sFilepath);
                }
                else
                {
                    sFilepath = sSessionFile;
                }
                objUtil.Write_Trace("Entered AdvMonitor.StartDiskImageBackup: 2");

                objUtil.Write_Log(sFilepath, "[HEADER:]", Util.LogType.Info);

                // These static counters on DiskImageBackup are shared state, so they are zeroed
                // before the run to keep values from an earlier run from carrying over.
                IDComponent.BackupRestore.DiskImageBackup.nCountValCompleted = 0;
                IDComponent.BackupRestore.DiskImageBackup.timeTaken = TimeSpan.Zero;
                IDComponent.BackupRestore.DiskImageBackup.tmEstimatedTimeLeft = TimeSpan.Zero;
                string[] strVolumes = sCmdArgs.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

                #region Calculating the total backup size.

                foreach (string strArguments in strVolumes)
                {
                    try
                    {
                        // An entry with four or more fields carries its size in field 3. An entry
                        // with exactly three fields is measured from the drive itself. For
                        // example, an entry of size 500 plus a three-field drive of capacity 300
                        // gives iTotalSize 800.
                        string[] arrArguments = strArguments.Split(new char[] { '\b' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrArguments.Length >= 4)
                        {
                            iTotalSize += Convert.ToInt64(arrArguments[3]);
                        }
                        else if (arrArguments.Length >= 3)
                        {
                            strSourceDiveLetter = arrArguments[1];
                            // A locked drive is sized through GetLockedVolumeTotalSize; any other
                            // drive is sized from the capacity that DiskBackup.GetVolumeInfo
                            // reports.
                            if (IsDriveBitLockerEnabled(strSourceDiveLetter))
                            {
                                long size = GetLockedVolumeTotalSize(strSourceDiveLetter);
                                iTotalSize += size;
                            }
                            else
                            {
                                DiskBackup objDiskImgBackUp = new DiskBackup();
                                BriveDor.DiskImageBackup.DiskBackup.VolumeInfo volumeInfo = objDiskImgBackUp.GetVolumeInfo(strSourceDiveLetter);
                                iTotalSize += (long)volumeInfo.Capacity;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: ex1" + ex.ToString());
                    }
                }

                objUtil.Write_Trace("Entered AdvMonitor.StartDiskImageBackup: 3");

                nTotalSize = iTotalSize;
                strTotalSize = Convert.ToString(iTotalSize);

                #endregion

                // Each volume entry counts as one "file" in the progress text shown by
                // diskprogfiles.txt.
                int iRemainingFilesCount = strVolumes.Length;

                string strDiskBackupProgresData = "Completed files:" + Convert.ToString(iCompletedFilesCount) + Environment.NewLine +
                    "Remaining files:" + Convert.ToString(iRemainingFilesCount) + " (" + IDComponent.Utility.Util.FormatSizeDiskImg2Digit(nTotalSize) + ")";

                objUtil.Write_Trace("Entered AdvMonitor.StartDiskImageBackup: 4");

                objUtil.Write_Trace("AdvMonitor.StartDiskImageBackup: diskprogfiles.txt file path: " + objUtil.APPDATA_PATH + IBCOMMON + "\\\\" + "diskprogfiles.txt");
                objUtil.Write_Trace("AdvMonitor.StartDiskImageBackup: Before writing diskprogfiles.txt");

                try
                {
                    // The first progress write shows zero completed and the full total; a failure
                    // here is traced and does not stop the backup.
                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\\\" + "diskprogfiles.txt", strDiskBackupProgresData);
                }
                catch (Exception ex)
                {
                    objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: ex2" + ex.ToString());
                }

                objUtil.Write_Trace("AdvMonitor.StartDiskImageBackup: After writing diskprogfiles.txt");

                objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref strUserName);
                // The elapsed-time profile value is cleared before the run and replaced with the
                // formatted total after the loop.
                objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", "", strUserName);

                IDComponent.BackupRestore.DiskImageBackup.nCountValCompleted = 0;
                IDComponent.BackupRestore.DiskImageBackup.timeTaken = TimeSpan.Zero;
                IDComponent.BackupRestore.DiskImageBackup.tmEstimatedTimeLeft = TimeSpan.Zero;
                IDComponent.BackupRestore.DiskImageBackup.TotalTimeElapsed = TimeSpan.Zero;

                foreach (string strArguments in strVolumes)
                {
                    try
                    {
                        // The previous volume's Disk_trace.txt is moved aside before each volume,
                        // so a later failure scan reads only this volume's trace.
                        DeleteDisk_traceFile(objUtil.APPDATA_PATH + IBCOMMON + "\\", "Disk_trace.txt");

                        string[] arrArguments = strArguments.Split(new char[] { '\b' }, StringSplitOptions.RemoveEmptyEntries);

                        // In this pass a four-field entry sets ishivvol to true and takes its size
                        // from field 3. A three-field entry sets ishivvol to false and is sized
                        // from DriveInfo.TotalSize, or from GetLockedVolumeTotalSize for a locked
                        // drive.
                        if (arrArguments.Length >= 4)
                        {
                            strDestinationPath = arrArguments[0];
                            strSourceDiveLetter = arrArguments[1];
                            strDiskId = arrArguments[2];
                            strDiskSize = arrArguments[3];
                            ishivvol = true;
                            iSize = Convert.ToInt64(strDiskSize);
                        }
                        else if (arrArguments.Length >= 3)
                        {
                            strDestinationPath = arrArguments[0];
                            strSourceDiveLetter = arrArguments[1];
                            strDiskId = arrArguments[2];
                            ishivvol = false;
                            if (!IsDriveBitLockerEnabled(strSourceDiveLetter))
                            {
                                DriveInfo dInfo = new DriveInfo(strSourceDiveLetter);
                                iSize = dInfo.TotalSize;
                            }
                            else
                            {
                                iSize = GetLockedVolumeTotalSize(strSourceDiveLetter);
                            }
                        }
                        else
                        {
                            objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: Arguments not received properly.");
                            // A malformed entry ends the whole method at once. No result message,
                            // elapsed time or admin status is written.
                            return false;
                        }

                        objUtil.Write_Trace("AdvanceBackupInterfaces.StartDiskImageBackup."
                        + " Parameters=>"
                        + " strDestinationPath: " + strDestinationPath
                        + " strSourceDiveLetter: " + strSourceDiveLetter
                        + " strDiskId: " + strDiskId
                        + " strDiskSize: " + strDiskSize);

                        objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + "\\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref strUserName);

                        // The same strTotalSize and sFilepath are passed for every volume, so
                        // DoDiskImageBackup works against the run-wide total and writes to one
                        // shared log.
                        if (!DoDiskImageBackup(strUserName, strDestinationPath, strSourceDiveLetter, strDiskId, strDiskSize, strTotalSize, ishivvol, true, sFilepath))
                        {
                            string sReason = string.Empty;
                            try
                            {
                                string strDisk_tracePath = objUtil.APPDATA_PATH + IBCOMMON + "\\" + "Disk_trace.txt";
                                string sDisk_trace = string.Empty;
                                string[] arrDisk_trace = null;
                                // The failure reason is taken from the first trace line that
                                // contains "invalid argument" together with "writing" or
                                // "reading", compared case-insensitively. When a line contains
                                // both words, "writing" decides the reason.
                                if (File.Exists(strDisk_tracePath))
                                {
                                    objUtil.File_ReadLineAll(objUtil.APPDATA_PATH + IBCOMMON + "\\", "Disk_trace.txt", false, Encoding.UTF8, 0, ref sDisk_trace);

                                    if (!string.IsNullOrEmpty(sDisk_trace))
                                    {
                                        char[] chNewLine = { '\n', '\r' };
                                        arrDisk_trace = sDisk_trace.Split(chNewLine, StringSplitOptions.RemoveEmptyEntries);

                                        if (arrDisk_trace != null && arrDisk_trace.Length >= 0)
                                        {
                                            foreach (string sLine in arrDisk_trace)
                                            {
                                                if (sLine.ToLowerInvariant().Contains("Invalid argument".ToLowerInvariant()))
                                                {
                                                    if (sLine.ToLowerInvariant().Contains("writing".ToLowerInvariant()) ||
                                                       sLine.ToLowerInvariant().Contains("reading".ToLowerInvariant()))
                                                    {
                                                        if (sLine.ToLowerInvariant().Contains("writing".ToLowerInvariant()))
                                                        {
                                                            sReason = "Reason: Failed to write on the target disk.";
                                                        }
                                                        else
                                                        {
                                                            sReason = "Reason: Failed to read the source disk.";
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: Disk_trace.txt" + ex.ToString());
                            }

                            // If no trace line matched, or the trace could not be read, a generic
                            // read/write reason is logged instead.
                            if (string.IsNullOrEmpty(sReason))
                            {
                                sReason = "Reason: A disk read / write error occurred.";
                            }
                            objUtil.Write_Log(sFilepath, "Disk Image Backup of " + strSourceDiveLetter + " " + (ishivvol ? "" : "drive") + " to " + strDestinationPath + " failed. " + sReason, Util.LogType.Error);
                        }

                        else
                        {
                            // bSuccess is never reset, so the final result reports success if at
                            // least one volume succeeded.
                            bSuccess = true;
                        }

                        Thread.Sleep(100);
                        // A termfile value of "3" means cancel. The check runs after each volume
                        // finishes, so a volume in progress completes first, and the break skips
                        // the progress update for that volume.
                        objUtil.ReadUTF8file(strLocalPath, termfile, ref strCancelFile);
                        if (strCancelFile.Trim() == "3")
                        {
                            bCancel = true;
                            break;
                        }

                        Thread.Sleep(100);
                        iCompletedFilesCount++;
                        iRemainingFilesCount--;
                        // Continuing the example, after the 500-sized volume, nCompletedSize is
                        // 500 and nTotalSize is 800 - 500 = 300, which the progress text shows
                        // formatted by FormatSizeDiskImg2Digit.
                        nCompletedSize += iSize;
                        nTotalSize = iTotalSize - nCompletedSize;
                        strDiskBackupProgresData = "Completed files:" + Convert.ToString(iCompletedFilesCount) + " (" + IDComponent.Utility.Util.FormatSizeDiskImg2Digit(nCompletedSize) + ")" + Environment.NewLine +
                                                "Remaining files:" + Convert.ToString(iRemainingFilesCount) + " (" + IDComponent.Utility.Util.FormatSizeDiskImg2Digit(nTotalSize) + ")";

                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\\\" + "diskprogfiles.txt", strDiskBackupProgresData);
                    }
                    catch (Exception ex)
                    {
                        // An exception while handling one volume is traced and the loop continues
                        // with the next volume, leaving the counters for this volume unchanged.
                        objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: ex3" + ex.ToString());
                    }
                }
                // ishivvol here holds the value set by the last entry processed, and that value
                // chooses between the DiskImageBackup and CyclicBackup operation types.
                IDComponent.TCPIP.Instance.SendMessage(new IDComponent.TCP.BackupRestoreResult(bSuccess, "", "", (ishivvol ? IDComponent.TCP.OpType.DiskImageBackup.ToString() : IDComponent.TCP.OpType.CyclicBackup.ToString()), false, false, strUserName, false)
                {
                    ProfileName = IDComponent.Utility.Util.GetCurrentProfilename()
                });

                // Whole days count into the hours. For example, 1 day 2:03:04 is stored as
                // "26:03:04".
                string tsv = string.Format("{0:00}:{1:00}:{2:00}",
                    (int)IDComponent.BackupRestore.DiskImageBackup.TotalTimeElapsed.TotalHours,
                    IDComponent.BackupRestore.DiskImageBackup.TotalTimeElapsed.Minutes,
                    IDComponent.BackupRestore.DiskImageBackup.TotalTimeElapsed.Seconds);
                // TotalTimeElapsed is read after every DoDiskImageBackup call has run, so it holds
                // whatever those calls added to it.
                objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", tsv, strUserName);

                // The admin status file receives "3" after a cancel and "1" otherwise, including
                // when some volumes failed.
                if (bCancel)
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                }
                else
                {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                }

                // The shared counters are zeroed again after the result has been sent and the time
                // stored.
                IDComponent.BackupRestore.DiskImageBackup.nCountValCompleted = 0;
                IDComponent.BackupRestore.DiskImageBackup.timeTaken = TimeSpan.Zero;
                IDComponent.BackupRestore.DiskImageBackup.tmEstimatedTimeLeft = TimeSpan.Zero;
                IDComponent.BackupRestore.DiskImageBackup.TotalTimeElapsed = TimeSpan.Zero;

                objUtil.Write_Trace("End of AdvMonitor.StartDiskImageBackup.");
                return bCancel;
            }
            catch (Exception ex)
            {
                // Only the message is traced here, and the method returns false without writing a
                // status or sending a result.
                objUtil.Write_Trace("Error in AdvMonitor.StartDiskImageBackup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends the current trace file's text to Disk_trace_r.txt before deleting it, so earlier
        /// traces are kept in that file rather than lost. sDisk_tracePath must end with a
        /// separator, because the file name is appended to it directly.
        /// </summary>
        private void DeleteDisk_traceFile(string sDisk_tracePath, string sDisk_traceFileName)
        {
            try
            {
                if (File.Exists(sDisk_tracePath + sDisk_traceFileName))
                {
                    objUtil.WriteFile_Append(sDisk_tracePath, "Disk_trace_r.txt", File.ReadAllText(sDisk_tracePath + sDisk_traceFileName), Encoding.UTF8);
                    Util.DeleteFileEx(sDisk_tracePath + sDisk_traceFileName);
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced, so a trace file that could not be moved stays in place
                // for the next scan.
                objUtil.Write_Trace("Error in AdvMonitor.DeleteDisk_traceFile: " + ex.ToString());
            }
        }
    }
}
