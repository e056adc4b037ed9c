/*
 * Hands out admin sessions asynchronously, optionally with a cancellation token, and is itself
 * disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    public interface IDbAdminSessionProvider : IDisposable
    {
        Task<IDbAdminSession> GetSessionAsync();
        Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken);
    }
}
