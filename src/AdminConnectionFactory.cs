/*
 * Creates a new DbAdminConnection from the given settings on each call.
 */
using Sellalor.MaxDb.Dbm;

internal sealed class AdminConnectionFactory : IConnectionFactory
{
    public IConnection CreateConnection(DbAdminClientSettings settings)
    {
        return new DbAdminConnection(settings);
    }
}
