/*
 * Creates sessions. The covariant out parameter lets a factory of a derived session type stand in
 * for one of a base type.
 */
namespace Sellalor.MaxDb.Dbm.Sessions
{
    public interface IDbAdminSessionFactory<out TDbAdminSession> where TDbAdminSession : IDbAdminSession
    {
        TDbAdminSession CreateSession();
    }
}
