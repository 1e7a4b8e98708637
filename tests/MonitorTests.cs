using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>The start, the monitor's dispatch, the generic launcher and CDP notifications.</summary>
    public class MonitorTests
    {
        [Fact]
        public void StartedProgramPicksUpAndDeletesARequest()
        {
            using (TestEnv env = new TestEnv())
            {
                // A request of an unknown type, so the started program has only to remove it.
                env.Request("user", "-", "term.txt", "NoSuchType");
                // The program is started under mono from the test assembly's folder, with the data
                // folder as its one argument.
                Process agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.GetDirectoryName(typeof(TestEnv).Assembly.Location) + "/BrimeRel.exe\" \"" + env.Data + "\"") { UseShellExecute = false });
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // Polls every half second for up to 30 seconds until the request is gone.
                    while (env.RequestPending && sw.Elapsed.TotalSeconds < 30)
                        Thread.Sleep(500);
                    Assert.False(env.RequestPending);
                    // The program must still be running after handling the request.
                    Assert.False(agent.HasExited);
                }
                finally
                {
                    // Killed in finally, so the program does not outlive a failed test.
                    agent.Kill();
                }
            }
        }

        /// <summary>
        /// One full request of unknown type and one with only two lines; each is split on \n into
        /// request lines.
        /// </summary>
        [Theory]
        [InlineData("user\n-\nterm.txt\nNoSuchType")]
        [InlineData("line0\nline1")]
        public void UnknownOrShortRequestStartsNothingAndIsDeleted(string request)
        {
            using (TestEnv env = new TestEnv())
            {
                env.Request(request.Split('\n'));
                env.Dispatch(env.Monitor());
                Assert.False(env.RequestPending);
                // A null status shows that no run was started.
                Assert.Null(env.Status);
            }
        }

        /// <summary>
        /// Writes three mails of 1000, 2000 and 3000 bytes, 6000 in all, and returns the command
        /// line: source, destination and progress file, then the task name after a backspace.
        /// </summary>
        private static string BrickRequest(TestEnv env, string source)
        {
            Directory.CreateDirectory(source);
            for (int i = 0; i < 3; i++)
                File.WriteAllText(Path.Combine(source, "mail" + i + ".eml"), new string('x', 1000 * (i + 1)));
            return "ClusterBackup " + source + " " + env.Data + "dest " + env.Common + "ExchBrickBackupProgress.txt\btask1[Local]";
        }

        [Fact]
        public void GenericLauncherRunsTheProgramAndReportsItsProgress()
        {
            using (TestEnv env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("STUB_BRICK_DELAY_MS", "1000");
                env.Request(env.ExeFolder + "ExchBrickBackup.exe", BrickRequest(env, env.Data + "src"), "term.txt");
                env.Dispatch(env.Monitor());
                Assert.Equal("1", env.Status);
                Assert.Equal(3, Directory.GetFiles(env.Data + "dest").Length);
                Assert.Contains("totpers=\"100\"", env.Read("exchbrickbkpprogress_ui.txt"));
                // cumsize 6000 is the three mails' total; the quotes are escaped within the TCP
                // text.
                Assert.Contains("cumsize=\\\"6000\\\"", env.Tcp);
                Assert.False(env.RequestPending);

                // A system-state run to a local folder gets its input file.
                File.WriteAllText(env.Common + "sysdestpath.txt", env.Data + "sysdest", Encoding.Unicode);
                env.Request(env.ExeFolder + "SystemBackUp.exe", "SysStateBackup\btask2", "term.txt");
                env.Dispatch(env.Monitor());
                Assert.Contains(env.Data + "sysdest", File.ReadAllText(env.Data + "SysStateInput.dat"));
            }
        }

        [Fact]
        public void GenericLauncherStopsTheProgramWhenTheUserStops()
        {
            using (TestEnv env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("STUB_BRICK_DELAY_MS", "20000");
                env.Request(env.ExeFolder + "ExchBrickBackup.exe", BrickRequest(env, env.Data + "src"), "term.txt");
                // After 2 seconds, well within the 20-second delay, the stop value 3 is written to
                // the term file.
                using (new Timer(_ => File.WriteAllText(env.Data + "term.txt", "3"), null, 2000, Timeout.Infinite))
                    env.Dispatch(env.Monitor());
                Assert.Equal("3", env.Status);
                // The launched program must no longer be running after the stop.
                Assert.False(IDComponent.Utility.Util.IsExeRunning("ExchBrickBackup.exe", false));
            }
        }

        [Fact]
        public void CdpNotificationPrintsPathAndChangeNumber()
        {
            // A Deletion prints as change number 2 after the path and >>.
            Assert.Equal("/a/b.txt>>2", new CDPNotificationInfo { FileName = "/a/b.txt", Action = CDPChangeType.Deletion }.ToString());
        }
    }
}
