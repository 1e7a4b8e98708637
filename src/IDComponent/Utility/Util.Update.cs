using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IDComponent.AppResource;

namespace IDComponent.Utility
{
    public partial class Util
    {
        /// <summary>The name the product is sold under (resource ProductName).</summary>
        public static string ProductName => ResourceDictionary.Resources.GetResource("ProductName");

        /// <summary>A product sold under another name than the app's own (SAppName) is a co-brand.</summary>
        public static bool IsCoBrandProduct => ProductName != "" && ProductName != ResourceDictionary.Resources.GetResource("SAppName");

        /// <summary>The thin-client build (resource ThinClient = 1).</summary>
        public static bool IsThinClient => ResourceDictionary.Resources.GetResource("ThinClient") == "1";

        /// <summary>True when the agent ini sets ProxyStatus=1: HTTP calls then go through the system proxy.</summary>
        public bool GetProxyStatus()
        {
            string status = string.Empty;
            ReadUserProfile(APPDATA_PATH + IBCOMMON + "\\", ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI"), ResourceDictionary.Resources.GetResource("IBACKUPIDRIVE"), "ProxyStatus", ref status);
            return status.Trim() == "1";
        }

        /// <summary>
        /// The profile user of the account logged in to the desktop app (AppProfileUser, else this session's user)
        /// with that account's folder (data/IBCOMMON/UserName/); empty when no account is logged in.
        /// </summary>
        public Dictionary<string, string> GetLoggedInProfileUsers()
        {
            string user = string.Empty, profile = string.Empty, ini = ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI"), section = ResourceDictionary.Resources.GetResource("IBACKUPIDRIVE");
            ReadUserProfile(APPDATA_PATH + IBCOMMON + "\\", ini, section, "UserName", ref user);
            ReadUserProfile(APPDATA_PATH + IBCOMMON + "\\", ini, section, "AppProfileUser", ref profile);
            Dictionary<string, string> users = new Dictionary<string, string>();
            if (user != "")
                users[profile != "" ? profile : Environment.UserName] = APPDATA_PATH + IBCOMMON + "\\" + user + "\\";
            return users;
        }

        /// <summary>True while the desktop app's backup for the account runs: it keeps BackupRunning.txt in the account folder.</summary>
        public static bool IsBackupRunning(string accountFolder)
        {
            return File.Exists(accountFolder + "BackupRunning.txt");
        }

        /// <summary>Now as the text dates are stored in (yyyy-MM-dd HH:mm:ss); GetDate reads it back.</summary>
        public string FormatDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public DateTime GetDate(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture);
        }
    }
}
