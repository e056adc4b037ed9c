using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Dbm.Sessions;
using Xunit;

public class DbmPoolTests
{
    private sealed class Client : IDbAdminClient
    {
        public int Connects, Cancels, Closes;
        public bool RefuseLogon;
        public Task ConnectAsync() { Connects++; return Task.CompletedTask; }
        public Task CloseAsync() { Closes++; return Task.CompletedTask; }
        public Task CancelAsync() { Cancels++; return Task.CompletedTask; }
        public Task SendCommandAsync(DbmCommand command) => Task.CompletedTask;
        public Task<string> SendCommandAsync(string command) => Task.FromResult("OK " + command);
        public bool IsAuthenticated => false;
        public Task LogonAsync(string username, SecureString password) =>
            RefuseLogon ? throw new DbmException(-24950, "ERR_USRFAIL", "wrong password") : Task.CompletedTask;
        public Task LogonAsync(string username, SecureString password, CancellationToken cancellationToken) => Task.CompletedTask;
        public void Dispose() { }
    }

    private sealed class Factory : IDbAdminSessionFactory<DbAdminSession>
    {
        public readonly List<Client> Clients = new List<Client>();
        public bool WithWrongPassword;
        public DbAdminSession CreateSession()
        {
            var client = new Client { RefuseLogon = WithWrongPassword };
            Clients.Add(client);
            // Only the wrong-password case passes credentials, so only those sessions attempt a
            // logon.
            return WithWrongPassword ? new DbAdminSession(client, "dbm", new SecureString()) : new DbAdminSession(client);
        }
    }

    // Hands the session to another renter before the closer's return has completed.
    private sealed class RentingWhileReturnedPool : IDbmSessionPool
    {
        public Task<IDbAdminSession> RentAsync() => throw new System.NotSupportedException();
        public async Task<bool> ReturnAsync(IDbAdminSession session)
        {
            await ((IPoolableDbAdminSession)session).ResurrectAsync();
            return true;
        }
    }

    [Fact]
    public async Task ReturnedSessionIsGuardedUntilRentedAgainWithoutReopening()
    {
        var factory = new Factory();
        var manager = new DbmSessionManager<DbAdminSession>(factory);

        var session = await manager.GetSessionAsync();
        await session.CloseAsync();

        var client = factory.Clients.Single();
        // Closing a pooled session cancels the client's work but keeps it connected: one connect,
        // one cancel, no close.
        Assert.Equal((1, 1, 0), (client.Connects, client.Cancels, client.Closes));
        // A returned session refuses commands until it is rented again.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.SendCommandAsync("db_info"));

        var again = await manager.GetSessionAsync();
        Assert.Same(session, again);
        Assert.Equal("OK db_info", await again.SendCommandAsync("db_info"));
        Assert.Single(factory.Clients);
        Assert.Equal(1, client.Connects);
    }

    [Fact]
    public async Task FullPoolRefusesTheFifthWhichDisconnectsAndDisposeClosesTheIdle()
    {
        var factory = new Factory();
        var manager = new DbmSessionManager<DbAdminSession>(factory);
        var sessions = new List<IDbAdminSession>();
        for (int i = 0; i < 5; i++)
            sessions.Add(await manager.GetSessionAsync());

        foreach (var session in sessions)
            await session.CloseAsync();

        // The pool keeps four idle sessions. The fifth return is refused, so only that client is
        // closed and detached from its session.
        Assert.Equal(new[] { 0, 0, 0, 0, 1 }, factory.Clients.Select(c => c.Closes));
        Assert.Null(sessions[4].Client);

        manager.Dispose();
        Assert.All(factory.Clients, c => Assert.Equal(1, c.Closes));
        // A second Dispose must not throw.
        manager.Dispose();
    }

    [Fact]
    public async Task SessionRentedWhileBeingReturnedStaysUsable()
    {
        var session = new DbAdminSession(new Client());
        session.SetPool(new RentingWhileReturnedPool());

        await session.CloseAsync();

        // A resurrection during CloseAsync must win over the closing state, or the renter would
        // hold a refused session.
        Assert.Equal("OK db_info", await session.SendCommandAsync("db_info"));
    }

    [Fact]
    public async Task FailedLogonClosesTheCreatedSessionsClient()
    {
        var factory = new Factory { WithWrongPassword = true };
        var manager = new DbmSessionManager<DbAdminSession>(factory);

        await Assert.ThrowsAsync<DbmException>(() => manager.GetSessionAsync());

        // The session created for the failed logon must have its client closed, not left
        // connected.
        Assert.Equal(1, factory.Clients.Single().Closes);
    }
}
