/*
 * Defines a disposable admin session around an IDbAdminClient that can open, close, cancel, send
 * string commands and check its connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    public interface IDbAdminSession : IDisposable
    {
        IDbAdminClient Client { get; }

        Task<string> SendCommandAsync(string command);
        /// <summary>
        /// Sending and the connectivity check each also have an overload that takes a cancellation
        /// token.
        /// </summary>
        Task<string> SendCommandAsync(string command, CancellationToken cancellationToken);
        Task CloseAsync();
        Task CancelAsync();
        Task<bool> IsConnectedAsync();
        Task<bool> IsConnectedAsync(CancellationToken cancellationToken);
        Task OpenAsync();
    }
}
