using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Jni;
using Xunit;

public class JniTests
{
    private static JavaVirtualMachine SetUpBridge(out JavaBridgeSetupByConfiguration setup)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jnitests-" + Guid.NewGuid().ToString("N"))).FullName;
        var lib = Path.Combine(dir, "client.jar");
        File.WriteAllText(lib, "jar");
        var file = Path.Combine(dir, "writer.config");
        // The first entry names a jar that does not exist. Setup must pass over it and take
        // client.jar.
        File.WriteAllText(file, ConfigurationTests.ConnectorConfig("", $@"<filesystem filePath=""{dir}/none.jar"" /><filesystem filePath=""{lib}"" />"));
        setup = new JavaBridgeSetupByConfiguration(ConfigurationTests.Open(file));
        JavaDbmBridge.Setup(setup);
        return (JavaVirtualMachine)JavaDbmBridge.SessionFactory;
    }

    [Fact]
    public void SetupTakesClientPathAndJavaHomeFromConnectorSectionOnce()
    {
        var jvm = SetUpBridge(out var setup);
        Assert.EndsWith("client.jar", setup.DbClientPath);
        Assert.True(File.Exists(setup.DbClientPath));
        // "jh" is the Java home written by ConfigurationTests.ConnectorConfig.
        Assert.Equal("jh", setup.JavaHome);
        Assert.EndsWith("client.jar", jvm.ClassPath);

        // A second Setup keeps the first session factory instead of replacing it.
        SetUpBridge(out _);
        Assert.Same(jvm, JavaDbmBridge.SessionFactory);
    }

    [Fact]
    public async Task ClientConnectsCancelsAndClosesThroughJniSession()
    {
        var jvm = SetUpBridge(out _);
        var client = JniDbAdminClientFactory.CreateDbConnection("localhost", "DB1");
        await client.ConnectAsync();
        var session = jvm.Sessions.Last();
        Assert.Equal(("localhost", "DB1", false), (session.Hostname, session.DbName, session.Released));

        await client.CancelAsync();
        Assert.True(session.Cancelled);
        await client.CloseAsync();
        Assert.True(session.Released);
    }

    [Fact]
    public async Task CommandFailureOnJavaSideIsTheCommandsException()
    {
        var jvm = SetUpBridge(out _);
        var client = JniDbAdminClientFactory.CreateDbConnection("localhost", "DB1");
        await client.ConnectAsync();
        var command = new DbmCommand("db_state");

        var ex = await Assert.ThrowsAsync<JavaBridgeException>(() => client.SendCommandAsync(command));
        // The same exception is both thrown and stored on the command's result.
        Assert.Same(ex, command.Result.Exception);
        Assert.IsType<NotSupportedException>(ex.InnerException);

        var password = new System.Security.SecureString();
        foreach (var c in "secret")
            password.AppendChar(c);
        // The logon command's text is a hidden string: the logon stops there, before the session.
        var logon = await Assert.ThrowsAnyAsync<Exception>(() => client.LogonAsync("dbm", password));
        Assert.Contains("StringDecoder.Resolve", logon.ToString());
        // Only db_state reached the Java session, and the logon never did.
        Assert.Equal(new[] { "db_state" }, jvm.Sessions.Last().Commands);
        Assert.False(client.IsAuthenticated);
    }
}
