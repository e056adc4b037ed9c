/*
 * Completes a snapshot backup for one session, taking one of two paths set by the command's
 * DatabaseBackupCompleted flag. When true, the controller runs its command and closes; when false,
 * it only releases the backup lock. Each path runs inside its own session operation scope under a
 * ten-minute ActionWithTimeout limit. Each path logs an info message once its awaited step
 * returns.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Vss;

internal sealed class FinishSnapshotBackupHandler:
      IAsyncCommandHandler<FinishSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;

    public FinishSnapshotBackupHandler(ILogManager logManager, IVssBackupSessionManager sessionManager)
    {
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(GetType());
    }

    public async Task HandleAsync(FinishSnapshotBackupCommand command)
    {
        IVssBackupSession session = _sessionManager.GetSession(command.SessionId);
        SnapshotBackupSession controller = session.ExternalBackupController as SnapshotBackupSession;
        if (command.DatabaseBackupCompleted)
        {
            using (session.EnterOperation(_log, StringDecoder.Resolve(246375634)))
                await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(10), StringDecoder.Resolve(246375471), async () =>
                {
                    // The session id is passed in its string form.
                    await controller.ExecuteCommandAndCloseAsync(command.SessionId.ToString()).ConfigureAwait(false);
                    // Logged inside the delegate, so this message appears only if the controller
                    // call returned without throwing.
                    _log.Info(StringDecoder.Resolve(246377277));
                }).ConfigureAwait(false);
        }
        else
        {
            using (session.EnterOperation(_log, StringDecoder.Resolve(246375521)))
                await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(10), StringDecoder.Resolve(246375471), async () =>
                {
                    await controller.ReleaseBackupLockAsync().ConfigureAwait(false);
                    _log.Info(StringDecoder.Resolve(246375553));
                }).ConfigureAwait(false);
        }
    }
}
