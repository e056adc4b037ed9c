using System.Resources;

/// <summary>
/// The hidden-string lookups of the DBM client: texts by number come from StringDecoder, texts by
/// name from a resource that is not shipped with this build, so a lookup fails when reached.
/// </summary>
internal static class Resources
{
  private static readonly ResourceManager resourceManager = new ResourceManager(nameof (Resources), typeof (Resources).Assembly);

  internal static string GetString(int id) => StringDecoder.Resolve(id);

  internal static string str_001 => Resources.resourceManager.GetString(nameof (str_001));

  internal static string str_002 => Resources.resourceManager.GetString(nameof (str_002));

  internal static string str_003 => Resources.resourceManager.GetString(nameof (str_003));
}
