using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.Maxdb.Vss.Standalone;
using Sellalor.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;
using Sellalor.Maxdb.Vss.Standalone.Sandbox;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.MaxDb.Vss;
using Sellalor.Vss;
using SimpleInjector;
using Xunit;

namespace Backend.Tests
{
    public class WriterPluginTests
    {
        /// <summary>
        /// A history entry for media SNAP that is restored and not resequenced. The BeginBackup
        /// theory treats this as the only history that needs no reset before the snapshot is
        /// registered.
        /// </summary>
        private const string UsableHistory = "Source: SNAP\nrestored = true\nresequenced = false";

        /// <summary>DBM session double: records every command of every session and answers through Reply.</summary>
        private sealed class FakeDbm : IDbmSessionManager
        {
            public readonly List<string> Commands = new List<string>();
            /// <summary>
            /// Tests swap this to script answers per command. An exception thrown here leaves
            /// SendCommandAsync directly, since that method is not async; awaiting callers see it
            /// the same way either way.
            /// </summary>
            public Func<string, string> Reply = c => "OK";
            public bool Enabled => true;
            public Task<IDbAdminSession> GetSessionAsync() => Task.FromResult<IDbAdminSession>(new Session(this));
            public Task<IDbAdminSession> GetSessionAsync(CancellationToken token) => GetSessionAsync();

            private sealed class Session : IDbAdminSession
            {
                private readonly FakeDbm dbm;
                public Session(FakeDbm dbm) { this.dbm = dbm; }
                public IDbAdminClient Client => null;
                public Task<string> SendCommandAsync(string command)
                {
                    // Every session handed out shares this one list, so adds are serialized on it.
                    // The command is recorded before Reply runs, so a command whose reply throws
                    // still shows up in Commands.
                    lock (dbm.Commands) dbm.Commands.Add(command);
                    return Task.FromResult(dbm.Reply(command));
                }
                public Task<string> SendCommandAsync(string command, CancellationToken token) => SendCommandAsync(command);
                public Task CloseAsync() => Task.CompletedTask;
                public Task CancelAsync() => Task.CompletedTask;
                public Task<bool> IsConnectedAsync() => Task.FromResult(true);
                public Task<bool> IsConnectedAsync(CancellationToken token) => IsConnectedAsync();
                public Task OpenAsync() => Task.CompletedTask;
                public void Dispose() { }
            }
        }

        private sealed class Writer : IInstanceVssWriter
        {
            public bool ComponentsSelected;
            public bool AreComponentsSelected() => ComponentsSelected;
            public VssBackupType GetBackupType() => VssBackupType.Full;
            public void Initialize(string instanceName) { }
            public void OnUnmanagedRestore(string metadataPath = null) { }
        }

        private sealed class Component : IVssComponent
        {
            public string ComponentName { get; set; }
            public string LogicalPath { get; set; }
            public IEnumerable<string> BackupOptions { get; set; }
            public bool BackupSucceeded { get; set; }
            public string BackupMetadata { get; set; }
        }

        private sealed class WriterComponents : IVssWriterComponents
        {
            public IList<IVssComponent> Components { get; } = new List<IVssComponent>();
        }

        // What the host hands in: its settings, configuration and identify handler.
        private sealed class Settings : IWriterSettings
        {
            public VssWriterMode Mode { get; set; }
            public string MediaName { get; set; } = "SNAP";
            public bool EnableAutoRecovery { get; set; }
            public bool UseJdbcDriver { get; set; }
            public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }
            public bool IgnoreComponentModeBackupResult { get; set; }
            public ILogSettings LogSettings => null;
        }

        private sealed class Config : IWriterConfigurationService
        {
            public System.Configuration.Configuration GetConfiguration() => null;
            public string DatabaseName => "DSTDB";
            public Credentials WriterCredentials => null;
            public IWriterSettings Settings { get; } = new Settings();
            public IEnumerable<string> GetDatabaseInstallationsWithClients() => new string[0];
        }

        private sealed class HostIdentifyHandler : IAsyncCommandHandler<IdentifyCommand>
        {
            public Task HandleAsync(IdentifyCommand command) => Task.CompletedTask;
        }

        private static readonly ILogManager Logs = new LogManager();

        /// <summary>
        /// Passes for any exception whose text, stack trace included, names StringDecoder.Resolve.
        /// A failure raised anywhere else fails the test.
        /// </summary>
        private static async Task StopsAtHiddenString(Func<Task> run)
        {
            var e = await Assert.ThrowsAnyAsync<Exception>(run);
            Assert.Contains("StringDecoder.Resolve", e.ToString());
        }

        private static string TempDir()
        {
            // Each call gets a fresh directory, so tests never share files. The directories are
            // left behind after the run.
            var dir = Path.Combine(Path.GetTempPath(), "wpt" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Bootstrap_ContainerVerifies_AndResolvesEveryHandler(bool sandboxMode)
        {
            var container = new Container();
            container.RegisterInstance<ILogManager>(Logs);
            container.RegisterInstance<IWriterConfigurationService>(new Config());
            container.RegisterSingleton<IFileSystemService, FileSystemService>();
            container.Register<IAsyncCommandHandler<IdentifyCommand>, HostIdentifyHandler>();
            container.RegisterInstance<IInstanceVssWriter>(new Writer());

            // The host registrations above have to be in place first. In sandbox mode the plugin
            // supplies its own identify handler and DBM session manager in place of the host's.
            new StandaloneWriterPlugin().Bootstrap(container, sandboxMode);
            container.Verify();

            Assert.IsType(sandboxMode ? typeof(SandboxDbmSessionManager) : typeof(DbAdminSessionFactory), container.GetInstance<IDbmSessionManager>());
            Assert.IsType<VssBackupSessionManager>(container.GetInstance<IVssBackupSessionManager>());
            Assert.IsType<VssRestoreSessionManager>(container.GetInstance<IVssRestoreSessionManager>());
            Assert.IsType(sandboxMode ? typeof(IdentifyCommandHandler) : typeof(HostIdentifyHandler), container.GetInstance<IAsyncCommandHandler<IdentifyCommand>>());
            Assert.IsType<PrepareBackupCommandHandler>(container.GetInstance<IAsyncCommandHandler<PrepareBackupCommand>>());
            Assert.IsType<StartSnapshotBackupHandler>(container.GetInstance<IAsyncCommandHandler<StartSnapshotBackupCommand>>());
            Assert.IsType<FinishSnapshotBackupHandler>(container.GetInstance<IAsyncCommandHandler<FinishSnapshotBackupCommand>>());
            Assert.IsType<CancelSnapshotBackupHandler>(container.GetInstance<IAsyncCommandHandler<CancelSnapshotBackupCommand>>());
            Assert.IsType<BackupLogVolumesHandler>(container.GetInstance<IAsyncCommandHandler<BackupLogVolumesCommand>>());
            Assert.IsType<VerifyHistoryCommandHandler>(container.GetInstance<IAsyncCommandHandler<VerifyHistoryCommand>>());
            Assert.IsType<VssPreRestoreHandler>(container.GetInstance<IAsyncCommandHandler<PreRestoreCommand>>());
            Assert.IsType<PostRestoreHandler>(container.GetInstance<IAsyncCommandHandler<PostRestoreCommand>>());
            Assert.IsType<UnmanagedRestoreHandler>(container.GetInstance<IAsyncCommandHandler<UnmanagedRestoreCommand>>());
        }

        [Fact]
        public async Task PrepareBackup_CreatesTheSession_ThenStopsAtItsHiddenOperationName()
        {
            var sessions = new VssBackupSessionManager();
            var id = Guid.NewGuid();
            var handler = new PrepareBackupCommandHandler(Logs, new FakeDbm(), sessions, new Config());

            await StopsAtHiddenString(() => handler.HandleAsync(new PrepareBackupCommand { SessionId = id, Writer = new Writer() }));

            // The session is created before the point where the handler stops, and it stays in the
            // New state.
            Assert.Equal(VssBackupSessionState.New, sessions.GetSession(id).State);
        }

        [Theory]
        [InlineData(UsableHistory, null, "")]
        [InlineData("Source: OTHER\nrestored = true\nresequenced = false", null, "resync log SNAP|backup_hist_delete save SNAP")]
        [InlineData("restored = true", null, "backup_hist_delete save SNAP")]
        [InlineData(null, "DBM 1026", "backup_hist_delete save SNAP")]
        [InlineData(null, "DBM 1037", "backup_hist_delete save SNAP")]
        public async Task BeginBackup_ResetsAMissingOrUnusableHistory_ThenRegistersTheSnapshot(string history, string errorId, string reset)
        {
            var dbm = new FakeDbm();
            // A null history makes the list command throw a DbmException carrying the case's error
            // id. The ids 1026 and 1037 both lead to a plain history delete.
            dbm.Reply = c => c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? history ?? throw new DbmException(1, errorId, errorId) : "OK";

            await new SnapshotBackupSession(dbm, "SNAP").BeginBackupAsync();

            // The reset commands, if any, sit between reading the history and util_connect. An
            // empty reset string splits to nothing.
            var expected = new[] { "state", "backup_hist_list history SNAP" }
                .Concat(reset.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                .Concat(new[] { "util_connect", "backup_source_create SNAP" });
            Assert.Equal(expected, dbm.Commands);
        }

        [Fact]
        public async Task BeginBackup_RefusesAdminState_AndPassesOtherDbmErrorsOnWithoutReset()
        {
            var dbm = new FakeDbm { Reply = c => c == "state" ? "ONLINE ADMIN" : "OK" };
            await Assert.ThrowsAsync<InvalidDbStateException>(() => new SnapshotBackupSession(dbm, "SNAP").BeginBackupAsync());
            // An ADMIN state is refused after the state query alone, before the history is read.
            Assert.Equal(new[] { "state" }, dbm.Commands);

            dbm = new FakeDbm();
            dbm.Reply = c => c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? throw new DbmException(1, "DBM 2000", "other") : "OK";
            await Assert.ThrowsAsync<DbmException>(() => new SnapshotBackupSession(dbm, "SNAP").BeginBackupAsync());
            // Any other DBM error id propagates, and no reset command follows it.
            Assert.Equal(new[] { "state", "backup_hist_list history SNAP" }, dbm.Commands);
        }

        [Fact]
        public async Task FinishAndRelease_SendTheirCommandsOnTheHeldSession_AndDbm1026IsIgnored()
        {
            var dbm = new FakeDbm();
            dbm.Reply = c => c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? UsableHistory
                : c == "backup_hist_delete log SNAP" ? throw new DbmException(1, "DBM 1026", "no lock") : "OK";
            var controller = new SnapshotBackupSession(dbm, "SNAP");

            await controller.BeginBackupAsync();
            await controller.ExecuteCommandAndCloseAsync("42");
            // ExecuteCommandAndCloseAsync already closed the held session, so closing it again is
            // an invalid state.
            await Assert.ThrowsAsync<InvalidBackupStateException>(() => controller.CloseSessionAsync());

            await controller.BeginBackupAsync();
            await controller.ReleaseBackupLockAsync();
            await Assert.ThrowsAsync<InvalidBackupStateException>(() => controller.CloseSessionAsync());
            // The finish command is the release command with the given argument appended, so both
            // forms must appear.
            Assert.Contains("backup_hist_delete log SNAP 42", dbm.Commands);
            Assert.Contains("backup_hist_delete log SNAP", dbm.Commands);
        }

        private static (BackupLogVolumesHandler, Guid, IVssBackupSession) LogBackup(FakeDbm dbm, params FileLogInfo[] media)
        {
            var sessions = new VssBackupSessionManager();
            var id = Guid.NewGuid();
            var session = sessions.CreateSession(id);
            session.LogMedia = media.ToList();
            return (new BackupLogVolumesHandler(Logs, sessions, dbm), id, session);
        }

        [Fact]
        public async Task BackupLogVolumes_BacksUpEachMedium_SwitchingAutoOverwriteOnAndOff_AndSkipsKnownErrors()
        {
            var dbm = new FakeDbm();
            // LOG1 fails with -28654, which counts as a known error. It becomes a warning in the
            // trace and does not stop LOG2.
            dbm.Reply = c => c == DbmCommands.GetPendingRestoreState ? "NONE" : c == DbmCommands.DbmVersion ? "7.9.4.2"
                : c == DbmCommands.RawConfigGetLogAutoOverwrite ? "OFF"
                : c.StartsWith(DbmCommands.BackupLogMediaPrefix + "LOG1") ? throw new DbmException(-28654, "DBM -28654", "-28654 no log pages") : "OK";
            var (handler, id, session) = LogBackup(dbm, new FileLogInfo { Media = "LOG1", Autolog = true }, new FileLogInfo { Media = "LOG2" });

            await handler.HandleAsync(new BackupLogVolumesCommand { SessionId = id, RunsAfterDataBackup = true });

            // Auto-overwrite is set only around the Autolog medium LOG1 and cleared even though
            // that backup threw. LOG2 runs without the switch. The pending-restore state is read
            // and reset to NONE before util_connect.
            Assert.Equal(new[]
            {
                DbmCommands.GetPendingRestoreState, DbmCommands.SetPendingRestoreStateNone, DbmCommands.UtilConnect,
                DbmCommands.DbmVersion, DbmCommands.RawConfigGetLogAutoOverwrite, DbmCommands.RawConfigSetLogAutoOverwrite,
                DbmCommands.BackupLogMediaPrefix + "LOG1" + DbmCommands.BackupLogMediaSuffix, DbmCommands.RawConfigClearLogAutoOverwrite,
                DbmCommands.BackupLogMediaPrefix + "LOG2" + DbmCommands.BackupLogMediaSuffix
            }, dbm.Commands);
            Assert.Contains("[Warning] No log pages were written since the creation of the online data backup", session.TraceToLog());
        }

        [Theory]
        [InlineData("7.9.4.2", true)]
        [InlineData("7.9.10.1", false)]
        public async Task BackupLogVolumes_OtherDbmError_StopsTheRemainingMedia_AfterSwitchingAutoOverwriteBackOff(string version, bool switched)
        {
            var dbm = new FakeDbm();
            dbm.Reply = c => c == DbmCommands.DbmVersion ? version : c == DbmCommands.RawConfigGetLogAutoOverwrite ? "OFF"
                : c.StartsWith(DbmCommands.BackupLogMediaPrefix) ? throw new DbmException(-24920, "DBM -24920", "-24920 medium error") : "OK";
            var (handler, id, _) = LogBackup(dbm, new FileLogInfo { Media = "LOG1", Autolog = true }, new FileLogInfo { Media = "LOG2" });

            await Assert.ThrowsAsync<DbmException>(() => handler.HandleAsync(new BackupLogVolumesCommand { SessionId = id }));

            // When switched, the set command is sent and the clear command is the very last one,
            // sent after the failure.
            Assert.Equal(switched, dbm.Commands.Contains(DbmCommands.RawConfigSetLogAutoOverwrite));
            Assert.Equal(switched, dbm.Commands.Last() == DbmCommands.RawConfigClearLogAutoOverwrite);
            // The first unknown error ends the loop, so LOG2 is never backed up.
            Assert.DoesNotContain(DbmCommands.BackupLogMediaPrefix + "LOG2" + DbmCommands.BackupLogMediaSuffix, dbm.Commands);
        }

        [Fact]
        public async Task VerifyHistory_WaitsUntilBothHistoryFilesEndInAFinishedEntry()
        {
            var run = TempDir();
            Directory.CreateDirectory(Path.Combine(run, "DB", "LOG"));
            var vfn = Path.Combine(run, "vvanf.vfn");
            var anf = Path.Combine(run, "DB", "LOG", "DIAGHIST.ANF");
            File.WriteAllText(vfn, "started\n");
            File.WriteAllText(anf, "a|b|c\n");
            var sessions = new VssBackupSessionManager();
            var id = Guid.NewGuid();
            var session = sessions.CreateSession(id);
            // Both flags are needed for the handler to watch the history files.
            session.DataVolumeBackup = session.SnapshotBackup = true;
            session.RunDirectory = run;

            var verify = new VerifyHistoryCommandHandler(Logs, sessions).HandleAsync(new VerifyHistoryCommand { SessionId = id });
            // Even with the vfn entry appended, the handler keeps waiting until the ANF file also
            // gets its nine-field line.
            await Task.Delay(1500);
            Assert.False(verify.IsCompleted);
            File.AppendAllText(vfn, "2024-01-01 SERV  NODE ADDED BY CLUSTERMASTER\n");
            await Task.Delay(1500);
            Assert.False(verify.IsCompleted);
            File.AppendAllText(anf, "1|2|3|4|5|6|7|8|9\n");

            // The 10-second bound keeps a handler that never finishes from hanging the test. The
            // await after it rethrows any fault.
            Assert.Same(verify, await Task.WhenAny(verify, Task.Delay(10000)));
            await verify;
        }

        /// <summary>
        /// Three data volumes and one log volume, each line holding name, size, type and path.
        /// </summary>
        private const string VolumeList = "OK\nDATA_VOLUME_NAME_0001\t100\tF\t/data/DISKD0001\nDATA_VOLUME_NAME_0002\t50\tF\t/data/DISKD0002\n"
                                          + "DATA_VOLUME_NAME_0003\t50\tF\t/data/DISKD0003\nLOG_VOLUME_NAME_001\t10\tF\t/log/DISKL001";

        [Fact]
        public async Task PreRestoreWithoutOurComponent_LeavesTheDatabaseAlone_PostRestoreOfDataVolumesRegistersTheSnapshot()
        {
            var dbm = new FakeDbm();
            dbm.Reply = c => c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? UsableHistory : "OK";
            var restores = new VssRestoreSessionManager();
            var postRestore = new PostRestoreHandler(Logs, dbm, restores, new Config(), new FileSystemService());
            // This id never gets a restore session, and its component list is empty. Neither
            // handler may touch the database for it.
            var other = Guid.NewGuid();

            await new VssPreRestoreHandler(Logs, dbm, restores, new Config(), new FileSystemService())
                .HandleAsync(new PreRestoreCommand { SessionId = other, Writer = new Writer { ComponentsSelected = true }, WriterComponents = new WriterComponents() });
            await postRestore.HandleAsync(new PostRestoreCommand { SessionId = other });
            Assert.Empty(dbm.Commands);

            // The session as the pre-restore leaves it for our database component (whose name is hidden).
            var id = Guid.NewGuid();
            var session = restores.CreateSession(id);
            session.ComponentMode = session.DataVolumeBackup = true;
            // With an empty volume list, post-restore only registers the snapshot. The state is
            // checked and db_admin is sent before the history is read.
            session.DataVolumesMetadata = DataVolumesBackupMetaData.FromJson("{\"Snapshot\":true,\"DatabaseName\":\"DSTDB\",\"Volumes\":[]}", new Config());
            await postRestore.HandleAsync(new PostRestoreCommand { SessionId = id });

            Assert.Equal(new[] { "state", "db_admin", "backup_hist_list history SNAP", "util_connect", "backup_create SNAP" }, dbm.Commands);
        }

        [Fact]
        public async Task RelativeVolumePaths_ReadAtPrepare_CompareEqualAtRestore_SoTheDatabaseIsNotStopped()
        {
            var dbm = new FakeDbm();
            dbm.Reply = c => c == DbmCommands.DataVolumeList ? "OK\nDATA_VOLUME_NAME_0001\t100\tF\tDISKD0001"
                : c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? UsableHistory : "OK";
            // Read as PrepareBackupCommandHandler reads them, with its run directory.
            var volumes = await BackupMetadataReader.GetDataVolumesAsync(await dbm.GetSessionAsync(), TempDir(), null);
            var metadataFile = Path.Combine(TempDir(), "metadata.json");
            var metadata = new DataVolumesBackupMetaData { DatabaseName = "DSTDB", Volumes = volumes.ToArray() };
            metadata.Options.SnapshotBackup = true;
            File.WriteAllText(metadataFile, metadata.ToJson());
            // Cleared so that only the restore's own commands are asserted.
            dbm.Commands.Clear();

            await new UnmanagedRestoreHandler(Logs, new FileSystemService(), dbm, new Config())
                .HandleAsync(new UnmanagedRestoreCommand { MetadataPath = metadataFile });

            // Two volume list reads and no RestartForRestore mean the stored path compared equal
            // to the live one.
            Assert.Equal(new[]
            {
                DbmCommands.DataVolumeList, DbmCommands.DataVolumeList,
                "state", "db_admin", "backup_hist_list history SNAP", "util_connect", "backup_create SNAP"
            }, dbm.Commands);
        }

        [Fact]
        public async Task UnmanagedRestore_RelocatesTheVolumes_AppliesTheVolumeList_AndRegistersTheSnapshot()
        {
            var root = TempDir();
            var oldVolume = Path.Combine(root, "SRCDB", "DISKD0001");
            var newVolume = Path.Combine(root, "DSTDB", "DISKD0001");
            Directory.CreateDirectory(Path.GetDirectoryName(oldVolume));
            File.WriteAllText(oldVolume, "data");
            var metadataFile = Path.Combine(root, "metadata.json");
            // The metadata names SRCDB while the configuration names DSTDB, so the restore treats
            // the database as renamed. The volume file moves from the SRCDB directory to the DSTDB
            // one.
            File.WriteAllText(metadataFile, "{\"Snapshot\":true,\"DatabaseName\":\"SRCDB\",\"Volumes\":[{\"Number\":1,\"Type\":\"F\",\"Size\":100,\"Path\":\"" + oldVolume + "\"}]}");
            var dbm = new FakeDbm();
            dbm.Reply = c => c == DbmCommands.DataVolumeList ? VolumeList : c == "state" ? "ONLINE" : c.StartsWith("backup_hist_list") ? UsableHistory : "OK";

            // The database was renamed, so resetting the log pages (a hidden command) ends the run.
            await StopsAtHiddenString(() => new UnmanagedRestoreHandler(Logs, new FileSystemService(), dbm, new Config())
                .HandleAsync(new UnmanagedRestoreCommand { MetadataPath = metadataFile }));

            Assert.True(File.Exists(newVolume));
            Assert.False(File.Exists(oldVolume));
            // The metadata file is removed once it has been applied.
            Assert.False(File.Exists(metadataFile));
            // The restart comes only after the paths differ. Live volumes 2 and 3 are missing from
            // the metadata and get dropped, and volume 1 is re-added at its new path with the
            // stored type and size.
            Assert.Equal(new[]
            {
                DbmCommands.DataVolumeList, DbmCommands.DataVolumeList, DbmCommands.RestartForRestore, DbmCommands.DataVolumeList,
                "util_execute DROP VOLUME 2", "util_execute DROP VOLUME 3", "util_execute ADD VOLUME 1 '" + newVolume + "' F 100",
                "state", "db_admin", "backup_hist_list history SNAP", "util_connect", "backup_create SNAP"
            }, dbm.Commands);
        }
    }
}
