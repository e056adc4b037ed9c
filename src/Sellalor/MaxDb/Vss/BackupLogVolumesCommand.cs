/*
 * SessionCommand subclass with one RunsAfterDataBackup flag, stored as given; it defaults to
 * false.
 */
namespace Sellalor.MaxDb.Vss
{
  public class BackupLogVolumesCommand:SessionCommand
  {
    public BackupLogVolumesCommand ()
    {
    }
    public bool RunsAfterDataBackup {
      get {
        return runsAfterDataBackup;
      }
      set {
        runsAfterDataBackup = value;
      }
    }
    private bool runsAfterDataBackup;
  }
}
