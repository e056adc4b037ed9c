/*
 * Hands out DbAdmin sessions from a pool that creates new ones on demand with the injected
 * factory. The pool receives CreateSessionAsync as its creation callback, so each session it
 * creates is opened before being rented. GetSessionAsync only rents from that pool, and disposing
 * the manager disposes the pool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    /// <summary>
    /// Allows caching DbAdmin Sessions
    /// </summary>
    public class DbmSessionManager<TDbAdminSession> : IDbmSessionProvider, IDisposable
        where TDbAdminSession : IDbAdminSession
    {
        readonly IDbAdminSessionFactory<TDbAdminSession> sessionFactory;
        DbAdminSessionPool<TDbAdminSession> pool;

        public DbmSessionManager(IDbAdminSessionFactory<TDbAdminSession> sessionFactory)
        {
            this.sessionFactory = sessionFactory;
            this.pool = new DbAdminSessionPool<TDbAdminSession>(CreateSessionAsync);
        }

        public Task<IDbAdminSession> GetSessionAsync()
            => GetSessionAsync(CancellationToken.None);

        public async Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken)
            => await pool.RentAsync().ConfigureAwait(false);

        async Task<TDbAdminSession> CreateSessionAsync()
        {
            // The factory's session is not yet open here; for DbAdminSession, OpenAsync connects
            // and logs on when both credentials were given.
            var result = sessionFactory.CreateSession();
            // Open before handing out; if opening fails, the session is disposed, which closes its
            // client, and the exception propagates.
            try
            {
                await result.OpenAsync().ConfigureAwait(false);
            }
            catch
            {
                result.Dispose();
                throw;
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            pool?.Dispose();
            // Nulling the field makes a repeated Dispose a no-op through the null-conditional call
            // above.
            pool = null;
        }
    }
}
