/*
 * Options for copy backups of data volumes, held in writer settings and in each backup session.
 */
namespace Sellalor.MaxDb.Vss
{
    public enum CopyBackupDataVolumeBehaviour
    {
        Default,
        DisableBackup,
        CancelAfterSnapshot,
    }
}
