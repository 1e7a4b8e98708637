// Stand-in for the VMware backup library (VmwareBackup.Vmware over vSphere and the VMware disk library): no
// vSphere host is here. Its "server" is the folder named by STUB_VMWARE_HOST: one subfolder per VM (named as the VM)
// holding the VM's disk files (*.vmdk; a snapshot adds <disk>-00000N.vmdk). Server address and login are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VmwareBackup
{
    public class Vmware
    {
        private static string VmFolder(string vmname)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("STUB_VMWARE_HOST") ?? "", vmname);
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("VM '" + vmname + "' not found on the host");
            return dir;
        }

        /// <summary>The VM's current snapshot disk files: per disk the newest of its chain (disk.vmdk, disk-00000N.vmdk).</summary>
        public List<string> Vm_backupNew(string ipaddress, string username, string password, string port, string vmname, string vmxpath, string vcenterip = null, string vmcentername = null)
        {
            return Directory.GetFiles(VmFolder(vmname), "*.vmdk").Select(Path.GetFileName)
                .GroupBy(f => Regex.Replace(f, @"-\d{6}\.vmdk$", ".vmdk", RegexOptions.IgnoreCase)).Select(g => g.Max()).OrderBy(f => f).ToList();
        }

        /// <summary>
        /// Copies the VM's disk files into destFolder: all of them, or for an incremental backup only those whose size or
        /// time (to the second) differs from the copy there. progress gets the bytes copied so far; false from it stops the copy.
        /// </summary>
        public long Vm_backupDisks(string ipaddress, string username, string password, string port, string vmname, string destFolder, bool incremental, Func<long, bool> progress)
        {
            long done = 0;
            byte[] buf = new byte[1 << 20];
            foreach (FileInfo disk in new DirectoryInfo(VmFolder(vmname)).GetFiles("*.vmdk"))
            {
                FileInfo copy = new FileInfo(Path.Combine(destFolder, disk.Name));
                if (incremental && copy.Exists && copy.Length == disk.Length && Math.Abs((copy.LastWriteTimeUtc - disk.LastWriteTimeUtc).TotalSeconds) < 1)
                    continue;
                using (FileStream src = disk.OpenRead())
                using (FileStream dst = File.Create(copy.FullName))
                    for (int n; (n = src.Read(buf, 0, buf.Length)) > 0;)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        if (!progress(done))
                            throw new OperationCanceledException("VM backup cancelled");
                    }
                File.SetLastWriteTimeUtc(copy.FullName, disk.LastWriteTimeUtc);
            }
            return done;
        }
    }
}
