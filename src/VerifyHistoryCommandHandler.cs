/*
 * Holds a command handler for VerifyHistoryCommand. For a snapshot backup of data volumes, it
 * polls two files under the session's run directory until each file's last line marks a finished
 * entry. It then pauses one more second. All of this runs inside a logged session operation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Vss;

internal sealed class VerifyHistoryCommandHandler : IAsyncCommandHandler<VerifyHistoryCommand>
{
  private readonly IVssBackupSessionManager vssBackupSessionManager;
  private readonly ILog logger;

  public VerifyHistoryCommandHandler(ILogManager logManager, IVssBackupSessionManager vssBackupSessionManager)
  {
    this.vssBackupSessionManager = vssBackupSessionManager;
    this.logger = logManager.GetLogger(typeof(StartSnapshotBackupHandler));
  }

  public async Task HandleAsync(VerifyHistoryCommand command)
  {
    var session = this.vssBackupSessionManager.GetSession(command.SessionId);
    // An unknown session or a backup of another kind returns at once, with no waiting.
    if ((session != null) && session.DataVolumeBackup && session.SnapshotBackup)
    {
      using (session.EnterOperation(this.logger, "VerifyHistoryCommand_async", null))
      {
        // The two waits run in sequence: the vfn file first, then DIAGHIST.ANF. A missing file
        // only logs a warning and skips its wait.
        await this.WaitForRunDirectoryFilesAsync(session.RunDirectory).ConfigureAwait(false);
        await this.WaitForLogDirectoryFilesAsync(session.RunDirectory).ConfigureAwait(false);
        await Task.Delay(1000).ConfigureAwait(false);
      }
    }
  }

  private async Task WaitForRunDirectoryFilesAsync(string runDirectory)
  {
    var vfnFile = new FileInfo(Path.Combine(runDirectory, "vvanf.vfn"));
    if (!vfnFile.Exists)
    {
      this.logger.Warn(string.Format("vvanf file {0} does not exists", vfnFile));
      return;
    }

    // The continuation cancels this token when RunAsync completes, whatever the outcome, so the
    // polling loop stops. GetResult then rethrows any failure from the run.
    var stop = new CancellationTokenSource();
    await ActionWithTimeout.RunAsync(new TimeSpan(0, 2, 0), "WaitForRunDirectoryFiles", async delegate
    {
      while (!stop.IsCancellationRequested)
      {

        // The whole file is reread on each pass because new lines may have been appended since the
        // last read. Only the trimmed last line is tested.
        var entries = File.ReadAllLines(vfnFile.FullName);
        if (entries.Length > 0)
        {
          var lastEntry = entries.Last().Trim();
          this.logger.Trace("last entry in vfn: " + lastEntry);
          if (lastEntry.EndsWith("SERV  NODE ADDED BY CLUSTERMASTER"))
          {
            this.logger.Debug("found finished transaction");
            break;
          }
        }

        await Task.Delay(1000).ConfigureAwait(false);
      }
    }).ContinueWith(wait => { stop.Cancel(); wait.GetAwaiter().GetResult(); }).ConfigureAwait(false);
  }

  private async Task WaitForLogDirectoryFilesAsync(string runDirectory)
  {
    var diagHistFile = new FileInfo(Path.Combine(runDirectory, @"DB\LOG\DIAGHIST.ANF"));
    if (!diagHistFile.Exists)
    {
      this.logger.Warn(string.Format("vvanf file {0} does not exists", diagHistFile));
      return;
    }

    var stop = new CancellationTokenSource();
    await ActionWithTimeout.RunAsync(new TimeSpan(0, 2, 0), "WaitForLogDirectoryFiles", async delegate
    {
      while (!stop.IsCancellationRequested)
      {

        var entries = File.ReadAllLines(diagHistFile.FullName);
        if (entries.Length > 0)
        {
          var lastEntry = entries.Last().Trim();
          this.logger.Trace("last entry in DIAGHIST.ANF: " + lastEntry);
          // A finished entry has exactly eight '|' separators. For example, "a|b|c|d|e|f|g|h|i"
          // splits into 9 parts and ends the wait.
          if (lastEntry.Split('|').Length == 9)
          {
            this.logger.Debug("found finished transaction");
            break;
          }
        }

        await Task.Delay(1000).ConfigureAwait(false);
      }
    }).ContinueWith(wait => { stop.Cancel(); wait.GetAwaiter().GetResult(); }).ConfigureAwait(false);
  }
}
