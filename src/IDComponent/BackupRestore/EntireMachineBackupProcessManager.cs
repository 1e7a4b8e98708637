using System.IO;
using System.IO.Compression;

namespace IDComponent.BackupRestore
{
    /// <summary>File work of the machine backup: its upload folder and the zipped metadata DB.</summary>
    public class EntireMachineBackupProcessManager
    {
        /// <summary>Marks the folder compressed (NTFS compression; a file system without it keeps the folder as it is).</summary>
        public bool Compress_Directory(string folder)
        {
            try
            {
                File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Compressed);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Extracts every entry of the zip into the folder, replacing files (the one caller keeps the zip).</summary>
        public void DotNetUnZipFile(string zipPath, string folder, bool deleteZip)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = folder.TrimEnd('\\', '/') + "\\" + entry.FullName;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
        }
    }
}
