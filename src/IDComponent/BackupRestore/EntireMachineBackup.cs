using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace IDComponent.BackupRestore
{
    public enum EntireMachineBackupType { None, Initial, Incremental }

    public enum EnumerationStatus { NotEnumerated, Enumerated }

    public class EntireMachineBackupDriveInfo
    {
        public string Drive { get; set; }
        public EnumerationStatus EnumerationCompleteStatus { get; set; }
        public string SnapshotPath { get; set; }
        public long TotalFilesCount { get; set; }
    }

    /// <summary>
    /// The state of the machine backup (EMB) run: its files, type and drives. Per-user history (whether a machine
    /// backup was made, the number of the current backup in its set) is kept in EMBState.ini in the program folder.
    /// </summary>
    public class EntireMachineBackup
    {
        public static EntireMachineBackup Instance { get; } = new EntireMachineBackup();

        public string EMBdbPath, EMBdbZipPath, EMBStatusPath, EnumerationFolderPath;
        public EntireMachineBackupType OperationType;
        public bool EMBLocalBackupBlock, EMBBlockCurrentLocalBackup, isDiskInfoUpdateFailed, isEmptyBackupSet;
        /// <summary>Set by the journal reader once it knows whether the backup set is empty.</summary>
        public ManualResetEvent emptyBkpsetEvent = new ManualResetEvent(false);
        public List<XmlElement> diskXmlelement;
        public XmlDocument stateXmlreport;
        private readonly List<EntireMachineBackupDriveInfo> Drives = new List<EntireMachineBackupDriveInfo>();

        private static readonly string StateFile = System.IO.Path.GetDirectoryName(typeof(EntireMachineBackup).Assembly.Location).TrimEnd('/', '\\') + "/EMBState.ini";

        /// <summary>Starts a run: drives cleared, status files in the program folder's EMBEnumeration folder.</summary>
        public void Initialize(string applicationStartupPath)
        {
            EnumerationFolderPath = applicationStartupPath.TrimEnd('\\', '/') + "\\EMBEnumeration\\";
            Directory.CreateDirectory(EnumerationFolderPath);
            lock (Drives) Drives.Clear();
        }

        public void AddDrive(EntireMachineBackupDriveInfo drive)
        {
            lock (Drives) Drives.Add(drive);
        }

        /// <summary>1 when a machine backup of the user was made before (its set can take an incremental), else 0.</summary>
        public int GetBackupStatus(string username) => int.TryParse(Get(username + ".Status"), out int v) ? v : 0;

        public void SetBackupStatus(string username, bool status) => Set(username + ".Status", status ? "1" : "0");

        /// <summary>Backups in the user's current set: the number of the last one + 1, 0 when none.</summary>
        public int GetBackupCount(string username, bool isOnlineBackup) =>
            int.TryParse(Get(username + (isOnlineBackup ? ".Online" : ".Local")), out int v) ? v + 1 : 0;

        /// <summary>Numbers the current backup count (every caller restarts the set at 0 for a new full backup).</summary>
        public void SetBackupCountForCurrentBackup(string username, bool isOnlineBackup, int count, bool restart) =>
            Set(username + (isOnlineBackup ? ".Online" : ".Local"), count.ToString());

        private static Dictionary<string, string> Load() => !File.Exists(StateFile) ? new Dictionary<string, string>()
            : File.ReadAllLines(StateFile).Select(l => l.Split('=')).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1]);

        private static string Get(string key)
        {
            lock (StateFile) return Load().TryGetValue(key, out string v) ? v : null;
        }

        private static void Set(string key, string value)
        {
            lock (StateFile)
            {
                Dictionary<string, string> all = Load();
                all[key] = value;
                File.WriteAllLines(StateFile, all.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }
}
