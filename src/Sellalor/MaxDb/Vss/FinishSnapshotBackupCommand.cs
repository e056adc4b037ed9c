/*
 * Session command carrying a single DatabaseBackupCompleted flag, false by default, alongside the
 * inherited session id.
 */
namespace Sellalor.MaxDb.Vss
{
    public class FinishSnapshotBackupCommand : SessionCommand
    {
        private bool databaseBackupCompleted;

        public FinishSnapshotBackupCommand()
        {
        }

        public bool DatabaseBackupCompleted
        {
            get { return databaseBackupCompleted; }
            set { databaseBackupCompleted = value; }
        }
    }
}
