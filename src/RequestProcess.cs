using System.Diagnostics;
using System.IO;
using System.Web;
using IDComponent.AppResource;
using IDComponent.Connect;
using IDComponent.Utility;

namespace BrimeRel.RemoteManage
{
    /// <summary>
    /// Requests the agent carries out for the desktop app. ReinstallDesktopApp asks the update server for the
    /// app's setup, downloads it into the data folder and starts it for the profile user.
    /// </summary>
    public class RequestProcess
    {
        private Util objUtil;
        private string LOCALPATH = string.Empty;
        private string EXEPATH = string.Empty;
        private string IBCOMMON = string.Empty;

        public RequestProcess(string localPath, string exePath, bool wss)
        {
            LOCALPATH = localPath;
            EXEPATH = exePath;
            objUtil = new Util(localPath, exePath);
            IBCOMMON = objUtil.IBCOMMON;
        }

        /// <summary>Starts the setup the server names (silent: /silent) with the profile user and the program folder; errors throw.</summary>
        public void ReinstallDesktopApp(string profileUser, bool silent)
        {
            string response, appName = Util.IsCoBrandProduct ? Util.ProductName.Replace(" ", "") : ResourceDictionary.Resources.GetResource(Util.IsThinClient ? "SAppNameThinClient" : "SAppName");
            bool proxy = objUtil.GetProxyStatus();
            HttpConnect objConnect = new HttpConnect(LOCALPATH, EXEPATH);
            objConnect.ExecutePost("www.vendor.example", "/vendor/app/getAppVersionAndSetup?", "appname=" + HttpUtility.UrlEncode(appName), proxy, "POST", out response);
            string setupName = Path.GetFileName(Util.GetJsonAttribValue("setupname", response));
            if (string.IsNullOrEmpty(setupName))
            {
                objUtil.Write_Software_Update_Trace("Update Software: the server names no setup: " + response);
                return;
            }
            string setupFile = LOCALPATH + IBCOMMON + "\\" + setupName;
            objConnect.DownloadFile("www.vendor.example", "/vendor/app/download/" + setupName, setupFile, proxy);
            objUtil.Write_Software_Update_Trace("Update Software: starting " + setupFile + " for " + profileUser);
            Process.Start(new ProcessStartInfo(setupFile, (silent ? "/silent " : "") + "/user=\"" + profileUser + "\" /dir=\"" + EXEPATH.TrimEnd('\\', '/') + "\"") { UseShellExecute = false });
        }
    }
}
