/*
 * Finds the database client library in the installation whose registry name equals the required
 * name attribute. A blank name is logged as an error and stops the lookup before the registry is
 * opened.
 */
using System.Configuration;
using Microsoft.Win32;

namespace Sellalor.Maxdb.Vss.Standalone
{
  public class InstallationNameDbClientLibLookupExtensionElement : RegistryBasedDbClientLibLookupExtensionElement
  {
    public const string ExtensionName = "installationName";

    [ConfigurationProperty("name", IsRequired = true)]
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

    protected override bool InitializeProperties()
    {
      if (!string.IsNullOrWhiteSpace(this.Name))
        return true;
      Log?.Error(StringDecoder.Resolve(246376236));
      return false;
    }

    protected override string GetJdbcPath(string[] installationPaths, RegistryKey maxdbInstallationKey)
    {
      string foundInInstallation;
      // This class has no fallback pass of its own; the base GetClientPath runs the
      // all-installations search when Fallback allows it.
      return GetJdbcPathFromInstallationRegistry(installationPaths, maxdbInstallationKey, out foundInInstallation, this.Name);
    }
  }
}
