using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Sellalor.MaxDb.Dbm.Configuration;
using Sellalor.MaxDb.Vss;
using Sellalor.MaxDb.Vss.Configuration;
using Xunit;

public class ConfigurationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cfgtests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Declares only the dbm section group. The extension and connector lookup XML is inserted as
    /// given.
    /// </summary>
    internal static string ConnectorConfig(string extensions, string lookup) => $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""was.maxdb"">
      <sectionGroup name=""dbm"" type=""Sellalor.MaxDb.Dbm.Configuration.MaxDbDbmConfigurationGroup, Backend"">
        <section name=""extensions"" type=""Sellalor.MaxDb.Dbm.Configuration.ExtensionsSection, Backend"" />
        <section name=""connector"" type=""Sellalor.MaxDb.Dbm.Configuration.DbmConnectorSection, Backend"" />
      </sectionGroup>
    </sectionGroup>
  </configSections>
  <was.maxdb><dbm>
    <extensions><clientLookup>{extensions}</clientLookup></extensions>
    <connector javaHome=""jh""><clientLookup>{lookup}</clientLookup></connector>
  </dbm></was.maxdb>
</configuration>";

    /// <summary>
    /// Opens any file as an exe configuration, so the test runner's own config is never read or
    /// written.
    /// </summary>
    internal static System.Configuration.Configuration Open(string file) =>
        ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);

    private System.Configuration.Configuration Write(string content)
    {
        var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".config");
        File.WriteAllText(file, content);
        return Open(file);
    }

    private string Lib(string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "jar");
        return path;
    }

    [Fact]
    public void ShippedFileGivesSettingsAndSavedChangesReadBack()
    {
        var shipped = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the output directory until it finds the shipped example/App.config.
        while (!File.Exists(Path.Combine(shipped, "example", "App.config")))
            shipped = Path.GetDirectoryName(shipped);
        var file = Path.Combine(dir, "writer.config");
        // Works on a copy, so SaveSettings never writes to the shipped file.
        File.Copy(Path.Combine(shipped, "example", "App.config"), file);

        var provider = new WriterSettingsProviderByConfiguration(Open(file));
        IWriterSettings settings = provider.GetSettings();
        Assert.Equal(("VssData", false, CopyBackupDataVolumeBehaviour.Default), (settings.MediaName, settings.UseJdbcDriver, settings.CopyBackupDataVolumeBehaviour));
        Assert.Equal(("VssLog", false, true, LogTruncateMode.Disabled),
            (settings.LogSettings.MediaName, settings.LogSettings.BackupBeforeSnapshot, settings.LogSettings.BackupOnBackupComplete, settings.LogSettings.TruncateOnBackupComplete));
        var connector = provider.GetMaxDbSettings();
        Assert.Equal("jre", connector.JavaHome);
        Assert.Equal("lib/dbclient.jar", connector.ClientLookup.Cast<FileSystemDbClientLibLookupExtensionElement>().Single().FilePath);

        settings.UseJdbcDriver = true;
        settings.LogSettings.MediaName = "Other;VssLog";
        settings.LogSettings.TruncateOnBackupComplete = LogTruncateMode.Always;
        provider.SaveSettings();

        var reread = new WriterSettingsProviderByConfiguration(Open(file));
        Assert.True(reread.GetSettings().UseJdbcDriver);
        // The data media name was not changed before saving, so it reads back as the shipped
        // value.
        Assert.Equal("VssData", reread.GetSettings().MediaName);
        Assert.Equal(("Other;VssLog", LogTruncateMode.Always), (reread.GetSettings().LogSettings.MediaName, reread.GetSettings().LogSettings.TruncateOnBackupComplete));
        Assert.Equal("lib/dbclient.jar", reread.GetMaxDbSettings().ClientLookup.Cast<FileSystemDbClientLibLookupExtensionElement>().Single().FilePath);
    }

    [Fact]
    public void FindClientPathReturnsFirstExistingFileAfterLastClear()
    {
        var a = Lib("a.jar");
        var b = Lib("b.jar");
        // Entries before the last clear are dropped. The blank path and the missing file are
        // passed over, so a comes first even though b appears again later. Count includes all four
        // entries after the clear.
        var lookup = $@"<filesystem filePath=""{b}"" /><clear /><filesystem filePath="" "" /><filesystem filePath=""{dir}/none.jar"" />
                        <filesystem filePath=""{a}"" /><filesystem filePath=""{b}"" />";
        var connector = DbmConnectorSection.Get.Section(Write(ConnectorConfig("", lookup)));
        Assert.Equal(4, connector.ClientLookup.Count());
        Assert.Equal(a, connector.ClientLookup.FindClientPath());
    }

    [Theory]
    [InlineData("<filesystem filePath=\"{0}/none.jar\" /><filesystem filePath=\"\" />")]
    [InlineData("<filesystem filePath=\"{0}/a.jar\" /><clear />")]
    [InlineData("")]
    public void FindClientPathIsNullWhenNoEntryFindsAFile(string lookup)
    {
        Lib("a.jar");
        var connector = DbmConnectorSection.Get.Section(Write(ConnectorConfig("", string.Format(lookup, dir))));
        Assert.Null(connector.ClientLookup.FindClientPath());
    }

    [Fact]
    public void RegisteredRegistryLookupIsCreatedByItsNameAndStopsAtItsHiddenNames()
    {
        var config = Write(ConnectorConfig(
            @"<add name=""dbname"" type=""Sellalor.Maxdb.Vss.Standalone.DatabaseNameDbClientLibLookupExtensionElement, Backend"" />",
            @"<dbname fallback=""AllInstallations"" />"));
        // The stack trace must contain the registry lookup's constructor, which shows the element
        // was built from its registered name.
        var ex = Assert.ThrowsAny<Exception>(() => DbmConnectorSection.Get.Section(config));
        Assert.Contains("RegistryBasedDbClientLibLookupExtensionElement..ctor", ex.ToString());
    }
}
