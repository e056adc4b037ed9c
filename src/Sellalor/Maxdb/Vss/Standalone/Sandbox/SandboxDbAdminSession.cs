/*
 * Admin session that talks to no server. Every lifecycle call completes at once, the connection
 * always reports as open, and SendCommandAsync answers a few fixed commands with canned text. Some
 * of those replies include a directory path and a file path that are built on each call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Sessions;

namespace Sellalor.Maxdb.Vss.Standalone.Sandbox
{
  public class SandboxDbAdminSession : IDbAdminSession, IDisposable
  {
    public Task<string> SendCommandAsync(string command)
    {
      return this.SendCommandAsync(command, CancellationToken.None);
    }

    public Task<string> SendCommandAsync(string command, CancellationToken cancellationToken)
    {
      // Any command that matches none of the branches below gets an empty string, not an error.
      string response = string.Empty;
      // Both paths are computed on every call, even when the command does not use them.
      string backupDirectory = Path.Combine(new DirectoryInfo(StringDecoder.Resolve(246381288)).FullName, StringDecoder.Resolve(246381278));
      FileInfo file = new FileInfo(StringDecoder.Resolve(246381261));
      if (command == StringDecoder.Resolve(246377488))
        response = StringDecoder.Resolve(246376567);
      else if (command == StringDecoder.Resolve(246377964))
        response = StringDecoder.Resolve(246381458);
      else if (command == StringDecoder.Resolve(246376317))
        response = StringDecoder.Resolve(246381478) + backupDirectory + StringDecoder.Resolve(246381483);
      else if (command == StringDecoder.Resolve(246374537))
        response = StringDecoder.Resolve(246381365) + file.FullName;
      // Completes synchronously, and the cancellation token is ignored.
      return Task.FromResult(response);
    }

    public Task CloseAsync()
    {
      return Task.CompletedTask;
    }

    public Task CancelAsync()
    {
      return Task.CompletedTask;
    }

    public Task<bool> IsConnectedAsync()
    {
      return Task.FromResult(true);
    }

    public Task<bool> IsConnectedAsync(CancellationToken cancellationToken)
    {
      return Task.FromResult(true);
    }

    public Task OpenAsync()
    {
      return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// There is no underlying client, so callers get null.
    /// </summary>
    public IDbAdminClient Client
    {
      get
      {
        return null;
      }
    }
  }
}
