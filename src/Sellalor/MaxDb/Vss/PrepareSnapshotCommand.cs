/*
 * Session command with no data of its own beyond the inherited session id.
 */
namespace Sellalor.MaxDb.Vss
{
    public class PrepareSnapshotCommand : SessionCommand
    {
        public PrepareSnapshotCommand()
        {
        }
    }
}
