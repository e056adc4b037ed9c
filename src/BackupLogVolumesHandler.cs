using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Vss;

internal sealed class BackupLogVolumesHandler : IAsyncCommandHandler<BackupLogVolumesCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly IDbmSessionManager _dbSessionManager;
    private readonly ILog _log;

    public BackupLogVolumesHandler(ILogManager logManager, IVssBackupSessionManager sessionManager,
        IDbmSessionManager dbSessionManager)
    {
        _sessionManager = sessionManager;
        _dbSessionManager = dbSessionManager;
        _log = logManager.GetLogger(typeof( BackupLogVolumesHandler ));
    }

    
    public async Task HandleAsync(BackupLogVolumesCommand command)
    {
        var session = _sessionManager.GetSession( command.SessionId );

        // The sequence is copied to an array once, so the Any check and the loop see the same
        // items; a null or empty sequence returns without opening an operation or a DBM session.
        var mediaArray = session.LogMedia?.ToArray();
        if (mediaArray != null && mediaArray.Any())
        {
            using (session.EnterOperation(_log, OperationStrings.BackupLogVolumes))
            {
                
                // One DBM session carries every command below, in order, and is disposed when all
                // media are done or an exception escapes.
                using (var dbSession = await _dbSessionManager.GetSessionAsync().ConfigureAwait(false))
                {
                    string pendingRestoreState = await dbSession.SendCommandAsync(DbmCommands.GetPendingRestoreState).ConfigureAwait(false);
                    // A "NONE" pending restore state is still set explicitly before the util_connect
                    // command.
                    if (pendingRestoreState.Contains( "NONE" )) 
                    {
                        // The information message and the explicit reset both happen only when the
                        // reply text contains NONE; any other state is left untouched.
                        session.CurrentOperation.AddInformation ("It is not needed to set the option x_cons and x_state of the Database Manager before backing up the log", null);
                        await dbSession.SendCommandAsync(DbmCommands.SetPendingRestoreStateNone ).ConfigureAwait(false);
                    }
                    
                    // UtilConnect is sent after the restore-state step and before the first backup
                    // command, so every media backup runs on this connected session.
                    await dbSession.SendCommandAsync(DbmCommands.UtilConnect ).ConfigureAwait(false);

                    foreach (var media in mediaArray)
                    {
                        using (var operation = session.EnterOperation(_log, string.Concat( OperationStrings.BackupLogMediaPrefix, media.Media, OperationStrings.BackupLogMediaSuffix ), new { media }))
                        {
                            // The flag is fresh for each media item and is set only when this
                            // handler itself switched the parameter on, so the finally block never
                            // clears a value it did not set.
                            bool autoLogOn = false;
                            try
                            {
                                if (media.Autolog)
                                {
                                    _log.Debug( OperationStrings.BackupLogAutolog );
                                    var versionString = await dbSession.SendCommandAsync( DbmCommands.DbmVersion ).ConfigureAwait(false);     
                                    var version = System.Version.Parse(versionString);
                                    if (version < new System.Version(7,9,4,3))
                                    {
                                        _log.Debug($"Version {version} lower than 7.9.4.3");
                                        _log.Debug("Parameter LogAutoOverwrite exists");
                                        var logAutoOverwrite = await dbSession.SendCommandAsync( DbmCommands.RawConfigGetLogAutoOverwrite ).ConfigureAwait(false);     
                                        // Only a reply containing OFF triggers the change; any
                                        // other reply leaves the parameter as it is, and it is not
                                        // cleared afterwards.
                                        if (logAutoOverwrite.Contains( "OFF" ))
                                        {
                                            _log.Debug( OperationStrings.BackupLogAutoOverwrite );
                                            await dbSession.SendCommandAsync( DbmCommands.RawConfigSetLogAutoOverwrite ).ConfigureAwait(false);     
                                            autoLogOn = true;                                                
                                        }
                                        else
                                        {
                                           _log.Debug( "Parameter LogAutoOverwrite is already set" ); 
                                        }
                                    }
                                    else
                                    {
                                        _log.Debug( string.Format( OperationStrings.BackupLogAutoOverwriteUnnecessaryFormat, version));
                                    }
                                    
                                }

                                // The backup command text is the DBM prefix, the media name and
                                // the DBM suffix joined with no separator.
                                await dbSession.SendCommandAsync( string.Concat( DbmCommands.BackupLogMediaPrefix, media.Media, DbmCommands.BackupLogMediaSuffix ) ).ConfigureAwait(false);                                                                        
                            }
                            catch (DbmException ex)
                            {
                                // Both error ids are logged, but the branch below is chosen only
                                // by searching the exception message text for the code.
                                _log.Debug ( $"Exception while making backing up the log Error code {ex.ErrorId} Native code {ex.ErrorCode}" );
                                if (ex.Message.Contains( "-28561" )) /* STATE: different backup is running */ 
                                {
                                    _log.Info("Backup already running, ignoring log volumes");
                                } else if (ex.Message.Contains( "-28654" )) /* PAGE_NOT_IN_SYSLOG_ERR - NO LOG BACKUP NEEDED */
                                {
                                    // The same "no log pages" condition becomes a warning after a
                                    // data backup and plain information otherwise.
                                    if (command.RunsAfterDataBackup)
                                    {
                                        session.CurrentOperation.AddWarning("No log pages were written since the creation of the online data backup, therefore no log backup was made. The data backup will be usable as restore standalone.", null);
                                    } 
                                    else
                                    {
                                        session.CurrentOperation.AddInformation("No log pages were written since the last log backup.", null);    
                                    }
                                }
                                else
                                {
                                    // The rethrow keeps the original stack and exits the loop, so
                                    // later media are not backed up; the finally block and the
                                    // enclosing using blocks still run.
                                    throw;
                                }
                                
                            }
                            finally
                            {
                                // This runs on success, on a handled error and on a rethrow. If
                                // the clear command itself throws, that exception replaces any
                                // exception already in flight.
                                if (autoLogOn)
                                {                                    
                                    _log.Debug ( OperationStrings.BackupLogCompletingAutolog );
                                    await dbSession.SendCommandAsync( DbmCommands.RawConfigClearLogAutoOverwrite ).ConfigureAwait(false);                                                                    
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
