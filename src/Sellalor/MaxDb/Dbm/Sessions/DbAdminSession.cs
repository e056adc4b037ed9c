/*
 * Wraps a DbAdmin client as a session that can sit in a pool. Without a pool, closing or disposing
 * shuts the client and drops it. With a pool, CloseAsync hands the session back through
 * ReturnAsync and then marks it invalid, so guarded calls throw until ResurrectAsync or
 * SetPool(null) clears the flag. A revival counter, read before the return and compared under a
 * lock afterward, keeps a renter's revival from being undone.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    public class DbAdminSession : MarshalByRefObject, IDbAdminSession, IDisposable, IPoolableDbAdminSession
    {
        readonly string username;
        readonly SecureString password;
        IDbmSessionPool pool;
        /// <summary>
        /// Set by CloseAsync after the pool takes the session back; while true, ThrowIfInvalid
        /// makes the guarded members throw InvalidDataException.
        /// </summary>
        bool isInvalid;
        /// <summary>
        /// Bumped by each ResurrectAsync so CloseAsync can detect a revival that happened during
        /// its own ReturnAsync.
        /// </summary>
        int revivals;

        public DbAdminSession(IDbAdminClient dbAdminClient, string username = null, SecureString password = null)
        {
            this.username = username;
            this.password = password;
            Client = dbAdminClient;
        }

        public Task<bool> IsConnectedAsync()
        {
            ThrowIfInvalid();
            return IsConnectedAsync(CancellationToken.None);
        }

        public virtual async Task OpenAsync()
        {
            ThrowIfInvalid();
            await Client.ConnectAsync().ConfigureAwait(false);

            // Logon happens only when both credentials were given; with either one null the
            // session is connected but not logged on.
            if (password != null && username != null)
                await Client.LogonAsync(username, password).ConfigureAwait(false);
        }

        void ThrowIfInvalid()
        {
            if (isInvalid)
                throw new InvalidDataException("Session cannot be disposed properly");
        }

        /// <summary>
        /// Probes the link with db_info: a null client gives false, and any failure closes the
        /// client and gives false instead of throwing.
        /// </summary>
        public virtual async Task<bool> IsConnectedAsync(CancellationToken cancellationToken)
        {
            ThrowIfInvalid();
            if (Client == null)
                return false;

            try
            {
                await SendCommandAsync("db_info", cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                await Client.CloseAsync().ConfigureAwait(false);
            }
            return false;
        }

        public virtual async Task CloseAsync()
        {
            // Read before ReturnAsync because the pool may rent and revive the session before the
            // await completes; for example, 3 here and 4 afterward leaves the flag clear.
            var revivalsBeforeReturn = revivals;
            if (pool != null)
            {
                ThrowIfInvalid();
                // A false result means the pool refused the session, so it is detached and closed
                // below like an unpooled one.
                if (!await pool.ReturnAsync(this).ConfigureAwait(false))
                    pool = null;
            }

            if (pool == null)
            {
                if (Client != null)
                    await Client.CloseAsync().ConfigureAwait(false);

                SetClient(null);
                return;
            }

            // Back in the pool with its client open; guarded calls throw until ResurrectAsync or
            // SetPool(null). A renter that revived it since it was enqueued keeps it valid.
            lock (this)
            {
                if (revivals == revivalsBeforeReturn)
                    isInvalid = true;
            }
        }

        public async Task CancelAsync()
        {
            ThrowIfInvalid();
            await Client.CancelAsync().ConfigureAwait(false);
        }

        public IDbAdminClient Client { get; private set; }

        void SetClient(IDbAdminClient client)
            => Client = client;

        public Task<string> SendCommandAsync(string command)
            => SendCommandAsync(command, CancellationToken.None);

        public virtual async Task<string> SendCommandAsync(string command, CancellationToken cancellationToken)
        {
            ThrowIfInvalid();
            return await Client.SendCommandAsync(command).ConfigureAwait(false);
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

            // An invalid session is already back in its pool, so nothing is done; otherwise
            // CloseAsync runs synchronously and either returns the session to its pool or closes
            // its client.
            if (!isInvalid)
            {
                CloseAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Clearing the pool also clears the invalid flag, so a later close or dispose closes the
        /// client directly.
        /// </summary>
        public void SetPool(IDbmSessionPool pool)
        {
            this.pool = pool;
            if (this.pool == null)
                isInvalid = false;
        }

        public Task ResurrectAsync()
        {
            lock (this)
            {
                this.revivals++;
                this.isInvalid = false;
            }
            return Task.CompletedTask;
        }
    }
}
