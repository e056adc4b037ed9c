/*
 * Gives access to the writer's configuration, database name, credentials and settings, and lists
 * database installations that have clients.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Sellalor.MaxDb.Vss
{
    public interface IWriterConfigurationService
    {
        System.Configuration.Configuration GetConfiguration();
        string DatabaseName { get; }
        Credentials WriterCredentials { get; }
        IWriterSettings Settings { get; }
        IEnumerable<string> GetDatabaseInstallationsWithClients();

    }
}
