// Stand-in for UsnJournal.UsnProgram, which reads the NTFS change journal of the volumes. The journals are lines
// "<volume>=<journal id>,<next usn>" (volume: "C" for C:\ or C:, a mount point as it is) in the file named by
// STUB_USN_JOURNAL (edit a volume's usn to simulate changes, its id to simulate a recreated journal). The journal
// point of each snapshot is kept beside that file (.snap = this run, .last = the run before). Results go where the
// agent waits for them: EntireMachineBackup's isEmptyBackupSet / emptyBkpsetEvent and UsnStatus.txt in its
// enumeration folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IDComponent.BackupRestore;
using IDComponent.Utility;

namespace UsnJournal
{
    public static class UsnProgram
    {
        private static string Journal => Environment.GetEnvironmentVariable("STUB_USN_JOURNAL") ?? "";

        private static Dictionary<string, string> Read(string file) => !File.Exists(file) ? new Dictionary<string, string>()
            : File.ReadAllLines(file).Select(l => l.Split('=')).Where(f => f.Length == 2).ToDictionary(f => f[0].Trim().ToUpperInvariant(), f => f[1].Trim());

        private static string Letter(string volume) => volume.Trim().TrimEnd('\\', ':').ToUpperInvariant();

        private static void Trace(Util util, string text) => util?.Write_Trace("UsnProgram: " + text);

        /// <summary>True when a volume lacks a journal point or its journal id changed between the two points.</summary>
        private static bool Recreated(IEnumerable<string> letters, Dictionary<string, string> last, Dictionary<string, string> snap) =>
            letters.Any(l => !last.ContainsKey(l) || !snap.ContainsKey(l) || last[l].Split(',')[0] != snap[l].Split(',')[0]);

        /// <summary>Records the journal point of each volume of the '#'-separated list (the snapshot moment).</summary>
        public static void GetUsnInfoForNtFsVolumes(string volumes, Util util)
        {
            Dictionary<string, string> now = Read(Journal);
            var snap = volumes.Split('#').Where(v => v.Trim('\\').Length > 0 && !v.Contains("?")).Select(Letter).Distinct()
                .Where(now.ContainsKey).Select(l => l + "=" + now[l]).ToArray();
            if (File.Exists(Journal + ".snap"))
                File.Copy(Journal + ".snap", Journal + ".last", true);
            if (Journal.Length > 0)
                File.WriteAllLines(Journal + ".snap", snap);
            Trace(util, "journal points " + string.Join(" ", snap));
        }

        /// <summary>True when a volume has no earlier journal point or its journal was recreated since.</summary>
        public static bool CheckIfFullScanRequired(Dictionary<string, string> volumes, Util util, string username, bool isOnlineBackup)
        {
            bool full = Recreated(volumes.Keys.Select(Letter), Read(Journal + ".last"), Read(Journal + ".snap"));
            Trace(util, "full scan required: " + full);
            return full;
        }

        /// <summary>Reads the changes between the two journal points: any change makes the backup set non-empty.</summary>
        public static void GetJournalService(Dictionary<string, string> volumes, Util util, bool unused, string username, bool isOnlineBackup)
        {
            EntireMachineBackup emb = EntireMachineBackup.Instance;
            Dictionary<string, string> last = Read(Journal + ".last"), snap = Read(Journal + ".snap");
            var letters = volumes.Keys.Select(Letter).ToList();
            bool recreated = Recreated(letters, last, snap);
            bool changed = recreated || letters.Any(l => last[l] != snap[l]);
            if (changed)
                emb.isEmptyBackupSet = false;
            string folder = emb.EnumerationFolderPath;
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "UsnStatus.txt", recreated ? "fullscan" : "SUCCESS");
            Trace(util, "changes: " + changed + ", journal recreated: " + recreated);
            emb.emptyBkpsetEvent.Set();
        }
    }
}
