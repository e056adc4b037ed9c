/*
 * Finds the database client library by database name. The name comes from the optional name
 * attribute or, when that is blank, from a static default shared by all instances. The registry
 * search first tries the name with a fixed prefix and then the bare name, and it stops with an
 * error log if neither source supplies a name.
 */
using System.Configuration;
using Microsoft.Win32;

namespace Sellalor.Maxdb.Vss.Standalone
{
  public class DatabaseNameDbClientLibLookupExtensionElement : RegistryBasedDbClientLibLookupExtensionElement
  {
    public const string ExtensionName = "dbname";
    /// <summary>
    /// Shared across all instances, and read only when an instance's name attribute is null, empty
    /// or whitespace.
    /// </summary>
    private static string defaultDatabaseName;
    private string databaseName;

    [ConfigurationProperty("name", IsRequired = false)]
    public string Name
    {
      get
      {
        return (string) this[StringDecoder.Resolve(246377625)];
      }
      set
      {
        this[StringDecoder.Resolve(246377625)] = value;
      }
    }

    public static string DefaultDatabaseName
    {
      get
      {
        return defaultDatabaseName;
      }
      set
      {
        defaultDatabaseName = value;
      }
    }

    protected override bool InitializeProperties()
    {
      this.databaseName = string.IsNullOrWhiteSpace(this.Name) ? DefaultDatabaseName : this.Name;
      if (!string.IsNullOrWhiteSpace(this.databaseName))
        return true;
      Log?.Error(StringDecoder.Resolve(246377634));
      return false;
    }

    protected override string GetJdbcPath(string[] installationPaths, RegistryKey maxdbInstallationKey)
    {
      string foundInInstallation;
      string jdbcPath = GetJdbcPathFromInstallationRegistry(installationPaths, maxdbInstallationKey, out foundInInstallation, StringDecoder.Resolve(246377707) + this.databaseName);
      if (jdbcPath != null)
        return jdbcPath;
      // Reached only when the prefixed lookup returned null, so the bare name gets a second pass
      // over the same installation list.
      return GetJdbcPathFromInstallationRegistry(installationPaths, maxdbInstallationKey, out foundInInstallation, this.databaseName);
    }
  }
}
