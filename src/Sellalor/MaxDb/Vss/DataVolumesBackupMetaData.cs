/*
 * Backup metadata for data volumes that round-trips through JSON with Newtonsoft. It holds the
 * options, the volume list and the database name. FromJson deserializes and then runs
 * FixCompatibility, which lifts a legacy top-level Snapshot flag into Options and fills a blank
 * media name or database name from the configuration service. The constructor creates a default
 * Options, so JSON without an Options property still yields a usable object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Sellalor.MaxDb.Vss
{
  public class DataVolumesBackupMetaData
  {
    /// <summary>
    /// Json.NET collects properties with no matching member here, even in this private field, and
    /// writes them out again when serializing.
    /// </summary>
    [JsonExtensionData]
    private IDictionary<string , JToken> additionalData;
    public DataVolumesBackupMetaData ()
    {
      Options = new DataVolumesBackupMetaDataOptions ();
    }
    public DataVolumesBackupMetaDataOptions Options {
      get {
        return options;
      }
      set {
        options = value;
      }
    }
    public DataVolumeInfo [] Volumes {
      get {
        return volumes;
      }
      set {
        volumes = value;
      }
    }
    public string DatabaseName {
      get {
        return databaseName;
      }
      set {
        databaseName = value;
      }
    }
    public string ToJson ()
    {
      // Only public properties and any leftover extension data are written; the private backing
      // fields are not emitted on their own.
      return JsonConvert.SerializeObject (this);
    }
    public static DataVolumesBackupMetaData FromJson (string json, IWriterConfigurationService configurationService)
    {
      var metaData = JsonConvert.DeserializeObject<DataVolumesBackupMetaData> (json);
      // configurationService is dereferenced only when the media name or database name is blank.
      metaData.FixCompatibility (configurationService);
      return metaData;
    }
    private void FixCompatibility (IWriterConfigurationService configurationService)
    {
      // Older metadata stored the snapshot flag as a top-level "Snapshot" property; it is moved
      // into Options, so a later save does not write it back.
      if (additionalData != null && additionalData.Count > 0)
      {
        if (additionalData.ContainsKey ("Snapshot"))
        {
          // Example: {"Snapshot":true} ends with Options.SnapshotBackup set to true and no
          // Snapshot key left.
          Options.SnapshotBackup =(bool) additionalData ["Snapshot"];
          additionalData.Remove ("Snapshot");
        }
      }

      if (string.IsNullOrWhiteSpace (Options.MediaName))
      {
        // Null, empty or whitespace-only names count as missing, so any of these takes the
        // configured media name.
        Options.MediaName = configurationService.Settings.MediaName;
      }

      if (string.IsNullOrWhiteSpace (DatabaseName))
      {
        DatabaseName = configurationService.DatabaseName;
      }
    }
    private DataVolumesBackupMetaDataOptions options;
    private DataVolumeInfo [] volumes;
    private string databaseName;
  }
}
