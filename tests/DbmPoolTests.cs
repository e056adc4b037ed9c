using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Sessions;
using Xunit;

public class DbmPoolTests
{
    private sealed class Client : IDbAdminClient
    {
        public int Connects, Cancels, Closes;
        public Task ConnectAsync() { Connects++; return Task.CompletedTask; }
        public Task CloseAsync() { Closes++; return Task.CompletedTask; }
        public Task CancelAsync() { Cancels++; return Task.CompletedTask; }
        public Task SendCommandAsync(DbmCommand command) => Task.CompletedTask;
        public Task<string> SendCommandAsync(string command) => Task.FromResult("OK " + command);
        public bool IsAuthenticated => false;
        public Task LogonAsync(string username, SecureString password) => Task.CompletedTask;
        public Task LogonAsync(string username, SecureString password, CancellationToken cancellationToken) => Task.CompletedTask;
        public void Dispose() { }
    }

    private sealed class Factory : IDbAdminSessionFactory<DbAdminSession>
    {
        public readonly List<Client> Clients = new List<Client>();
        public DbAdminSession CreateSession()
        {
            var client = new Client();
            Clients.Add(client);
            return new DbAdminSession(client);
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
        Assert.Equal((1, 1, 0), (client.Connects, client.Cancels, client.Closes));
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

        Assert.Equal(new[] { 0, 0, 0, 0, 1 }, factory.Clients.Select(c => c.Closes));
        Assert.Null(sessions[4].Client);

        manager.Dispose();
        Assert.All(factory.Clients, c => Assert.Equal(1, c.Closes));
        manager.Dispose();
    }
}
