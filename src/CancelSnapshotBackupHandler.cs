/*
 * Handles a cancel command for a snapshot backup. It looks up the VSS backup session by the
 * command's session id and takes that session's external backup controller as a
 * SnapshotBackupSession. It then closes the controller's session inside a logged operation scope,
 * passing a 60-second limit to ActionWithTimeout.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Vss;

internal sealed class CancelSnapshotBackupHandler:
      IAsyncCommandHandler<CancelSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;

    public CancelSnapshotBackupHandler(IVssBackupSessionManager sessionManager, ILogManager logManager)
    {
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(GetType());
    }

    public async Task HandleAsync(CancelSnapshotBackupCommand command)
    {
        IVssBackupSession session = _sessionManager.GetSession(command.SessionId);
        SnapshotBackupSession controller = session.ExternalBackupController as SnapshotBackupSession;
        // The operation scope is disposed only after the awaited close has finished, so it spans
        // the whole call.
        using (session.EnterOperation(_log, StringDecoder.Resolve(246376624)))
            await ActionWithTimeout.RunAsync(TimeSpan.FromSeconds(60), StringDecoder.Resolve(246376663), async () =>
            {
                await controller.CloseSessionAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
    }
}
