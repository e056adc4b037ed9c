/*
 * Session command with nothing beyond the inherited session id.
 */
namespace Sellalor.MaxDb.Vss
{
    public class TruncateLogFilesCommand : SessionCommand
    {
        public TruncateLogFilesCommand()
        {
        }
    }
}
