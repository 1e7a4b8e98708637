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

        /// <summary>Extracts every entry of the zip into the folder, replacing files; the zip is deleted when asked.</summary>
        public void DotNetUnZipFile(string zipPath, string folder, bool deleteZip)
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ZipFile.ExtractToDirectory(zipPath, temp);
            foreach (string file in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
            {
                string target = folder.TrimEnd('\\', '/') + "\\" + file.Substring(temp.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.Delete(temp, true);
            if (deleteZip)
                File.Delete(zipPath);
        }
    }
}
