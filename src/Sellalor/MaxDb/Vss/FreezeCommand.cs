/*
 * Session command with no data beyond the inherited session id.
 */
namespace Sellalor.MaxDb.Vss
{
    public class FreezeCommand : SessionCommand
    {
        public FreezeCommand()
        {
        }
    }
}
