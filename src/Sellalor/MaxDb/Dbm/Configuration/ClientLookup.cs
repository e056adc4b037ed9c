/*
 * Configuration for locating a database client library: the connector section holds an ordered
 * clientLookup collection of extension elements, and FindClientPath returns the first path any of
 * them reports. The extensions section registers the element types that collection may hold,
 * "clear" and "filesystem", when it initialises its defaults. The filesystem element reports its
 * configured path only if that file exists. Both sections are read through getters that share
 * MaxDbDbmConfigurationGroup.GroupPath.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using WAS.Configuration;
using WAS.Configuration.Extensions;
using WAS.MaxDb.Configuration;

namespace Sellalor.MaxDb.Dbm.Configuration {
  public class ClearDbClientLibLookupExtensionsElement : ExtensionConfigurationElement, IClearCollectionElement {

  }

		public class DbClientLibLookupConfigurationElement : ExtensionCollectionConfigurationElement<DbClientLibLookupExtensionElement> {

    /// <summary>
    /// The key passed has the same value, "clientLookup", as
    /// ExtensionsSection.DbClientLibLookupElement, the collection where the lookup extension types
    /// are registered.
    /// </summary>
    protected override IExtensionProvider ExtensionProvider => ExtensionsSection.Get.ExtensionProvider(EvaluationContext, DbmConnectorSection.PropertyClientLookup);

    // public

    public string FindClientPath() {
      // The query is lazy, so extensions are asked in collection order and the walk stops at the
      // first non-null path; later entries are not queried. For example, filesystem entries A
      // (file missing) then B (file present) yield B's path. An empty collection, or one where
      // every entry returns null, yields null.
      return this.Select(extension => extension.GetClientPath()).FirstOrDefault(clientPath => clientPath != null);
    }
  }


  public abstract class DbClientLibLookupExtensionElement : ExtensionConfigurationElement {
    /// <summary>
    /// Returns null when the extension cannot supply a path, so FindClientPath can move on to the
    /// next entry.
    /// </summary>
    public abstract string GetClientPath();
  }
  public sealed class DbmConnectorSection : ConfigurationSection {
    // instance

    [ConfigurationProperty(PropertyClientLookup)]
    public DbClientLibLookupConfigurationElement ClientLookup => (DbClientLibLookupConfigurationElement)this[PropertyClientLookup];


    /// <summary>
    /// Java Home, where virtual machine and client lib can be found...
    /// </summary>
    [ConfigurationProperty(PropertyJavaHome)]
    public string JavaHome {
      get { return (string)this[PropertyJavaHome]; }
      set { this[PropertyJavaHome] = value; }
    }


    protected override void InitializeDefault() {
    }


    // declaration

    public const string PropertyClientLookup = "clientLookup";

    public const string PropertyJavaHome = "javaHome";


    // static

    public static MaxDbConfigurationSectionGetter<DbmConnectorSection> Get = new MaxDbConfigurationSectionGetter<DbmConnectorSection>(MaxDbDbmConfigurationGroup.GroupPath, "connector");
  }



  public class ExtensionsSection : ExtensionsSectionBase {
    // instance

    [ConfigurationProperty(DbClientLibLookupElement)]
    public ExtensionTypeConfigurationCollection DbClientLibLookupExtensions => (ExtensionTypeConfigurationCollection)this[DbClientLibLookupElement];


    private void InitializeDbClientLibLookupExtensions() {
      // The names "clear" and "filesystem" are the identifiers configuration entries use to select
      // these element types.
      DbClientLibLookupExtensions.Add(new ExtensionTypeConfigurationElement("clear", typeof(ClearDbClientLibLookupExtensionsElement).AssemblyQualifiedName));
      DbClientLibLookupExtensions.Add(new ExtensionTypeConfigurationElement(FileSystemDbClientLibLookupExtensionElement.ExtensionName, typeof(FileSystemDbClientLibLookupExtensionElement).AssemblyQualifiedName));

    }


    /// <summary>
    /// Without this call no lookup extension types are registered by default.
    /// </summary>
    protected override void InitializeDefault() {
      InitializeDbClientLibLookupExtensions();
    }


    // declaration

    public const string DbClientLibLookupElement = "clientLookup";


    // static

    public static MaxDbExtensionSectionGetter<ExtensionsSection> Get = new MaxDbExtensionSectionGetter<ExtensionsSection>(MaxDbDbmConfigurationGroup.GroupPath, "extensions");
  }

  public class FileSystemDbClientLibLookupExtensionElement : DbClientLibLookupExtensionElement {
    // instance


    public override string GetClientPath() {
      // A blank path is treated as not found rather than passed to File.Exists.
      if (string.IsNullOrWhiteSpace(FilePath)) {
        return null;
      }
      // File.Exists also returns false for invalid paths or inaccessible files, so those cases
      // also yield null.
      if (!File.Exists(FilePath)) {
        return null;
      }
      return FilePath;
    }


    [ConfigurationProperty(FilePathElement, IsRequired = true)]
    public string FilePath {

      get {
        return (string)this[FilePathElement];
      }
      set {
        this[FilePathElement] = value;
      }
    }


    public override string ToString() {
      return FilePath;
    }


    // declaration

    public const string ExtensionName = "filesystem";

    private const string FilePathElement = "filePath";
  }



  public class MaxDbDbmConfigurationGroup : ConfigurationSectionGroup {
    // declaration

    public const string GroupName = "dbm";

    /// <summary>
    /// The group path that both section getters above pass.
    /// </summary>
    public const string GroupPath = "was.maxdb/dbm";

    /// <summary>
    /// The cast throws if the group at GroupPath has another type.
    /// </summary>
    public static MaxDbDbmConfigurationGroup GetSectionGroup(System.Configuration.Configuration config) {

      if (config == null) {
        throw new ArgumentNullException("config");
      }

      return (MaxDbDbmConfigurationGroup)config.GetSectionGroup(GroupPath);
    }


  }

}
