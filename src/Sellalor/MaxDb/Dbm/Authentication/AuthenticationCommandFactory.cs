namespace Sellalor.MaxDb.Dbm.Authentication
{
    internal static class AuthenticationCommandFactory
    {
        /// <summary>
        /// The command as an authentication command, or null when it is an ordinary one.
        /// </summary>
        public static AuthenticationCommand AsAuthenticationCommand(DbmCommand command)
        {
            return command as AuthenticationCommand;
        }
    }
}
