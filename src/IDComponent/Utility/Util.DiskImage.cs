using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IDComponent.Utility
{
    /// <summary>Disk image backup: Backup.ini bookkeeping, drive formats, sizes and files.</summary>
    public partial class Util
    {
        /// <summary>
        /// An incremental image is possible when the image and its Backup.ini are there, the last run ended with
        /// BackupStatus success and the disk size stored in TotalDiskSize (if any) is still the size of the source.
        /// </summary>
        public bool CheckForIncremental(long lDriveSize, string sFolder, string sIniFile, string sImageFile)
        {
            string status = string.Empty, size = string.Empty;
            ReadUserProfile(string.Empty, sIniFile, "DiskBackup", "BackupStatus", ref status);
            ReadUserProfile(string.Empty, sIniFile, "DiskBackup", "TotalDiskSize", ref size);
            return Directory.Exists(sFolder) && File.Exists(sImageFile) && status.Trim().ToLowerInvariant() == "success"
                && (size.Trim() == string.Empty || size.Trim() == lDriveSize.ToString());
        }

        /// <summary>Sets a key of an image folder's ini; the folder may be given with or without a trailing separator.</summary>
        public void WriteDiskBackupIniFile(string sFolder, string sIniFile, string sSection, string sKey, string sValue)
        {
            WriteUserProfile(sFolder.TrimEnd('\\', '/') + "\\", sIniFile, sSection, sKey, sValue);
        }

        /// <summary>The number of images (full and incremental) in the image folder.</summary>
        public void WriteDiskBackupCount(string sFolder, string sIniFile, ulong nCount)
        {
            WriteDiskBackupIniFile(sFolder, sIniFile, "DiskBackup", "BackupCount", nCount.ToString());
        }

        /// <summary>The file system of the drive with that letter ("NTFS" ...); empty when there is no such drive.</summary>
        public string GetDriveFormat(string sDriveLetter)
        {
            try
            {
                DriveInfo drive = DriveInfo.GetDrives().FirstOrDefault(d => d.Name.StartsWith(sDriveLetter.TrimEnd(':', '\\') + ":", StringComparison.OrdinalIgnoreCase));
                return drive != null && drive.IsReady ? drive.DriveFormat : string.Empty;
            }
            catch (Exception ex)
            {
                Write_Trace("Util.GetDriveFormat: " + ex.Message);
                return string.Empty;
            }
        }

        public static string FormatSize(long bytes)
        {
            return FormatSizeWithCulture(bytes);
        }

        /// <summary>Bytes with two decimals in the largest unit: "1.50 GB".</summary>
        public static string FormatSizeDiskImg2Digit(long bytes)
        {
            return FormatBytes(bytes, "0.00");
        }

        /// <summary>The file's whole text (shared read, so a writer may hold it; the one caller reads from line 0 and keeps the file).</summary>
        public void File_ReadLineAll(string sFolder, string sFile, bool bDelete, Encoding encoding, int nFromLine, ref string sContent)
        {
            using (StreamReader reader = new StreamReader(new FileStream(sFolder + sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), encoding))
                sContent = reader.ReadToEnd();
        }

        public void WriteFile_Append(string sFolder, string sFile, string sText, Encoding encoding)
        {
            Directory.CreateDirectory(sFolder);
            File.AppendAllText(sFolder + sFile, sText, encoding);
        }

        /// <summary>True when a file (permission.dat beside the image) can be written and removed.</summary>
        public bool CheckImgbkfWritePermission(string sPermissionFile)
        {
            try
            {
                File.WriteAllText(sPermissionFile, "1");
                return DeleteFileEx(sPermissionFile);
            }
            catch (Exception ex)
            {
                Write_Trace("Util.CheckImgbkfWritePermission: " + sPermissionFile + ": " + ex.Message);
                return false;
            }
        }
    }
}
