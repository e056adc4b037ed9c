/*
 * Contract for getting database admin sessions asynchronously, with or without a cancellation
 * token, plus an enabled flag.
 */
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Sessions;

internal interface IDbmSessionManager
{
  Task<IDbAdminSession> GetSessionAsync();

  Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken);

  bool Enabled { get; }
}
