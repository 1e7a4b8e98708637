namespace IDComponent.AppResource
{
    /// <summary>Message formats of the disk image backup.</summary>
    public static class MKeys
    {
        /// <summary>{0} the destination drive.</summary>
        public const string DISKIMG_SEL_DRIVE_NOT_READY = "The destination drive {0} is not ready. Disk image backup cannot continue.";
        /// <summary>{0} the destination drive.</summary>
        public const string DISKIMG_SRC_DEST_DRIVE_FAT_NTFS1 = "The destination drive {0} is not formatted with NTFS, FAT or ReFS. Disk image backup cannot continue.";
        /// <summary>{0} the agent service name.</summary>
        public const string DISKIMG_SRC_DEST_PERM_ERROR = "Unable to create the disk image folder at the destination. Make sure the {0} service has write permission to it.";
        /// <summary>{0} space available, {1} destination drive (or share), {2} space required, {3} source drive or disk.</summary>
        public const string DISKIMG_DISKSPACE = "Not enough space on drive {1} for the disk image backup of {3} drive: {0} available, {2} required.";
        public const string DISKIMG_DISKSPACE_HDD = "Not enough space on drive {1} for the disk image backup of {3}: {0} available, {2} required.";
        public const string DISKIMG_DISKSPACE_UNC = "Not enough space on the network share {1} for the disk image backup of {3} drive: {0} available, {2} required.";
        public const string DISKIMG_DISKSPACE_HDD_UNC = "Not enough space on the network share {1} for the disk image backup of {3}: {0} available, {2} required.";
    }
}
