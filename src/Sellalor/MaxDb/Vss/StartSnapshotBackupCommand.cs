/*
 * Session command with nothing beyond the inherited session id.
 */
namespace Sellalor.MaxDb.Vss
{
    public class StartSnapshotBackupCommand : SessionCommand
    {
        public StartSnapshotBackupCommand()
        {
        }
    }
}
