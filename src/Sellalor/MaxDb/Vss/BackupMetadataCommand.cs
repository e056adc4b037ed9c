/*
 * Empty subclass of SessionMetadataCommand, which BackupCompleteCommand builds on.
 */
namespace Sellalor.MaxDb.Vss
{
  public class BackupMetadataCommand:SessionMetadataCommand
  {
    public BackupMetadataCommand ()
    {
    }
  }
}
