/*
 * Prepares the database for a VSS restore before the data is written back. It creates a restore
 * session for the command's session id and checks whether writer components were selected. If they
 * were, it looks for the database component and parses that component's backup metadata into the
 * session. If components were selected but this component is not among them, it returns without
 * contacting the database. Otherwise it opens a DBM session and compares the current volumes with
 * the metadata. In component mode, when the volumes differ and the state is not OLD, it stops the
 * database and applies the stored volume list. If the state read at the end is OLD, it sends
 * DB_ADDINST 1 1.
 */
using Common.Logging;
using Sellalor.MaxDb.Vss;
using Sellalor.Vss;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

internal sealed class VssPreRestoreHandler : BackupVolumeService, IAsyncCommandHandler<PreRestoreCommand>
{
    private readonly IDbmSessionManager _dbmSessionManager;
    private readonly IVssRestoreSessionManager _sessionManager;
    private readonly IWriterConfigurationService _writerConfigurationService;
    private readonly ILog _logger;

    public VssPreRestoreHandler(ILogManager loggerFactory, IDbmSessionManager dbmSessionManager, IVssRestoreSessionManager sessionManager, IWriterConfigurationService writerConfigurationService, IFileSystemService fileSystemService) : base(loggerFactory, dbmSessionManager, writerConfigurationService, fileSystemService)
    {
        _dbmSessionManager = dbmSessionManager;
        _sessionManager = sessionManager;
        _writerConfigurationService = writerConfigurationService;
        _logger = loggerFactory.GetLogger(typeof(VssPreRestoreHandler));
    }

    public async Task HandleAsync(PreRestoreCommand cmd)
    {
        var session = this._sessionManager.CreateSession(cmd.SessionId);

        session.ComponentMode = cmd.Writer.AreComponentsSelected();

        if (session.ComponentMode)
        {
            // restore with writer components selected?
            var sapDatabaseComponent = cmd.WriterComponents?.Components?.FirstOrDefault(x => x.ComponentName.Contains(StringDecoder.Resolve(246374516)));
            if (sapDatabaseComponent is not null)
            {
                session.DataVolumeBackup = true;

                if (sapDatabaseComponent.BackupMetadata is null)
                {
                    throw new DataException("Backup meta data is missing!");
                }

                try
                {
                    // Any parse failure is rethrown as a DataException with the original as its
                    // inner exception, so callers only handle one exception type for bad metadata.
                    session.DataVolumesMetadata = DataVolumesBackupMetaData.FromJson(sapDatabaseComponent.BackupMetadata, _writerConfigurationService);
                }
                catch (System.Exception ex)
                {
                    throw new System.Data.DataException("Could not parse backup metadata!", ex);
                }
            }
        }

        if (session.ComponentMode && !session.DataVolumeBackup)
        {
            // no actions needed because our component is not involved in this restore process
            return;
        }

        using var sqlSession = await this._dbmSessionManager.GetSessionAsync().ConfigureAwait(false);

        var databaseName = await sqlSession.SendCommandAsync("GET DATABASE").ConfigureAwait(false);

        // The reply can carry a "[SYSINFO]" marker. Removing it and trimming leaves the bare name
        // used for the volume calls.
        databaseName = databaseName.Replace("[SYSINFO]", string.Empty).Trim();

        var restoreInProgress = !await this.VolumesMatchAsync(sqlSession, session.DataVolumesMetadata, databaseName).ConfigureAwait(false);

        var databaseState = await sqlSession.SendCommandAsync("GET PARAMETER DATABASESTATE").ConfigureAwait(false);

        // For example, a reply of "old" upper-cases to OLD, so no restore is required even when
        // the volumes differ.
        var databaseRequiresRestore = databaseState.ToUpperInvariant() != "OLD" && restoreInProgress;

        if (databaseRequiresRestore && session.ComponentMode)
        {
            this._logger.Warn("Component mode - Using forced DB shutdown to redirect the data");
            await sqlSession.SendCommandAsync("DB_STOP").ConfigureAwait(false);

            this._logger.Debug("Waiting writer to be ready for the redirection phase");
            await this.ApplyVolumeListAsync(sqlSession, session.DataVolumesMetadata, databaseName).ConfigureAwait(false);
        }

        // The state is read again because DB_STOP and the volume redirection can change it.
        var databaseStateAfterRestart = await sqlSession.SendCommandAsync("GET PARAMETER DATABASESTATE").ConfigureAwait(false);

        if (databaseStateAfterRestart.ToUpperInvariant() == "OLD")
        {
            this._logger.Warn("Database state is in OLD. Try to follow procedure for failed backup");
            await sqlSession.SendCommandAsync("DB_ADDINST 1 1").ConfigureAwait(false);
        }
    }
}
