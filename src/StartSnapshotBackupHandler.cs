/*
 * Starts a snapshot backup for one session. The session is fetched by id from the session manager,
 * and its external backup controller is taken as a SnapshotBackupSession. BeginBackupAsync then
 * runs inside a logged operation scope with a ten-minute ActionWithTimeout limit, followed by an
 * info log.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Vss;

internal sealed class StartSnapshotBackupHandler:
      IAsyncCommandHandler<StartSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;

    public StartSnapshotBackupHandler(ILogManager logManager, IVssBackupSessionManager sessionManager)
    {
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(GetType());
    }

    public async Task HandleAsync(StartSnapshotBackupCommand command)
    {
        IVssBackupSession session = _sessionManager.GetSession(command.SessionId);
        SnapshotBackupSession controller = session.ExternalBackupController as SnapshotBackupSession;
        // The using scope spans the awaited call, so the operation ends only after the begin step
        // completes or throws.
        using (session.EnterOperation(_log, StringDecoder.Resolve(246375898)))
            await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(10), StringDecoder.Resolve(246375692), async () =>
            {
                await controller.BeginBackupAsync().ConfigureAwait(false);
                _log.Info(StringDecoder.Resolve(246375870));
            }).ConfigureAwait(false);
    }
}
