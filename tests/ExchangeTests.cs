/*
 * Backs up two Exchange database files, named in a list file, to a local folder. It checks the
 * status, the copied contents, the progress file, the TCP progress item and that a result file was
 * written. A second request to a UNC destination must leave 2 in map_perm.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>Exchange Server backup of the databases the backup file names; a UNC folder without map data.</summary>
    public class ExchangeTests
    {
        [Fact]
        public void BacksUpTheDatabasesAndReportsProgress()
        {
            using (TestEnv env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("STUB_EXCHANGE_PROGRESS_DIR", env.Common);
                env.Ini("Backup", "ExchVersion", "2013");
                File.WriteAllText(env.Data + "db1.edb", "first db");
                File.WriteAllText(env.Data + "db2.edb", "second");
                File.WriteAllLines(env.Data + "exch.txt", new[] { env.Data + "db1.edb", env.Data + "db2.edb" });
                env.Request(env.Data + "exch.txt", env.Data + "dest\bEXCH01[Local]", "term.txt", "Exchange Server");
                env.Dispatch(env.Monitor());

                Assert.Equal("1", env.Status);
                Assert.Equal("first db", File.ReadAllText(env.Data + "dest/db1.edb"));
                Assert.Equal("second", File.ReadAllText(env.Data + "dest/db2.edb"));
                Assert.Contains("totpers=\"100\"", env.Read("exchbkpprogress_ui.txt"));
                // cumsize 14 is the two files' lengths: 8 for "first db" plus 6 for "second".
                Assert.Contains("completedfiles=\"2\" remainingfiles=\"2\" cumsize=\"14\" totrfsize=\"14\"", env.Read("exchbkpprogress_ui.txt"));
                Assert.Contains("5::<item desc=\\\"ExchangeBkpProgress\\\"", env.Tcp);
                Assert.NotEmpty(Directory.GetFiles(env.Common, "20*"));

                // Destination, server name and UNC root, separated by backspace characters.
                env.Request(env.Data + "exch.txt", @"\\nas1\share\bkp" + "\bEXCH01\b" + @"\\nas1\share", "term.txt", "Exchange Server");
                env.Dispatch(env.Monitor());
                Assert.Equal("2", env.Read("map_perm.txt"));
            }
        }
    }
}
