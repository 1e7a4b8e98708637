// Stand-in for the SQL Server backup library (SqlwrapperLib.DBOperations): SQL Server is not here.
// A database is the file <name>.mdf in the folder named by STUB_SQL_DATA; its backup is a copy of that file's
// content into the .bak file named. A database that is not there fails as SQL Server does, with an exception.
using System;
using System.IO;

namespace SqlwrapperLib.DBOperations
{
    public class DBBackup
    {
        public void BackupDatabase(string database, string bakFile)
        {
            string mdf = Path.Combine(Environment.GetEnvironmentVariable("STUB_SQL_DATA") ?? "", database + ".mdf");
            if (!File.Exists(mdf))
                throw new InvalidOperationException("Database '" + database + "' does not exist.");
            File.Copy(mdf, bakFile, true);
        }
    }
}
