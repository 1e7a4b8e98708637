using System;

namespace IDComponent.BackupRestore
{
    /// <summary>Counters of the running disk image backup, shared by the agent and the image launcher.</summary>
    public static class DiskImageBackup
    {
        /// <summary>Images completed in this run.</summary>
        public static int nCountValCompleted;
        /// <summary>Time of the last image, time left (estimate) and time of all images of this run.</summary>
        public static TimeSpan timeTaken, tmEstimatedTimeLeft, TotalTimeElapsed;
    }
}
