// Stand-in for the Exchange Server database backup library (ExchDBBkp.Exch_db): the Exchange host is not here.
// It copies the database files named in its input file (one path a line) into tempLocation and, after each file,
// writes "database path|percent|total size|completed size|completed files|total files" to Exchange_BackupProgress.txt
// in the folder named by STUB_EXCHANGE_PROGRESS_DIR (the agent's <data>/<IBCOMMON>; default: the input file's folder).
using System;
using System.IO;
using System.Linq;

namespace ExchDBBkp
{
    public class Exch_db
    {
        public void ExchangeDatabaseBackup(string exchBackupFile, string tempLocation)
        {
            string[] dbs = File.ReadAllLines(exchBackupFile).Select(l => l.Trim()).Where(l => l != "").ToArray();
            string progress = Path.Combine(Environment.GetEnvironmentVariable("STUB_EXCHANGE_PROGRESS_DIR") ?? Path.GetDirectoryName(exchBackupFile), "Exchange_BackupProgress.txt");
            long total = dbs.Sum(d => new FileInfo(d).Length), done = 0;
            Directory.CreateDirectory(tempLocation);
            for (int i = 0; i < dbs.Length; i++)
            {
                File.Copy(dbs[i], Path.Combine(tempLocation, Path.GetFileName(dbs[i])), true);
                done += new FileInfo(dbs[i]).Length;
                File.WriteAllText(progress, string.Join("|", dbs[i], total == 0 ? 100 : done * 100 / total, total, done, i + 1, dbs.Length));
            }
        }
    }
}
