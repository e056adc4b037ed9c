using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Compression;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Dbm.Tracing;
using Stubs.DbmServer;
using Xunit;

public class DbmClientTests : IDisposable
{
    /// <summary>
    /// ReplySwapKind is set before connecting, so both theory cases must give the same connect
    /// packet and the same limits.
    /// </summary>
    private readonly DbmServerStandIn server = new DbmServerStandIn(0, "DB1");

    public DbmClientTests() => server.Start();

    public void Dispose() => server.Stop();

    private DbAdminClientSettings Settings() => new DbAdminClientSettings { Hostname = "localhost", ServicePort = server.Port };

    private static string Ascii(byte[] bytes, int offset, int count) => Encoding.ASCII.GetString(bytes, offset, count);

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task ConnectReadsServerFiguresThenCancelAndReleaseReachTheServer(int replySwapKind)
    {
        server.ReplySwapKind = replySwapKind;
        var connection = (DbAdminConnection)new AdminConnectionFactory().CreateConnection(Settings());

        await connection.ConnectAdminAsync("DB1", "", "");

        var connect = server.WaitForPacket(DbmPacket.Connect);
        // The packet length appears twice, at offsets 0 and 20, and both must equal the number of
        // bytes actually sent.
        Assert.Equal(connect.Bytes.Length, connect.ReadInt32(0));
        Assert.Equal(connect.Bytes.Length, connect.ReadInt32(20));
        Assert.Equal(1, connect.Bytes[25]);
        Assert.Equal(4, connect.Bytes[28]);
        Assert.Equal("DB1", Ascii(connect.Bytes, 48, 3));
        Assert.Equal("DB1", connect.Database);
        var limits = new BlockLimits();
        // The four figures sit at offsets 32, 36, 40 and 44, in the order patch level, minor
        // version, protocol version, build number.
        Assert.Equal(new[] { limits.GetPatchLevel(), limits.GetMinorVersion(), limits.GetProtocolVersion(), limits.GetBuildNumber() },
            new[] { 32, 36, 40, 44 }.Select(connect.ReadInt32));
        // The server's release minus its build, both read back through StateBuffer.
        Assert.Equal(limits.GetMaxPacketSize(), connection.GetMaxPacketSize());
        Assert.True(connection.IsSocketConnection());

        await connection.CancelAsync();
        var cancel = server.WaitForPacket(DbmPacket.Cancel);
        // Cancel goes out with session 0 in its header and names the session it cancels twice in
        // the body, at offsets 8 and 12.
        Assert.Equal(0, cancel.Session);
        Assert.Equal(connect.Session, cancel.ReadInt32(8));
        Assert.Equal(connect.Session, cancel.ReadInt32(12));
        Assert.Equal("DB1", cancel.Database);

        await connection.ReleaseAsync();
        var release = server.WaitForPacket(DbmPacket.Release);
        Assert.Equal(connect.Session, release.Session);
        // Release is a bare 24-byte header with no body, and afterwards the connection no longer
        // reports a socket.
        Assert.Equal(24, release.Bytes.Length);
        Assert.False(connection.IsSocketConnection());
    }

    [Fact]
    public async Task UnknownDatabaseIsTheRteExceptionOfItsCodeAndLongNamesAreCut()
    {
        var connection = new AdminConnectionFactory().CreateConnection(Settings());

        var ex = await Assert.ThrowsAsync<RteException>(() => connection.ConnectAdminAsync("UNKNOWNDB", "", ""));

        Assert.Equal(server.UnknownDatabaseErrorCode, ex.ReturnCode);
        Assert.Equal(ErrorCatalog.GetCode(server.UnknownDatabaseErrorCode), ex.ErrorCode);
        Assert.Equal(ErrorCatalog.GetMessage(server.UnknownDatabaseErrorCode), ex.Message);
        var connect = server.WaitForPacket(DbmPacket.Connect);
        // The name field at offset 48 takes 8 bytes, so a longer name is cut to six characters and
        // then "/1". The server still learns the full name.
        Assert.Equal("UNKNOW/1", Ascii(connect.Bytes, 48, 8));
        Assert.Equal("UNKNOWNDB", connect.Database);
    }

    [Fact]
    public async Task ConnectWithoutServerIsErrorFive()
    {
        // Binding port 0 and then stopping the listener leaves a free port that nothing listens
        // on, so the connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = new DbAdminClientSettings { Hostname = "localhost", ServicePort = ((IPEndPoint)listener.LocalEndpoint).Port };
        listener.Stop();

        var ex = await Assert.ThrowsAsync<RteException>(() => new AdminConnectionFactory().CreateConnection(settings).ConnectAdminAsync("DB1", "", ""));

        // A refused TCP connect surfaces as return code 5, with the catalog code for 5.
        Assert.Equal(5, ex.ReturnCode);
        Assert.Equal(ErrorCatalog.ErrorCodes[5], ex.ErrorCode);
    }

    [Fact]
    public async Task FactoryClientsHandshakeUntilTheTraceThenCancelAndCloseReachTheServer()
    {
        var client = SocketDbAdminClientFactory.CreateDbConnection("localhost", "DB1");
        client.Settings.ServicePort = server.Port;

        // The factory client stops after the connect packet, but not with an RteException. The
        // session it opened must still take cancel and close.
        var stop = await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());

        Assert.IsNotType<RteException>(stop);
        var connect = server.WaitForPacket(DbmPacket.Connect);
        Assert.Equal("DB1", connect.Database);
        await client.CancelAsync();
        Assert.Equal(connect.Session, server.WaitForPacket(DbmPacket.Cancel).ReadInt32(12));
        await client.CloseAsync();
        Assert.Equal(connect.Session, server.WaitForPacket(DbmPacket.Release).Session);

        var root = SocketDbAdminClientFactory.CreateDbRootConnection("localhost", "/opt/sdb");
        root.Settings.ServicePort = server.Port;
        await Assert.ThrowsAnyAsync<Exception>(() => root.ConnectAsync());
        var rootConnect = server.WaitForPacket(DbmPacket.Connect);
        // A root connection sends an empty database name and carries the path in option 100.
        Assert.Equal(("", "/opt/sdb"), (rootConnect.Database, rootConnect.Option(100)));
        // Each connection gets its own session number.
        Assert.NotEqual(connect.Session, rootConnect.Session);
        root.Dispose();
    }

    [Fact]
    public async Task CommandGoesOutAsAsciiPacketThroughTheChainThenStopsAtTheReplyCheck()
    {
        // The factory's chain without its trace decorator, whose first step is a hidden string.
        var chain = new DbmCommandAuthenticationDecorator(new CommandHandler(new ProtocolHandler()), new AuthenticationHandler(new FailoverAuthenticationHost(new ChallengeResponseAuthenticationHandler())));
        var client = new DbAdminClient(new AdminConnectionFactory(), chain, new DefaultTraceWriter());
        client.Settings.Hostname = "localhost";
        client.Settings.DbName = "DB1";
        client.Settings.ServicePort = server.Port;
        await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());
        var session = server.WaitForPacket(DbmPacket.Connect).Session;

        var command = new DbmCommand("db_state");
        await Assert.ThrowsAnyAsync<Exception>(() => client.SendCommandAsync(command));

        var sent = server.WaitForPacket(DbmPacket.Command);
        Assert.Equal(session, sent.Session);
        Assert.Equal(session, sent.ReadInt32(8));
        // The length is the 24-byte header plus the 8 ASCII bytes of "db_state", with no
        // terminator.
        Assert.Equal(24 + 8, sent.ReadInt32(0));
        Assert.Equal("db_state", Ascii(sent.Bytes, 24, 8));
        // The reply check throws before a result text is stored.
        Assert.Null(command.Result.Text);
        var password = new SecureString();
        password.AppendChar('x');
        await Assert.ThrowsAnyAsync<Exception>(() => client.LogonAsync("dbm", password));
        Assert.False(client.IsAuthenticated);
        // The failed logon sent no command, so db_state is still the only command packet.
        Assert.Single(server.Packets, p => p.Kind == DbmPacket.Command);
        await client.CloseAsync();
        Assert.Equal(session, server.WaitForPacket(DbmPacket.Release).Session);
    }

    [Fact]
    public async Task RepliesSplitAcrossReadsAreReadWhole()
    {
        // The connect reply is 64 bytes with only its length and byte 25 set. The data reply is
        // the 24-byte header plus "OK\n", 27 bytes, with its length at 0 and 20.
        var connect = new BufferBase(64);
        connect.WriteInt32(64, 0);
        connect.WriteByte(1, 25);
        var reply = new BufferBase(27);
        reply.WriteInt32(27, 0);
        reply.WriteInt32(27, 20);
        reply.WriteAscii("OK\n", 24);
        var connection = new DbAdminConnection(Settings());
        const BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
        // Trickle hands out the bytes in small reads, so each packet must be read by looping until
        // it is whole.
        typeof(DbAdminConnection).GetField("_communicationStream", own).SetValue(connection, new ZlibTests.Trickle(connect.GetBuffer().Concat(reply.GetBuffer()).ToArray()));

        // ReadPacketAsync is private and is reached by reflection. It must consume exactly the
        // connect reply, so that ReceiveAsync starts on the data packet.
        var header = await (Task<BufferBase>)typeof(DbAdminConnection).GetMethod("ReadPacketAsync", own).Invoke(connection, null);
        var data = await connection.ReceiveAsync();

        Assert.Equal(64, header.ReadInt32(0));
        Assert.Equal("OK\n", data.ReadString(0, data.GetLength()));
    }

    [Fact]
    public void LittleEndianNegativeNumbersKeepTheirSign()
    {
        var buffer = new LittleEndianBuffer(new byte[6]);

        buffer.WriteInt32(-1, 0);
        buffer.WriteInt16(-2, 4);

        // Two's complement, least significant byte first: -1 is four 0xFF bytes, and -2 in 16 bits
        // is FE FF.
        Assert.Equal(new byte[] { 255, 255, 255, 255, 254, 255 }, buffer.GetBuffer());
        Assert.Equal(-1, buffer.ReadInt32(0));
    }

    [Theory]
    [InlineData("2 MB", 2097152, "COMPRESS 2048K zlib ASCII")]
    [InlineData("256", 262144, "COMPRESS 256K zlib ASCII")]
    public void ReplyLengthSettingGoesIntoTheCompressionCommand(string replyLength, int bytes, string compress)
    {
        var settings = new DbAdminClientSettings { ReplyCompression = DbAdminCompression.Zlib };
        settings.SetReplyLength(replyLength);
        var connection = new DbAdminConnection(settings);

        connection.ConfigureCommunicationSettings(settings, "", "SHARE");

        Assert.Equal(bytes, connection.ReplyLength);
        Assert.Equal(compress, connection.CompressionCommand);
        Assert.True(connection.CompressionEnabled);
        // With compression on, every command is prefixed by the compression command and a newline.
        Assert.Equal(compress + "\n", connection.GetCommandPrefix());
    }

    [Fact]
    public void DefaultCompressionBuildsNoCommandAndAUnitOnlyLengthIsRefused()
    {
        var settings = new DbAdminClientSettings();
        var connection = new DbAdminConnection(settings);

        connection.ConfigureCommunicationSettings(settings, "serializable", "SHARE");

        Assert.Null(connection.CompressionCommand);
        Assert.False(connection.CompressionEnabled);
        // "serializable" maps to isolation level 2.
        Assert.Equal(2, connection.IsolationLevel);
        Assert.Equal("", connection.GetCommandPrefix());
        // A unit with no number cannot be parsed.
        Assert.Throws<FormatException>(() => settings.SetReplyLength("MB"));
    }

    [Fact]
    public void LengthPrefixedItemsInEachLengthForm()
    {
        var long300 = Enumerable.Repeat((byte)7, 300).ToArray();
        // Header 0 3 announces three items. "AB" has a one-byte length. 255 introduces a two-byte
        // big-endian length, 1*256+44 = 300. "CDE" follows another length form.
        var data = new byte[] { 0, 3, 2, 0x41, 0x42, 255, 1, 44 }
            .Concat(long300)
            .Concat(new byte[] { 249, 0, 4, 3, 0x43, 0x44, 0x45 })
            .ToArray();
        var reader = new LengthPrefixedBuffer(new BufferBase(data));

        Assert.True(reader.MoveNextItem());
        Assert.Equal("AB", reader.GetBuffer().ReadString(reader.GetPosition(), reader.GetValueLength()));
        Assert.True(reader.MoveNextItem());
        Assert.Equal(long300, reader.GetBuffer().ReadBytes(reader.GetPosition(), reader.GetValueLength()));
        Assert.True(reader.MoveNextItem());
        Assert.Equal("CDE", reader.GetBuffer().ReadString(reader.GetPosition(), reader.GetValueLength()));
        Assert.False(reader.MoveNextItem());
        // Indexed reads walk back to the item asked for.
        Assert.Equal("AB", reader.ReadString(1, 0));
    }
}
