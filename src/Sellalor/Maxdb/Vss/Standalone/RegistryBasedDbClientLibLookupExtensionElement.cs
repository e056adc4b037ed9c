/*
 * Template for finding a database client library through the registry. GetClientPath calls the
 * subclass's InitializeProperties and opens a fixed key under the local machine hive. It hands
 * that key's subkey names to the subclass's GetJdbcPath and, if nothing is found and Fallback is
 * AllInstallations, searches every installation with no name filter. The shared helper compares
 * each installation's stored name and returns the first built file path that exists. The logger is
 * static and optional, and every log call checks it for null.
 */
using System;
using System.Configuration;
using System.IO;
using Common.Logging;
using Sellalor.MaxDb.Dbm.Configuration;
using Microsoft.Win32;

namespace Sellalor.Maxdb.Vss.Standalone
{
  public abstract class RegistryBasedDbClientLibLookupExtensionElement : DbClientLibLookupExtensionElement
  {
    private static ILog log;

    protected abstract string GetJdbcPath(string[] installationPaths, RegistryKey maxdbInstallationKey);

    protected abstract bool InitializeProperties();

    protected RegistryBasedDbClientLibLookupExtensionElement()
    {
      // Gives a missing fallback attribute the meaning of no broad search.
      this.Fallback = DbClientLibLookupFallback.Disabled;
    }

    public static ILog Log
    {
      get
      {
        return log;
      }
      set
      {
        log = value;
      }
    }

    [ConfigurationProperty("fallback", IsRequired = false)]
    public DbClientLibLookupFallback Fallback
    {
      get
      {
        return (DbClientLibLookupFallback) this[StringDecoder.Resolve(246382228)];
      }
      set
      {
        this[StringDecoder.Resolve(246382228)] = value;
      }
    }

    public override string GetClientPath()
    {
      // A subclass returns false when its settings are unusable, and then the registry is never
      // opened.
      if (!this.InitializeProperties())
        return null;
      using (RegistryKey installationsKey = Registry.LocalMachine.OpenSubKey(StringDecoder.Resolve(246382245)))
      {
        if (installationsKey == null)
        {
          Log?.Warn(StringDecoder.Resolve(246382281));
          return null;
        }
        string[] installationPaths = installationsKey.GetSubKeyNames();
        string jdbcPath = this.GetJdbcPath(installationPaths, installationsKey);
        if (jdbcPath != null)
          return jdbcPath;
        if (this.Fallback != DbClientLibLookupFallback.AllInstallations)
          return null;
        string foundInInstallation;
        // The fallback has no name filter, so the first installation in subkey order that has the
        // file wins.
        jdbcPath = GetJdbcPathFromInstallationRegistry(installationPaths, installationsKey, out foundInInstallation);
        if (jdbcPath != null)
          Log?.Info(StringDecoder.Resolve(246382093) + foundInInstallation + StringDecoder.Resolve(246382160));
        return jdbcPath;
      }
    }

    /// <summary>
    /// Returns the first existing file path; foundInInstallation receives that installation's name,
    /// or null when nothing matches. A null instName matches every installation.
    /// </summary>
    protected static string GetJdbcPathFromInstallationRegistry(string[] installationPaths, RegistryKey maxdbInstallationKey, out string foundInInstallation, string instName = null)
    {
      foreach (string installationPath in installationPaths)
      {
        using (RegistryKey installationKey = maxdbInstallationKey.OpenSubKey(installationPath))
        {
          if (installationKey == null)
            continue;
          string installationName = installationKey.GetValue(StringDecoder.Resolve(246382188))?.ToString();
          if (instName != null && installationName != instName)
            continue;
          Log?.Debug(StringDecoder.Resolve(246382193) + installationName);
          // The subkey name itself serves as the directory. Forward slashes become backslashes
          // before the existence check.
          string jdbcPath = Path.Combine(installationPath, StringDecoder.Resolve(246382497));
          jdbcPath = jdbcPath.Replace('/', '\\');
          if (!File.Exists(jdbcPath))
            continue;
          Log?.Debug(StringDecoder.Resolve(246382532) + jdbcPath);
          foundInInstallation = installationName;
          return jdbcPath;
        }
      }
      foundInInstallation = null;
      return null;
    }
  }
}
