/*
 * Declares an empty subclass of SessionCommand whose only contribution is a distinct type.
 */
namespace Sellalor.MaxDb.Vss
{
  public class AbortSessionCommand:SessionCommand
  {
    public AbortSessionCommand ()
    {
    }
  }
}
