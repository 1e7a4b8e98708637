using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>Machine backup, with the disk report built from the WMI stand-in's data.</summary>
    public class MachineBackupTests
    {
        private static Dictionary<string, object> Instance(string cls, string rel, params object[] kv)
        {
            var o = new Dictionary<string, object> { ["__CLASS"] = cls, ["__RELPATH"] = rel };
            for (int i = 0; i < kv.Length; i += 2)
                o[(string)kv[i]] = kv[i + 1];
            return o;
        }

        /// <summary>
        /// Creates vol2 if it is missing and returns its full path, so repeated calls give the same
        /// string.
        /// </summary>
        private static string Vol2(TestEnv env) => Directory.CreateDirectory(env.Data + "vol2").FullName;

        /// <summary>
        /// Part(0, 1) gives Win32_DiskPartition.DeviceID="Disk #0, Partition #1"; the drive links
        /// and the logical-disk links must use this exact string to match.
        /// </summary>
        private static string Part(int disk, int n) => "Win32_DiskPartition.DeviceID=\"Disk #" + disk + ", Partition #" + n + "\"";

        /// <summary>WMI data of a machine: OS version, disk 0 with its partitions (access path, MBR type or GPT GUID, boot).</summary>
        private static void Wmi(TestEnv env, string os, string partitionType, params (string path, object mbr, string gpt, bool boot)[] parts)
        {
            // Only Version differs between tests: 6.0 must be refused and 6.1 is read back as 6.1;
            // the other values are fixed.
            var d = new List<Dictionary<string, object>> {
                Instance("Win32_OperatingSystem", "Win32_OperatingSystem=@", "Version", os, "BuildNumber", "1", "BootDevice", "\\Device\\HarddiskVolume1", "Caption", "Windows",
                  "Name", "Windows", "OSArchitecture", "64-bit", "OSLanguage:uint32", 1033, "OSProductSuite:uint32", 256, "OSType:uint16", 18,
                  "PortableOperatingSystem", false, "Primary", true, "ProductType:uint32", 1, "Status", "OK") };
            Disk(d, 0, partitionType, parts);
            File.WriteAllText(env.Data + "wmi.json", JsonConvert.SerializeObject(d));
            Environment.SetEnvironmentVariable("STUB_WMI_DATA", env.Data + "wmi.json");
            // SystemDrive is set to /, the access path the tests give the boot volume.
            Environment.SetEnvironmentVariable("SystemDrive", "/");
        }

        /// <summary>A fixed disk with its partitions; disk 0 is the boot disk.</summary>
        private static void Disk(List<Dictionary<string, object>> d, int disk, string partitionType, params (string path, object mbr, string gpt, bool boot)[] parts)
        {
            string drive = "Win32_DiskDrive.DeviceID=\"PHYSICALDRIVE" + disk + "\"";
            // Every disk is 64000000000 bytes with 512-byte sectors.
            d.Add(Instance("Win32_DiskDrive", drive, "Index:uint32", disk, "MediaType", "Fixed hard disk media", "Size:uint64", 64000000000, "BytesPerSector:uint32", 512));
            d.Add(Instance("MSFT_Disk", "MSFT_Disk.Number=" + disk, "Number:uint32", disk, "BootFromDisk", disk == 0));
            // For partition n this adds a Win32 partition and an MSFT partition, both of 1000000 ×
            // (n + 1) bytes (n = 1 gives 2000000), plus the link from the drive; PartitionNumber
            // counts from 1 while Index counts from 0.
            for (int n = 0; n < parts.Length; n++)
            {
                var p = parts[n];
                d.Add(Instance("Win32_DiskPartition", Part(disk, n), "DiskIndex:uint32", disk, "Index:uint32", n, "Type", partitionType, "PrimaryPartition", true,
                    "Bootable", p.boot, "BootPartition", p.boot, "Size:uint64", 1000000 * (n + 1)));
                d.Add(Instance("Win32_DiskDriveToDiskPartition", "", "Antecedent", drive, "Dependent", Part(disk, n)));
                d.Add(Instance("MSFT_Partition", "MSFT_Partition.N=" + disk + "." + n, "DiskNumber:uint32", disk, "PartitionNumber:uint32", n + 1, "AccessPaths", new[] { p.path },
                    "MbrType:uint16", p.mbr, "GptType", p.gpt, "Size:uint64", 1000000 * (n + 1), "IsSystem", p.path.Contains("?"), "IsBoot", p.boot));
                // A path containing ? is a volume GUID path, which is also what marks IsSystem;
                // only other paths get a logical disk, its link to the partition and an MSFT
                // volume, each keyed by the path itself.
                if (!p.path.Contains("?"))
                {
                    string l = p.path;
                    d.Add(Instance("Win32_LogicalDisk", "Win32_LogicalDisk.DeviceID=\"" + l + "\"", "DeviceID", l, "Name", l, "FileSystem", "NTFS", "Size:uint64", 900000));
                    d.Add(Instance("Win32_LogicalDiskToPartition", "", "Antecedent", Part(disk, n), "Dependent", "Win32_LogicalDisk.DeviceID=\"" + l + "\""));
                    d.Add(Instance("MSFT_Volume", "MSFT_Volume.L=" + l, "DriveLetter", "", "Path", l, "FileSystem", "NTFS"));
                }
            }
        }

        private static void Add(TestEnv env, Action<List<Dictionary<string, object>>> add)
        {
            // Reads the file back as plain dictionaries, lets the caller append instances and
            // writes it again; type suffixes survive because they are part of the keys.
            var d = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(env.Data + "wmi.json"));
            add(d);
            File.WriteAllText(env.Data + "wmi.json", JsonConvert.SerializeObject(d));
        }

        /// <summary>
        /// Adds one Win32_EncryptableVolume for the volume, with no drive letter and
        /// ProtectionStatus 2.
        /// </summary>
        private static void Lock(TestEnv env, string volume) =>
            Add(env, d => d.Add(Instance("Win32_EncryptableVolume", "E=" + volume, "DriveLetter", null, "DeviceID", volume, "ProtectionStatus:uint32", 2)));

        private static string Run(TestEnv env, string user)
        {
            // Both services start as Stopped; the first test expects the backup to have set both
            // to Running in this file.
            File.WriteAllText(env.Data + "services.txt", "VSS=Stopped\nswprv=Stopped\n");
            Environment.SetEnvironmentVariable("STUB_SERVICES_FILE", env.Data + "services.txt");
            // The second request line joins the set name, a dash, the program folder without its
            // trailing backslash and the user, separated by backspace characters.
            env.Request("user", "IDMachineBkset\b-\b" + env.ExeFolder.TrimEnd('\\') + "\b" + user, "term.txt", "MachineBackup");
            // If the backup is still running after 90 seconds, 3 is written to the term file, the
            // stop value the other tests use, so Dispatch can return.
            using (new Timer(_ => File.WriteAllText(env.Data + "term.txt", "3"), null, 90000, Timeout.Infinite))
                env.Dispatch(env.Monitor());
            return env.Read("Trace.txt");
        }

        [Fact]
        public void MachineBackupReportsTheDiskStartsVssAndGoesIncrementalThroughTheNtfsReader()
        {
            using (TestEnv env = new TestEnv())
            {
                // A new user name on each run (u followed by eight hex digits) keeps its upload
                // folder apart from earlier runs.
                string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The NTFS reader's result file is removed so that the later SUCCESS check reads
                // only this run's output.
                File.Delete(env.ExeFolder + "EMBEnumeration/ntfsReaderProcessError.txt");
                // Two partitions of MBR type 7: the boot volume at / and vol2.
                Wmi(env, "10.0.19045", "Installable File System", ("/", 7, null, true), (Vol2(env), 7, null, false));
                string trace = Run(env, user);
                // The snapshot arguments list both volumes, each after a #.
                Assert.Contains("/skipdenied #/#" + Vol2(env) + " ", trace);
                Assert.Equal("1", env.Status);
                Assert.Equal("VSS=Running\nswprv=Running\n", File.ReadAllText(env.Data + "services.txt").Replace("\r", ""));
                XmlDocument state = new XmlDocument();
                state.Load(env.Common + "state.xml");
                Assert.Equal(System.Net.Dns.GetHostName(), state.DocumentElement.GetAttribute("ComputerName"));
                XmlElement disk = (XmlElement)state.GetElementsByTagName("Disk")[0];
                // Disk 0 must be reported as basic and MBR with two partitions, the first of them
                // NTFS.
                Assert.Equal("Basic|MBR|2|NTFS", disk.GetAttribute("DiskType") + "|" + disk.GetAttribute("PartitionType") + "|" + disk.ChildNodes.Count + "|" + ((XmlElement)disk.FirstChild).GetAttribute("FileSystem"));
                Assert.Contains("considered for Full backup", env.Read("SystemBkpTrace.txt"));

                // The second backup of a dedup user whose metadata DB is kept processes the drives through NtfsReaderSync.exe.
                Environment.SetEnvironmentVariable("BRIMEREL_DEDUP_USERS", user);
                // The kept metadata is a zip named IDMetadata.dat holding IDMetadata_db.dat,
                // placed in this host's machine backup folder under the user's upload folder.
                string host = System.Net.Dns.GetHostName(), folder = env.Common + user + "/IDACLUpload/" + Environment.MachineName + "/IDMachineBackup/" + host + "/";
                Directory.CreateDirectory(folder);
                File.WriteAllText(Directory.CreateDirectory(env.Data + "db").FullName + "/IDMetadata_db.dat", "db");
                ZipFile.CreateFromDirectory(env.Data + "db", folder + "IDMetadata.dat");
                Run(env, user);
                Assert.Equal("SUCCESS", File.ReadAllText(env.ExeFolder + "EMBEnumeration/ntfsReaderProcessError.txt"));
                Assert.Contains("ProcessDrivesForBitmapError Exited", env.Read("SystemBkpTrace.txt"));
                Environment.SetEnvironmentVariable("BRIMEREL_DEDUP_USERS", null);
            }
        }

        [Fact]
        public void FirstSnapshotFailureRetriesWithThePerVolumeListAndReportsGpt()
        {
            using (TestEnv env = new TestEnv())
            {
                // Two GPT partitions: one at a volume GUID path with no letter, and the boot
                // volume at /.
                Wmi(env, "10.0.19045", "GPT: Basic Data", ("\\\\?\\Volume{e1}\\", null, "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}", false),
                    ("/", null, "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}", true));
                string trace = Run(env, "gptuser");
                // The first snapshot names the GUID volume followed by the label System_e1, whose
                // suffix is the brace text e1, and then /.
                Assert.Contains("/skipdenied #\\\\?\\Volume{e1}\\;System_e1#/ ", trace);
                // The retry, logged as the second method, lists only / and takes its state file
                // from IBCommon under the data folder.
                Assert.Contains("second method cmdargs::/statefile=\"" + env.Data + "IBCommon\\state.xml\" /verbosity=3 /r /skipdenied #/ ", trace);
                Assert.Equal("1", env.Status);
                XmlElement disk = (XmlElement)new XmlDocument { InnerXml = File.ReadAllText(env.Common + "state.xml") }.GetElementsByTagName("Disk")[0];
                Assert.Equal("GPT", disk.GetAttribute("PartitionType"));
                // The GUID volume's partition must be reported with the name System_e1 and the
                // file system FAT32.
                Assert.Equal("System_e1|FAT32", ((XmlElement)disk.FirstChild).GetAttribute("PartitionName") + "|" + ((XmlElement)disk.FirstChild).GetAttribute("FileSystem"));
            }
        }

        [Fact]
        public void BitLockedVolumesAreSkippedAndALockedOsDriveStopsTheReport()
        {
            using (TestEnv env = new TestEnv())
            {
                Wmi(env, "6.1.7601", "Installable File System", ("/", 7, null, true), (Vol2(env), 7, null, false));
                // With vol2 locked, only / is left in the list, giving "#/".
                Lock(env, Vol2(env));
                string fallback = "", span = "";
                double version = 0;
                var list = new List<XmlElement>();
                Assert.Equal("#/", env.Monitor().getAllVolumes(ref list, new XmlDocument(), ref fallback, ref span, ref version));
                Assert.Equal(6.1, version);

                // A second disk whose first partition is locked: the first disk's element is still closed and reported.
                string vol3 = Directory.CreateDirectory(env.Data + "vol3").FullName, vol4 = Directory.CreateDirectory(env.Data + "vol4").FullName;
                Add(env, d => Disk(d, 1, "Installable File System", (vol3, 7, null, false), (vol4, 7, null, false)));
                Lock(env, vol3);
                list = new List<XmlElement>();
                env.Monitor().getAllVolumes(ref list, new XmlDocument(), ref fallback, ref span, ref version);
                // Both disks must still appear in the list, with indexes 0 and 1.
                Assert.Equal("0|1", string.Join("|", list.Where(e => e.Name == "Disk").Select(e => e.GetAttribute("Index"))));
                // With the OS volume locked, the result is empty and span is 2, while a spanned
                // volume in the next test gives 1.
                Lock(env, "/");
                fallback = "";
                Assert.Equal("", env.Monitor().getAllVolumes(ref list, new XmlDocument(), ref fallback, ref span, ref version));
                Assert.Equal("2", span);
            }
        }

        [Fact]
        public void DynamicDisksAreFoundAndASpannedVolumeStopsTheReport()
        {
            using (TestEnv env = new TestEnv())
            {
                // Two partitions of MBR type 66 with type Logical Disk Manager, both at /, which
                // is the layout the test name calls a spanned volume.
                Wmi(env, "10.0.19045", "Logical Disk Manager", ("/", 66, null, true), ("/", 66, null, false));
                AdvMonitor monitor = env.Monitor();
                // Disk 0, the only disk in the data, must be the one dynamic disk found.
                Assert.Equal(new[] { "0" }, monitor.GetDynamicDisks(monitor.GetDiskInformation()));
                string fallback = "", span = "";
                double version = 0;
                var list = new List<XmlElement>();
                Assert.Equal("", monitor.getAllVolumes(ref list, new XmlDocument(), ref fallback, ref span, ref version));
                Assert.Equal("1", span);
            }
        }

        [Fact]
        public void WindowsVistaIsRefused()
        {
            using (TestEnv env = new TestEnv())
            {
                // OS version 6.0.6002 with a single boot partition.
                Wmi(env, "6.0.6002", "Installable File System", ("/", 7, null, true));
                // Refused also where the dot groups digits (6.0 read as 60).
                System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    // The second request line for the user vista is passed straight to
                    // StartSystemBackup, which must return false.
                    Assert.False(env.Monitor().StartSystemBackup("IDMachineBkset\b-\b" + env.ExeFolder.TrimEnd('\\') + "\bvista", "term.txt", "admstatus.txt", "s.log"));
                }
                finally
                {
                    // The culture is restored in finally, so a failed assert does not leave de-DE
                    // on this thread for other tests.
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                Assert.Contains("Machine backup needs Windows 7 or later.", env.Read("s.log"));
                Assert.Equal("3", File.ReadAllText(env.ExeFolder + "globalpath.txt"));
            }
        }
    }
}
