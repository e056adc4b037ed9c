/*
 * Whether a failed targeted lookup may go on to search all installations.
 */
namespace Sellalor.Maxdb.Vss.Standalone
{
  public enum DbClientLibLookupFallback
  {
    Disabled,
    AllInstallations,
  }
}
