/*
 * A rent-and-return pool contract for admin sessions, where returning a session reports a boolean
 * outcome.
 */
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    public interface IDbmSessionPool
    {
        Task<IDbAdminSession> RentAsync();

        Task<bool> ReturnAsync(IDbAdminSession session);
    }
}
