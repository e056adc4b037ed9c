/*
 * Options nested in the JSON of DataVolumesBackupMetaData: whether the backup was a snapshot and
 * the media name. Both are plain properties that FixCompatibility can fill in for older or
 * incomplete metadata.
 */
namespace Sellalor.MaxDb.Vss
{
  public class DataVolumesBackupMetaDataOptions
  {
    public DataVolumesBackupMetaDataOptions ()
    {
    }
    public bool SnapshotBackup {
      get {
        return snapshotBackup;
      }
      set {
        snapshotBackup = value;
      }
    }
    public string MediaName {
      get {
        return mediaName;
      }
      set {
        mediaName = value;
      }
    }
    private bool snapshotBackup;
    private string mediaName;
  }
}
