using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace IDComponent.Utility
{
    /// <summary>The disks of this machine and the volumes on them (WMI), for disk image backup and restore.</summary>
    public class RestoreUtil
    {
        public class DiskData
        {
            public string Index, MediaType;
        }

        /// <summary>For the user's profile; the machine's disks are the same for every user.</summary>
        public RestoreUtil(string userName, string profileName)
        {
        }

        private static IEnumerable<ManagementObject> Query(string wql) => new ManagementObjectSearcher(wql).Get().Cast<ManagementObject>();

        private static IEnumerable<ManagementObject> Associators(ManagementObject o, string assocClass) =>
            Query(string.Format("associators of {{{0}}} where AssocClass = {1}", o.Path.RelativePath, assocClass));

        /// <summary>The volumes (e.g. "C:") on the partitions of the disk with that index, in partition order.</summary>
        public List<string> GetVolumesOfDisk(string diskIndex) => Query("select * from Win32_DiskDrive")
            .Where(d => Convert.ToString(d["Index"]) == diskIndex.Trim())
            .SelectMany(d => Associators(d, "Win32_DiskDriveToDiskPartition"))
            .SelectMany(p => Associators(p, "Win32_LogicalDiskToPartition"))
            .Select(v => Convert.ToString(v["DeviceID"])).ToList();

        public List<string> GetVolumesOfDiskHDD(string diskIndex) => GetVolumesOfDisk(diskIndex);

        public IEnumerable<DiskData> GetDiskInformation() => Query("select * from Win32_DiskDrive")
            .Select(d => new DiskData { Index = Convert.ToString(d["Index"]), MediaType = Convert.ToString(d["MediaType"]) }).ToList();
    }
}
