using System.Threading;

namespace IDComponent.TCP
{
    public partial class ServerOperationsManager
    {
        /// <summary>Backups and restores run through this manager that have not ended; each counts itself in and out (Interlocked).</summary>
        internal int runningOperations;

        public bool IsBackupRestoreRunning()
        {
            return Volatile.Read(ref runningOperations) > 0;
        }
    }
}
