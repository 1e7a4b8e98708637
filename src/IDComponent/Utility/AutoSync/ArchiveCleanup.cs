using System;
using System.IO;
using System.Linq;
using IDComponent.AppResource;

namespace IDComponent.Utility.AutoSync
{
    /// <summary>
    /// Archive cleanup: removes from this machine's backup copy (BackupLocation/guid/, each backup set folder
    /// under its full path without the colon) the files whose source file is gone. The rules are the agent
    /// ini's section named by the app id: ArchiveCleanup=1 turns it on, BackupSet (folders, '|' between),
    /// BackupLocation and ArchiveDays (days between cleanups, 30). LastArchiveCleanup keeps the last run.
    /// </summary>
    public class ArchiveCleanup
    {
        private readonly Util objUtil;
        private readonly string iniFolder, iniFile, section;

        public ArchiveCleanup(string appPath, string exePath, string appId)
        {
            objUtil = new Util(appPath, exePath);
            iniFolder = appPath + objUtil.IBCOMMON + "\\";
            iniFile = ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI");
            section = appId;
        }

        private string Rule(string key)
        {
            string value = string.Empty;
            objUtil.ReadUserProfile(iniFolder, iniFile, section, key, ref value);
            return value.Trim();
        }

        /// <summary>One cleanup run; errors are traced so the daily schedule goes on.</summary>
        public void AutoArchiveCleanup(string guid)
        {
            try
            {
                if (Rule("ArchiveCleanup") != "1")
                {
                    objUtil.Write_Trace("Archive cleanup: off");
                    return;
                }
                int days = int.TryParse(Rule("ArchiveDays"), out int d) ? d : 30;
                string last = Rule("LastArchiveCleanup"), root = Path.Combine(Rule("BackupLocation"), guid);
                if (last != "" && objUtil.GetDate(last).Date.AddDays(days) > DateTime.Now.Date)
                {
                    objUtil.Write_Trace("Archive cleanup: not due, last run " + last + ", every " + days + " days");
                    return;
                }
                var copies = (from source in Rule("BackupSet").Split('|').Select(s => s.Trim()).Where(s => s != "")
                              let copy = Path.Combine(root, source.Replace(":", "").TrimStart('\\', '/'))
                              where Directory.Exists(copy)
                              from file in Directory.GetFiles(copy, "*", SearchOption.AllDirectories)
                              select new { file, source = Path.Combine(source, file.Substring(copy.Length).TrimStart('\\', '/')) }).ToList();
                var gone = copies.Where(c => !File.Exists(c.source)).ToList();
                foreach (var c in gone)
                    objUtil.Write_Trace("Archive cleanup: " + (Util.DeleteFileEx(c.file) ? "removed " : "could not remove ") + c.file);
                objUtil.WriteUserProfile(iniFolder, iniFile, section, "LastArchiveCleanup", objUtil.FormatDate());
                objUtil.Write_Trace("Archive cleanup: " + gone.Count + " of " + copies.Count + " files in " + root + " removed, the rest kept");
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Archive cleanup: " + ex.Message);
            }
        }
    }
}
