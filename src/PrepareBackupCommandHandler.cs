/*
 * Handles a prepare-backup command by creating the VSS backup session for the command's id and
 * filling it from several sources. These are the writer configuration, the command's writer and
 * components, and replies read over a DBM admin session. The run directory is queried first and
 * then used to read the data volumes and log media. The log media are narrowed by the configured
 * media names and by the log components selected for backup. Finally a snapshot controller is
 * attached, the data-volume and snapshot flags are decided, and the session is marked Prepared. If
 * DBM is disabled, it only logs a warning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Common.Logging;

using Sellalor.MaxDb.Vss;
using Sellalor.MaxDb.Vss.Configuration;
using Sellalor.Vss;

internal sealed class PrepareBackupCommandHandler : IAsyncCommandHandler<PrepareBackupCommand>
{
    private readonly IWriterConfigurationService writerConfigurationService;

    private readonly IDbmSessionManager dbmSessionManager;

    private readonly IVssBackupSessionManager sessionManager;

    private readonly ILog logger;

    public PrepareBackupCommandHandler(ILogManager logManager, IDbmSessionManager dbmSessionManager, IVssBackupSessionManager sessionManager, IWriterConfigurationService writerConfigurationService)
    {
        this.logger = logManager.GetLogger(typeof(PrepareBackupCommandHandler));
        this.dbmSessionManager = dbmSessionManager;
        this.sessionManager = sessionManager;
        this.writerConfigurationService = writerConfigurationService;
    }

    /// <summary>
    /// Fills the backup session with everything later steps need, then leaves it in Prepared so
    /// the next command can continue it.
    /// </summary>
    public async Task HandleAsync(PrepareBackupCommand command)
    {
        if (!this.dbmSessionManager.Enabled)
        {
            this.logger.Warn(StringDecoder.Resolve(246381805));
            // The return happens before CreateSession, so no backup session is created for this
            // command.
            return;
        }

        var backupSession = this.sessionManager.CreateSession(command.SessionId);
        // Prepared is set only after this scope ends. If anything inside throws, the session is
        // left in BackupStarted.
        using (var operation = backupSession.EnterOperation(this.logger, StringDecoder.Resolve(246381618)))
        {
            backupSession.State = VssBackupSessionState.BackupStarted;
            backupSession.DatabaseName = this.writerConfigurationService.DatabaseName;

            backupSession.ComponentMode = command.Writer.AreComponentsSelected();

            backupSession.CopyBackupDataVolumeBehaviour = this.writerConfigurationService.Settings.CopyBackupDataVolumeBehaviour;
            backupSession.IgnoreComponentModeBackupResult = this.writerConfigurationService.Settings.IgnoreComponentModeBackupResult;

            ILogSettings logSettings;

            // The admin session is disposed at the end of this block, before the controller and
            // the online check run.
            using (var dbAdminSession = await this.dbmSessionManager.GetSessionAsync().ConfigureAwait(false))
            {
                backupSession.RunDirectory = await dbAdminSession.SendCommandAsync(StringDecoder.Resolve(246374403)).ConfigureAwait(false);
                // A resolved prefix is removed and whitespace is trimmed. The cleaned path feeds
                // both metadata readers below.
                backupSession.RunDirectory = backupSession.RunDirectory.Replace(StringDecoder.Resolve(246374440), string.Empty).Trim();

                this.logger.Debug(StringDecoder.Resolve(246374465) + backupSession.RunDirectory);

                // When no log settings are configured, both log backups are enabled by default.
                // TruncateOnBackupComplete then takes whatever the default WriterLogSettings
                // holds.
                logSettings = this.writerConfigurationService.Settings.LogSettings ?? new WriterLogSettings { BackupBeforeSnapshot = true, BackupOnBackupComplete = true };

                backupSession.LogTruncateMode = logSettings.TruncateOnBackupComplete;

                // This loop only writes diagnostics; it changes nothing in the session.
                if (backupSession.ComponentMode)
                {
                    foreach (var component in command.WriterComponents.Components)
                    {
                        if (component.BackupOptions != null)
                        {
                            foreach (var option in component.BackupOptions)
                            {
                                this.logger.Debug(string.Format(StringDecoder.Resolve(246381643), component.ComponentName, option));
                            }
                        }

                        this.logger.Debug(string.Format(StringDecoder.Resolve(246381685), component.ComponentName, component.BackupSucceeded));
                    }
                }

                backupSession.DataVolumes = await BackupMetadataReader.GetDataVolumesAsync(dbAdminSession, backupSession.RunDirectory, this.logger).ConfigureAwait(false);
                backupSession.BackupType = command.Writer.GetBackupType();

                // The result is copied into a new list, so the filtering and Remove calls below
                // work on the session's own list.
                backupSession.LogMedia = new System.Collections.Generic.List<FileLogInfo>(await BackupMetadataReader.GetLogMediaAsync(dbAdminSession, backupSession.RunDirectory, this.logger).ConfigureAwait(false));

                if (!string.IsNullOrWhiteSpace(logSettings.MediaName))
                {
                    // MediaName is a semicolon-separated list matched exactly against each media
                    // name. For example, "LOG1;LOG2" keeps only the media named LOG1 or LOG2.
                    var incl = logSettings.MediaName.Split(new char[] { ';' });
                    backupSession.LogMedia = new System.Collections.Generic.List<FileLogInfo>(backupSession.LogMedia.Where(f => incl.Contains(f.Media)));
                }

                if (backupSession.ComponentMode && command.WriterComponents != null)
                {
                    // This selects components whose logical path contains a resolved marker. Each
                    // component name, minus the database name and a resolved suffix, is taken as a
                    // media name. FirstOrDefault finds at most one media per component, and
                    // components with no match are dropped.
                    var selectedLogMedia = command.WriterComponents.Components.Where(c => c.LogicalPath != null && c.LogicalPath.Contains(StringDecoder.Resolve(246381727))).Select(c => c.ComponentName.Replace(this.writerConfigurationService.DatabaseName + StringDecoder.Resolve(246374801), string.Empty)).Select(ns => backupSession.LogMedia.FirstOrDefault(f => f.Media == ns)).Where(fl => fl != null);

                    // The query runs over the components, and each lookup reads LogMedia afresh, so
                    // removing from LogMedia inside the loop is safe.
                    foreach (var logFile in selectedLogMedia)
                    {
                        this.logger.Debug(StringDecoder.Resolve(246381980) + logFile.Media + StringDecoder.Resolve(246378071));
                        backupSession.LogMedia.Remove(logFile);
                    }
                }
            }

            // The two log-backup flags are copied only when some log media remain after filtering.
            if (backupSession.LogMedia.Any())
            {
                backupSession.LogBackupBeforeSnapshot = logSettings.BackupBeforeSnapshot;
                backupSession.LogBackupOnBackupComplete = logSettings.BackupOnBackupComplete;
            }

            // The controller is built on the session manager, not on the admin session that has
            // already been disposed.
            var backupController = new SnapshotBackupSession(this.dbmSessionManager, this.writerConfigurationService.Settings.MediaName);
            backupSession.ExternalBackupController = backupController;
            backupSession.BackupMedia = this.writerConfigurationService.Settings.MediaName;

            // This is null when there are no writer components or no component name contains the
            // resolved text.
            var databaseComponent = command.WriterComponents?.Components.FirstOrDefault(c => c.ComponentName.Contains(StringDecoder.Resolve(246374516)));
            // Because && binds tighter than ||, data volumes are backed up in non-component mode.
            // In component mode they are backed up only when a database component was selected.
            if (backupSession.ComponentMode && databaseComponent != null || backupSession.ComponentMode == false)
            {
                backupSession.DataVolumeBackup = true;

                // A copy backup with the DisableBackup behaviour skips the data volumes completely, and
                // the online check is not run.
                if (backupSession.BackupType == VssBackupType.Copy && backupSession.CopyBackupDataVolumeBehaviour == CopyBackupDataVolumeBehaviour.DisableBackup)
                {
                    this.logger.Debug(StringDecoder.Resolve(246382010));
                    backupSession.DataVolumeBackup = false;
                }
                else
                {
                    // The online check gets a one-minute limit. SnapshotBackup is set to true only
                    // when the controller reports the database online.
                    await ActionWithTimeout.RunAsync(new TimeSpan(0, 1, 0), StringDecoder.Resolve(246381877), async () =>
                    {
                        if (await backupController.IsDatabaseOnlineAsync().ConfigureAwait(false))
                        {
                            this.logger.Debug(StringDecoder.Resolve(246381743));

                            backupSession.SnapshotBackup = true;
                        }
                    }).ConfigureAwait(false);
                }
            }
        }

        // This runs after the operation scope has been disposed, so it is reached only when the
        // preparation did not throw.
        backupSession.State = VssBackupSessionState.Prepared;

        this.logger.Debug(string.Format(StringDecoder.Resolve(246381912), command.SessionId, backupSession.TraceToLog()));
    }
}
