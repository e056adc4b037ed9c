using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Tracing;

namespace Sellalor.MaxDb.Dbm
{
    public static class SocketDbAdminClientFactory
    {
        /// <summary>
        /// Creates a new <see cref="IDbAdminClient"/> connected to a database with normal user access.
        /// </summary>
        /// <returns>An <see cref="IDbAdminClient"/> connected to a database.</returns>
        public static DbAdminClient CreateDbConnection(string hostname, string dbname)
        {
            // One trace writer is shared by the tracing decorator and the client. Tracing wraps
            // the authentication step.
            var traceWriter = new DefaultTraceWriter();
            var handler =
                new DbmCommandTraceDecorator(
                    new DbmCommandAuthenticationDecorator(
                        new CommandHandler(new ProtocolHandler()),
                        new AuthenticationHandler(new FailoverAuthenticationHost(new ChallengeResponseAuthenticationHandler()))),
                    traceWriter);
            return new DbAdminClient(new AdminConnectionFactory(), handler, traceWriter)
            {
                Settings = {
                    Hostname = hostname,
                    DbName = dbname }
            };
        }

        /// <summary>
        /// Creates a new <see cref="IDbAdminClient"/> connected to a database with dbroot privileges.
        /// </summary>
        /// <returns>An <see cref="IDbAdminClient"/> connected to a database.</returns>
        public static DbAdminClient CreateDbRootConnection(string hostname, string dbroot)
        {
            var traceWriter = new DefaultTraceWriter();
            // Unlike the user connection, the inner handler here is ProtocolHandler itself, and
            // the challenge-response handler is built from ChallengeResponseAuthenticationHandler.CreateDbRootMethods().
            var handler =
                new DbmCommandTraceDecorator(
                    new DbmCommandAuthenticationDecorator(
                        new ProtocolHandler(),
                        new AuthenticationHandler(new FailoverAuthenticationHost(new ChallengeResponseAuthenticationHandler(ChallengeResponseAuthenticationHandler.CreateDbRootMethods())))),
                    traceWriter);
            return new DbAdminClient(new AdminConnectionFactory(), handler, traceWriter)
            {
                Settings = {
                    Hostname = hostname,
                    DbRoot = dbroot,
                }
            };
        }
    }
}
