/*
 * Checks once a day for a newer release of the desktop application and reinstalls it when no
 * backup, restore or desktop app instance is running. Start arms a thread-pool timer whose first
 * tick comes after two minutes and then every 24 hours. Each tick runs AutoUpdateCall, which
 * honours the AutoUpdateStatus and VersionCheckDate settings and asks the update service through
 * CheckForNewVersion. It then waits in 15-minute steps for up to 20 hours for running work to
 * finish and calls UpdateApplication. Dispose, or Flush, stops the timer.
 */
using System;
using System.Linq;
using IDComponent.Utility;
using IDComponent.Connect;
using BrimeRel.RemoteManage;
using System.Net;
using System.Threading;
using IDComponent.TCP;
using System.Net.Security;
using System.Web;

namespace BrimeRel
{
    public class AutoUpdateManager : IDisposable
    {
        #region Variables

        private Util objUtil;
        private string LOCALPATH         = string.Empty;
        private string EXEPATH           = string.Empty;
        private string IBWINSERVERINI    = string.Empty;
        private string IBWINIDRIVEINI    = string.Empty;
        private string IBACKUPIDRIVE     = string.Empty;
        private string IBCOMMON          = string.Empty;
        private string OPENFILEPATH      = string.Empty;
        private string APPID             = string.Empty;
        string strUpdateLink             = string.Empty;
        private Timer timerAutoUpdateCheck;
        private const int initialDelay = 120000;
        /// <summary>
        /// 86,400,000 ms between timer ticks.
        /// </summary>
        private const int autoUpdateCheckInterval = 24 * 60 * 60 * 1000;//for every 24 Hours
        private bool isUpdateinProgress = false;
        private WebClient webClient;
        /// <summary>
        /// 72,000,000 ms is the longest AutoUpdateCall waits for running work before it abandons
        /// the update. The wait alone is shorter than the 24-hour tick period.
        /// </summary>
        private int cutOffTimeinMilliseconds= 20 * 60 * 60 * 1000;// 20 Hours..
        #endregion

        #region Constructors

        public AutoUpdateManager(string localpath, string exepath)
        {
            LOCALPATH = localpath;
            EXEPATH = exepath;
            objUtil = new Util(localpath, exepath);
            IBWINSERVERINI = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBWINSERVERINI");
            IBWINIDRIVEINI = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI");
            IBACKUPIDRIVE = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBACKUPIDRIVE");
            IBCOMMON = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBCOMMON");
            OPENFILEPATH = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("openfilepath");
            APPID = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("Id");
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// to Start the Auto Update Timer with a intital timer and AutoUpdate Check Interval
        /// </summary>
        public void Start()
        {
            TimerCallback timerCallback = new TimerCallback(AutoUpdate_TimerTick);
            // System.Threading.Timer runs AutoUpdate_TimerTick on a thread-pool thread, first
            // after 120,000 ms (two minutes) and then every 24 hours. The callback ignores the
            // state argument.
            timerAutoUpdateCheck = new Timer(timerCallback, string.Empty, initialDelay, autoUpdateCheckInterval);
        }

        /// <summary>
        /// to Do the Periodic Triggering of AutoUpdate
        /// </summary>
        /// <param name="state"></param>
        private void AutoUpdate_TimerTick(object state)
        {
            try
            {
                // AutoUpdateCall catches its own exceptions, so this catch is a second guard on
                // the thread-pool callback, where an unhandled exception would end the process.
                AutoUpdateCall();
                System.Threading.Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                objUtil.Write_Software_Update_Trace("Error in Preferences.timer_NotificMsg_Tick: " + ex.ToString());
            }
        }
       
        private void AutoUpdateCall()
        {
            try
            {
                // 900,000 ms wait between checks for running work.
                int sleepTimeout = 1000 * 60 * 15;// 15 Minutes
                int totaltimewaitedInMilliSeconds = 0;
                string strData = string.Empty;
                string exepath = string.Empty;
                string strSetupName = string.Empty;
                string strFilePath = string.Empty;

                bool isWaitNotified = true;
                // Only an explicit "0" disables automatic updates; a missing or empty setting
                // leaves them enabled.
                objUtil.ReadUserProfile(LOCALPATH + IBCOMMON + "\\", IBWINIDRIVEINI, IBACKUPIDRIVE, "AutoUpdateStatus", ref strData);
                if (!string.IsNullOrEmpty(strData) && (strData == "0"))
                    return;

                String strpreviousCheckDate = string.Empty;
                DateTime previousCheckDate = DateTime.Now;
                objUtil.ReadUserProfile(LOCALPATH + IBCOMMON + "\\", IBWINIDRIVEINI, IBACKUPIDRIVE, "VersionCheckDate", ref strpreviousCheckDate);
                if (!string.IsNullOrEmpty(strpreviousCheckDate))
                {
                    previousCheckDate = objUtil.GetDate(strpreviousCheckDate);
                }

                DateTime currentDateTime = objUtil.GetDate(objUtil.FormatDate());
                // Skips when the stored check date is today or later, so the server is asked at
                // most once per calendar day; a missing date lets the check run.
                // CheckForNewVersion stores today's date once the request returns, even when no
                // update follows.
                if (!string.IsNullOrEmpty(strpreviousCheckDate) && currentDateTime.Date <= previousCheckDate.Date)
                {
                    objUtil.Write_Software_Update_Trace(String.Format("Auto update software skipped: strpreviousCheckDate = {0} previousCheckDate = {1} currentDate = {2}", strpreviousCheckDate, previousCheckDate.Date.ToString(), currentDateTime.Date.ToString()));
                    return;
                }
                if (CheckForNewVersion(true, ref strSetupName))
                {
                    objUtil.Write_Software_Update_Trace("Update Software:A new version is available to download and update");
                    // Waits while a server-side backup or restore runs, id_win.exe is open, or a
                    // logged-in profile has a local backup running. The cutoff is checked before
                    // each sleep: after 80 sleeps the total reaches 72,000,000 ms, and the next
                    // pass returns without updating.
                    while (IDComponent.TCP.ServerOperationsManager.Instance.IsBackupRestoreRunning() || Util.IsExeRunning("id_win.exe",false) || IsLocalBackupRunningForProfiles())
                    {
                        //wait for 15 min if the Backup/Restore is running
                        if (isWaitNotified)
                        {
                            objUtil.Write_Software_Update_Trace("Update Software:Waiting for Backup To Complete/App to close");
                            isWaitNotified = false;
                        }

                        if (totaltimewaitedInMilliSeconds >= cutOffTimeinMilliseconds)
                        {
                            objUtil.Write_Software_Update_Trace("Cancelling the existing update as cutofftime reached");
                            return;
                        }
                        totaltimewaitedInMilliSeconds = totaltimewaitedInMilliSeconds + sleepTimeout;
                        System.Threading.Thread.Sleep(sleepTimeout);
                    }
                    // Reached once all three conditions read false on the same pass.
                    UpdateApplication();
                }
                else
                {
                    objUtil.Write_Software_Update_Trace("Update Software:No new version available.");
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Software_Update_Trace("Error in Preferences.AutoUpdateCall: " + ex.Message);
            }
        }

        /// <summary>
        /// to Check if Local Backup is running for profiles
        /// </summary>
        private bool IsLocalBackupRunningForProfiles()
        {
            try
            {
                // Returns true at the first profile found running a backup. Any exception during
                // the scan is logged and reported as false, which lets the update go ahead.
                var profileUsersLoggedIn = objUtil.GetLoggedInProfileUsers();
                foreach(var pair in profileUsersLoggedIn)
                {
                    if (Util.IsBackupRunning(pair.Value))
                    {
                        objUtil.Write_Software_Update_Trace("Backup running for " + pair.Key + "-" + pair.Value);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Software_Update_Trace("Exception occured:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// to Check For New Version
        /// </summary>
        /// <returns>true- if the New Version Available</returns>
        private bool CheckForNewVersion(bool IsAutoUpdateCall, ref string strSetupName)
        {
            try
            {
                #region Software udpate New Modification
                string appName = string.Empty, getAppversionResponse = string.Empty, serverAppVersion = string.Empty;
                bool bProxyState = objUtil.GetProxyStatus();
                HttpConnect objConnect = new HttpConnect(LOCALPATH, EXEPATH);

                // Name sent to the server: co-branded builds use the product name with spaces
                // removed ("My Product" becomes "MyProduct"). Other builds take the thin-client or
                // standard name from resources.
                if (IDComponent.Utility.Util.IsCoBrandProduct)
                {
                    appName = Util.ProductName.Replace(" ", "");
                }
                else
                {
                    if(IDComponent.Utility.Util.IsThinClient)
                    {
                        appName = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("SAppNameThinClient");
                    }
                    else
                    {
                        appName = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("SAppName");
                    }
                   
                }


                objConnect.ExecutePost("www.vendor.example", "/vendor/app/getAppVersionAndSetup?", "appname=" + System.Web.HttpUtility.UrlEncode(appName), bProxyState, "POST", out getAppversionResponse);
                getAppversionResponse = getAppversionResponse.Trim();
                objUtil.Write_Software_Update_Trace("CheckForNewVersion call: " + getAppversionResponse.Trim());
                // The check date is saved before the reply is examined, so a reply with no usable
                // version still counts as today's check.
                objUtil.WriteUserProfile(LOCALPATH + IBCOMMON, IBWINIDRIVEINI, IBACKUPIDRIVE, "VersionCheckDate", objUtil.FormatDate());
                strSetupName = Util.GetJsonAttribValue("setupname", getAppversionResponse);
                serverAppVersion = Util.GetJsonAttribValue("version", getAppversionResponse);
                // Error replies carry their text in the version attribute, so an empty value or
                // either of these two messages means there is no update.
                if (!string.IsNullOrEmpty(serverAppVersion.Trim()) && !serverAppVersion.ToLowerInvariant().Contains("enter application name") && !serverAppVersion.ToLowerInvariant().Contains("no application with the given name"))
                {
                    var localAppVersion = Util.GetAppVersion();
                    // A local version that is empty or ends in "00" never triggers an update.
                    if(string.IsNullOrEmpty(localAppVersion)||localAppVersion.EndsWith("00"))
                    {
                        return false;
                    }
                    // System.Version throws on malformed text such as "1.2.x"; the catch below
                    // turns that into false. Components are compared as numbers, so local 1.2.3
                    // against server 1.2.10 makes the method return true.
                    var localVersion = new Version(localAppVersion);
                    var serverVersion = new Version(serverAppVersion);
                    // Both branches apply the same test, so neither IsAutoUpdateCall nor
                    // co-branding changes the result: true only when the local version is lower
                    // than the server version.
                    if (!IsAutoUpdateCall || IDComponent.Utility.Util.IsCoBrandProduct)
                    {
                        if (localVersion.CompareTo(serverVersion) == -1) return true;

                    }
                    else if (localVersion.CompareTo(serverVersion) == -1) return true;

                }
                #endregion
            }
            catch (Exception ex)
            {
                objUtil.Write_Software_Update_Trace("Error in Preferences.CheckForUpdates: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// To Trigger Reinstall Software
        /// </summary>
        private void UpdateApplication()
        {
            try
            {
                objUtil.Write_Trace("Update Software:No backup/Restore running and application is closed");
                string sItemUser = string.Empty, sAppProfileUser = string.Empty, sWssEnabled = string.Empty;

                // UserName locates the per-user folder that holds the server ini read next;
                // AppProfileUser is the account passed to the reinstall.
                objUtil.ReadUserProfile(LOCALPATH + IBCOMMON + "\\", IBWINIDRIVEINI, IBACKUPIDRIVE, "UserName", ref sItemUser);
                objUtil.ReadUserProfile(LOCALPATH + IBCOMMON + "\\", IBWINIDRIVEINI, IBACKUPIDRIVE, "AppProfileUser", ref sAppProfileUser);
                objUtil.ReadUserProfile(LOCALPATH + IBCOMMON + "\\" + sItemUser + "\\", IBWINSERVERINI, IBACKUPIDRIVE, "WSSENABLED", ref sWssEnabled);

                // Only a WSSENABLED value of exactly "1" turns the flag on; any other or missing
                // value leaves it off.
                RequestProcess obj = new RequestProcess(LOCALPATH, EXEPATH, sWssEnabled == "1" ? true : false);
                obj.ReinstallDesktopApp(sAppProfileUser, true);
            }
            catch (Exception ex)
            {
                objUtil.Write_Software_Update_Trace("Error Ocuured while Updating Software : " + ex.Message);
            }
        }
        #endregion

        #region Disposal
        public void Dispose()
        {
            try
            {
                // Disposing the timer stops future ticks; it does not interrupt a tick that is
                // already running.
                if (timerAutoUpdateCheck != null)
                {
                    timerAutoUpdateCheck.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (objUtil != null)
                {
                    objUtil.Write_Trace("Unable to close Auto update Timer : " + ex.Message);
                }

            }
        }
        #endregion
        internal void Flush()
        {
            // Has the same effect as Dispose.
            Dispose();
        }
    }
}
