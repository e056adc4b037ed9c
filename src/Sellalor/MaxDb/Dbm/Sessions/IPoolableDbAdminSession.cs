/*
 * Lets a session be bound to an IDbmSessionPool and be resurrected asynchronously.
 */
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Sessions
{
    public interface IPoolableDbAdminSession
    {
        void SetPool(IDbmSessionPool pool);

        Task ResurrectAsync();
    }
}
