/*
 * Builds the disk and volume inventory for an entire-machine backup. WMI queries over
 * Win32_DiskDrive, their partitions and their logical disks produce one Disk XmlElement per
 * selected disk, with Partition children, and the drive roots found are joined into a
 * "#"-separated volume string. getAllVolumes chooses the path by OS version and by which disks are
 * dynamic, calls the dynamic or basic enumerators, and uses its spandisk argument to report when
 * the backup must be skipped. Drives in the BitLocker list are left out and appended to
 * BitlockedVolumes.txt beside the entry assembly. The class also checks and starts the VSS and
 * swprv services and deletes the backup's database, zip and ACL folder.
 */
namespace BrimeRel
{
    using IDComponent.BackupRestore;
    using IDComponent.Utility;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Text;
    using System.Xml;

    internal partial class AdvMonitor
    {
        /// <summary>
        /// Walks each physical disk whose WMI Index is in dynamicDisks and adds one Disk element
        /// with DiskType "Dynamic" to diskXmlelement; the elements are created from report but not
        /// attached to it. Returns the drive roots found, such as "#C:\#D:\", and appends the same
        /// text to fallbackvolumes. Sets isSpannedDisk when one drive letter appears on more than
        /// one partition. A BitLocker-listed OS drive sets isOsDriveLocked and returns empty at
        /// once, and whatever was already added to fallbackvolumes and diskXmlelement stays there.
        /// </summary>
        public string get_AllVolumes_for_dynamicDisk(List<string> dynamicDisks, ref List<XmlElement> diskXmlelement, XmlDocument report, ref bool isSpannedDisk, ref string fallbackvolumes, ref bool isOsDriveLocked)
        {

            string vols = string.Empty;
            try
            {
                // Both lookups run once per call and are reused for every partition; used space is
                // keyed by the lowercase first letter of the drive.
                Dictionary<string, string> drive_usedspaces = GetDrivesUsedSpace();
                List<string> driveReplacedWithBitLocked = getBitLockedDrives();
                // Shared across all dynamic disks in this call, so a letter repeated on any two
                // partitions counts as spanned, even when they are on different disks.
                List<string> partitionNameList = new List<string>();
                objUtil.Write_Trace("entered get_AllVolumes_for_dynamicDisk");
                // Compared with the WMI logical disk Name, which has the form "C:" without a
                // backslash.
                string OSdrive = System.Environment.GetEnvironmentVariable("SystemDrive");

                // Disk indexes that already have a Disk element; tnode is created only when a
                // partition's DiskIndex is not yet in this list.
                List<string> diskINDEXes = new List<string>();

                ManagementObjectSearcher myDrive = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                foreach (ManagementObject wmi_HD in myDrive.Get())
                {
                    // Stays "RAW" unless ListPartition replaces it. The value is copied into the
                    // PartitionType attribute of the Disk and of every Partition, and "MBR"
                    // decides how partition names are chosen below.
                    string diskpartition = "RAW";
                    uint driveIndex = (UInt32)wmi_HD.Properties["Index"].Value;
                    if (dynamicDisks.Contains(driveIndex.ToString()))
                    {
                        XmlElement tnode = null;
                        Hashtable partitionTypes = new Hashtable();
                        // Fills partitionTypes, which is read below only for disks whose layout is
                        // not "MBR".
                        ListPartition(Convert.ToInt32(driveIndex), ref diskpartition, ref partitionTypes);
                        // Returns the partitions of this one disk; the doubled braces make
                        // string.Format emit the literal braces WMI expects around the object
                        // path.
                        ManagementObjectSearcher wmi_PD = new ManagementObjectSearcher(string.Format("associators of {{{0}}} where AssocClass = Win32_DiskDriveToDiskPartition", wmi_HD.Path.RelativePath));
                        foreach (ManagementObject partition in wmi_PD.Get())
                        {
                            uint diskIndex = (UInt32)partition.Properties["DiskIndex"].Value;
                            uint partitionNumber = (UInt32)partition.Properties["Index"].Value;
                            // The WMI Index is zero-based. The one-based number is used only as
                            // the string key into partitionTypes, so Index 0 looks up "1".
                            partitionNumber = partitionNumber + 1;

                            bool isActive = (Boolean)partition.Properties["Bootable"].Value;
                            bool isPrimary = (Boolean)partition.Properties["BootPartition"].Value;
                            string isSystem_str = "";
                            string partName = "System";
                            string isBoot_str = "false";
                            string partType = (string)partition.Properties["Type"].Value;

                            // IsSystem is "true" only when both Bootable and BootPartition are
                            // true for this partition.
                            if ((isPrimary == true) && (isActive != false))
                                isSystem_str = "true";
                            else
                                isSystem_str = "false";

                            // A bootable MBR partition becomes "System_MBR" and any other MBR
                            // partition takes the WMI Type text. Other layouts take the name from
                            // partitionTypes, which gives null when the key is absent.
                            if ((isPrimary == true) && (isActive != false) && (diskpartition == "MBR"))
                            {
                                partName = "System_MBR";
                            }
                            else if (diskpartition == "MBR")
                            {
                                partName = partType;
                            }
                            else
                            {
                                partName = (string)partitionTypes[partitionNumber.ToString()];
                            }

                            UInt64 size = (UInt64)partition.Properties["Size"].Value;
                            // tnode is null until this point, so the first partition of a disk
                            // creates its Disk element and later partitions of the same disk reuse
                            // it.
                            if (!diskINDEXes.Contains(diskIndex.ToString()))
                            {
                                tnode = report.CreateElement("Disk");

                                tnode.SetAttribute("DiskType", "Dynamic");
                                tnode.SetAttribute("Index", diskIndex.ToString());
                                tnode.SetAttribute("PartitionType", diskpartition);
                                DiskInfo diskinfo = null;
                                // Size and sector size are added only when InternalDiskInfo has an
                                // entry for this index. BootFromdisk starts as "false" and is
                                // raised below if the OS drive is on this disk.
                                InternalDiskInfo.TryGetValue(diskIndex.ToString(), out diskinfo);
                                if (diskinfo != null)
                                {
                                    tnode.SetAttribute("BootFromdisk", "false");
                                    tnode.SetAttribute("Size", diskinfo.size);
                                    tnode.SetAttribute("physicalSectorSize", diskinfo.physicalSectorSize);
                                }
                                diskINDEXes.Add(diskIndex.ToString());

                            }

                            // Placeholder Partition built from the raw partition data. It is
                            // appended only when no logical disk is linked to the partition, so
                            // partitions without a drive letter still appear in the report.
                            XmlElement t = report.CreateElement("Partition");


                            // Numbers are positions within this Disk element, not WMI indexes.
                            // With one unlettered partition already appended, the next element
                            // gets 2.
                            int curr_num = tnode.ChildNodes.Count + 1;

                            t.SetAttribute("PartitionNumber", curr_num.ToString());
                            t.SetAttribute("Size", size.ToString());
                            t.SetAttribute("IsSystem", isSystem_str);
                            t.SetAttribute("IsBoot", isBoot_str);
                            t.SetAttribute("PartitionType", diskpartition);
                            t.SetAttribute("PartitionName", partName);

                            ManagementObjectSearcher wmi_PD_LD = new ManagementObjectSearcher(string.Format("associators of {{{0}}} where AssocClass = Win32_LogicalDiskToPartition", partition.Path.RelativePath));
                            // Get() runs here for the count and again for the loop; the count
                            // decides below whether the placeholder t is appended.
                            int logicaldiskcount = wmi_PD_LD.Get().Count;

                            foreach (ManagementObject logicalDisk in wmi_PD_LD.Get())
                            {
                                string driveName = Convert.ToString(logicalDisk.Properties["Name"].Value);
                                // Entries in the BitLocker list end in a backslash, so the name is
                                // compared as "C:\".
                                if (!driveReplacedWithBitLocked.Contains(driveName + "\\"))
                                {
                                    partName = driveName;

                                    if (!partitionNameList.Contains(driveName))
                                        partitionNameList.Add(driveName);
                                    else
                                    {
                                        // The flag is only recorded here; getAllVolumes acts on it
                                        // after the scan.
                                        isSpannedDisk = true;
                                    }
                                    isBoot_str = "false";
                                    if (driveName == OSdrive)
                                    {
                                        // IsBoot marks the partition that holds the SystemDrive
                                        // letter, while BootFromdisk marks its whole Disk element.
                                        isBoot_str = "true";
                                        tnode.SetAttribute("BootFromdisk", "true");
                                    }

                                    string fileSystem = Convert.ToString(logicalDisk.Properties["FileSystem"].Value);
                                    UInt64 fsize = Convert.ToUInt64(logicalDisk.Properties["Size"].Value);
                                    XmlElement tempnode = report.CreateElement("Partition");
                                    // Counted after any earlier letters of this partition were
                                    // appended, so each tempnode gets the next free number.
                                    int curr_num1 = tnode.ChildNodes.Count + 1;
                                    tempnode.SetAttribute("PartitionNumber", curr_num1.ToString());
                                    tempnode.SetAttribute("Size", fsize.ToString());
                                    tempnode.SetAttribute("IsSystem", isSystem_str);
                                    //For the condition where system drive ie C.. is not the active partition.
                                    if (isSystem_str.ToLower() == "true")
                                    {
                                        // Only the first logical disk of a system partition keeps
                                        // IsSystem "true"; any later logical disk on the same
                                        // partition gets "false".
                                        isSystem_str = "false";
                                    }
                                    // From here on partName is the drive root, such as "C:\", and
                                    // is used for PartitionName, the used-space key and both
                                    // volume strings.
                                    partName = partName + "\\";
                                    tempnode.SetAttribute("IsBoot", isBoot_str);
                                    tempnode.SetAttribute("PartitionType", diskpartition);
                                    tempnode.SetAttribute("PartitionName", partName);
                                    tempnode.SetAttribute("FileSystem", fileSystem);
                                    string used_space = null;
                                    // Substring(0, 1) of "c:\" gives "c". With no matching entry,
                                    // the UsedSpace attribute is left out.
                                    drive_usedspaces.TryGetValue(partName.ToLower().Substring(0, 1), out used_space);
                                    if (used_space != null)
                                    {
                                        tempnode.SetAttribute("UsedSpace", used_space);
                                    }
                                    // Each volume is prefixed with "#", so two volumes give
                                    // "#C:\#D:\"; the caller may add one more trailing backslash.
                                    vols = vols + "#" + partName;
                                    // fallbackvolumes is passed by reference and is never reset
                                    // here, so it keeps growing across every enumerator the caller
                                    // runs.
                                    fallbackvolumes = fallbackvolumes + "#" + partName;
                                    tnode.AppendChild(tempnode);
                                }
                                else
                                {
                                    objUtil.Write_Trace(driveName + "is a bit locked drive , skipping the backup for this drive");
                                    // Here the OS drive check comes before the file write, so a
                                    // locked OS drive is not recorded in BitlockedVolumes.txt.
                                    if (driveName == OSdrive)
                                    {
                                        objUtil.Write_Trace("Os drive is a bit locked, skipping the backup ");
                                        isOsDriveLocked = true;
                                        // Ends the whole scan; no element is added to
                                        // diskXmlelement for the current disk.
                                        return String.Empty;
                                    }
                                    try
                                    {
                                        // Opens or creates the file next to the entry assembly in
                                        // append mode and writes one UTF-16 line per locked drive.
                                        // Any I/O error is swallowed so the scan continues.
                                        using (FileStream fs3 = File.Open(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\BitlockedVolumes.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                                        using (StreamWriter writer3 = new StreamWriter(fs3, Encoding.Unicode))
                                        {
                                            writer3.WriteLine(driveName + "\\");
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }


                            // Only unlettered partitions keep their placeholder; lettered ones are
                            // represented by the tempnode elements instead.
                            if (logicaldiskcount == 0)
                                tnode.AppendChild(t);
                        }

                        // Added once per matching physical disk, after all of its partitions.
                        diskXmlelement.Add(tnode);
                    }
                }
                objUtil.Write_Trace("get_AllVolumes_for_dynamicDisk completed successfully");
            }
            catch (Exception e)
            {
                // On any exception the method returns the volumes gathered up to that point
                // instead of an empty string.
                objUtil.Write_Trace("error in get_AllVolumes_for_dynamicDisk " + e.ToString());
            }
            return vols;
        }

        /// <summary>
        /// Entry point for volume discovery. It returns the "#"-joined volume string and passes the
        /// detected OS version back through version_os. spandisk is set to "2" when the OS drive is
        /// BitLocker-listed and to "1" when a dynamic volume spans partitions; in both cases the
        /// result is empty. Versions below 6.1 give an empty result without any disk enumeration.
        /// </summary>
        public string getAllVolumes(ref List<XmlElement> diskXmlelement, XmlDocument report, ref string fallbackvolumes, ref string spandisk, ref double version_os)
        {
            string vols = string.Empty;
            try
            {
                bool isOsDriveLocked = false;
                objUtil.Write_Trace("entered getAllVolumes new");
                // GetOsVersion receives diskXmlelement and report. A result of 0.0 starts the
                // registry fallback below.
                double version = GetOsVersion(diskXmlelement, report);

                objUtil.Write_Trace("os version is " + version.ToString());
                // Sometimes, GetOsVersion will return 0.0 version - using CurrentMajorVersionNumber is a fallback.
                try
                {
                    if (version == 0.0)
                    {
                        objUtil.Write_Trace("AvdMonitor.getAllVolumes: version = 0.0");
                        // means there was some exception - but de to the fallback we continue.
                        Object objValue = null;
                        string minorVersionvalue = string.Empty;


                        objValue = Util.ReadFromRegistry("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                        if (objValue != null)
                        {
                            version = Convert.ToDouble(objValue.ToString());
                        }

                        // Added Minor Version Number.
                        objValue = Util.ReadFromRegistry("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber");
                        if (objValue != null)
                        {
                            minorVersionvalue = objValue.ToString();
                            // The minor number is added as tenths, so major 6 with minor 3 gives
                            // 6.3, and major 10 with minor 0 gives 10.0.
                            version += Convert.ToDouble(minorVersionvalue) / 10;
                        }

                        objUtil.Write_Trace("AvdMonitor.getAllVolumes: After reading registry. version = " + Convert.ToString(version));
                    }
                }
                catch (Exception e)
                {
                    // A failure here leaves version at whatever was computed so far. If that is
                    // still 0.0, the 6.1 check below fails.
                    objUtil.Write_Trace("Error in AvdMonitor.getAllVolumes: version = 0.0" + e.ToString());
                }

                version_os = version;

                // 6.1 is the lowest version accepted; anything lower skips all disk enumeration.
                if (version >= 6.1)
                {
                    List<string> internalDisks = GetDiskInformation();

                    List<string> dynamicDisks = GetDynamicDisks(internalDisks);

                    if (dynamicDisks.Count == 0)
                    {
                        // Basic disks are tried first through getAllPartitions_wmi. The fallback
                        // enumerator runs only when that call returned nothing.
                        vols = getAllPartitions_wmi(internalDisks, ref diskXmlelement, report, ref fallbackvolumes, ref isOsDriveLocked);
                        if (string.IsNullOrEmpty(vols))
                        {
                            vols = vols + get_AllVolumes_basicDisk_fallback(internalDisks, ref diskXmlelement, report, ref fallbackvolumes, ref isOsDriveLocked);
                            if (vols.Length > 0)
                            {
                                // The trailing backslash is added only on the fallback path, so
                                // "#C:\" becomes "#C:\\". The same is done to fallbackvolumes when
                                // it is not empty.
                                vols = vols + "\\";
                            }
                            if (fallbackvolumes.Length > 0)
                            {
                                fallbackvolumes = fallbackvolumes + "\\";
                            }
                        }
                        // Checked after enumeration, so volumes collected before the locked OS
                        // drive was found are dropped from the result.
                        if (isOsDriveLocked)
                        {
                            spandisk = "2";
                            return string.Empty;
                        }
                    }
                    else if (dynamicDisks.Count > 0)
                    {
                        objUtil.Write_Trace("entered dynamicDisk count :{0} " + dynamicDisks.Count);

                        foreach (string dynamicDisk in dynamicDisks)
                        {
                            // Dynamic disks are removed so the basic enumeration that follows does
                            // not describe them a second time.
                            internalDisks.Remove(dynamicDisk);
                        }

                        bool isSpannedDisk = false;
                        // Dynamic disks are enumerated first, so their volumes come first in vols
                        // and their Disk elements come first in diskXmlelement.
                        vols = get_AllVolumes_for_dynamicDisk(dynamicDisks, ref diskXmlelement, report, ref isSpannedDisk, ref fallbackvolumes, ref isOsDriveLocked);


                        // When both flags are set, the locked-OS check wins over the spanned check
                        // and spandisk becomes "2".
                        if (isOsDriveLocked)
                        {
                            spandisk = "2";
                            return string.Empty;
                        }
                        if (isSpannedDisk)
                        {
                            objUtil.Write_Trace("skipping the backUp  for spanned dynamic disk" + dynamicDisks.Count);
                            spandisk = "1";
                            return string.Empty;
                        }
                        objUtil.Write_Trace("dynamic volumes are " + vols);
                        if (internalDisks.Count > 0)
                        {
                            // The remaining basic disks use the same order as the no-dynamic case:
                            // getAllPartitions_wmi first, then the fallback. Their volumes are
                            // appended after the dynamic ones.
                            string allvolumes = getAllPartitions_wmi(internalDisks, ref diskXmlelement, report, ref fallbackvolumes, ref isOsDriveLocked);
                            if (string.IsNullOrEmpty(allvolumes))
                            {
                                allvolumes = allvolumes + get_AllVolumes_basicDisk_fallback(internalDisks, ref diskXmlelement, report, ref fallbackvolumes, ref isOsDriveLocked);
                                if (allvolumes.Length > 0)
                                {
                                    allvolumes = allvolumes + "\\";
                                }
                                if (fallbackvolumes.Length > 0)
                                {
                                    fallbackvolumes = fallbackvolumes + "\\";
                                }
                            }
                            vols = vols + allvolumes;
                            // Checked again because the basic enumeration may also meet the locked
                            // OS drive.
                            if (isOsDriveLocked)
                            {
                                spandisk = "2";
                                return string.Empty;
                            }
                            objUtil.Write_Trace("dynamic volumes + basic volumes are " + vols);
                        }
                        else
                        {
                            // When only dynamic disks exist, the result gets the trailing
                            // backslash whenever it is not empty.
                            if (vols.Length > 0)
                            {
                                vols = vols + "\\";
                            }
                            if (fallbackvolumes.Length > 0)
                            {
                                fallbackvolumes = fallbackvolumes + "\\";
                            }
                        }

                    }
                }
                else
                {
                    objUtil.Write_Trace("brivedor Entire Machine Backup is not supported for operating system version => " + version.ToString());
                }

                objUtil.Write_Trace(" getAllVolumes successfully completed");
            }
            catch (Exception e)
            {
                objUtil.Write_Trace("error in getAllVolumes " + e.ToString());
            }
            return vols;
        }

        /// <summary>
        /// Same walk as the dynamic-disk enumerator, but over the disks in internaldisk. Each Disk
        /// element is marked "Basic" and there is no spanned-volume detection. Returns "#"-joined
        /// roots such as "#C:\#D:\" and appends them to fallbackvolumes. A BitLocker-listed OS
        /// drive sets isOsDriveLocked and returns empty.
        /// </summary>
        public string get_AllVolumes_basicDisk_fallback(List<string> internaldisk, ref List<XmlElement> diskXmlelement, XmlDocument report, ref string fallbackvolumes, ref bool isOsDriveLocked)
        {
            string vols = string.Empty;

            try
            {

                Dictionary<string, string> drive_usedspaces = GetDrivesUsedSpace();
                List<string> driveReplacedWithBitLocked = getBitLockedDrives();
                objUtil.Write_Trace("entered get_AllVolumes_basicDisk_fallback");
                string OSdrive = System.Environment.GetEnvironmentVariable("SystemDrive");

                List<string> diskINDEXes = new List<string>();

                ManagementObjectSearcher myDrive = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                foreach (ManagementObject wmi_HD in myDrive.Get())
                {
                    objUtil.Write_Trace("first loop");
                    string diskpartition = "RAW";
                    uint driveIndex = (UInt32)wmi_HD.Properties["Index"].Value;
                    if (internaldisk.Contains(driveIndex.ToString()))
                    {
                        XmlElement tnode = null;
                        Hashtable partitionTypes = new Hashtable();
                        // Sets diskpartition and partitionTypes, which choose the PartitionType
                        // attributes and the partition names below, exactly as in the dynamic-disk
                        // walk.
                        ListPartition(Convert.ToInt32(driveIndex), ref diskpartition, ref partitionTypes);
                        ManagementObjectSearcher wmi_PD = new ManagementObjectSearcher(string.Format("associators of {{{0}}} where AssocClass = Win32_DiskDriveToDiskPartition", wmi_HD.Path.RelativePath));
                        foreach (ManagementObject partition in wmi_PD.Get())
                        {
                            objUtil.Write_Trace("second loop");
                            uint diskIndex = (UInt32)partition.Properties["DiskIndex"].Value;
                            uint partitionNumber = (UInt32)partition.Properties["Index"].Value;
                            partitionNumber = partitionNumber + 1;

                            bool isActive = (Boolean)partition.Properties["Bootable"].Value;
                            bool isPrimary = (Boolean)partition.Properties["BootPartition"].Value;
                            string isSystem_str = "";
                            string partName = "System";
                            string isBoot_str = "false";
                            string partType = (string)partition.Properties["Type"].Value;

                            if ((isPrimary == true) && (isActive != false))
                                isSystem_str = "true";
                            else
                                isSystem_str = "false";

                            if ((isPrimary == true) && (isActive != false) && (diskpartition == "MBR"))
                            {
                                partName = "System_MBR";
                            }
                            else if (diskpartition == "MBR")
                            {
                                partName = partType;
                            }
                            else
                            {
                                partName = (string)partitionTypes[partitionNumber.ToString()];
                            }

                            UInt64 size = (UInt64)partition.Properties["Size"].Value;
                            // The first partition of each disk creates its Disk element; later
                            // partitions of that disk append to the same tnode.
                            if (!diskINDEXes.Contains(diskIndex.ToString()))
                            {
                                tnode = report.CreateElement("Disk");

                                tnode.SetAttribute("DiskType", "Basic");
                                tnode.SetAttribute("Index", diskIndex.ToString());
                                tnode.SetAttribute("PartitionType", diskpartition);
                                DiskInfo diskinfo = null;
                                InternalDiskInfo.TryGetValue(diskIndex.ToString(), out diskinfo);
                                if (diskinfo != null)
                                {
                                    tnode.SetAttribute("BootFromdisk", "false");
                                    tnode.SetAttribute("Size", diskinfo.size);
                                    tnode.SetAttribute("physicalSectorSize", diskinfo.physicalSectorSize);
                                }
                                diskINDEXes.Add(diskIndex.ToString());

                            }

                            XmlElement t = report.CreateElement("Partition");


                            int curr_num = tnode.ChildNodes.Count + 1;

                            t.SetAttribute("PartitionNumber", curr_num.ToString());
                            t.SetAttribute("Size", size.ToString());
                            t.SetAttribute("IsSystem", isSystem_str);
                            t.SetAttribute("IsBoot", isBoot_str);
                            t.SetAttribute("PartitionType", diskpartition);
                            t.SetAttribute("PartitionName", partName);

                            ManagementObjectSearcher wmi_PD_LD = new ManagementObjectSearcher(string.Format("associators of {{{0}}} where AssocClass = Win32_LogicalDiskToPartition", partition.Path.RelativePath));
                            // A count of zero means the partition has no drive letter, and only
                            // then is the placeholder t appended below.
                            int logicaldiskcount = wmi_PD_LD.Get().Count;

                            foreach (ManagementObject logicalDisk in wmi_PD_LD.Get())
                            {
                                objUtil.Write_Trace("third loop");
                                string driveName = Convert.ToString(logicalDisk.Properties["Name"].Value);

                                // Drives in the BitLocker list are left out of the volume strings
                                // and the XML; list entries end in a backslash, hence the appended
                                // "\".
                                if (!driveReplacedWithBitLocked.Contains(driveName + "\\"))
                                {
                                    partName = driveName;

                                    isBoot_str = "false";
                                    if (driveName == OSdrive)
                                    {
                                        isBoot_str = "true";
                                        tnode.SetAttribute("BootFromdisk", "true");
                                    }

                                    string fileSystem = Convert.ToString(logicalDisk.Properties["FileSystem"].Value);
                                    UInt64 fsize = Convert.ToUInt64(logicalDisk.Properties["Size"].Value);
                                    XmlElement tempnode = report.CreateElement("Partition");
                                    int curr_num1 = tnode.ChildNodes.Count + 1;
                                    tempnode.SetAttribute("PartitionNumber", curr_num1.ToString());
                                    tempnode.SetAttribute("Size", fsize.ToString());
                                    tempnode.SetAttribute("IsSystem", isSystem_str);
                                    //For the condition where system drive ie C.. is not the active partition.
                                    if (isSystem_str.ToLower() == "true")
                                    {
                                        isSystem_str = "false";
                                    }
                                    partName = partName + "\\";
                                    tempnode.SetAttribute("IsBoot", isBoot_str);
                                    tempnode.SetAttribute("PartitionType", diskpartition);
                                    tempnode.SetAttribute("PartitionName", partName);
                                    tempnode.SetAttribute("FileSystem", fileSystem);
                                    string used_space = null;
                                    // The lowercase first letter of the root, such as "c" from
                                    // "C:\", selects the used-space entry; with no entry,
                                    // UsedSpace is left out.
                                    drive_usedspaces.TryGetValue(partName.ToLower().Substring(0, 1), out used_space);
                                    if (used_space != null)
                                    {
                                        tempnode.SetAttribute("UsedSpace", used_space);
                                    }
                                    vols = vols + "#" + partName;
                                    fallbackvolumes = fallbackvolumes + "#" + partName;
                                    tnode.AppendChild(tempnode);
                                }
                                else
                                {

                                    objUtil.Write_Trace(driveName + "is a bit locked drive , skipping the backup for this drive");
                                    try
                                    {
                                        // Here the locked drive is written to BitlockedVolumes.txt
                                        // before the OS drive check, so a locked OS drive is
                                        // recorded too. Write failures are ignored.
                                        using (FileStream fs3 = File.Open(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\BitlockedVolumes.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                                        using (StreamWriter writer3 = new StreamWriter(fs3, Encoding.Unicode))
                                        {
                                            writer3.WriteLine(driveName + "\\");
                                        }
                                    }
                                    catch { }
                                    if (driveName == OSdrive)
                                    {
                                        objUtil.Write_Trace("Os drive is a bit locked, skipping the backup ");
                                        isOsDriveLocked = true;
                                        // Returns at once and drops the volumes gathered so far
                                        // from the result, while fallbackvolumes keeps them.
                                        return String.Empty;
                                    }
                                }
                            }


                            if (logicaldiskcount == 0)
                                tnode.AppendChild(t);
                        }

                        diskXmlelement.Add(tnode);
                    }
                }
                objUtil.Write_Trace("get_AllVolumes_for_BasicDisk fallback completed successfully::" + vols);
            }
            catch (Exception e)
            {
                // Any exception is logged and the volumes collected so far are still returned.
                objUtil.Write_Trace("error in get_AllVolumes_for_BasicDisk " + e.ToString());
            }
            return vols;
        }

        /// <summary>
        /// Maps the service's ServiceControllerStatus to a fixed string; ContinuePending and
        /// PausePending both become "Status Changing". Any exception, such as for a service that is
        /// not installed, is logged and gives "", which initializevss treats as neither stopped nor
        /// running.
        /// </summary>
        public string check_vssservice(string SERVICENAME)
        {
            try
            {
                objUtil.Write_Trace("entered AdvMonitor.check_vssservice(), service name is  " + SERVICENAME);
                using ServiceController sc = new ServiceController(SERVICENAME);
                switch (sc.Status)
                {
                    case ServiceControllerStatus.Running:
                        return "Running";
                    case ServiceControllerStatus.Stopped:
                        return "Stopped";
                    case ServiceControllerStatus.Paused:
                        return "Paused";
                    case ServiceControllerStatus.StopPending:
                        return "Stopping";
                    case ServiceControllerStatus.StartPending:
                        return "Starting";
                    default:
                        return "Status Changing";
                }

            }
            catch (Exception e)
            {
                objUtil.Write_Trace("error in AdvMonitor.check_vssservice() " + e.ToString());
            }
            return "";
        }

        /// <summary>
        /// Starts the service and waits up to timeoutMilliseconds for it to reach Running. Every
        /// failure, including starting a service that is already running or running out of time, is
        /// only logged, so callers must read the status again to learn the outcome.
        /// </summary>
        public void StartService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                objUtil.Write_Trace("entered AdvMonitor.StartService(), service name is  " + serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                objUtil.Write_Trace(" AdvMonitor.StartService() completed");
            }
            catch (Exception e)
            {
                objUtil.Write_Trace("error in AdvMonitor.StartService() " + e.ToString());
            }
        }
        /// <summary>
        /// Returns true only when VSS and swprv both end up Running. A service is started only when
        /// it reports "Stopped", with a 10000 ms wait each time. Any other state, such as "Paused",
        /// "Starting" or "", leaves the result false and no start is tried.
        /// </summary>
        public bool initializevss()
        {
            bool vssstatus = false;
            try
            {
                objUtil.Write_Trace("Entered AdvMonitor.initializevss()");
                string status_vss = check_vssservice("VSS");
                objUtil.Write_Trace("status of vss service is " + status_vss);

                if (status_vss == "Stopped")
                {
                    objUtil.Write_Trace("restarting vss service ");
                    StartService("VSS", 10000);
                    // The status is read again because StartService hides whether the start
                    // succeeded; only a confirmed "Running" goes on to swprv.
                    status_vss = check_vssservice("VSS");
                    objUtil.Write_Trace("status of vss service after restart is " + status_vss);
                    if (status_vss == "Running")
                    {
                        status_vss = check_vssservice("swprv");
                        objUtil.Write_Trace("status of swprv service is " + status_vss);

                        if (status_vss == "Stopped")
                        {
                            objUtil.Write_Trace("restarting swprv service ");
                            StartService("swprv", 10000);
                            // After starting swprv, this reads VSS first. Only while VSS is still
                            // running is swprv read again, and swprv is started a second time if
                            // it is still stopped.
                            status_vss = check_vssservice("VSS");
                            if (status_vss == "Running")
                            {
                                status_vss = check_vssservice("swprv");
                                objUtil.Write_Trace("status of swprv service after restart is " + status_vss);
                                if (status_vss == "Stopped")
                                {
                                    StartService("swprv", 10000);
                                    status_vss = check_vssservice("swprv");
                                    objUtil.Write_Trace("status of swprv service after restart is " + status_vss);
                                    if (status_vss == "Running")
                                        vssstatus = true;
                                }
                                else if (status_vss == "Running")
                                    vssstatus = true;

                            }
                        }
                        else if (status_vss == "Running")
                            vssstatus = true;
                    }
                }
                else if (status_vss == "Running")
                {
                    // VSS is already running, so only swprv is checked, and it is started once if
                    // it is stopped.
                    status_vss = check_vssservice("swprv");
                    objUtil.Write_Trace("status of swprv service is " + status_vss);

                    if (status_vss == "Stopped")
                    {
                        StartService("swprv", 10000);
                        status_vss = check_vssservice("swprv");
                        objUtil.Write_Trace("status of swprv service after restart is " + status_vss);
                        if (status_vss == "Running")
                            vssstatus = true;
                    }
                    else if (status_vss == "Running")
                        vssstatus = true;

                }
                objUtil.Write_Trace("AdvMonitor.initializevss() completed");
            }
            catch (Exception e)
            {
                objUtil.Write_Trace("error in AdvMonitor.initializevss() " + e.ToString());
            }
            return vssstatus;
        }
        /// <summary>
        /// Deletes the ACL upload folder, the zip file and the database file in that order. Each
        /// step is guarded separately, so a failure in one does not stop the others.
        /// </summary>
        public void DeleteDBFile(string zipPath, string dbPath, string sIDACLUploadFolder)
        {
            //delete the IDACL folder

            if (Directory.Exists(sIDACLUploadFolder))
            {
                try
                {
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor:Full backup:Deleting IDACL folder:" + sIDACLUploadFolder, Util.Operation.Backup);

                    // After the forced delete, an empty folder with the same path is created again
                    // and passed to Compress_Directory. Any error in these steps is swallowed.
                    ForceDeleteDirectory(sIDACLUploadFolder);

                    if (!(Directory.Exists(sIDACLUploadFolder)))
                    {
                        Directory.CreateDirectory(sIDACLUploadFolder);
                        EntireMachineBackupProcessManager EMBPM = new EntireMachineBackupProcessManager();
                        EMBPM.Compress_Directory(sIDACLUploadFolder);
                    }
                }
                catch
                {
                    //error while performing the brivedor acl operation.[ doesn't require intervension]
                }
            }
            //delete the zip file


            if (File.Exists(zipPath))
            {
                objUtil.Write_SystemBkpRestrTrace("AdvMonitor:Full backup:Deleting db:" + zipPath, Util.Operation.Backup);
                try
                {
                    // File.Delete is tried first. Util.DeleteFileEx is called afterwards whether
                    // or not that worked, and a file still present after both is only logged.
                    File.Delete(zipPath);
                }
                catch (Exception e1)
                {
                    objUtil.Write_SystemBkpRestrTrace("DeleteDBFile:Exception " + e1.Message, Util.Operation.Backup);
                }
                Util.DeleteFileEx(zipPath);
                if (File.Exists(zipPath))
                {
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor:db still exists after DeleteFileEx" + zipPath, Util.Operation.Backup);
                }
            }

            if (File.Exists(dbPath))
            {
                objUtil.Write_SystemBkpRestrTrace("AdvMonitor:Full backup:Deleting db:" + dbPath, Util.Operation.Backup);
                try
                {
                    // The database file gets the same two-step delete as the zip, and a leftover
                    // file is only logged.
                    File.Delete(dbPath);
                }
                catch (Exception e1)
                {
                    objUtil.Write_SystemBkpRestrTrace("DeleteDBFile:Exception " + e1.Message, Util.Operation.Backup);
                }
                Util.DeleteFileEx(dbPath);
                if (File.Exists(dbPath))
                {
                    objUtil.Write_SystemBkpRestrTrace("AdvMonitor:db still exists after DeleteFileEx" + dbPath, Util.Operation.Backup);
                }

            }
        }
    }

}
