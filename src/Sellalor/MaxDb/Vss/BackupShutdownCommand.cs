/*
 * Empty SessionCommand subclass; only its distinct type sets it apart.
 */
namespace Sellalor.MaxDb.Vss
{
  public class BackupShutdownCommand:SessionCommand
  {
    public BackupShutdownCommand ()
    {
    }
  }
}
