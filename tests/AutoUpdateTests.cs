/*
 * Drives the automatic update check through its private per-tick method, called by reflection,
 * against a local update server that serves setup files from a folder. With only the installed
 * version offered, the first tick finds nothing new and the second is skipped. After a setup one
 * major version higher is added and the check date cleared, a tick must run that setup silently
 * for the stored user into the app folder and store today's date. With AutoUpdateStatus set to 0,
 * a tick must leave the trace unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using IDComponent.Utility;
using Stubs.Update;
using Xunit;

namespace BrimeRel.Tests
{
    public class AutoUpdateTests
    {
        [Fact]
        public void NewerVersionInstalledEqualOneNotDailyAndOffSkip()
        {
            using (TestEnv env = new TestEnv())
            {
                string setups = env.Data + "setups/", app = env.Data + "app/", log = app + "Setup.log";
                Directory.CreateDirectory(setups);
                Directory.CreateDirectory(app);
                Version local = new Version(Util.GetAppVersion());
                File.Copy(env.ExeFolder + "Setup.exe", setups + "BrimeRel_" + local + ".exe");
                using (UpdateServer server = new UpdateServer(setups))
                {
                    // Maps the vendor host name to the local server's port.
                    Environment.SetEnvironmentVariable("BRIMEREL_HOSTS", "www.vendor.example=127.0.0.1:" + server.Port);
                    AutoUpdateManager manager = new AutoUpdateManager(env.Data, app);
                    Action tick = () => typeof(AutoUpdateManager).GetMethod("AutoUpdateCall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
                    Func<string> trace = () => env.Read("SoftwareUpdateTrace.txt");

                    tick();
                    Assert.Contains("No new version available", trace());
                    tick();
                    Assert.Contains("Auto update software skipped", trace());

                    File.Copy(env.ExeFolder + "Setup.exe", setups + "BrimeRel_" + new Version(local.Major + 1, 0, 0, 0) + ".exe");
                    // The check date is cleared so that this tick is not skipped the way the
                    // second tick above was.
                    env.Ini("Backup", "VersionCheckDate", "");
                    env.Ini("Backup", "AppProfileUser", "alice");
                    tick();
                    Assert.Contains("A new version is available", trace());
                    // The setup runs apart from the tick, so its log is polled every 200 ms for up
                    // to 100 tries, 20 seconds in all.
                    for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(200);
                    Assert.Contains("BrimeRel_" + (local.Major + 1) + ".0.0.0.exe /silent /user=alice /dir=" + app.TrimEnd('/'), File.ReadAllText(log));
                    Assert.Contains("VersionCheckDate=" + DateTime.Now.ToString("yyyy-MM-dd"), env.Read("BrimeRel.ini"));

                    env.Ini("Backup", "VersionCheckDate", "");
                    env.Ini("Backup", "AutoUpdateStatus", "0");
                    string before = trace();
                    tick();
                    // Equal traces show that the tick with status 0 wrote nothing.
                    Assert.Equal(before, trace());
                }
            }
        }
    }
}
