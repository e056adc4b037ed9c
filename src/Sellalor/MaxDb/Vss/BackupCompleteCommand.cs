/*
 * Subclass of BackupMetadataCommand carrying one DatabaseBackupCompleted flag, stored unchecked in
 * its backing field.
 */
namespace Sellalor.MaxDb.Vss
{
  public class BackupCompleteCommand:BackupMetadataCommand
  {
    public BackupCompleteCommand ()
    {
    }
    public bool DatabaseBackupCompleted {
      get {
        return databaseBackupCompleted;
      }
      set {
        databaseBackupCompleted = value;
      }
    }
    private bool databaseBackupCompleted;
  }
}
