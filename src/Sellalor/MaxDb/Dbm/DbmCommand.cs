/*
 * Carries DBM command text and its result. The copy constructor shares the other command's result
 * object and keeps its text unless new text is passed.
 */
namespace Sellalor.MaxDb.Dbm
{
    public class DbmCommand
    {
        public string? Command { get; set; }
        public DbmCommandResult Result { get; set; } = new DbmCommandResult();

        public DbmCommand()
        {
        }

        public DbmCommand(string command)
        {
            Command = command;
        }

        public DbmCommand(DbmCommand othercommand, string? command = null)
        {
            Result = othercommand.Result;
            Command = command ?? othercommand.Command;
        }
    }
}
