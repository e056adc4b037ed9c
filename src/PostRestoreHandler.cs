/*
 * Runs the data volume step after a restore. It looks up the restore session named by the command
 * and returns early, logging why, unless the session is in component mode and holds a data volume
 * backup. Otherwise it opens a database manager session and passes the session's data volume
 * metadata to the inherited RunBackupAsync.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.MaxDb.Vss;

internal sealed class PostRestoreHandler : BackupVolumeService,
    IAsyncCommandHandler<PostRestoreCommand>
{
    private readonly IDbmSessionManager dbmSessionManager;
    private readonly IVssRestoreSessionManager restoreSessionManager;
    private readonly ILog log;

    public PostRestoreHandler(ILogManager logManager, IDbmSessionManager dbmSessionManager,
        IVssRestoreSessionManager restoreSessionManager, IWriterConfigurationService configurationService,
        IFileSystemService fileSystemService) : base(logManager, dbmSessionManager, configurationService, fileSystemService)
    {
        this.dbmSessionManager = dbmSessionManager;
        this.restoreSessionManager = restoreSessionManager;
        log = logManager.GetLogger(typeof(PostRestoreHandler));
    }

    public async Task HandleAsync(PostRestoreCommand command)
    {
        var session = restoreSessionManager.GetSession(command.SessionId);

        if (!session.ComponentMode)
        {
            log.Warn("Not all database volumes have been backed up and therefore cannot be recovered. The restore will be aborted.");
            return;
        }

        // Both early exits return normally, so the caller cannot tell a skipped command from a
        // completed one.
        if (!session.DataVolumeBackup)
        {
            log.Debug("Not a data volume backup");
            return;
        }

        // The using block disposes the database manager session whether RunBackupAsync completes
        // or throws.
        using (var dbSession = await dbmSessionManager.GetSessionAsync().ConfigureAwait(false))
        {
            await RunBackupAsync(dbSession, session.DataVolumesMetadata).ConfigureAwait(false);
        }
    }
}
