/*
 * Reconciles a database's data volumes with a DataVolumesBackupMetaData record. RelocateVolumes
 * moves volume files so their paths carry the configured database name. VolumesMatchAsync compares
 * the recorded volume list with the one the database reports, ApplyVolumeListAsync rewrites that
 * list through DBM commands, and RunBackupAsync registers a snapshot backup. Derived classes share
 * the injected configuration, session manager, file system and logger.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.MaxDb.Vss;

internal abstract class BackupVolumeService
{
    /// <summary>
    /// Name of the data volume metadata file kept beside the data volumes.
    /// </summary>
    public const string MetadataFileName = "DataVolumesBackupMetaData.json";

    protected BackupVolumeService(
        ILogManager logManager, IDbmSessionManager sessionManager, IWriterConfigurationService configuration, IFileSystemService fileSystem)
    {
        this.sessionManager = sessionManager;
        this.configuration = configuration;
        this.fileSystem = fileSystem;
        logger = logManager.GetLogger(typeof(BackupVolumeService));
    }

    /// <summary>
    /// Each path is rewritten by replacing every occurrence of the recorded database name with the
    /// configured one, so a recorded name A and configured name B turn /data/A/DISKD0001 into
    /// /data/B/DISKD0001. The file is moved before the metadata path is updated, so the record only
    /// points at the new path once the move has returned.
    /// </summary>
    protected void RelocateVolumes(ref DataVolumesBackupMetaData metadata)
    {
        if (metadata.DatabaseName == configuration.DatabaseName)
        {
            logger.Debug("Database names are equal -> no rename necessary");
        }
        else
        {
            foreach (var volume in metadata.Volumes)
            {
                var newPath = volume.Path.Replace(metadata.DatabaseName, configuration.DatabaseName);
                logger.Debug($"Moving data volume {volume.Number} from {volume.Path} to {newPath}");
                fileSystem.MoveFile(volume.Path, newPath);
                volume.Path = newPath;
            }
        }
    }

    /// <summary>
    /// Nothing is registered when the options turn snapshot backups off. Otherwise the snapshot
    /// session is started under a ten-minute limit and is disposed even if starting fails. The
    /// extra session command runs only when the recorded and configured database names differ.
    /// </summary>
    protected async Task RunBackupAsync(IDbAdminSession session, DataVolumesBackupMetaData metadata)
    {
        async Task RegisterSnapshotAsync()
        {
            var backupSession = new SnapshotBackupSession(sessionManager, metadata.Options.MediaName);
            try
            {
                await backupSession.StartBackupAsync().ConfigureAwait(false);
            }
            finally
            {
                backupSession.Dispose();
            }
        }

        if (metadata.Options.SnapshotBackup == false)
        {
            logger.Warn("no snapshot backup, not visible in maxdbm");
            return;
        }

        await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(10), "register snapshot for volume backup", RegisterSnapshotAsync).ConfigureAwait(false);

        if (metadata.DatabaseName != configuration.DatabaseName)
        {
            logger.Debug(StringDecoder.Resolve(246382448));
            await session.SendCommandAsync(StringDecoder.Resolve(246380726)).ConfigureAwait(false);
            logger.Info("Log volumes emptied to recreate log volumes with same size");
        }

        logger.Info("waiting for backup history to be written");
    }

    /// <summary>
    /// Returns true only if both lists have the same count and every recorded volume has a reported
    /// volume with the same number, path, size and type. If reported numbers repeat, the first
    /// match is used.
    /// </summary>
    protected async Task<bool> VolumesMatchAsync(IDbAdminSession session, DataVolumesBackupMetaData metadata, string databaseName)
    {
        var currentVolumes = (await BackupMetadataReader.GetDataVolumesAsync(session, databaseName, logger).ConfigureAwait(false)).ToArray();
        return currentVolumes.Length == metadata.Volumes.Length
               && metadata.Volumes.All(expected => currentVolumes.FirstOrDefault(current => current.Number == expected.Number) is
                   DataVolumeInfo actual
                   && actual.Path == expected.Path
                   && actual.Size == expected.Size
                   && actual.Type == expected.Type);
    }

    protected async Task ApplyVolumeListAsync(IDbAdminSession session, DataVolumesBackupMetaData metadata, string databaseName)
    {
        var currentVolumes = (await BackupMetadataReader.GetDataVolumesAsync(session, databaseName, logger).ConfigureAwait(false)).ToArray();

        if (currentVolumes.Length > metadata.Volumes.Length)
        {
            logger.Debug($"deleting {currentVolumes.Length - metadata.Volumes.Length} existing data volumes");
            // Volumes are taken to be numbered from 1, so with 5 reported and 3 recorded, volumes
            // 4 and 5 are dropped.
            foreach (var volume in currentVolumes.Where(a => a.Number > metadata.Volumes.Length))
            {
                logger.Debug($"delete volume {volume.Number}");
                await session.SendCommandAsync($"util_execute DROP VOLUME {volume.Number}").ConfigureAwait(false);
            }
        }

        logger.Debug("adding required volumes");
        // Every recorded volume is then added, including numbers that are already present.
        foreach (var volume in metadata.Volumes)
        {
            logger.Debug($"add volume {volume.Number} {volume.Size} {volume.Type} {volume.Path}");
            await session.SendCommandAsync($"util_execute ADD VOLUME {volume.Number} '{volume.Path}' {volume.Type} {volume.Size}").ConfigureAwait(false);
        }
    }

    private readonly IWriterConfigurationService configuration;
    private readonly IDbmSessionManager sessionManager;
    private readonly IFileSystemService fileSystem;
    private readonly ILog logger;
}
