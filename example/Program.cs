// The start: plays the writer service that loads the plug-in (a host that is not in the code), runs
// the DBM client against a DBM server, and starts the DBM server stand-in that the client talks to.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Common.Logging;
using Common.Logging.Simple;
using Sellalor.Maxdb.Vss.Standalone;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Vss;
using Sellalor.MaxDb.Vss.Configuration;
using Sellalor.Vss;
using SimpleInjector;
using Stubs.DbmServer;

internal static class Program
{
  private const string Usage =
    "Example writer [--sandbox] [--components] [--copy] <database> <user> <password> <command>... [metadata path]\n" +
    "  commands: identify prepare-backup start-snapshot finish-snapshot cancel-snapshot backup-log verify-history\n" +
    "            pre-restore post-restore unmanaged-restore\n" +
    "Example dbm <host> <port> <database> [command...]\n" +
    "Example dbm-server <port> [database...]";

  /// <summary>
  /// The first argument picks the mode. Each length guard counts the mode word too, so a mode runs
  /// only when its required positional arguments are there. Anything else prints the usage and
  /// exits with 2.
  /// </summary>
  private static int Main(string[] args)
  {
    // The console logger is set before any mode runs, so the plug-in and the DBM client log from
    // their first call.
    LogManager.Adapter = new ConsoleOutLoggerFactoryAdapter(LogLevel.All, true, false, true, "HH:mm:ss");
    switch (args.FirstOrDefault())
    {
      case "writer" when args.Length >= 5:
        // GetAwaiter().GetResult() blocks Main until the async run ends and rethrows its exception
        // unwrapped, not as an AggregateException.
        return RunWriter(args.Skip(1).ToList()).GetAwaiter().GetResult();
      case "dbm" when args.Length >= 4:
        return RunDbm(args[1], int.Parse(args[2]), args[3], args.Skip(4)).GetAwaiter().GetResult();
      case "dbm-server" when args.Length >= 2:
        using (var server = new DbmServerStandIn(int.Parse(args[1]), args.Skip(2).ToArray()))
        {
          server.Start();
          Console.WriteLine($"DBM server stand-in on 127.0.0.1:{server.Port}, press Enter to stop.");
          Console.ReadLine();
        }
        return 0;
      default:
        Console.Error.WriteLine(Usage);
        return 2;
    }
  }

  /// <summary>
  /// Every step is reported on its own, so a failed connect still lets the commands, cancel and
  /// close be tried. The exit code is always 0.
  /// </summary>
  private static async Task<int> RunDbm(string host, int port, string database, IEnumerable<string> commands)
  {
    DbAdminClient client = SocketDbAdminClientFactory.CreateDbConnection(host, database);
    // The port is set on the client's settings after the factory and before ConnectAsync, so the
    // connection uses it.
    client.Settings.ServicePort = port;
    await Report("connect", async () => { await client.ConnectAsync(); return "connected"; });
    foreach (string command in commands)
      await Report(command, () => client.SendCommandAsync(command));
    await Report("cancel", async () => { await client.CancelAsync(); return "cancelled"; });
    await Report("close", async () => { await client.CloseAsync(); return "closed"; });
    return 0;
  }

  private static async Task<int> RunWriter(List<string> args)
  {
    // Flags are removed before positions are read, so they may stand anywhere. Remove takes one
    // occurrence only, so a repeated flag stays behind as a positional argument.
    bool sandbox = args.Remove("--sandbox");
    var writer = new HostWriter { ComponentsSelected = args.Remove("--components"), BackupType = args.Remove("--copy") ? VssBackupType.Copy : VssBackupType.Full };
    // The password is copied into a SecureString character by character, because Credentials takes
    // it in that form.
    var password = new SecureString();
    foreach (char c in args[2])
      password.AppendChar(c);
    var configuration = new HostConfigurationService(args[0], new Credentials { Username = args[1], Password = password });

    // The host's own registrations come before Bootstrap so the plug-in can build on them. Verify
    // then reports missing or broken registrations before any command runs.
    var container = new Container();
    container.RegisterInstance<ILogManager>(new LogManager());
    container.RegisterInstance<IWriterConfigurationService>(configuration);
    container.RegisterSingleton<IFileSystemService, FileSystemService>();
    container.Register<IAsyncCommandHandler<IdentifyCommand>, HostIdentifyHandler>();
    container.RegisterInstance<IInstanceVssWriter>(writer);
    new StandaloneWriterPlugin().Bootstrap(container, sandbox);
    container.Verify();
    Console.WriteLine($"Plug-in bootstrapped ({(sandbox ? "sandbox" : "normal")} mode), container verified.");

    // One session id serves every command, so later steps and Trace find the session that
    // prepare-backup started.
    Guid sessionId = Guid.NewGuid();
    // The same components instance is passed to prepare-backup and to both restore commands.
    var components = new HostComponents();
    List<string> commands = args.Skip(3).ToList();
    foreach (string name in commands)
    {
      switch (name)
      {
        case "identify":
          var metadata = new HostWriterMetadata();
          await Report(name, container, new IdentifyCommand { Metadata = metadata, Writer = writer }, () => metadata.Announced);
          break;
        case "prepare-backup":
          await Report(name, container, new PrepareBackupCommand { SessionId = sessionId, Writer = writer, WriterComponents = components }, () => Trace(container, sessionId));
          break;
        case "start-snapshot":
          await Report(name, container, new StartSnapshotBackupCommand { SessionId = sessionId, Writer = writer }, () => Trace(container, sessionId));
          break;
        case "finish-snapshot":
          await Report(name, container, new FinishSnapshotBackupCommand { SessionId = sessionId, Writer = writer, DatabaseBackupCompleted = true }, () => Trace(container, sessionId));
          break;
        case "cancel-snapshot":
          await Report(name, container, new CancelSnapshotBackupCommand { SessionId = sessionId, Writer = writer }, () => Trace(container, sessionId));
          break;
        case "backup-log":
          await Report(name, container, new BackupLogVolumesCommand { SessionId = sessionId, Writer = writer, RunsAfterDataBackup = true }, () => Trace(container, sessionId));
          break;
        case "verify-history":
          await Report(name, container, new VerifyHistoryCommand { SessionId = sessionId, Writer = writer }, () => Trace(container, sessionId));
          break;
        case "pre-restore":
          await Report(name, container, new PreRestoreCommand { SessionId = sessionId, Writer = writer, WriterComponents = components }, () => "done");
          break;
        case "post-restore":
          await Report(name, container, new PostRestoreCommand { SessionId = sessionId, Writer = writer, WriterComponents = components }, () => "done");
          break;
        case "unmanaged-restore":
          // The metadata path is the word after the first "unmanaged-restore". It is null when
          // that command comes last.
          string metadataPath = commands.SkipWhile(c => c != name).Skip(1).FirstOrDefault();
          await Report(name, container, new UnmanagedRestoreCommand { MetadataPath = metadataPath, Writer = writer }, () => "done");
          break;
        default:
          // The word that follows "unmanaged-restore" is its path, not a command, so no notice is
          // printed for it. IndexOf finds the first occurrence, so a repeated word is judged by
          // where it first appears.
          if (commands.IndexOf(name) == 0 || commands[commands.IndexOf(name) - 1] != "unmanaged-restore")
            Console.WriteLine($"{name}: unknown command");
          break;
      }
    }
    return 0;
  }

  /// <summary>
  /// Prints "no backup session" when no session with this id exists.
  /// </summary>
  private static string Trace(Container container, Guid sessionId) =>
    container.GetInstance<IVssBackupSessionManager>().GetSession(sessionId)?.TraceToLog() ?? "no backup session";

  /// <summary>
  /// The handler is resolved from the container for each command, so whatever Bootstrap registered
  /// or wrapped is the one that runs.
  /// </summary>
  private static Task Report<TCommand>(string name, Container container, TCommand command, Func<string> outcome) =>
    Report(name, async () => { await container.GetInstance<IAsyncCommandHandler<TCommand>>().HandleAsync(command); return outcome(); });

  /// <summary>
  /// Every exception is caught and printed, so one failing step never ends the run.
  /// </summary>
  private static async Task Report(string name, Func<Task<string>> step)
  {
    try
    {
      Console.WriteLine($"{name}: {await step()}");
    }
    catch (Exception e)
    {
      Console.WriteLine($"{name} failed: {e}");
    }
  }

  /// <summary>What the writer service knows of its database: the shipped configuration file and the command line.</summary>
  private sealed class HostConfigurationService : IWriterConfigurationService
  {
    /// <summary>
    /// Opens the running executable's own configuration file. The settings are read from it once,
    /// in the constructor.
    /// </summary>
    private readonly Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

    public HostConfigurationService(string databaseName, Credentials credentials)
    {
      this.DatabaseName = databaseName;
      this.WriterCredentials = credentials;
      this.Settings = new WriterSettingsProviderByConfiguration(this.configuration).GetSettings();
    }

    public Configuration GetConfiguration() => this.configuration;

    public string DatabaseName { get; }

    public Credentials WriterCredentials { get; }

    public IWriterSettings Settings { get; }

    public IEnumerable<string> GetDatabaseInstallationsWithClients() => Enumerable.Empty<string>();
  }

  /// <summary>The service's own identify step, which the sandbox decorator wraps.</summary>
  private sealed class HostIdentifyHandler : IAsyncCommandHandler<IdentifyCommand>
  {
    public Task HandleAsync(IdentifyCommand command)
    {
      command.Metadata.SetRestoreMethod(VssRestoreMethod.RestoreIfCanReplace, null, VssWriterRestore.Always, false);
      return Task.CompletedTask;
    }
  }

  private sealed class HostWriter : IInstanceVssWriter
  {
    public bool ComponentsSelected { get; set; }

    public VssBackupType BackupType { get; set; }

    public bool AreComponentsSelected() => this.ComponentsSelected;

    public VssBackupType GetBackupType() => this.BackupType;

    public void Initialize(string instanceName) => Console.WriteLine($"writer initialized for {instanceName}");

    public void OnUnmanagedRestore(string metadataPath = null) => Console.WriteLine($"unmanaged restore from {metadataPath}");
  }

  private sealed class HostComponents : IVssWriterComponents
  {
    public IList<IVssComponent> Components { get; } = new List<IVssComponent>();
  }

  /// <summary>Records what the writer announces to the shadow-copy service.</summary>
  private sealed class HostWriterMetadata : IVssCreateWriterMetadata
  {
    private readonly List<string> lines = new List<string>();

    public string Announced => string.Join(Environment.NewLine, new[] { "writer metadata:" }.Concat(this.lines));

    public void AddComponent(VssComponentType componentType, string logicalPath, string componentName, string caption, bool restoreMetadata, bool notifyOnBackupComplete, bool selectable, bool selectableForRestore, VssComponentFlags componentFlags) =>
      this.lines.Add($"  component {componentType} {logicalPath}\\{componentName} ({caption}) flags {componentFlags}");

    public void SetRestoreMethod(VssRestoreMethod method, string service, VssWriterRestore writerRestore, bool rebootRequired) =>
      this.lines.Add($"  restore method {method}, writer restore {writerRestore}");

    public void AddDatabaseFiles(string logicalPath, string databaseName, string path, string filespec, VssFileSpecificationBackupType backupTypeMask) =>
      this.lines.Add($"  database files {databaseName}: {path}{filespec}");

    public void AddDatabaseLogFiles(string logicalPath, string databaseName, string path, string filespec, VssFileSpecificationBackupType backupTypeMask) =>
      this.lines.Add($"  log files {databaseName}: {path}{filespec}");

    public void AddFilesToFileGroup(string logicalPath, string groupName, string path, string filespec, bool recursive, string alternateLocation, VssFileSpecificationBackupType backupTypeMask) =>
      this.lines.Add($"  file group {groupName}: {path}{filespec}");
  }
}
