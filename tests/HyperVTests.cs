using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>Hyper-V backup of a set's VMs, an unknown VM logged as failed, user stop.</summary>
    public class HyperVTests
    {
        [Fact]
        public void BacksUpTheVMsLogsAnUnknownOneAndStopsOnUserStop()
        {
            using (TestEnv env = new TestEnv())
            {
                string host = env.Data + "hvhost/", dest = env.Data + "hvdest/";
                Environment.SetEnvironmentVariable("STUB_HYPERV_HOST", host);
                foreach (string vm in new[] { "web", "db" })
                {
                    Directory.CreateDirectory(host + vm);
                    File.WriteAllText(host + vm + "/" + vm + ".vhdx", new string('h', 3000));
                }
                Directory.CreateDirectory(env.Common + "u1/HyperV");
                // ghost has no folder on the host, so it is the VM logged as failed; it sits
                // between the two real ones.
                File.WriteAllLines(env.Common + "u1/HyperV/hv1.txt", new[] { "web", "ghost", "db" });
                Func<string> run = () =>
                {
                    env.Request("hvuser", dest + "\bhv1\bs.txt\b" + env.ExeFolder + "\bu1", "term.txt", "Hyper-V");
                    env.Dispatch(env.Monitor());
                    // Max picks the last name in ordinal order among the result files starting
                    // with 20.
                    return File.ReadAllText(Directory.GetFiles(env.Common, "20*").Max());
                };

                string log = run();
                Assert.Equal("1", env.Status);
                Assert.Equal(3000, new FileInfo(dest + "web/web.vhdx").Length);
                Assert.Equal(3000, new FileInfo(dest + "db/db.vhdx").Length);
                Assert.Contains("VM 'ghost' failed", log);
                Assert.Contains("totpers=\"100\"", env.Read("HyperVProgress_ui.txt"));
                Assert.Contains("Hyper-V backup", env.Tcp);

                // With 3 written before the run, the run stops before it reaches ghost.
                File.WriteAllText(env.Data + "term.txt", "3");
                log = run();
                Assert.Equal("3", env.Status);
                Assert.DoesNotContain("ghost", log);
            }
        }
    }
}
