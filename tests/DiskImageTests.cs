using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BrimeRel.Tests
{
    public class DiskImageTests
    {
        /// <summary>
        /// Two disks imaged into one destination, a second run incremental, a source larger than the
        /// destination's free space refused, and an entry with two fields starting nothing.
        /// </summary>
        [Fact]
        public void DiskImageRequest_ImagesIncrementallyAndRefusesNoSpaceAndShortEntry()
        {
            using (TestEnv env = new TestEnv())
            {
                string dest = env.Data + "dest/", vol = env.Data + "vol";
                Directory.CreateDirectory(vol);
                File.WriteAllText(vol + "/a.txt", "first");
                // Disk 1 holds one GPT partition with volume E:; disk 0 is not in the data.
                File.WriteAllText(env.Data + "wmi.json", @"[
                    {'__CLASS':'Win32_DiskDrive','__RELPATH':'d1','Index:uint32':1,'MediaType':'Fixed hard disk media'},
                    {'__CLASS':'Win32_DiskPartition','__RELPATH':'p1','DiskIndex:uint32':1,'Type':'GPT: Basic Data'},
                    {'__CLASS':'Win32_LogicalDisk','__RELPATH':'e','DeviceID':'E:'},
                    {'__CLASS':'Win32_DiskDriveToDiskPartition','Antecedent':'d1','Dependent':'p1'},
                    {'__CLASS':'Win32_LogicalDiskToPartition','Antecedent':'p1','Dependent':'e'}]");
                Environment.SetEnvironmentVariable("STUB_WMI_DATA", env.Data + "wmi.json");
                env.Ini("Agent", "UserName", "user1");
                AdvMonitor monitor = env.Monitor();
                // Two entries joined by ||, each with four fields separated by backspace
                // characters: destination, disk name, source volume and 4096.
                string twoDisks = dest + "\bDisk0\b" + vol + "\b4096||" + dest + "\bDisk1\b" + vol + "\b4096";
                Func<string, string> run = volumes =>
                {
                    // Old result files are deleted first, so the joined text holds only this run's
                    // output.
                    Directory.GetFiles(env.Common, "2*").ToList().ForEach(File.Delete);
                    env.Request("0", volumes, "term.txt", "DiskImage");
                    env.Dispatch(monitor);
                    return string.Concat(Directory.GetFiles(env.Common, "2*").Select(File.ReadAllText));
                };

                string folder = dest + "SystemImageData/" + Environment.MachineName + "/Disk1/";
                Assert.Contains("Full disk image backup of Disk1", run(twoDisks));
                Assert.Contains("DrivesList=E:", File.ReadAllText(folder + "Backup.ini"));
                Assert.Contains("BackupStatus=success", File.ReadAllText(folder + "Backup.ini"));
                Assert.StartsWith("Completed files:2", env.Read("diskprogfiles.txt"));
                // The TCP report is waited for for up to 5 seconds, until exactly one line has
                // arrived.
                Assert.True(SpinWait.SpinUntil(() => env.TcpLines.Count == 1, 5000));
                Assert.Contains("\"IsSuccess\":true", env.Tcp);
                Assert.Equal("1", env.Status);
                // The image holds each file's name and length, then its content: a.txt, 5 bytes,
                // "first".
                Assert.Equal("a.txt|5\nfirst", File.ReadAllText(folder + "DiskImage_PARTITION_TYPE_GPT[Disk1].img"));

                Assert.Contains("Incremental disk image backup of Disk1", run(twoDisks));

                // The source is the destination's own volume, so its size is more than the free space.
                Assert.Contains("Not enough space on drive", run(dest + "\b" + vol + "\bvol"));

                // An entry with only two fields; the one-second sleep gives a late report time to
                // arrive, and the count staying at 3 after four runs shows that this run sent
                // none.
                run(dest + "\b" + vol);
                Thread.Sleep(1000);
                Assert.Equal(3, env.TcpLines.Count);
                Environment.SetEnvironmentVariable("STUB_WMI_DATA", null);
            }
        }
    }
}
