/*
 * Phases of a backup session; New is the default value, so a fresh VssBackupSession starts in it.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum VssBackupSessionState
    {
        New,
        BackupStarted,
        Prepared,
        BackupComplete,
    }
}
