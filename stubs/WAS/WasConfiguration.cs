// Stand-in for the WAS configuration framework (WAS.Configuration, WAS.Configuration.Extensions,
// WAS.MaxDb.Configuration) that the configuration sections build on. Not the real thing: a small
// replacement over System.Configuration with only the members the sections call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Xml;
using WAS.Configuration;
using WAS.Configuration.Extensions;

namespace WAS.Configuration
{
  /// <summary>
  /// The configuration a section is being read from, current while a section getter reads it, so
  /// that elements deep in the section can reach the other sections of the same file.
  /// </summary>
  public sealed class EvaluationContext
  {
    [ThreadStatic]
    private static EvaluationContext current;

    public EvaluationContext(System.Configuration.Configuration configuration)
    {
      Configuration = configuration;
    }

    public System.Configuration.Configuration Configuration { get; }

    public static EvaluationContext Current => current;

    internal static T Evaluate<T>(System.Configuration.Configuration configuration, Func<T> read)
    {
      var outer = current;
      current = new EvaluationContext(configuration);
      try
      {
        return read();
      }
      finally
      {
        current = outer;
      }
    }
  }

  /// <summary>
  /// Gets a section by its group path and section name from a given configuration.
  /// </summary>
  public class ConfigurationSectionGetter<T> where T : ConfigurationSection
  {
    public ConfigurationSectionGetter(string groupPath, string sectionName)
    {
      Path = groupPath + "/" + sectionName;
    }

    public string Path { get; }

    public T Section(System.Configuration.Configuration configuration) => EvaluationContext.Evaluate(configuration, () => (T)configuration.GetSection(Path));
  }
}

namespace WAS.MaxDb.Configuration
{
  public class MaxDbConfigurationSectionGetter<T> : WAS.Configuration.ConfigurationSectionGetter<T> where T : ConfigurationSection
  {
    public MaxDbConfigurationSectionGetter(string groupPath, string sectionName) : base(groupPath, sectionName)
    {
    }
  }

  /// <summary>
  /// Gets the extensions section of the configuration an element is read from; when the file does not
  /// declare it, a default section holds only the kinds the section registers itself.
  /// </summary>
  public class MaxDbExtensionSectionGetter<T> : MaxDbConfigurationSectionGetter<T> where T : ExtensionsSectionBase, new()
  {
    public MaxDbExtensionSectionGetter(string groupPath, string sectionName) : base(groupPath, sectionName)
    {
    }

    public IExtensionProvider ExtensionProvider(EvaluationContext context, string extensionName)
    {
      var section = context == null ? null : Section(context.Configuration);
      if (section == null)
      {
        section = new T();
        section.InitializeDefaults();
      }
      return section.GetExtensions(extensionName);
    }
  }
}

namespace WAS.Configuration.Extensions
{
  /// <summary>
  /// Maps the element names of an extension collection to the types created for them.
  /// </summary>
  public interface IExtensionProvider
  {
    Type GetExtensionType(string elementName);
  }

  /// <summary>
  /// An entry of this kind empties the entries listed before it.
  /// </summary>
  public interface IClearCollectionElement
  {
  }

  public class ExtensionConfigurationElement : ConfigurationElement
  {
    internal void Read(XmlReader reader) => DeserializeElement(reader, false);

    internal void Write(XmlWriter writer, string elementName)
    {
      writer.WriteStartElement(elementName);
      foreach (PropertyInformation property in ElementInformation.Properties)
      {
        if (property.ValueOrigin == PropertyValueOrigin.SetHere)
          writer.WriteAttributeString(property.Name, Convert.ToString(property.Value, CultureInfo.InvariantCulture));
      }
      writer.WriteEndElement();
    }
  }

  /// <summary>
  /// Entries are child elements named by their kind; each is created as the type registered for its
  /// name and enumerated in file order. Saving writes the entries back under their names.
  /// </summary>
  public abstract class ExtensionCollectionConfigurationElement<T> : ConfigurationElement, IEnumerable<T> where T : ExtensionConfigurationElement
  {
    private readonly List<(string Name, T Element)> items = new List<(string, T)>();

    protected new EvaluationContext EvaluationContext => EvaluationContext.Current;

    protected abstract IExtensionProvider ExtensionProvider { get; }

    protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
    {
      var type = ExtensionProvider.GetExtensionType(elementName);
      if (type == null)
        return false;
      var element = (ExtensionConfigurationElement)Activator.CreateInstance(type);
      element.Read(reader);
      if (element is IClearCollectionElement)
        items.Clear();
      else
        items.Add((elementName, (T)element));
      return true;
    }

    protected override bool IsModified() => items.Count > 0 || base.IsModified();

    protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
    {
      base.Unmerge(sourceElement, parentElement, saveMode);
      items.AddRange(((ExtensionCollectionConfigurationElement<T>)sourceElement).items);
    }

    protected override bool SerializeToXmlElement(XmlWriter writer, string elementName)
    {
      if (items.Count == 0)
        return false;
      writer.WriteStartElement(elementName);
      foreach (var item in items)
        item.Element.Write(writer, item.Name);
      writer.WriteEndElement();
      return true;
    }

    public IEnumerator<T> GetEnumerator() => items.Select(item => item.Element).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class ExtensionTypeConfigurationElement : ConfigurationElement
  {
    public ExtensionTypeConfigurationElement()
    {
    }

    public ExtensionTypeConfigurationElement(string name, string type)
    {
      Name = name;
      Type = type;
    }

    [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
    public string Name
    {
      get { return (string)this["name"]; }
      set { this["name"] = value; }
    }

    /// <summary>
    /// Assembly-qualified name of the element type.
    /// </summary>
    [ConfigurationProperty("type", IsRequired = true)]
    public string Type
    {
      get { return (string)this["type"]; }
      set { this["type"] = value; }
    }
  }

  public class ExtensionTypeConfigurationCollection : ConfigurationElementCollection, IExtensionProvider
  {
    public void Add(ExtensionTypeConfigurationElement element) => BaseAdd(element);

    public Type GetExtensionType(string elementName)
    {
      var element = (ExtensionTypeConfigurationElement)BaseGet(elementName);
      return element == null ? null : System.Type.GetType(element.Type, true);
    }

    protected override ConfigurationElement CreateNewElement() => new ExtensionTypeConfigurationElement();

    protected override object GetElementKey(ConfigurationElement element) => ((ExtensionTypeConfigurationElement)element).Name;
  }

  /// <summary>
  /// A section whose properties are the extension collections, each named as the collection element
  /// whose entries it registers.
  /// </summary>
  public abstract class ExtensionsSectionBase : ConfigurationSection
  {
    internal void InitializeDefaults() => InitializeDefault();

    internal IExtensionProvider GetExtensions(string extensionName) => (ExtensionTypeConfigurationCollection)this[extensionName];
  }
}
