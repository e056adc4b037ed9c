using System;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Tracing;

namespace Sellalor.MaxDb.Dbm.Jni
{
    public static class JniDbAdminClientFactory
    {
        /// <summary>
        /// Creates a <see cref="DbAdminClient"/> whose connections and commands go through the Java
        /// bridge set up by <see cref="JavaDbmBridge.Setup"/>.
        /// </summary>
        public static DbAdminClient CreateDbConnection(string hostname, string dbname)
        {
            return new DbAdminClient(new JniConnectionFactory(JavaDbmBridge.SessionFactory), new JniCommandHandler(), new DefaultTraceWriter())
            {
                Settings = {
                    Hostname = hostname,
                    DbName = dbname }
            };
        }

        private sealed class JniConnectionFactory : IConnectionFactory
        {
            private readonly IJniSessionFactory sessionFactory;

            public JniConnectionFactory(IJniSessionFactory sessionFactory)
            {
                this.sessionFactory = sessionFactory;
            }

            public IConnection CreateConnection(DbAdminClientSettings settings) => new JniConnection(sessionFactory, settings);
        }

        /// <summary>
        /// Runs the command on the session of the context's connection, a logon as the DBM logon
        /// command with its logon data; a failure on the Java side is stored in the command's result
        /// as a JavaBridgeException and thrown.
        /// </summary>
        private sealed class JniCommandHandler : IAsyncCommandWithContextHandler<DbmCommand>
        {
            public Task HandleCommandAsync(DbmCommand command, object context)
            {
                var session = ((JniConnectionContext)context).Connection.Session;
                var text = command is AuthenticationCommand logon ? Resources.GetString(-1216002239) + logon.LogonData : command.Command;
                try
                {
                    command.Result.Text = session.Execute(text);
                }
                catch (Exception ex)
                {
                    command.Result.Exception = ex as JavaBridgeException ?? new JavaBridgeException(ex.Message, ex);
                    throw command.Result.Exception;
                }
                return Task.CompletedTask;
            }
        }
    }
}
