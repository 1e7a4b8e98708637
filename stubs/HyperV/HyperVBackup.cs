// Stand-in for the Hyper-V backup library (hypervbkplib): no Hyper-V host is here. Its host is the folder named by
// STUB_HYPERV_HOST: one subfolder per VM (named as the VM) holding the VM's virtual disk files (*.vhd, *.vhdx, *.avhdx).
using System;
using System.IO;
using System.Linq;

namespace hypervbkplib.HypervOperations
{
    public class HyperVBackup
    {
        private volatile bool cancelled;

        public void Cancel() { cancelled = true; }

        /// <summary>
        /// Copies the VM's virtual disks into destFolder\vmName, writing the percent done into progressFile.
        /// Throws for a VM the host does not hold and when cancelled.
        /// </summary>
        public void BackupVM(string vmName, string destFolder, string progressFile)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("STUB_HYPERV_HOST") ?? "", vmName);
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("VM '" + vmName + "' not found on the Hyper-V host");
            FileInfo[] disks = new DirectoryInfo(dir).GetFiles().Where(f => new[] { ".vhd", ".vhdx", ".avhdx" }.Contains(f.Extension.ToLowerInvariant())).ToArray();
            long total = disks.Sum(d => d.Length), done = 0;
            string target = Path.Combine(destFolder, vmName);
            Directory.CreateDirectory(target);
            byte[] buf = new byte[1 << 20];
            foreach (FileInfo disk in disks)
                using (FileStream src = disk.OpenRead())
                using (FileStream dst = File.Create(Path.Combine(target, disk.Name)))
                    for (int n; (n = src.Read(buf, 0, buf.Length)) > 0;)
                    {
                        if (cancelled)
                            throw new OperationCanceledException("Hyper-V backup of '" + vmName + "' cancelled");
                        dst.Write(buf, 0, n);
                        done += n;
                        File.WriteAllText(progressFile, (total == 0 ? 100 : done * 100 / total).ToString());
                    }
            File.WriteAllText(progressFile, "100");
        }
    }
}
