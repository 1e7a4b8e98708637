using System.IO;

namespace IDComponent.BackupRestore
{
    /// <summary>The machine backup's metadata DB, held open (exclusively) while it is checked or updated.</summary>
    public class SystemBackupACL
    {
        private FileStream db;

        /// <summary>Opens the DB; a missing or locked file throws.</summary>
        public static SystemBackupACL GetInstance(string dbPath, string enumerationFolderPath) =>
            new SystemBackupACL { db = new FileStream(dbPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None) };

        /// <summary>Prepares the DB for an update run; an empty DB has nothing to update and throws.</summary>
        public void SetInitialFlagsForUpdate()
        {
            if (db.Length == 0)
                throw new InvalidDataException("The metadata DB " + db.Name + " is empty.");
        }

        public void DisposeItems()
        {
            db?.Dispose();
            db = null;
        }
    }
}
