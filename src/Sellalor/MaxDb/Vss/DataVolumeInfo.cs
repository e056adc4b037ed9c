/*
 * Plain data holder for one data volume: a number, a one-character type, a size and a path, each a
 * property over its own field with no validation. Arrays of it form the Volumes list that
 * DataVolumesBackupMetaData writes to JSON.
 */
namespace Sellalor.MaxDb.Vss
{
  public class DataVolumeInfo
  {
    public DataVolumeInfo ()
    {
    }
    public uint Number {
      get {
        return number;
      }
      set {
        number = value;
      }
    }
    public char Type {
      get {
        return type;
      }
      set {
        type = value;
      }
    }
    public uint Size {
      get {
        return size;
      }
      set {
        size = value;
      }
    }
    public string Path {
      get {
        return path;
      }
      set {
        path = value;
      }
    }
    private uint number;
    private char type;
    private uint size;
    private string path;
  }
}
