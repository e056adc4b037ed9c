/*
 * Creates an IConnection from a given DbAdminClientSettings instance.
 */
namespace Sellalor.MaxDb.Dbm
{
    public interface IConnectionFactory
    {
        IConnection CreateConnection(DbAdminClientSettings settings);
    }
}
