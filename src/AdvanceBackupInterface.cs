using System;
using System.IO;
using IDComponent.TCP;

namespace AdvanceBackup
{
    /// <summary>
    /// Checks the VMware disk library (VDDK) the VMware backup needs: it is the host's, kept in the program folder under
    /// VMware\bin (VMware before 6.5) and VMware\bin 6.5 (6.5 and later), each with vixDiskLib.dll.
    /// </summary>
    public static class AdvanceBackupInterface
    {
        private static string VMwareFolder { get { return System.IO.Path.GetDirectoryName(typeof(AdvanceBackupInterface).Assembly.Location).TrimEnd('\\', '/') + "\\VMware\\"; } }

        private static bool VddkPresent(string binFolder)
        {
            return File.Exists(VMwareFolder + binFolder + "\\vixDiskLib.dll");
        }

        /// <summary>True when the disk library for this VMware version is present.</summary>
        public static bool CheckVddkFileExist(string version, ProgressType progressType)
        {
            return VddkPresent(Version.TryParse(version, out Version v) && v < new Version(6, 5) ? "bin" : "bin 6.5");
        }

        /// <summary>A vCenter set may hold hosts of any version, so both libraries must be present.</summary>
        public static bool CheckVddkFileExistVCenter(ProgressType progressType)
        {
            return VddkPresent("bin") && VddkPresent("bin 6.5");
        }

        /// <summary>Puts the VMware worker programs shipped in the program folder next to their disk library.</summary>
        public static void CopyVMwareExe()
        {
            foreach (string[] exe in new[] { new[] { "vmdisk.exe", "bin" }, new[] { "vmdisk6.5.exe", "bin 6.5" } })
                if (File.Exists(VMwareFolder + exe[0]) && Directory.Exists(VMwareFolder + exe[1]))
                    File.Copy(VMwareFolder + exe[0], VMwareFolder + exe[1] + "\\" + exe[0], true);
        }
    }
}
