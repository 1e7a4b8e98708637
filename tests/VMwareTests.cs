/*
 * Runs the VMware backup four times over one set file, with STUB_VMWARE_HOST pointing at per-VM
 * .vmdk folders and the set JSON under env.Common/u1/VMware. Each run sends the same request and
 * returns the text of one "20*" log. The runs build on each other: the first copies both disks and
 * skips the empty VM, and the second adds a snapshot to vm1. The third stops on the term file, and
 * the fourth replaces the set with one oversized VM.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>VMware backup of a set; incremental or full per the VMs' snapshots; empty VM skipped; user stop.</summary>
    public class VMwareTests
    {
        /// <summary>
        /// Builds one set entry as JSON. Only name and size vary, and the name also forms the vmx
        /// path under datastore ds1.
        /// </summary>
        private static string Vm(string name, string size) =>
            "{\"vm_datacentre\":\"dc1\",\"vm_ip\":\"10.0.0.5\",\"vm_name\":\"" + name + "\",\"vm_vmxpath\":\"[ds1] " + name + "/" + name + ".vmx\",\"vm_size\":\"" + size
            + "\",\"vmSrvDetails\":{\"VMVersion\":\"6.7\",\"LoginType\":\"ESXi\",\"Server\":\"10.0.0.2\",\"Port\":\"443\",\"Username\":\"root\",\"Password\":\"pw\"}}";

        [Fact]
        public void BacksUpTheSetIncrementalWhenSnapshotsAreUnchangedAndStopsOnUserStop()
        {
            using (TestEnv env = new TestEnv())
            {
                // dest repeats the datacentre and IP from Vm, trailing space included; each VM's
                // folder name is appended to it.
                string host = env.Data + "host/", dest = env.Data + "dest/dc1/10.0.0.5 ";
                Environment.SetEnvironmentVariable("STUB_VMWARE_HOST", host);
                foreach (string vm in new[] { "vm1", "vm2" })
                {
                    Directory.CreateDirectory(host + vm);
                    // The 2048 characters match the "2 KB" size given to vm1 and vm2 in the set.
                    File.WriteAllText(host + vm + "/" + vm + ".vmdk", new string('d', 2048));
                }
                Directory.CreateDirectory(env.ExeFolder + "VMware/bin 6.5");
                File.WriteAllText(env.ExeFolder + "VMware/bin 6.5/vixDiskLib.dll", "");
                Directory.CreateDirectory(env.Common + "u1/VMware");
                File.WriteAllText(env.Common + "u1/VMware/set1[Local].json", "[" + Vm("vm1", "2 KB") + "," + Vm("empty", "0 KB") + "," + Vm("vm2", "2 KB") + "]");
                Func<string> run = () =>
                {
                    env.Request("user", env.Data + "dest\bset1[Local]\bs.txt\b" + env.ExeFolder + "VMware\bu1", "term.txt", "VMware");
                    env.Dispatch(env.Monitor());
                    // Max() takes the greatest name by string comparison among files starting with
                    // "20".
                    return File.ReadAllText(Directory.GetFiles(env.Common, "20*").Max());
                };

                string log = run();
                Assert.Equal("1", env.Status);
                Assert.Contains("'empty' size is: 0 bytes", log);
                foreach (string vm in new[] { "vm1", "vm2" })
                {
                    Assert.True(File.Exists(dest + vm + "/" + vm + ".vmdk"));
                    Assert.Contains("BackupStatus=success", File.ReadAllText(dest + vm + "/backup.ini"));
                }
                Assert.Contains("totpers=\"100\"", env.Read("VMWareProgress_ui.txt"));
                // The quotes arrive escaped in the TCP text. vm1's item carries 50, while the
                // finished progress file carries 100.
                Assert.Contains("11::<item desc=\\\"VMware backup\\\" fname=\\\"vm1\\\" totpers=\\\"50\\\"", env.Tcp);

                // The new vm1-000001.vmdk changes vm1's snapshots, so vm1 goes full while
                // untouched vm2 goes incremental with 0 bytes copied.
                File.WriteAllText(host + "vm1/vm1-000001.vmdk", "snapshot");
                log = run();
                Assert.Matches(@"'vm1' backed up to .* \(full", log);
                Assert.Matches(@"'vm2' backed up to .* \(incremental, 0 bytes copied", log);
                Assert.True(File.Exists(dest + "vm1/vm1-000001.vmdk"));

                File.WriteAllText(env.Data + "term.txt", "3");
                log = run();
                Assert.Equal("3", env.Status);
                // vm2 is absent from this run's log, so the stop takes effect before vm2 starts.
                Assert.DoesNotContain("vm2", log);

                // A VM larger than the free space is marked in its own folder's backup.ini.
                File.WriteAllText(env.Data + "term.txt", "");
                File.WriteAllText(env.Common + "u1/VMware/set1[Local].json", "[" + Vm("big", "9000 TB") + "]");
                run();
                Assert.Contains("NoFreeSpace=true", File.ReadAllText(dest + "big/backup.ini"));
            }
        }
    }
}
