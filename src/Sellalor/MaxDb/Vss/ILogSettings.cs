/*
 * Log backup settings: media name, whether to back up logs before the snapshot and on completion,
 * and when to truncate.
 */
using Newtonsoft.Json;

namespace Sellalor.MaxDb.Vss
{
    public interface ILogSettings
    {
        string MediaName { get; set; }
        bool BackupBeforeSnapshot { get; set; }
        bool BackupOnBackupComplete { get; set; }
        LogTruncateMode TruncateOnBackupComplete { get; set; }
    }
}
