/*
 * Session manager that is always enabled and hands out a new in-memory admin session for each
 * request, ignoring cancellation, so no database connection is opened.
 */
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Sessions;

namespace Sellalor.Maxdb.Vss.Standalone.Sandbox
{
  public class SandboxDbmSessionManager : IDbmSessionManager
  {
    public Task<IDbAdminSession> GetSessionAsync()
    {
      return this.GetSessionAsync(CancellationToken.None);
    }

    public Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken)
    {
      return Task.FromResult<IDbAdminSession>(new SandboxDbAdminSession());
    }

    public bool Enabled
    {
      get
      {
        return true;
      }
    }
  }
}
