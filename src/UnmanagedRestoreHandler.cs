/*
 * Prepares a restore by finding the backup metadata JSON and bringing the database's volumes in
 * line with it over one DBM session. Metadata comes from the command's explicit path. Without one,
 * it comes from the first source data volume of the pending restore or from the database's data
 * path. Each metadata file found is deleted after reading. With metadata, it is parsed and
 * relocated. On a volume mismatch the database is restarted for restore and the volume list is
 * applied, and RunBackupAsync runs in either case. Without metadata nothing more is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Vss;

internal sealed class UnmanagedRestoreHandler : BackupVolumeService, IAsyncCommandHandler<UnmanagedRestoreCommand>
{
    private const string CommandResultNoise = "PLACEHOLDER";

    private readonly IWriterConfigurationService _writerConfiguration;
    private readonly IFileSystemService _fileSystemService;
    private readonly IDbmSessionManager _sessionManager;
    private readonly ILog _log;

    public UnmanagedRestoreHandler(ILogManager logManager, IFileSystemService fileSystemService, IDbmSessionManager sessionManager, IWriterConfigurationService writerConfiguration) : base(logManager, sessionManager, writerConfiguration, fileSystemService)
    {

        _writerConfiguration = writerConfiguration;
        _fileSystemService = fileSystemService;
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(typeof( UnmanagedRestoreHandler));
    }
    
    public async Task HandleAsync(UnmanagedRestoreCommand command)
    {
        string jsonMetadata = null;
        using (var dbSession = await _sessionManager.GetSessionAsync().ConfigureAwait(false))
        {

            // Every occurrence of CommandResultNoise is removed from the reply and the rest is
            // trimmed; this string is then passed to the volume lookup, the comparison and
            // ApplyVolumeListAsync.
            string pendingRestorePath = (await dbSession.SendCommandAsync(DbmCommands.DataVolumeList).ConfigureAwait(false))
                                    .Replace(CommandResultNoise, string.Empty).Trim();

            if (command.MetadataPath != null)
            {
                if (!_fileSystemService.FileExists( command.MetadataPath ))
                {
                    _log.Error($"The backup metadata file {command.MetadataPath} does not exist!");
                    // A missing explicit file ends the call here, without falling back to the
                    // other metadata locations.
                    return;
                }

                jsonMetadata = System.IO.File.ReadAllText(command.MetadataPath );
                // The file is deleted right after it is read, so the metadata can be consumed only
                // once; a repeated call would take the missing-file branch above.
                _fileSystemService.FileDelete(command.MetadataPath );
                _log.Debug($"The metadata file {command.MetadataPath} was read from disk and deleted");
            }
            
            if (jsonMetadata == null) {
                // Only the first volume's path is used; an empty volume list yields null and skips
                // the source-volume lookup.
                string sourceDataVolumePath = (await BackupMetadataReader.GetVolumeInfoAsync(dbSession, pendingRestorePath, _log).ConfigureAwait(false)).Select(c => c.Path).FirstOrDefault();
                if (sourceDataVolumePath != null)
                {
                    _log.Debug($"Source data path {sourceDataVolumePath} was found");
                    // the source volume path can be null for a "simple" DBM restore
                    var sourceVolumeMetadataFile = System.IO.Path.Combine(sourceDataVolumePath, BackupVolumeService.MetadataFileName);
                    if (_fileSystemService.FileExists( sourceVolumeMetadataFile ))
                    {
                        jsonMetadata = System.IO.File.ReadAllText( sourceVolumeMetadataFile );
                        _fileSystemService.FileDelete(sourceVolumeMetadataFile );
                        _log.Debug("The metadata in source data volume was read from disk and deleted.");
                    }
                }

                // The data-path file is deleted whenever it exists, but it is read only when
                // neither earlier location supplied metadata.
                var metadataFile = System.IO.Path.Combine( _fileSystemService.GetDataPath( _writerConfiguration.DatabaseName ), BackupVolumeService.MetadataFileName );
                if (_fileSystemService.FileExists( metadataFile ))
                {
                    if (jsonMetadata == null)
                    {
                        _log.Debug($"The database's metadata was found at path {metadataFile}");
                        jsonMetadata = System.IO.File.ReadAllText( metadataFile );
                    }
                    _fileSystemService.FileDelete( metadataFile );
                }
            }

            if (jsonMetadata != null) {

                var metadata = DataVolumesBackupMetaData.FromJson(jsonMetadata, _writerConfiguration);

                // RelocateVolumes receives the metadata by ref, and whatever value it leaves there
                // is what the comparison and the later calls use.
                RelocateVolumes( ref metadata );

                // The restart and the volume list are applied only when the current volumes do not
                // match the metadata.
                if (!await VolumesMatchAsync(dbSession, metadata, pendingRestorePath).ConfigureAwait(false)) {
                    _log.Warn("About to start restore");
                    await dbSession.SendCommandAsync(DbmCommands.RestartForRestore).ConfigureAwait(false);
                    await ApplyVolumeListAsync(dbSession, metadata, pendingRestorePath).ConfigureAwait(false);
                }

                _log.Warn("Renaming pending restore information back to original values");
                // RunBackupAsync runs whether or not the volumes were changed above.
                await RunBackupAsync(dbSession, metadata).ConfigureAwait(false);

            }
            else
            {
                _log.Debug("Ignoring other restore call for another database instance.");
            }
        }
    }
}
