// Stand-in for BriveDor.DiskImageBackup.DiskBackup, the imaging engine that reads raw volumes and disks.
// Volume sizes come from this machine's mounts (DriveInfo), the OS drive from the SystemDrive setting, disks and
// partitions from the WMI stand-in's data; the command it prepares is for the stand-in DiskImageBackup.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace BriveDor.DiskImageBackup
{
    public class DiskBackup
    {
        public enum PartitionType { PARTITION_TYPE_MBR, PARTITION_TYPE_GPT, PARTITION_TYPE_UNKNOWN }
        public class VolumeInfo { public ulong Capacity; }
        public class PartitionInfo { public ulong NumberOfBlocks, BlockSize; }

        /// <summary>The folder the current image goes to.</summary>
        public static string DiskImageDestinationPath;

        public VolumeInfo GetVolumeInfo(string volume) => new VolumeInfo { Capacity = (ulong)new DriveInfo(volume).TotalSize };

        public string GetOSDrive() => Environment.GetEnvironmentVariable("SystemDrive") ?? string.Empty;

        private static IEnumerable<ManagementObject> Query(string wql) => new ManagementObjectSearcher(wql).Get().Cast<ManagementObject>();

        private static IEnumerable<ManagementObject> Partitions(string diskIndex) =>
            Query("select * from Win32_DiskPartition").Where(p => Convert.ToString(p["DiskIndex"]) == diskIndex.Trim());

        /// <summary>The partition that holds the volume (e.g. "C:"), or null.</summary>
        private static ManagementObject PartitionOf(string volume) => Query("select * from Win32_DiskPartition").FirstOrDefault(p =>
            Query(string.Format("associators of {{{0}}} where AssocClass = Win32_LogicalDiskToPartition", p.Path.RelativePath))
                .Any(v => string.Equals(Convert.ToString(v["DeviceID"]), volume.Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)));

        public string GetDiskIndex(string volume) => Convert.ToString(PartitionOf(volume)?["DiskIndex"]);

        public PartitionType GetDiskPartitionType(string volume)
        {
            ManagementObject partition = PartitionOf(volume);
            if (partition == null)
                return PartitionType.PARTITION_TYPE_UNKNOWN;
            return Convert.ToString(partition["Type"]).StartsWith("GPT") ? PartitionType.PARTITION_TYPE_GPT : PartitionType.PARTITION_TYPE_MBR;
        }

        public bool IsSingleSystemOSPartition() => Partitions(GetDiskIndex(GetOSDrive())).Count() == 1;

        public bool isBootablePartitionPresent(string diskIndex) => GetBootablePartitionInfo(diskIndex).Count > 0;

        public List<PartitionInfo> GetBootablePartitionInfo(string diskIndex) => Partitions(diskIndex).Where(p => p["BootPartition"] is bool b && b)
            .Select(p => new PartitionInfo { NumberOfBlocks = Convert.ToUInt64(p["NumberOfBlocks"]), BlockSize = Convert.ToUInt64(p["BlockSize"]) }).ToList();

        /// <summary>
        /// The imager's arguments: read the disk id (device, file or folder) into the image, dd style. An incremental run
        /// gives the image folder's backup count of the last run in previousDiskCount.
        /// </summary>
        public string PrepareDriveBackupCommand(string source, string imageFile, string diskId, string diskSize, bool isSystemImage, ref ulong previousDiskCount, bool incremental)
        {
            string ini = imageFile.Substring(0, imageFile.LastIndexOfAny(new[] { '\\', '/' }) + 1) + "Backup.ini";
            string count = File.Exists(ini) ? File.ReadAllLines(ini).FirstOrDefault(l => l.StartsWith("BackupCount=")) : null;
            previousDiskCount = incremental && count != null ? Convert.ToUInt64(count.Substring(12)) : 0;
            ulong size = string.IsNullOrEmpty(diskSize) ? GetVolumeInfo(source).Capacity : Convert.ToUInt64(diskSize);
            return "if=" + diskId + " of=" + imageFile + " bs=1048576 size=" + size + (incremental ? " incremental" : "");
        }
    }
}
