/*
 * Per-session state shared across the steps of one VSS backup: its phase, mode flags, log and data
 * volume settings, and media names. The session also carries a trace. EnterOperation opens a
 * nested operation logged against the given ILog. CurrentOperation returns the innermost open
 * operation. TraceToLog renders the whole session as text.
 */
using System;
using System.Collections.Generic;
using Common.Logging;
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    public interface IVssBackupSession
    {
        VssBackupSessionState State { get; set; }

        bool ComponentMode { get; set; }

        bool SnapshotBackup { get; set; }

        VssBackupType BackupType { get; set; }

        IList<FileLogInfo> LogMedia { get; set; }

        bool LogBackupBeforeSnapshot { get; set; }

        bool LogBackupOnBackupComplete { get; set; }

        LogTruncateMode LogTruncateMode { get; set; }

        string BackupMedia { get; set; }

        string DataVolumesMetadata { get; set; }

        IDisposable ExternalBackupController { get; set; }

        IEnumerable<DataVolumeInfo> DataVolumes { get; set; }

        bool DataVolumeBackup { get; set; }

        string DatabaseName { get; set; }

        CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }

        SessionLogOperationEntry CurrentOperation { get; }

        string TraceToLog();

        string RunDirectory { get; set; }

        bool IgnoreComponentModeBackupResult { get; set; }

        SessionLogOperationEntry EnterOperation(ILog log, string message, object data = null);
    }
}
