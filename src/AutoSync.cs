/*
 * Runs archive cleanup for one guid on the calling thread, first 20 seconds after the call and
 * then every 24 hours. The paths and application id are fixed when the object is constructed.
 */
using System;
using IDComponent.AppResource;
using IDComponent.Utility;
using IDComponent.Utility.AutoSync;
using System.Threading;

namespace BrimeRel
{
    public class AutoSync
    {
        #region Variables
        private Util objUtil = null;
        private string IBCOMMON = String.Empty;
        private string APPPATH = String.Empty;
        private string EXEPATH = String.Empty;
        private string GUID = String.Empty;
        private string APPLICATIONID = String.Empty;
        #endregion

        public AutoSync(string sAppPath, string sExePath)
        {
            APPPATH = sAppPath;
            EXEPATH = sExePath;
            IBCOMMON         = ResourceDictionary.Resources.GetResource("IBCOMMON");
            APPLICATIONID = ResourceDictionary.Resources.GetResource("Id");
            objUtil = new Util(APPPATH, EXEPATH);
        }

        /// <summary>
        /// Never returns true: the loop has no exit, so this call holds its thread indefinitely. It
        /// returns false only when an exception escapes, and that also stops all later cleanups.
        /// </summary>
        public bool StartAutoCleanup(string guid)
        {
            try
            {
                ArchiveCleanup objAC = new ArchiveCleanup(APPPATH, EXEPATH, APPLICATIONID);
                int msAutoCleanupSleepTime = 20000;
                while (true)
                {
                    Thread.Sleep(msAutoCleanupSleepTime);

                    objAC.AutoArchiveCleanup(guid);
                    //After the first iteration, sleep for 24 hours
                    msAutoCleanupSleepTime = 24 * 60 * 60 * 1000;
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in StartAutoCleanup + " + ex.Message);
                return false;
            }
        }
    }
}
