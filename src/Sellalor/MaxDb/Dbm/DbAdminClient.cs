using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Tracing;

namespace Sellalor.MaxDb.Dbm
{
    /// <summary>
    /// Opens its connection through the factory from <see cref="Settings"/> and sends every command
    /// through the handler chain with the context the connection creates.
    /// </summary>
    public class DbAdminClient : IDbAdminClient
    {
        private readonly IConnectionFactory connectionFactory;
        private readonly IAsyncCommandWithContextHandler<DbmCommand> commandHandler;
        private readonly ITraceWriter traceWriter;
        private IConnection connection;

        public DbAdminClient(IConnectionFactory connectionFactory, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, ITraceWriter traceWriter)
        {
            this.connectionFactory = connectionFactory;
            this.commandHandler = commandHandler;
            this.traceWriter = traceWriter;
        }

        public DbAdminClientSettings Settings { get; } = new DbAdminClientSettings();

        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Connects to the database, or with an empty database name to the installation of DbRoot,
        /// then sets the communication up and traces it.
        /// </summary>
        public async Task ConnectAsync()
        {
            connection = connectionFactory.CreateConnection(Settings);
            await connection.ConnectAdminAsync(Settings.DbName, Settings.DbRoot, string.Empty).ConfigureAwait(false);
            connection.ConfigureCommunicationSettings(Settings, string.Empty, string.Empty);
            connection.TraceConnection(traceWriter);
        }

        public async Task CloseAsync()
        {
            if (connection == null)
                return;

            // A request still running is cancelled before the connection is released.
            if (connection.InCommunication)
                await connection.CancelAsync().ConfigureAwait(false);
            await connection.ReleaseAsync().ConfigureAwait(false);
            connection.Dispose();
            connection = null;
            IsAuthenticated = false;
        }

        public Task CancelAsync() => connection.CancelAsync();

        /// <summary>
        /// The reply lands in the command's result; a failed reply throws its exception.
        /// </summary>
        public Task SendCommandAsync(DbmCommand command)
            => commandHandler.HandleCommandAsync(command, connection.CreateCommandContext(false));

        public async Task<string> SendCommandAsync(string command)
        {
            var dbmCommand = new DbmCommand(command);
            await SendCommandAsync(dbmCommand).ConfigureAwait(false);
            return dbmCommand.Result;
        }

        public Task LogonAsync(string username, SecureString password)
            => LogonAsync(username, password, CancellationToken.None);

        /// <summary>
        /// The logon data is the user name, a comma and the password.
        /// </summary>
        public async Task LogonAsync(string username, SecureString password, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var ptr = Marshal.SecureStringToBSTR(password);
            string logonData;
            try
            {
                logonData = username + "," + Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            await SendCommandAsync(new AuthenticationCommand(new DbmCommand(string.Empty), logonData)).ConfigureAwait(false);
            IsAuthenticated = true;
        }

        public void Dispose()
        {
            connection?.Dispose();
            connection = null;
        }
    }
}
