using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using IDComponent.AppResource;
using Microsoft.Win32;

namespace IDComponent.Utility
{
    /// <summary>
    /// Shared helpers of the agent: trace and session logs, files, ini profiles, mapped drives and processes.
    /// Paths are the data folder (APPDATA_PATH) and the program folder (EXEPATH), each ending with a separator.
    /// </summary>
    public partial class Util
    {
        public enum Operation { Backup, write, EMB }
        public enum LogType { Info = 0, Error = 2 }

        /// <summary>Network connections made by net use during this run.</summary>
        public static List<string> nUncPaths = new List<string>();

        private static readonly object fileLock = new object();

        public string APPDATA_PATH { get; }
        public string EXEPATH { get; }
        public string IBCOMMON { get; }

        /// <summary>The latest Util made, for traces of code that has none (the TCP sender).</summary>
        internal static Util Latest;

        public Util(string localPath, string exePath)
        {
            Latest = this;
            APPDATA_PATH = localPath;
            EXEPATH = exePath;
            IBCOMMON = ResourceDictionary.Resources.GetResource("IBCOMMON");
        }

        private string CommonPath(string file)
        {
            return Path.IsPathRooted(file) ? file : APPDATA_PATH + IBCOMMON + "\\" + file;
        }

        private static void Append(string path, string line)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(path.Substring(0, path.LastIndexOfAny(new[] { '\\', '/' })));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        #region Traces and logs
        public void Write_Trace(string message)
        {
            try { Append(CommonPath("Trace.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message); }
            catch { }
        }

        public void WriteTrace(string message)
        {
            Write_Trace(message);
        }

        public void Write_UITrace(string message)
        {
            try { Append(CommonPath("UITrace.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message); }
            catch { }
        }

        public void Write_Software_Update_Trace(string message)
        {
            try { Append(CommonPath("SoftwareUpdateTrace.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message); }
            catch { }
        }

        public void Write_SystemBkpRestrTrace(string message, Operation operation)
        {
            try { Append(CommonPath("SystemBkpTrace.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + operation + "] " + message); }
            catch { }
        }

        /// <summary>Adds a line to the session log: the header line as it is, others with time and level (0 info ... 2 error).</summary>
        public void Write_Log(string sessionFile, string message, int level)
        {
            try
            {
                Append(CommonPath(sessionFile), message == "[HEADER:]" ? "[HEADER:] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + level + "\t" + message);
            }
            catch (Exception ex)
            {
                Write_Trace("Util.Write_Log: " + ex.Message);
            }
        }

        public void Write_Log(string sessionFile, string message, LogType level)
        {
            Write_Log(sessionFile, message, (int)level);
        }

        public string FormatExceptionData(Exception ex)
        {
            return "Exception: " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace;
        }
        #endregion

        #region Files
        public void Read_File(string folder, string file, ref string content)
        {
            Read_File(folder, file, Encoding.Unicode, ref content);
        }

        /// <summary>Reads the whole file; a byte-order mark overrides the encoding. A missing file leaves content empty.</summary>
        public void Read_File(string folder, string file, Encoding encoding, ref string content)
        {
            content = string.Empty;
            string path = Path.IsPathRooted(file) ? file : folder + file;
            if (File.Exists(path))
                content = File.ReadAllText(path, encoding);
        }

        /// <summary>Reads the file as UTF-8 (or as its byte-order mark says); a missing or locked file gives an empty string.</summary>
        public void ReadUTF8file(string folder, string file, ref string content, long maxLength = -1)
        {
            content = string.Empty;
            try
            {
                string path = Path.IsPathRooted(file) ? file : folder + file;
                if (!File.Exists(path))
                    return;
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8, true))
                    content = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Write_Trace("Util.ReadUTF8file: " + ex.Message);
            }
        }

        public void WriteFile(string folder, string file, string content, Encoding encoding)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.IsPathRooted(file) ? file : folder + file, content, encoding);
            }
            catch (Exception ex)
            {
                Write_Trace("Util.WriteFile: " + ex.Message);
            }
        }

        /// <summary>Gives a new time-stamped name (no extension) for a session log or an image file.</summary>
        public static void CreateTimeStampFile(ref string fileName)
        {
            fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        }

        public static bool DeleteFileEx(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return false;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool DeleteBackupFile(string path)
        {
            return DeleteFileEx(path);
        }

        /// <summary>Deletes the file (every caller passes a file).</summary>
        public static bool Delete(bool isFolder, string path) => DeleteFileEx(path);

        public static bool FileExists_Long(string path)
        {
            return File.Exists(path);
        }

        public static bool DirectoryExists_Long(string path)
        {
            return Directory.Exists(path);
        }

        public static bool CreateDirStructure(string path)
        {
            try { Directory.CreateDirectory(path); return true; }
            catch { return false; }
        }

        /// <summary>True when a file can be created and deleted in the folder.</summary>
        public Task<bool> ChkforWriteAccess_Folder(string folder)
        {
            try
            {
                string probe = folder.TrimEnd('\\', '/') + "\\" + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Write_Trace("Util.ChkforWriteAccess_Folder: " + folder + ": " + ex.Message);
                return Task.FromResult(false);
            }
        }

        /// <summary>Free bytes on the drive (mount) that holds the path.</summary>
        public static ulong GetDriveFreeSpace(string path)
        {
            try { return (ulong)new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace; }
            catch { return 0; }
        }
        #endregion

        #region Ini profiles
        private static string IniPath(string folder, string iniFile)
        {
            return folder.TrimEnd('\\', '/') + "\\" + iniFile.TrimStart('\\', '/');
        }

        /// <summary>Reads key from [section] of the ini file in folder; value is empty when absent.</summary>
        public void ReadUserProfile(string folder, string iniFile, string section, string key, ref string value)
        {
            value = string.Empty;
            string path = IniPath(folder, iniFile);
            if (!File.Exists(path))
                return;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    value = line.Substring(key.Length + 1);
                    return;
                }
            }
        }

        /// <summary>Sets key in [section] of the ini file in folder, adding the section or key when absent.</summary>
        public void WriteUserProfile(string folder, string iniFile, string section, string key, string value)
        {
            lock (fileLock)
            {
                string path = IniPath(folder, iniFile);
                Directory.CreateDirectory(folder);
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                int start = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
                if (end < 0)
                    end = lines.Count;
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Trim().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                    lines[at] = key + "=" + value;
                else
                    lines.Insert(end, key + "=" + value);
                File.WriteAllLines(path, lines);
            }
        }

        /// <summary>Stores a value for the user in the server ini (IBWINSERVERINI) of the data folder.</summary>
        public void WriteUserServerProfile(string key, string value, string userName)
        {
            WriteUserProfile(APPDATA_PATH + IBCOMMON + "\\", ResourceDictionary.Resources.GetResource("IBWINSERVERINI"), userName, key, value);
        }
        #endregion

        #region Mapped drives
        /// <summary>
        /// Looks the share up in the map information file (MapIMinfo.txt: UNC path|drive letter|user|password per line).
        /// No file or no matching row gives an empty record.
        /// </summary>
        public MapDriveUNCInfo ReadMapInformation(string driveLetter, string uncPath, bool byDrive, bool decrypt)
        {
            string path = CommonPath("MapIMinfo.txt");
            if (!File.Exists(path))
                return new MapDriveUNCInfo();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('|');
                if (f.Length >= 4 && (byDrive ? string.Equals(f[1], driveLetter, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(f[0].TrimEnd('\\'), uncPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    return new MapDriveUNCInfo { UNCPath = f[0], DriveLetter = f[1], UserName = f[2], Password = f[3] };
            }
            return new MapDriveUNCInfo();
        }

        /// <summary>The shares of the map details file (MapIMDet.txt: remote path|user|password per line).</summary>
        public List<MapDetails> GetMapDriveDetails()
        {
            string path = CommonPath("MapIMDet.txt");
            if (!File.Exists(path))
                return new List<MapDetails>();
            return File.ReadAllLines(path).Select(l => l.Split('|')).Where(f => f.Length >= 3)
                .Select(f => new MapDetails { RemotePath = f[0], UserName = f[1], Password = f[2] }).ToList();
        }

        /// <summary>\\host\share becomes \\ip\share and the other way round; unresolved names stay as they are.</summary>
        public string ToggleIPAddressHostName(string uncPath)
        {
            try
            {
                string rest = uncPath.TrimStart('\\');
                int cut = rest.IndexOf('\\');
                string host = cut < 0 ? rest : rest.Substring(0, cut);
                string other = IPAddress.TryParse(host, out IPAddress ip) ? Dns.GetHostEntry(ip).HostName
                    : Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
                return @"\\" + other + (cut < 0 ? "" : rest.Substring(cut));
            }
            catch (Exception ex)
            {
                Write_Trace("Util.ToggleIPAddressHostName: " + ex.Message);
                return uncPath;
            }
        }

        /// <summary>
        /// Connects the share with net use on any free drive letter (every caller passes none). On success the
        /// connection (drive letter) is returned in connection; on failure the output lines go to errors.
        /// </summary>
        public bool CheckNetUseCommand(string uncPath, string userName, string password, ref List<string> errors, ref string connection, string driveLetter, bool persistent)
        {
            string output;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("net", "use * \"" + uncPath + "\" \"" + password + "\" /user:\"" + userName + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(output, @"\b([A-Z]:)");
                    if (p.ExitCode == 0)
                    {
                        connection = m.Success ? m.Groups[1].Value : string.Empty;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
            }
            if (!string.IsNullOrEmpty(password))
                output = output.Replace(password, "****");
            Write_Trace("Util.CheckNetUseCommand: net use " + uncPath + " as " + userName + " failed: " + output);
            errors.AddRange(output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return false;
        }

        public bool CheckNetUseCommand_upload(string uncPath, string userName, string password, ref List<string> errors, ref string connection, string driveLetter)
        {
            return CheckNetUseCommand(uncPath, userName, password, ref errors, ref connection, driveLetter, false);
        }

        /// <summary>The most telling net use error: a "System error" line first, else the first line.</summary>
        public string GetErrorByPriority(List<string> errors)
        {
            return errors.FirstOrDefault(e => e.IndexOf("System error", StringComparison.OrdinalIgnoreCase) >= 0) ?? errors.FirstOrDefault() ?? string.Empty;
        }
        #endregion

        #region Machine and processes
        /// <summary>True when a process of that program runs (a Mono program counts by its .exe); kill ends it.</summary>
        public static bool IsExeRunning(string exeName, bool kill)
        {
            string name = Path.GetFileNameWithoutExtension(exeName);
            bool found = false;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string cmdline = File.Exists("/proc/" + p.Id + "/cmdline") ? File.ReadAllText("/proc/" + p.Id + "/cmdline") : "";
                    if (!string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)
                        && cmdline.IndexOf(name + ".exe", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (p.Id == Process.GetCurrentProcess().Id)
                        continue;
                    found = true;
                    if (kill)
                        p.Kill();
                }
                catch { }
            }
            return found;
        }

        /// <summary>The desktop app's user name stored in the agent ini of the data folder.</summary>
        public static string CurrentUser(string appDataPath)
        {
            string user = string.Empty;
            new Util(appDataPath, "").ReadUserProfile(appDataPath + ResourceDictionary.Resources.GetResource("IBCOMMON") + "\\",
                ResourceDictionary.Resources.GetResource("IBWINIDRIVEINI"), ResourceDictionary.Resources.GetResource("ELMERAIDRIVE"), "UserName", ref user);
            return user;
        }

        /// <summary>The computer name the user's backups are stored under.</summary>
        public string GetCompName(string userName)
        {
            return Environment.MachineName;
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        public static string GetCurrentProfilename()
        {
            return Environment.UserName;
        }

        public static string StripSpecialChars(string text)
        {
            return new string(text.Where(char.IsLetterOrDigit).ToArray());
        }

        public static string GetAppVersion()
        {
            return (Assembly.GetEntryAssembly() ?? typeof(Util).Assembly).GetName().Version.ToString();
        }

        /// <summary>Bytes in the largest unit that keeps the number at or above 1 ("1.5 GB" with "0.##").</summary>
        private static string FormatBytes(long bytes, string format)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            int i = 0;
            double n = bytes;
            for (; n >= 1024 && i < units.Length - 1; i++)
                n /= 1024;
            return n.ToString(format, System.Globalization.CultureInfo.CurrentCulture) + " " + units[i];
        }

        public static object ReadFromRegistry(string hive, string key, string valueName)
        {
            try { return Registry.GetValue(hive + "\\" + key, valueName, null); }
            catch { return null; }
        }
        #endregion
    }
}
