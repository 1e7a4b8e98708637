/*
 * Backs up a list of SQL Server databases to a folder, reporting progress while it runs.
 * StartSQLBackup parses the '\b'-separated request and connects a UNC destination through
 * ConnectShare. It then checks the folder and starts one thread that backs up the databases in
 * order. The calling thread wakes every five seconds to report progress through
 * CalculateSQLBackupProgress and to read the term file. The worker thread and the poll share
 * nCompleted, which counts databases attempted, and bIsManualTermination, which stops the worker
 * before its next database. At the end, the elapsed time goes to the server profile and "1" or "3"
 * goes to the status file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IDComponent;
using IDComponent.Localization;
using IDComponent.TCP;
using IDComponent.Utility;
using SqlwrapperLib.DBOperations;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Backs up SQL Server databases, one .bak file each. cmdArgs: backup folder, '\b', the database names
        /// separated by ',', optional '\b' UNC share. "3" in termfile stops before the next database.
        /// Returns true only when the user stopped the backup.
        /// </summary>
        public bool StartSQLBackup(string cmdArgs, string termfile, string strAdmStatus, string sSessionFile)
        {
            try
            {
                // Empty fields are kept, so a request without the database field throws here, and
                // the outer catch returns false.
                string[] arrCmdArgs = cmdArgs.Split((char)8);
                string backuppath = arrCmdArgs[0];
                // Names are split on ',' and trimmed, e.g. "Sales, HR,," gives Sales and HR.
                string[] arrDatabases = arrCmdArgs[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToArray();
                // The third field names the share; without one, a UNC backup path is its own
                // share.
                string sUncPath = arrCmdArgs.Length > 2 ? arrCmdArgs[2] : backuppath.StartsWith(@"\\") ? backuppath : string.Empty;
                string sSessionFileName = sSessionFile, strAppUserName = string.Empty, strTermFileData = string.Empty;
                bool bIsManualTermination = false;
                int nCompleted = 0;

                objUtil.Write_Trace("StartSQLBackup - Parameters: backuppath: " + backuppath + " databases: " + arrCmdArgs[1] + " strUNCPath: " + sUncPath);
                // With no session file passed, a time-stamped name is made for this run.
                if (string.IsNullOrEmpty(sSessionFileName))
                {
                    Util.CreateTimeStampFile(ref sSessionFileName);
                }
                objUtil.Write_Log(sSessionFileName, "[HEADER:]", (int)OpType.Info);

                if (backuppath.StartsWith(@"\\"))
                {
                    string sMappedDriveConnection = string.Empty;
                    if (!ConnectShare(sUncPath, "SQL server backup", sSessionFileName, ref sMappedDriveConnection))
                        return false;
                    // Each connection is recorded once in Util.nUncPaths.
                    if (!Util.nUncPaths.Contains(sMappedDriveConnection))
                    {
                        Util.nUncPaths.Add(sMappedDriveConnection);
                    }
                    // The share part of the path is swapped for the connection ConnectShare
                    // returned, so the backups write through it.
                    backuppath = backuppath.Replace(sUncPath, sMappedDriveConnection);
                }
                // Exactly one trailing backslash, so each .bak name can be appended directly.
                backuppath = backuppath.TrimEnd('\\') + "\\";
                try
                {
                    Directory.CreateDirectory(backuppath);
                }
                catch (Exception ex)
                {
                    objUtil.Write_Log(sSessionFileName, "SQL server Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + backuppath + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + ex.Message, (int)OpType.Crit);
                    return false;
                }
                if (!objUtil.ChkforWriteAccess_Folder(backuppath).Result)
                {
                    objUtil.Write_Log(sSessionFileName, "SQL server Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + backuppath, (int)OpType.Crit);
                    // "1" in map_perm.txt marks a write-permission failure, apart from
                    // ConnectShare's "2" and "3".
                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "1");
                    return false;
                }

                // The application user name tags the progress messages and the elapsed-time
                // profile entry.
                objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + @"\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref strAppUserName);
                // Clears the previous run's progress so the UI starts empty.
                Util.DeleteFileEx(strLocalPath + IBCOMMON + @"\sqlbkpprogress_ui.txt");
                Stopwatch swStopWatch = Stopwatch.StartNew();

                // Each database is backed up in turn on its own thread; a failed one is logged and the next goes on.
                Thread bkpThread = new Thread(() =>
                {
                    // TakeWhile checks the stop flag before each database, so a stop never
                    // interrupts a backup that has started.
                    foreach (string sDatabase in arrDatabases.TakeWhile(d => !bIsManualTermination))
                    {
                        try
                        {
                            // Each database goes to <folder>\<name>.bak.
                            new DBBackup().BackupDatabase(sDatabase, backuppath + sDatabase + ".bak");
                            objUtil.Write_Log(sSessionFileName, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_SQL_COMPLETE"), sDatabase, backuppath), (int)OpType.Info1);
                        }
                        catch (Exception ex)
                        {
                            objUtil.Write_Log(sSessionFileName, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_SQL_FAIL"), sDatabase, ex.Message), (int)OpType.Crit);
                        }
                        // Failed databases count too, so progress reaches 100% when every database
                        // has been tried.
                        nCompleted++;
                    }
                });
                bkpThread.Name = "SQLBackupThread";
                bkpThread.Start();

                do
                {
                    // Sleeps first, so the first report comes after five seconds even if the
                    // backups finish sooner.
                    Thread.Sleep(5000);
                    CalculateSQLBackupProgress(strAppUserName, swStopWatch, nCompleted, arrDatabases.Length);
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref strTermFileData, -1);
                    if (strTermFileData.Trim() == "3")
                    {
                        bIsManualTermination = true;
                        // Breaks without waiting for the worker; the database being backed up
                        // completes on its own thread.
                        break;
                    }
                } while (bkpThread.IsAlive);
                // One more report after the loop, so the last state is sent even when the worker
                // ended between polls.
                CalculateSQLBackupProgress(strAppUserName, swStopWatch, nCompleted, arrDatabases.Length);

                objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", string.Format("{0:00}:{1:00}:{2:00}", (int)swStopWatch.Elapsed.TotalHours, swStopWatch.Elapsed.Minutes, swStopWatch.Elapsed.Seconds), strAppUserName);
                // Status "3" records a user stop and "1" a finished run, written as UTF-16.
                objUtil.WriteFile((strLocalPath + IBCOMMON + @"\"), strAdmStatus, bIsManualTermination ? "3" : "1", Encoding.Unicode);
                return bIsManualTermination;
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.StartSQLBackup: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sends the share of databases done as one progress item over TCP and writes it to sqlbkpprogress_ui.txt.
        /// </summary>
        private void CalculateSQLBackupProgress(string appUserName, Stopwatch swStopWatch, int nCompleted, int nTotal)
        {
            try
            {
                // No databases counts as done; otherwise integer division, e.g. 2 of 3 gives 66.
                int nPercent = nTotal == 0 ? 100 : nCompleted * 100 / nTotal;
                TimeSpan tsElapsed = swStopWatch.Elapsed, tsLeft = TimeSpan.FromSeconds(Convert.ToDouble(CalculateEstimatedTimeVMwareBkp(nPercent, tsElapsed)));
                // The time fields take only the hours part of the TimeSpan.
                string strXMLData = string.Format("<item desc=\"{0}\" totpers=\"{1}\" telapse=\"{2:00}:{3:00}:{4:00}\" tleft=\"{5:00}:{6:00}:{7:00}\" completedfiles=\"{8}\" remainingfiles=\"{9}\"/>", "SQLBkpProgress", nPercent,
                    tsElapsed.Hours, tsElapsed.Minutes, tsElapsed.Seconds, tsLeft.Hours, tsLeft.Minutes, tsLeft.Seconds, nCompleted, nTotal - nCompleted);
                // SQL progress travels as the CPPSyncWithoutBox type under the ONLINE_BACKUP
                // operation.
                TCPIP.Instance.SendMessage(new ProgressResponse("", ((int)ProgressType.CPPSyncWithoutBox).ToString() + "::" + strXMLData, OpType.ONLINE_BACKUP, appUserName));
                File.WriteAllText(strLocalPath + IBCOMMON + @"\sqlbkpprogress_ui.txt", strXMLData);
            }
            catch (Exception ex)
            {
                // Errors are only traced, so a failed report does not stop the backup.
                objUtil.Write_Trace("Error in AdvMonitor.CalculateSQLBackupProgress: " + ex.ToString());
            }
        }
    }
}
