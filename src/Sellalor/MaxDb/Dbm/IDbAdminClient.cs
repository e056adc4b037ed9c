/*
 * Defines a disposable database-admin client that connects, closes, cancels, sends typed or raw
 * string commands, and logs on with a SecureString password.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm
{
    public interface IDbAdminClient : IDisposable
    {
        Task ConnectAsync();
        Task CloseAsync();
        Task CancelAsync();
        Task SendCommandAsync(DbmCommand command);
        /// <summary>
        /// The string overload returns a textual result, while the DbmCommand overload returns no
        /// value.
        /// </summary>
        Task<string> SendCommandAsync(string command);

        bool IsAuthenticated { get; }
        Task LogonAsync(string username, SecureString password);
        Task LogonAsync(string username, SecureString password, CancellationToken cancellationToken);
    }
}
