using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Exceptions;
using Xunit;

public class DbmLoginTests
{
    private static byte[] B(string s) => Encoding.ASCII.GetBytes(s);

    // A length-prefixed envelope as the server sends it: item count 00 NN (as ChallengeAuthenticator
    // builds it), then each item after its length byte.
    private static byte[] Env(params byte[][] items)
    {
        // Counts and lengths are cast to single bytes, so the helper only holds for fewer than 256
        // items of under 256 bytes each.
        var data = new List<byte> { 0, (byte) items.Length };
        foreach (var item in items)
        {
            data.Add((byte) item.Length);
            data.AddRange(item);
        }
        return data.ToArray();
    }

    private static LengthPrefixedBuffer Reader(byte[] data)
    {
        var reader = new LengthPrefixedBuffer(new BufferBase(data));
        // The reader is handed over already positioned on the first item.
        reader.MoveNextItem();
        return reader;
    }

    private static object Field(Type type, string name, object target) =>
        type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    private static byte[] Proof(byte[] key, byte[] random, byte[] tag) =>
        new Sha256HashProvider().ComputeDerivedMac(key, B("PW"), random, tag);

    private sealed class Next : IAsyncCommandWithContextHandler<DbmCommand>
    {
        public readonly List<DbmCommand> Commands = new List<DbmCommand>();
        public Task HandleCommandAsync(DbmCommand command, object context)
        {
            Commands.Add(command);
            return Task.CompletedTask;
        }
    }

    private sealed class Failing : IAuthenticationHandler
    {
        private readonly int code;
        public int Calls;
        public Failing(int code) { this.code = code; }
        public Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> handler)
        {
            Calls++;
            throw new DbmException(code, "", "");
        }
    }

    [Fact]
    public void KeyDerivationGivesKnownProof()
    {
        var proof = new Sha256HashProvider().ComputeDerivedMac(B("salt1234"), B("SECRET"), B("client"), B("servertag"));
        // This is a fixed vector: any change to the key derivation changes this digest.
        Assert.Equal("6b2c1450707d3235b3b861c699763496a8db22dbc81e5111758f15ecf09e36ba", HexFormatter.ToHex(proof));
    }

    [Fact]
    public void Sha256ChallengeMethodProvesWithServerKeyTagAndTheRandomItSent()
    {
        var key = B("8bytekey");
        var tag = Enumerable.Range(1, 32).Select(i => (byte) i).ToArray();
        var session = new Sha256ChallengeMethod();
        var sent = session.Serialize();
        // Serialize yields the client's 64-byte random, and the proof must be computed over that
        // same random.
        Assert.Equal(64, sent.Length);
        // In a flat single item, the first 8 bytes are taken as the key and the remaining 32 as
        // the tag.
        Assert.Null(session.Deserialize(Reader(Env(key.Concat(tag).ToArray()))));
        // When the server sends no iteration count, the count stays 0.
        Assert.Equal(0, session.GetIterations());
        Assert.Equal(Proof(key, sent, tag), session.Encrypt("PW", false));
    }

    [Fact]
    public void Sha256ChallengeMethodReadsNestedEnvelopeAndStopsAtOptionsOrShortData()
    {
        var nested = new Sha256ChallengeMethod();
        nested.Deserialize(Reader(Env(Env(B("key"), B("tag")))));
        Assert.Equal(Proof(B("key"), nested.Serialize(), B("tag")), nested.Encrypt("PW", false));

        var parsed = new Sha256ChallengeMethod();
        parsed.ParseEnvelope(Env(B("k2"), B("t2")));
        Assert.Equal(Proof(B("k2"), parsed.Serialize(), B("t2")), parsed.Encrypt("PW", false));

        // Key and tag are read before the option block, whose names are hidden strings.
        var withOptions = new Sha256ChallengeMethod();
        Assert.ThrowsAny<Exception>(() => withOptions.Deserialize(Reader(Env(Env(B("key"), B("tag")), Env(B("n"), B("4096"))))));
        // The throw comes after key and tag were stored, so the proof still comes out right.
        Assert.Equal(Proof(B("key"), withOptions.Serialize(), B("tag")), withOptions.Encrypt("PW", false));

        // A key without tag is invalid data (its message is a hidden string).
        Assert.ThrowsAny<Exception>(() => new Sha256ChallengeMethod().Deserialize(Reader(Env(Env(B("key"))))));
        Assert.ThrowsAny<Exception>(() => new Sha256ChallengeMethod().ParseEnvelope(Env(B("key"))));
    }

    [Fact]
    public void MultiKeyChallengeMethodTakesLastItemAsTagAndTheRestAsKeys()
    {
        var parsed = new MultiKeyChallengeMethod();
        parsed.ParseEnvelope(Env(B("k1"), B("k2"), B("k3"), B("tag")));
        var read = new MultiKeyChallengeMethod();
        Assert.Null(read.Deserialize(Reader(Env(Env(B("k1"), B("k2"), B("k3"), B("tag"))))));
        foreach (var codec in new[] { parsed, read })
        {
            // Reflection reads "tag" from Sha256ChallengeMethod on the multi-key object, which
            // holds only while the multi-key method derives from it.
            Assert.Equal(new[] { B("k1"), B("k2"), B("k3") }, ((ArrayList) Field(typeof(MultiKeyChallengeMethod), "keys", codec)).Cast<byte[]>());
            Assert.Equal(B("tag"), Field(typeof(Sha256ChallengeMethod), "tag", codec));
        }
        // The multi-key method reports -1 iterations, where the single-key method reports 0.
        Assert.Equal(-1, parsed.GetIterations());
        // A single item leaves a tag with no key, so it is refused.
        Assert.ThrowsAny<Exception>(() => new MultiKeyChallengeMethod().ParseEnvelope(Env(B("k1"))));
    }

    [Fact]
    public void HexBothWays()
    {
        Assert.Equal("00ff10", HexFormatter.ToHex(new byte[] { 0, 255, 16 }));
        Assert.Equal(new byte[] { 0, 255, 16 }, HexFormatter.FromHex("00FF10"));
        // Digits outside hex raise FormatException.
        Assert.Throws<FormatException>(() => HexFormatter.FromHex("zz"));
    }

    [Fact]
    public void FailoverAuthenticationHostSwapsHandlerOnFailoverCodesAndCleanupRestores()
    {
        var first = new Failing(1);
        var host = new FailoverAuthenticationHost(first);
        // A null error counts as handled and leaves the first handler in place.
        Assert.True(host.CanHandle(null));
        Assert.Same(first, host.AuthenticationHandler);
        // 40559 swaps in the pass-through handler and 40590 the plain logon handler. Any other
        // code is rethrown as the very same exception.
        Assert.True(host.CanHandle(new DbmException(40559, "", "")));
        Assert.IsType<PassThroughAuthenticationHandler>(host.AuthenticationHandler);
        Assert.True(host.CanHandle(new DbmException(40590, "", "")));
        Assert.IsType<PlainLogonAuthenticationHandler>(host.AuthenticationHandler);
        var other = new DbmException(40586, "", "");
        Assert.Same(other, Assert.Throws<DbmException>(() => host.CanHandle(other)));
        // Cleanup puts the first handler back for the next logon.
        host.Cleanup();
        Assert.Same(first, host.AuthenticationHandler);
    }

    [Fact]
    public async Task LogonRetriesThroughSwappedHandlerAndEachLogonStartsWithDefault()
    {
        var failing = new Failing(40559);
        var next = new Next();
        var handler = new AuthenticationHandler(new FailoverAuthenticationHost(failing));
        var command = new AuthenticationCommand(new DbmCommand("logon"), "dbm,secret");
        await handler.HandleAuthenticationAsync(command, "ctx", next);
        await handler.HandleAuthenticationAsync(command, "ctx", next);
        // Each logon starts again from the failing default handler, then fails over and forwards
        // the command once.
        Assert.Equal(2, failing.Calls);
        Assert.Equal(new DbmCommand[] { command, command }, next.Commands);

        var refused = new AuthenticationHandler(new FailoverAuthenticationHost(new Failing(40586)));
        // A code outside the failover set reaches the caller with its code intact.
        Assert.Equal(40586, (await Assert.ThrowsAsync<DbmException>(() => refused.HandleAuthenticationAsync(command, "ctx", next))).ErrorCode);
    }

    [Fact]
    public async Task ChallengeResponseAuthenticationHandlerLogonStopsAtFirstHiddenString()
    {
        var next = new Next();
        var command = new AuthenticationCommand(new DbmCommand("logon"), "dbm,secret");
        var stop = await Assert.ThrowsAnyAsync<Exception>(() => new AuthenticationHandler(new FailoverAuthenticationHost(new ChallengeResponseAuthenticationHandler())).HandleAuthenticationAsync(command, new CommandSession(), next));
        // The logon data was split and the challenge exchange began; its first text is hidden.
        Assert.Contains("ChallengeAuthenticator", stop.StackTrace);
        // Nothing may reach the next handler before the challenge exchange has finished.
        Assert.Empty(next.Commands);
    }
}
