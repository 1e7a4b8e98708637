/*
 * Checks the archive cleanup of one backup group. A source folder and a copy of it under the store
 * are laid out, with two extra files in the copy only, and the cleanup is started on a background
 * thread. After it has run, the extra copies must be gone and the matching ones kept. A direct
 * second call must then report that the next run is not due.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace BrimeRel.Tests
{
    public class AutoCleanupTests
    {
        [Fact]
        public void CleanupRemovesCopiesWithoutSourceAndRunsEveryArchiveDays()
        {
            using (TestEnv env = new TestEnv())
            {
                // The copy nests the whole source path, minus its leading slash, under store/g1: a
                // Data folder of /d/ gives src /d/src and copy /d/store/g1/d/src.
                string src = env.Data + "src", copy = env.Data + "store/g1/" + src.TrimStart('/');
                foreach (string f in new[] { "a.txt", "sub/b.txt" })
                    Directory.CreateDirectory(Path.GetDirectoryName(src + "/" + f));
                foreach (string f in new[] { "a.txt", "sub/b.txt", "old.txt", "sub/old2.txt" })
                    Directory.CreateDirectory(Path.GetDirectoryName(copy + "/" + f));
                foreach (string f in new[] { "a.txt", "sub/b.txt" }) File.WriteAllText(src + "/" + f, f);
                foreach (string f in new[] { "a.txt", "sub/b.txt", "old.txt", "sub/old2.txt" }) File.WriteAllText(copy + "/" + f, f);
                env.Ini("BrimeRelAgent", "ArchiveCleanup", "1");
                // The backup set joins the source and a second path with a pipe; the second path
                // is never created.
                env.Ini("BrimeRelAgent", "BackupSet", src + "|" + env.Data + "notbackedup");
                env.Ini("BrimeRelAgent", "BackupLocation", env.Data + "store");
                IDComponent.Utility.AutoSync.ArchiveCleanup cleanup = new IDComponent.Utility.AutoSync.ArchiveCleanup(env.Data, env.ExeFolder, "BrimeRelAgent");

                // the start's cleanup (20 s after it) removes the copies without source and keeps the rest
                new Thread(() => new AutoSync(env.Data, env.ExeFolder).StartAutoCleanup("g1")) { IsBackground = true }.Start();
                // The sleep outlasts the 20 seconds the cleanup waits after the start, so the
                // trace already holds its result: 2 of the 4 copies have no source file.
                Thread.Sleep(21000);
                Assert.Contains("2 of 4 files in " + env.Data + "store/g1 removed", env.Read("Trace.txt"));
                Assert.False(File.Exists(copy + "/old.txt") || File.Exists(copy + "/sub/old2.txt"));
                Assert.True(File.Exists(copy + "/a.txt") && File.Exists(copy + "/sub/b.txt"));

                // the next run waits ArchiveDays
                cleanup.AutoArchiveCleanup("g1");
                Assert.Contains("not due", env.Read("Trace.txt"));
            }
        }
    }
}
