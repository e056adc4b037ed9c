/*
 * Keeps a bounded set of idle admin sessions for reuse. RentAsync dequeues and resurrects an idle
 * session, or makes a new one through the factory and attaches this pool to it. ReturnAsync
 * cancels a returned session and queues it only while the idle count stays within the limit.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Sessions;

internal sealed partial class DbAdminSessionPool<T> : IDbmSessionPool, IDisposable where T : IDbAdminSession
{
    private readonly Func<Task<T>> _factory;
    private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
    private int _max;
    /// <summary>
    /// Counts queued idle sessions, not rented ones.
    /// </summary>
    private int _count;

    public DbAdminSessionPool(Func<Task<T>> factory)
    {
        _factory = factory;
        _max = 4;
    }

    public async Task<T> RentAsync()
    {
        if (_queue.TryDequeue(out var session))
        {
            // The dequeued session no longer counts as idle.
            Interlocked.Decrement(ref _count);
            await ((IPoolableDbAdminSession)session).ResurrectAsync().ConfigureAwait(false);
            return session;
        }

        session = await _factory().ConfigureAwait(false);
        ((IPoolableDbAdminSession)session).SetPool(this);
        return session;
    }

    async Task<IDbAdminSession> IDbmSessionPool.RentAsync() =>
        await RentAsync().ConfigureAwait(false);

    public async Task<bool> ReturnAsync(T session)
    {
        // The slot is reserved before enqueuing, so concurrent returns cannot exceed _max: with
        // four queued, a fifth return raises the count to 5, undoes it and returns false without
        // queuing.
        if (Interlocked.Increment(ref _count) <= _max)
        {
            await session.CancelAsync().ConfigureAwait(false);
            _queue.Enqueue(session);
            return true;
        }

        Interlocked.Decrement(ref _count);
        return false;
    }

    Task<bool> IDbmSessionPool.ReturnAsync(IDbAdminSession session) => ReturnAsync((T)session);

    /// <summary>
    /// Idle sessions are detached first, so disposing them closes their clients.
    /// </summary>
    public void Dispose()
    {
        // Only queued sessions are drained; sessions still rented are left alone.
        while (_queue.TryDequeue(out var session))
        {
            Interlocked.Decrement(ref _count);
            ((IPoolableDbAdminSession)session).SetPool(null);
            session.Dispose();
        }
    }
}
