/*
 * Wraps an existing DBM command together with logon data, sharing that command's result object and
 * reusing its command text.
 */
namespace Sellalor.MaxDb.Dbm.Authentication
{
    public class AuthenticationCommand : DbmCommand
    {
        public string LogonData { get; }

        public AuthenticationCommand(DbmCommand otherCommand, string logonData)
                : base(otherCommand)
        {
            this.LogonData = logonData;
        }
    }
}
