/*
 * Command with no members of its own; everything it has comes from BackupMetadataCommand.
 */
namespace Sellalor.MaxDb.Vss
{
    public class PrepareBackupCommand : BackupMetadataCommand
    {
        public PrepareBackupCommand()
        {
        }
    }
}
