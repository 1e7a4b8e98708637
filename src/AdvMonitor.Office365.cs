/*
 * Runs a Microsoft 365 mailbox backup job and reports its progress, and also holds WMI queries
 * about disks and the operating system. StartOffice365Backup parses the job arguments and, for a
 * UNC destination, reconnects the share through a mapped-drive record. When select-all is set, it
 * fetches the full mailbox list with an OAuth token. It then backs up each mailbox on a worker
 * thread while the calling thread polls progress and a terminate file every two seconds.
 * CalculateOffice365BackupProgress turns Office365Progress.txt into a percent through
 * CalculateBackupProgress and sends it over TCP and to a UI file. Each mailbox folder keeps a
 * backup.ini whose Count and Success keys decide whether the old backup set is deleted first.
 */
using IDComponent;
using IDComponent.Connect;
using IDComponent.Utility;
using System;
using System.Collections.Generic;
using System.Management;
using System.Xml;
using IDComponent.Localization;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Text;
using IDComponent.TCP;
using Newtonsoft.Json;

namespace BrimeRel {
    partial class AdvMonitor {

        /// <summary>
        /// Returns isAbrt. It is true only when the terminate file holds "3" after a mailbox
        /// finishes. It is false when the list is finished or a mailbox loop break occurs, and also
        /// on every early failure, so a false result alone does not tell success from failure. The
        /// session log, map_perm.txt and the strAdmStatus file carry the detail.
        /// </summary>
        public bool StartOffice365Backup(string sCmdArgs, String termfile, String strAdmStatus, String sSessionFile) {
            try {
                string appUserName = string.Empty;
                string strTenant = string.Empty;
                string username = string.Empty;
                string password = string.Empty;
                string backuppath = string.Empty;
                string sDomainName = string.Empty;
                string sFileName = string.Empty;
                string sMailboxDir = string.Empty;
                string strTermFlag = string.Empty;
                string errorlog = string.Empty;
                string mailboxlist = string.Empty;
                bool bsuccess = false;
                bool isAbrt = false;
                ulong uFreeSpace = 0;
                bool bStartNewSet = false;
                string strIniValue = string.Empty;
                string jobType = string.Empty;
                System.Diagnostics.Stopwatch stopWatch = null;
                int count = 0;
                string ownProfilePath = string.Empty;
                string newMapDrvUNCDir = string.Empty;
                office365lib.office365bkp objOffice365 = new office365lib.office365bkp();
                string[] partDelimiter = new string[] { "||" };
                // The command text has two parts separated by "||": job fields first, then the
                // selected mailboxes. RemoveEmptyEntries means an empty mailbox part leaves one
                // element, and arrCmdParams[1] then throws into the outer catch, which returns
                // false.
                string[] arrCmdParams = sCmdArgs.Split(partDelimiter, StringSplitOptions.RemoveEmptyEntries);
                char[] delimiter = new char[] { '\b' };
                // Fields are separated by the backspace character. StringSplitOptions.None keeps
                // empty fields in place, so the positions listed below stay fixed even when a
                // field is blank.
                string[] arrParamFields = arrCmdParams[0].Split(delimiter, StringSplitOptions.None);
                List<string> selectedMailboxList = arrCmdParams[1].Split(delimiter, StringSplitOptions.RemoveEmptyEntries).ToList();

                /*0 - OP Type
                 * 1 - User Name
                 * 2 - Password
                 * 3 - Destination Path
                 * 4 - Check all checkbox status
                 * 5 - Job Type
                 * 6 - Destination Drive Path
                 * */

                try {
                    // The assignments run in order inside one try. With too few fields, the ones
                    // already read keep their values, the rest stay empty, and the method goes on
                    // after tracing the error.
                    username = arrParamFields[1];
                    password = arrParamFields[2];
                    backuppath = arrParamFields[3];
                    mailboxlist = arrParamFields[4];
                    jobType = arrParamFields[5];
                    ownProfilePath = arrParamFields[6];
                }
                catch (Exception ex) {
                    objUtil.Write_Trace("Error in AdvMonitor.StartOffice365Backup: Taking arrCmdParams: " + ex.ToString());
                }

                if (objOffice365 == null) {
                    objUtil.Write_Trace("Error in AdvMonitor.StartOffice365Backup: Cannot initialize object.");
                    return false;
                }
                string session_file = string.Empty;
                // A caller that passes no session file gets a new timestamp file. The name is also
                // kept in strSessionFile so other members log to the same session.
                if (string.IsNullOrEmpty(sSessionFile)) {
                    Util.CreateTimeStampFile(ref session_file);
                }
                else {
                    session_file = sSessionFile;
                }

                this.strSessionFile = session_file;
                objUtil.Write_Log(session_file, "[HEADER:]", Util.LogType.Info);

                // Only a UNC destination goes through the mapped-drive lookup and the directory
                // and write-access checks below. A local path skips all of this.
                if (backuppath.StartsWith(@"\\")) {
					string backupDriveUNCName;
                    bool isMapInLatestFile = false, isMapInLegacyFile = false;
                    // ownProfilePath is the share root that the mapped-drive records are keyed by.
                    // The trailing backslash is removed so that it compares equal to the stored
                    // remote paths.
                    backupDriveUNCName = ownProfilePath.TrimEnd('\\');
                    MapDriveUNCInfo mapDrvInfo = objUtil.ReadMapInformation(string.Empty, backupDriveUNCName, false, false);

                    // A record stored under the IP form of a host is still found when the job
                    // names the host, and the reverse also holds, because the toggled form is
                    // looked up on a miss.
                    if (string.IsNullOrEmpty(mapDrvInfo.UNCPath))
                    {
                        //If the IP address to be changed to Host name and vice versa and check for the existence in the MappedDrives file.
                        string backupDriveUNCName_IPChange = objUtil.ToggleIPAddressHostName(backupDriveUNCName);//Few few if the IP address check fails then can identify the drive by hostname and vice versa
                        mapDrvInfo = objUtil.ReadMapInformation(string.Empty, backupDriveUNCName_IPChange, false, false);
                    }

                    // A record only counts as found when it has a drive letter. Otherwise the
                    // legacy MapDetails list below is searched instead.
                    if (mapDrvInfo != null && !string.IsNullOrEmpty(mapDrvInfo.DriveLetter)) {
                        isMapInLatestFile = true;
                        List<string> lstNetUseCmdOutput = new List<string>();

                        // Connects the share with the stored credentials. newMapDrvUNCDir receives
                        // the path to use from then on. On failure the prioritized net-use error
                        // is logged, map_perm.txt gets "3", and the job stops.
                        if (!objUtil.CheckNetUseCommand_upload(backupDriveUNCName, mapDrvInfo.UserName, mapDrvInfo.Password, ref lstNetUseCmdOutput, ref newMapDrvUNCDir, ""))
                        {
                            string errMessageNetUse = objUtil.GetErrorByPriority(lstNetUseCmdOutput);
                            string errMessageNetUse_partner = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Microsoft 365 backup", newMapDrvUNCDir) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + errMessageNetUse;
                            objUtil.Write_Trace(errMessageNetUse_partner + " Because of Net Use error.");
                            objUtil.Write_Log(session_file, errMessageNetUse_partner, Util.LogType.Error);
                            File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "3");
                            return false;
                        }

                        // Util.nUncPaths is a static list shared across the process, so the check
                        // keeps one entry per connection however many jobs use it.
                        if (!Util.nUncPaths.Contains(newMapDrvUNCDir))
                        {
                            objUtil.Write_Trace("(2)Adding new connection to list 'Util.nUncPath'. Connection:" + newMapDrvUNCDir);
                            Util.nUncPaths.Add(newMapDrvUNCDir);
                        }

                        // Swaps the share-root prefix for the connected path, keeping the
                        // sub-folder. With ownProfilePath R and backuppath R\M365, backuppath
                        // becomes newMapDrvUNCDir\M365\, always ending in one backslash.
                        backuppath = backuppath.Replace(ownProfilePath, newMapDrvUNCDir);
                        backuppath = backuppath.TrimEnd('\\') + "\\";                        
                    }

                    if (!isMapInLatestFile)
                    {
                        objUtil.Write_Trace("[StartOffice365Backup] : Did not find map data in First file. Trying in second file.");
                        // Each legacy entry is compared case-insensitively. When the paths differ,
                        // the toggled IP or host form of the job path is compared instead. The
                        // loop does not stop at the first match.
                        List<MapDetails> mappedDrives = objUtil.GetMapDriveDetails();
                        string ownpath = ownProfilePath.TrimEnd('\\');
                        foreach (MapDetails md in mappedDrives)
                        {
                            string IDPath = md.RemotePath;
                            IDPath = IDPath.TrimEnd('\\');
                            string ChangedIDPath = ownpath;
                            if (ChangedIDPath.ToLowerInvariant() != IDPath.ToLowerInvariant())
                            {
                                ChangedIDPath = objUtil.ToggleIPAddressHostName(ownpath);
                            }

                            if (ChangedIDPath.ToLowerInvariant() == IDPath.ToLowerInvariant())
                            {
                                isMapInLegacyFile = true;
                                List<string> lstNetUseCmdOutput = new List<string>();
                                // Uses CheckNetUseCommand with the legacy entry's credentials, not
                                // the _upload variant used for the first record file. Failure is
                                // handled the same way and writes "3" to map_perm.txt.
                                if (!objUtil.CheckNetUseCommand(ownpath, md.UserName, md.Password, ref lstNetUseCmdOutput, ref newMapDrvUNCDir, "", false))
                                {
                                    string errMessageNetUse = objUtil.GetErrorByPriority(lstNetUseCmdOutput);
                                    string errMessageNetUse_partner = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Microsoft 365 backup", newMapDrvUNCDir) + LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + errMessageNetUse;
                                    objUtil.Write_Trace(errMessageNetUse_partner + " Because of Net Use error.");
                                    objUtil.Write_Log(session_file, errMessageNetUse_partner, Util.LogType.Error);
                                    File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "3");
                                    return false;
                                }

                                backuppath = backuppath.Replace(ownProfilePath, newMapDrvUNCDir);
                                backuppath = backuppath.TrimEnd('\\') + "\\";                                
                            }
                        }
                    }

                    // Neither source had a record for the share, so no connection was attempted.
                    // map_perm.txt gets "2" in this case.
                    if (!isMapInLatestFile && !isMapInLegacyFile)
                    {
                        string errMessage = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "Microsoft 365 backup", ownProfilePath);
                        objUtil.Write_Trace(errMessage + " Because Mapped drive details file not found.");
                        objUtil.Write_Log(session_file, errMessage, Util.LogType.Error);
                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "2");
                        return false;
                    }

                    // Creation errors are reported with their exception message. The Exists check
                    // that follows covers a call that returns without error but leaves no
                    // directory.
                    if (!Directory.Exists(backuppath)) {
                        try {
                            Directory.CreateDirectory(backuppath);
                        }
                        catch (Exception e) {

                            objUtil.Write_Log(session_file, "Microsoft 365 Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR") + backuppath + "\\ " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + e.Message, Util.LogType.Error);
                            objUtil.Write_Trace("AdvMonitor.StartOffice365Backup - Error in CreateDirectory:  " + backuppath + " Reason: " + e.ToString());
                            return false;
                        }
                    }
                    if (!Directory.Exists(backuppath)) {
                        objUtil.Write_Log(session_file, "Microsoft 365 Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR_2") + backuppath, Util.LogType.Error);
                        objUtil.Write_Trace("AdvMonitor.StartOffice365Backup: Microsoft 365 Backup: Unable to create the directory: " + backuppath);
                        return false;
                    }
                    // .Result blocks until the asynchronous write-access check finishes. A denied
                    // folder writes "1" to map_perm.txt.
                    if (!objUtil.ChkforWriteAccess_Folder(backuppath).Result) {
                        objUtil.Write_Log(session_file, "Microsoft 365 Backup:" + LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_PERMISSION_DENIED") + backuppath, Util.LogType.Error);
                        objUtil.Write_Trace("AdvMonitor.StartOffice365Backup: Microsoft 365 Backup: Unable to continue backup. Reason: Permission denied to the path: " + backuppath);
                        File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + @"\map_perm.txt", "1");
                        return false;
                    }
                }
                // The password field must carry a "tenant=" prefix. The remainder is the tenant
                // used in the token URL. Any other value logs a sign-in failure and ends the job
                // before any mailbox is touched.
                if (password.StartsWith("tenant=")) {
                    password = password.Replace("tenant=", string.Empty);
                }
                else {
                    objUtil.Write_Log(session_file, LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_M365_LGNFAIL"), Util.LogType.Error);
                    return false;
                }
                strTenant = password;

                try {
                    // A missing identity client library stops the job. An exception from the check
                    // itself is only traced, and the job goes on.
                    if (!objUtil.CheckIdentityClientDLLExist()) {
                        objUtil.Write_Trace("AdvMonitor.StartOffice365Backup: Error in CheckIdentityClientDLLExist()");
                        return false;
                    }

                }
                catch (Exception ex) {
                    objUtil.Write_Trace("Error in AdvMonitor.StartOffice365Backup Check for IdentityClient: " + ex.ToString());
                }

                // The check-all field is trimmed and lowercased before Equals. It can only match
                // if Constants.SELECTALLTRUE is itself all lowercase.
                if (mailboxlist.Trim().ToLower().Equals(Constants.SELECTALLTRUE)) {
                    objUtil.Write_Trace("Office365Backup: Select all check box is checked. Getting mailbox list and do the backup of all mail boxes.");
                    List<string> mailBoxList = new List<string>();
                    mailBoxList = new List<string>();
                    // officecred2.txt is looked for in the folder of the running assembly and is
                    // passed to ListMailboxSMTP.
                    string office365json = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\officecred2.txt";
                    string response = String.Empty;
                    try {

                        HttpConnect httpConnect = new HttpConnect(objUtil.APPDATA_PATH, objUtil.EXEPATH);
                        // Requests an app-only OAuth 2.0 token with the client-credentials grant
                        // from the tenant's v2.0 token endpoint, with the Outlook default scope.
                        // The form body is URL-encoded.
                        bool retresp = httpConnect.HttpPost("login.microsoftonline.com", "/" + strTenant + "/oauth2/v2.0/token?", "grant_type=client_credentials&client_id=" + Constants.office365AppID + "&client_secret=" + Constants.office365ClientSecret + "&scope=https://outlook.office.com/.default", false, "https://", "POST", ref response, "application/x-www-form-urlencoded", true);
                        if (!retresp) {
                            objUtil.Write_Trace("");
                        }
                        // password now holds the access_token value from the JSON reply, or
                        // nothing if the call failed. An empty token is only traced, and the
                        // mailbox list is still requested.
                        password = Util.GetJsonAttribValue("access_token", response);

                    }
                    catch (Exception ex) {
                        objUtil.Write_Trace("StartOffice365Backup:selectAll exception in token generation:" + ex.Message);
                    }
                    if (string.IsNullOrEmpty(password)) {
                        objUtil.Write_Trace("StartOffice365Backup:selectAll token generation failed");
                    }
                    mailBoxList = objOffice365.ListMailboxSMTP(username, username, password, ref errorlog, office365json);

                    // A non-empty result replaces the mailboxes from the command line and is saved
                    // to Constants.ALLMAILBOXFILE, after the old copy is deleted. An empty result
                    // keeps the command-line selection.
                    if (mailBoxList.Count > 0) {
                        selectedMailboxList.Clear();
                        selectedMailboxList = mailBoxList;
                        Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\" + Constants.ALLMAILBOXFILE);
                        File.WriteAllLines(strLocalPath + IBCOMMON + "\\" + Constants.ALLMAILBOXFILE, mailBoxList);
                    }
                    else {
                        objUtil.Write_Trace("Office365Backup: Select all checked and cannot get mail box list. Error: " + errorlog);
                    }
                }
                try {
                    objUtil.ReadUserProfile(objUtil.APPDATA_PATH + IBCOMMON + @"\", IBWINIDRIVEINI, ELMERAIDRIVE, "UserName", ref appUserName);
                    // Both progress files are deleted so that a previous run's numbers are not
                    // reported. CalculateOffice365BackupProgress returns early while
                    // Office365Progress.txt is absent.
                    Util.DeleteFileEx(strLocalPath + IBCOMMON + @"\Office365Progress_ui.txt");
                    Util.DeleteFileEx(strLocalPath + IBCOMMON + @"\Office365Progress.txt");
                    stopWatch = new System.Diagnostics.Stopwatch();
                    stopWatch.Reset();
                    stopWatch.Start();

                }
                catch {

                }
                // totalMailBoxes is counted down as mailboxes finish and passed to progress as the
                // remaining count. The field totalMailBox keeps the starting count.
                int totalMailBoxes = selectedMailboxList.Count;
                int backedupMailBoxes = 0;
                IDComponent.TCP.ProgressType progressType = IDComponent.TCP.ProgressType.UPLOAD_PROGRESS;

                // The job type suffix picks the progress channel, ignoring case: "[Local]" gives
                // local copy, "[Express]" gives express backup, and anything else stays upload.
                if (jobType.ToLowerInvariant().EndsWith("[Local]".ToLowerInvariant())) {
                    progressType = IDComponent.TCP.ProgressType.LOCAL_COPY_PROGRESS;
                }
                else if (jobType.ToLowerInvariant().EndsWith("[Express]".ToLowerInvariant())) {
                    progressType = IDComponent.TCP.ProgressType.OFFICE_365_EXPRESS_BACKUP_PROGRESS;
                }
                totalMailBox = selectedMailboxList.Count;

                foreach (string sMailbox in selectedMailboxList) {
                    if (sMailbox.Contains("@")) {
                        sMailboxDir = sMailbox.Substring(0, sMailbox.IndexOf("@"));
                        sDomainName = sMailbox.Substring(sMailbox.IndexOf('@') + 1);
                        sFileName = sMailboxDir + ".ofl";
                    }
                    else {
                        sMailboxDir = sMailbox;
                        sFileName = sMailboxDir + ".ofl";
                        sDomainName = sMailbox;
                    }
                    try {
                        strIniValue = string.Empty;
                        // Count is read from this mailbox's backup.ini. A missing value, or one
                        // outside 1 to 14, starts a new set. For example, 15 starts over but 7
                        // keeps the set.
                        objUtil.ReadUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Count", ref strIniValue);
                        if (string.IsNullOrEmpty(strIniValue)) {
                            bStartNewSet = true;
                        }
                        else {
                            bStartNewSet = false;
                            // A non-numeric Count throws here. The empty catch below then skips
                            // the Success and file checks and the delete, so the existing set is
                            // kept.
                            count = Convert.ToInt32(strIniValue);
                            if (count <= 0 || count >= 15) {
                                bStartNewSet = true;
                            }
                        }

                        strIniValue = string.Empty;
                        objUtil.ReadUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", ref strIniValue);
                        // Only a Success value of "true" from the previous run can keep the set.
                        // An empty value, left when a run was interrupted, also starts over.
                        if (strIniValue.Trim().ToLowerInvariant() != "true") {
                            bStartNewSet = true;
                        }

                        if (!System.IO.File.Exists(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName)) {
                            bStartNewSet = true;
                        }
                        if (bStartNewSet) {
                            // Starting a new set deletes the mailbox folder's existing backup set
                            // before writing the new .ofl.
                            DeleteBackupsetfolder(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\");
                        }
                    }
                    catch {

                    }

                    // The folder is created again after a possible delete. A failure marks Success
                    // false and break ends the whole mailbox loop, not just this mailbox. The
                    // method then still writes "1" to strAdmStatus.
                    if (!Directory.Exists(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\")) {
                        try {
                            Directory.CreateDirectory(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\");
                        }
                        catch (Exception e) {
                            objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", "false");
                            objUtil.Write_Trace("Error in Office 365 backup - CreateDirectory: " + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + " Reason: " + e.Message);
                            objUtil.Write_Log(session_file, LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_ERR_CREATE_DIR_2") + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + " " + LocalizationResourceManager.GetLocalizedMessage("MSG_EMAIL_REASON") + e.Message, Util.LogType.Error);
                            break;
                        }
                    }


                    if (!Directory.Exists(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\")) {
                        objUtil.Write_Trace("Unable to create the directory - " + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + " Hence skip the backup.");
                        objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", "false");
                        break;
                    }

                    uFreeSpace = Util.GetDriveFreeSpace(backuppath);
                    objUtil.Write_Trace("Office 365 Backup. Free Space: " + uFreeSpace + " Path: " + backuppath);
                    // Free space is checked once per mailbox, against the value returned by
                    // Util.GetDriveFreeSpace. At or below 262144000, the mailbox is marked failed
                    // and the loop ends.
                    if (uFreeSpace <= 262144000) {
                        objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", "false");
                        objUtil.Write_Trace("Office 365 Backup: There is no enough space in the drive " + backuppath + " Free Space: " + uFreeSpace);
                        break;
                    }
                    objUtil.Write_Log(session_file, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_M365_START_OF"), sMailbox, (backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName)), 6);
                    objUtil.Write_Trace("Started Office 365 backup of Mailbox: '" + sMailbox + "' to '" + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName + "' ");
                    objUtil.Write_Trace("Parameters - Username: " + username + " Password: ***** MailBox: " + sMailbox + " Filename: " + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName);
                    // Success is cleared before the backup starts. If the process dies mid-run,
                    // the next run sees a value other than "true" and starts a new set.
                    objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", string.Empty);
                    // password holds the access token from the select-all step at this point; it
                    // is reset to the tenant value kept in strTenant so that every mailbox backup
                    // gets the same credential argument.
                    password = strTenant;
                    // The backup runs on its own thread so this thread can report progress and
                    // watch for cancel. bsuccess is shared with the thread and read after the
                    // polling loop.
                    Thread oBackupThread = new Thread(() =>
                    {
                        bsuccess = objOffice365.DobackupEWS(username, password, sMailbox, backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName);
                    });
                    oBackupThread.Name = "Office365BackupThread";
                    oBackupThread.Start();

                    // Polls every 2 seconds until the thread ends. A terminate flag of "3" leaves
                    // the loop at once without joining the thread.
                    do {
                        Thread.Sleep(2000);
                        CalculateOffice365BackupProgress(appUserName, stopWatch, backedupMailBoxes, totalMailBoxes, progressType);            // calculate and send backup progress
                        string strFlagValue = string.Empty;
                        objUtil.ReadUTF8file(strLocalPath, termfile, ref strFlagValue, -1L);
                        if (strFlagValue.Trim() == "3") {
                            objUtil.Write_Trace("Office365 backup cancelled by user.");
                            break;
                        }
                    } while (oBackupThread.IsAlive);

                    Thread.Sleep(500);
                    // One mailbox moves from remaining to done. Progress reports in the next
                    // iteration use these updated counts.
                    totalMailBoxes--;
                    backedupMailBoxes++;
                    // check for the creation of OFL file
                    if (bsuccess && File.Exists(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName)) {
                        objUtil.Write_Trace("Completed Office 365 backup of Mailbox: " + sMailbox + " File Name: " + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName);
                        objUtil.Write_Log(session_file, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_M365_COMPLETE"), sMailbox, (backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName)), 1);
                        objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", "true");
                    }
                    else {
                        string errordetails = string.Empty;
                        // office365Error.txt supplies the failure reason. Texts containing (401),
                        // (403) or (404) are replaced by a fixed message, checked in that order.
                        // Any other text is appended after "Reason: ".
                        if (File.Exists(strLocalPath + IBCOMMON + @"\office365Error.txt")) {
                            errordetails = File.ReadAllText(strLocalPath + IBCOMMON + @"\office365Error.txt");
                        }
                        if (!string.IsNullOrEmpty(errordetails)) {
                            if (errordetails.Contains("(401)")) {
                                errordetails = "\nReason: The remote server returned an error: (401) Unauthorized.";
                            }
                            else if (errordetails.Contains("(403)")) {
                                errordetails = "\nReason: The remote server returned an error: (403) Forbidden.";
                            }
                            else if (errordetails.Contains("(404)")) {
                                errordetails = "\nReason: The remote server returned an error: (404) Not Found.";
                            }
                            else {
                                errordetails = "\nReason: " + errordetails;
                            }
                        }
                        objUtil.Write_Trace("Office 365 Backup failed for - Mailbox: " + sMailbox + " File Name: " + backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\" + sFileName);
                        objUtil.Write_Log(session_file, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_M365_FAIL"), sMailbox, (backuppath + " " + errordetails)), Util.LogType.Error);
                        objUtil.WriteUserProfile(backuppath + "\\" + sDomainName + "\\" + sMailboxDir + "\\", "backup.ini", "Backup", "Success", "false");
                    }

                    // The flag is read again after each mailbox, so a cancel seen during polling,
                    // or one set just after it, ends the loop. isAbrt is set to true.
                    objUtil.ReadUTF8file(strLocalPath, termfile, ref strTermFlag, -1L);
                    if (strTermFlag.Trim() == "3") {
                        isAbrt = true;
                        break;
                    }

                }

                Thread.Sleep(1 * 500);
                // The elapsed time is formatted from total hours, minutes and seconds, so a run of
                // more than a day shows 24 hours or more.
                string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}", (int)stopWatch.Elapsed.TotalHours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds);
                // The elapsed time is stored for the app user under the DISKIMAGETIMEELAPSED key.
                objUtil.WriteUserServerProfile("DISKIMAGETIMEELAPSED", strElapsedTime, appUserName);
                if (isAbrt) {
                    // strAdmStatus receives "3" after a cancel and "1" otherwise, written as
                    // Unicode. It is written only when the loop is reached, not on the early
                    // returns.
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                }
                else {
                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                }

                return isAbrt;

            }
            catch (Exception ex) {
                // Any uncaught failure, such as missing command parts or a null stopwatch, is
                // traced with its message only and returns false. No status file is written.
                objUtil.Write_Trace("Error in StartOffice365Backup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Called every poll with the counts as they stand. It does nothing until
        /// Office365Progress.txt exists and is not empty, and every error is traced, never thrown.
        /// </summary>
        private void CalculateOffice365BackupProgress(string appUserName, Stopwatch swStopWatch, int backedupMailBoxes, int totalMailBoxes, ProgressType progressType) {
            try {
                string backedUpInfo = string.Empty;
                TimeSpan ts1 = TimeSpan.Zero, ts2 = TimeSpan.Zero;
                string networkMessage = string.Empty;
                OpType ptType = OpType.VMWARE_BACKUP_PROGRESS;

                try {
                    if (File.Exists(strLocalPath + IBCOMMON + @"\Office365Progress.txt")) {
                        // The whole file is read as one line of text. A read error is traced and
                        // leaves backedUpInfo empty, so the next check returns.
                        using (StreamReader sr = new StreamReader(strLocalPath + IBCOMMON + @"\Office365Progress.txt")) {
                            backedUpInfo = sr.ReadToEnd().Trim();
                        }
                    }
                    else {
                        return;
                    }
                }
                catch (Exception ex) {
                    objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
                }
                if (string.IsNullOrEmpty(backedUpInfo)) {
                    objUtil.Write_Trace("AdvMonitor.CalculateOffice365BackupProgress backedUpInfo is empty.");
                    return;
                }

                try {
                    // The expected text is "doneCount,perMailboxCount". With only one field,
                    // progressFields[1] throws into the catch below. Non-numeric fields are traced
                    // and skipped.
                    string[] progressFields = backedUpInfo.Split(new char[] { ',' });
                    int totalPercentValue = 0;
                    bool res1, res2;
                    int backedUpItemCount, eachMBFilesCount;
                    res1 = int.TryParse(progressFields[0], out backedUpItemCount);
                    res2 = int.TryParse(progressFields[1], out eachMBFilesCount);
                    if (res1 && res2)
                        totalPercentValue = CalculateBackupProgress(backedUpItemCount, eachMBFilesCount, totalMailBoxes);
                    else {
                        objUtil.Write_Trace("Error in parsing the data from progress file - CalculateOffice365BackupProgress:");
                        return;
                    }
                    // Calculate timestamp 
                    ts1 = swStopWatch.Elapsed;
                    // Uses the Hours component, which counts only up to 23, unlike the TotalHours
                    // form used for the final elapsed value.
                    string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}", ts1.Hours, ts1.Minutes, ts1.Seconds);
                    // CalculateEstimatedTimeVMwareBkp takes the percent and the elapsed time and
                    // returns a number of seconds, which is turned into a TimeSpan for the
                    // time-left field.
                    ts2 = TimeSpan.FromSeconds(Convert.ToDouble(CalculateEstimatedTimeVMwareBkp(totalPercentValue, ts1)));
                    string estimatedTime = String.Format("{0:00}:{1:00}:{2:00}", ts2.Hours, ts2.Minutes, ts2.Seconds);
                    // The message is an item element with the percent, the elapsed time, the time
                    // left, and the completed and remaining mailbox counts. The values are joined
                    // in as plain text.
                    networkMessage = "<item desc=\"" + "Office365 backup" + "\" fname=\"" + "NoName" + "\" totpers=\"" + totalPercentValue + "\" telapse=\"" + elapsedTime + "\" tleft=\"" + estimatedTime + "\" completedfiles=\"" + Convert.ToString(backedupMailBoxes) + "\" remainingfiles=\"" + Convert.ToString(totalMailBoxes) + "\"/>";
                    // The message is prefixed with the numeric progress type and "::" so the
                    // receiver can tell local, express and upload progress apart.
                    TCPIP.Instance.SendMessage(new ProgressResponse("", ((int)progressType).ToString() + "::" + networkMessage, ptType, appUserName));
                    // The same element is saved to Office365Progress_ui.txt. The main method
                    // deletes it before the run, so only current progress is kept there.
                    System.IO.File.WriteAllText(strLocalPath + IBCOMMON + @"\Office365Progress_ui.txt", networkMessage);
                }
                catch (Exception ex) {
                    objUtil.Write_Trace("Error in AdvMonitor.StartOffice365Backup - CalculateOffice365BackupProgress: " + ex.ToString());
                }
            }
            catch (Exception ex) {
                objUtil.Write_Trace("Error in AdvMonitor.StartOffice365Backup - CalculateOffice365BackupProgress: " + ex.ToString());
            }
        }


        /// <summary>
        /// The result is doneFileCount divided by (perMailboxFileCount × totalMailBoxes), scaled to a
        /// percent. For example, 30 done with 20 per mailbox and 3 mailboxes gives 30/60 = 50. A
        /// zero divisor in float gives infinity or NaN, and the conversion then throws, so 0 is
        /// returned.
        /// </summary>
        private int CalculateBackupProgress(int doneFileCount, int perMailboxFileCount, int totalMailBoxes) {
            try {
                // Convert.ToInt32 rounds to the nearest whole number, with ties going to the even
                // one. For example, 5 of 8 gives 62.5, which becomes 62. A done count above the
                // product gives a value over 100.
                return Convert.ToInt32((((float)doneFileCount / (float)(perMailboxFileCount * totalMailBoxes)) * 100));
            }
            catch (Exception ex) {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateBackupProgress: " + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Returns the Index of each Win32_DiskDrive whose MediaType equals "Fixed hard disk
        /// media", ignoring case. A drive with no MediaType gives an empty string and is skipped.
        /// On an error the disks collected so far are returned.
        /// </summary>
        public List<string> GetDiskInformation_old() {
            List<string> localDiskList = new List<string>();
            try {
                this.objUtil.Write_Trace("Entered into AdvMonitor.GetDiskInformation(): ");
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT Name, DeviceId, Size, Index, Model, MediaType FROM Win32_DiskDrive")) {
                    foreach (ManagementObject mo in mos.Get()) {
                        string index = Convert.ToString(mo["Index"]);
                        string mediaType = Convert.ToString(mo["MediaType"]);
                        string fixedHardDisk = "Fixed hard disk media";
                        if (mediaType.ToLower() == fixedHardDisk.ToLower()) {
                            localDiskList.Add(index);
                        }
                    }
                }
            }
            catch (Exception ex) {
                this.objUtil.Write_Trace("Error in AdvMonitor.GetDiskInformation(): " + ex.ToString());
            }
            return localDiskList;
        }

        /// <summary>
        /// Builds one OsInfo element per Win32_OperatingSystem instance and adds it to
        /// diskXmlelement. report only creates the elements and is not changed. Returns the parsed
        /// version, or 0.0 if nothing parses.
        /// </summary>
        public double GetOsVersion(List<XmlElement> diskXmlelement, XmlDocument report) {
            double osVersion = 0.0;
            try {
                objUtil.Write_Trace(" enetered GetOsVersion");
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_OperatingSystem")) {
                    foreach (ManagementObject mo in mos.Get()) {
                        object osInfo = mo.Properties["Version"].Value;
                        if (osInfo != null) {
                            string strOSInfo = osInfo.ToString();
                            this.objUtil.Write_Trace("AdvMonitor.GetOsVersion: os version is " + strOSInfo);
                            // The last dot-separated part is dropped before conversion, so
                            // "6.1.7601" becomes 6.1. When that text does not parse, the code
                            // falls back to the first two parts. The dot is read as the decimal
                            // point whatever the current culture.
                            string osString = strOSInfo.Substring(0, strOSInfo.LastIndexOf('.'));
                            try {
                                osVersion = Convert.ToDouble(osString, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex) {
                                this.objUtil.Write_Trace("error in converting the os version to double\n " + ex.ToString());
                                // The fallback takes the text up to the second dot. For
                                // "10.0.19045.1" that is "10.0", giving 10.0. An exception here
                                // goes to the outer catch.
                                int index = strOSInfo.IndexOf('.', strOSInfo.IndexOf('.') + 1);
                                osString = strOSInfo.Substring(0, index);
                                osVersion = Convert.ToDouble(osString, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        string BuildNumber = (string)mo.Properties["BuildNumber"].Value;
                        string BootDevice = (string)mo.Properties["BootDevice"].Value;
                       

                        string Caption = (string)mo.Properties["Caption"].Value;
                        string Name = (string)mo.Properties["Name"].Value;
                        string OSArchitecture = (string)mo.Properties["OSArchitecture"].Value;
                        // These casts throw if a property is null or of another type. The outer
                        // catch then ends the method, and that instance's element is not added.
                        uint OSLanguage = (uint)mo.Properties["OSLanguage"].Value;
                        uint OSProductSuite = (uint)mo.Properties["OSProductSuite"].Value;
                        ushort OSType = (ushort)mo.Properties["OSType"].Value;
                        bool PortableOperatingSystem = (bool)mo.Properties["PortableOperatingSystem"].Value;
                        bool Primary = (bool)mo.Properties["Primary"].Value;
                        uint ProductType = (uint)mo.Properties["ProductType"].Value;
                        string Status = (string)mo.Properties["Status"].Value;
                        XmlElement OSCaption = report.CreateElement("OsInfo");
                        OSCaption.SetAttribute("Caption", Caption);
                        OSCaption.SetAttribute("Version", osInfo.ToString());
                        OSCaption.SetAttribute("BuildNumber", BuildNumber);
                        OSCaption.SetAttribute("OSArchitecture", OSArchitecture);
                        OSCaption.SetAttribute("OSLanguage", OSLanguage.ToString());
                        OSCaption.SetAttribute("OSType", OSType.ToString());
                        OSCaption.SetAttribute("OSProductSuite", OSProductSuite.ToString());
                        OSCaption.SetAttribute("ProductType", ProductType.ToString());
                        OSCaption.SetAttribute("Primary", Primary.ToString());
                        OSCaption.SetAttribute("PortableOperatingSystem", PortableOperatingSystem.ToString());
                        OSCaption.SetAttribute("Status", Status);
                        OSCaption.SetAttribute("BootDevice", BootDevice);
                        diskXmlelement.Add(OSCaption);
                    }
                    this.objUtil.Write_Trace("  GetOsVersion successfully completed");
                    
                }
            }
            catch (Exception ex) {
                objUtil.Write_Trace("error in GetOsVersion" + ex.ToString());
            }
            return osVersion;
        }

        /// <summary>
        /// Returns "true" if the numbered disk is a boot disk, "false" if it is not, and an empty
        /// string for a non-numeric index or on an error.
        /// </summary>
        public string isbootFromdisk(string diskIndex)
        {
            string val = string.Empty;
            try
            {
                objUtil.Write_Trace("entered isbootFromdisk ");
                int diskNumber;
                // The index is parsed to an int before it is placed in the WQL text, so only a
                // number can reach the query.
                if (!int.TryParse(diskIndex, out diskNumber))
                {
                    objUtil.Write_Trace("error in isbootFromdisk: invalid disk index " + diskIndex);
                    return val;
                }
                // MSFT_Disk lives in the Windows Storage namespace. The filter asks for that disk
                // number only when it is marked as boot-from-disk.
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("Root\\Microsoft\\Windows\\Storage", "SELECT * FROM MSFT_Disk WHERE BootFromDisk = TRUE and Number = " + diskNumber.ToString()))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        string bootFromDisk = Convert.ToString(mo["BootFromDisk"]);
                        string number = Convert.ToString(mo["Number"]);
                        val = "true";
                    }
                    // Get() runs the query again. An empty result means the disk does not match,
                    // so "false" is returned.
                    if (mos.Get().Count == 0)
                    {
                        val = "false";
                    }
                   objUtil.Write_Trace("isbootFromdisk completed successfully");
                }
            }
            catch (Exception ex)
            {
                 objUtil.Write_Trace("error in isbootFromdisk" + ex.ToString());
            }
            return val;
        }
    }
}
