namespace IDComponent.TCP
{
    /// <summary>Kinds of operation carried in messages to the desktop app; Info, Info1 and Crit double as session log levels.</summary>
    public enum OpType
    {
        Info = 0, Info1 = 1, Crit = 2,
        Advance = 10, ONLINE_BACKUP, VMWARE_BACKUP_PROGRESS, DiskImageBackup, CyclicBackup, VMBackupInfo, SystemState
    }

    /// <summary>Progress channels of the desktop app; the number goes in front of each progress item.</summary>
    public enum ProgressType
    {
        BACKUP = 1, LOCALBACKUP, EXPRESSBACKUP, CPPSyncWithoutBox, DISK_IMAGE_BACKUP_LOCAL, Exchange_BACKUP_LOCAL_INITIAL,
        UPLOAD_PROGRESS, LOCAL_COPY_PROGRESS, OFFICE_365_EXPRESS_BACKUP_PROGRESS, VMBackup, VMBackup_Local, Vmbackup_Express
    }

    /// <summary>A progress item for the desktop app: "&lt;progress type&gt;::&lt;item xml&gt;" in Message.</summary>
    public class ProgressResponse
    {
        public string Id, Message, UserName, ProfileName;
        public OpType OperationType;
        public object Data;

        public ProgressResponse(string id, string message, OpType opType, string userName, string profileName = "", object data = null)
        {
            Id = id; Message = message; OperationType = opType; UserName = userName; ProfileName = profileName; Data = data;
        }
    }

    /// <summary>The outcome of a backup or restore, sent to the desktop app when it ends.</summary>
    public class BackupRestoreResult
    {
        public bool IsSuccess, IsCancelled, IsRestore, IsScheduled;
        public string Message, ErrorCode, OperationType, UserName, ProfileName;

        public BackupRestoreResult(bool isSuccess, string message, string errorCode, string operationType, bool isCancelled, bool isRestore, string userName, bool isScheduled)
        {
            IsSuccess = isSuccess; Message = message; ErrorCode = errorCode; OperationType = operationType;
            IsCancelled = isCancelled; IsRestore = isRestore; UserName = userName; IsScheduled = isScheduled;
        }
    }

    /// <summary>Backup and restore operations the agent runs for the desktop app.</summary>
    public partial class ServerOperationsManager
    {
        public static ServerOperationsManager Instance { get; } = new ServerOperationsManager();
    }
}
