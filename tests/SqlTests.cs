/*
 * Runs the SQL Server backup twice in one TestEnv, with STUB_SQL_DATA pointing at a folder of .mdf
 * files. The first run's .bak files must match their .mdf text. The log in env.Common must record
 * the missing database, and the progress file and TCP traffic must show completion. The second run
 * repeats with the term file set to "3".
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>SQL Server backup, one .bak per database; a missing database is logged as failed; user stop.</summary>
    public class SqlTests
    {
        [Fact]
        public void BacksUpEachDatabaseLogsTheMissingOneAndStopsOnUserStop()
        {
            using (TestEnv env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("STUB_SQL_DATA", env.Data + "sql");
                Directory.CreateDirectory(env.Data + "sql");
                File.WriteAllText(env.Data + "sql/sales.mdf", "sales rows");
                File.WriteAllText(env.Data + "sql/hr.mdf", "hr rows");
                // The database list follows the '\b' and is comma-separated. nodb has no .mdf, so
                // it should fail between two successes.
                env.Request("user", env.Data + "dest\bsales,nodb,hr", "term.txt", "SQL Server");
                env.Dispatch(env.Monitor());

                Assert.Equal("1", env.Status);
                Assert.Equal("sales rows", File.ReadAllText(env.Data + "dest/sales.bak"));
                Assert.Equal("hr rows", File.ReadAllText(env.Data + "dest/hr.bak"));
                // Single() throws unless exactly one file in env.Common starts with "20", so the
                // run must leave exactly one such log.
                Assert.Contains("Backup of database nodb failed: Database 'nodb' does not exist.", File.ReadAllText(Directory.GetFiles(env.Common, "20*").Single()));
                Assert.Contains("totpers=\"100\"", env.Read("sqlbkpprogress_ui.txt"));
                Assert.Contains("SQLBkpProgress", env.Tcp);

                File.WriteAllText(env.Data + "term.txt", "3");
                // Only sales is requested here; the check that follows is on the status alone.
                env.Request("user", env.Data + "dest\bsales", "term.txt", "SQL Server");
                env.Dispatch(env.Monitor());
                Assert.Equal("3", env.Status);
            }
        }
    }
}
