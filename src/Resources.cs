using System.Resources;

/// <summary>
/// The hidden-string lookups of the DBM client: texts by number come from StringDecoder, texts by
/// name from a resource that is not shipped with this build, so a lookup fails when reached.
/// </summary>
internal static class Resources
{
  private static readonly ResourceManager resourceManager = new ResourceManager(nameof (Resources), typeof (Resources).Assembly);

  internal static string GetString(int id) => StringDecoder.Resolve(id);

  internal static string CommandTraceFormat => Resources.resourceManager.GetString("str_001");

  internal static string ResultTraceFormat => Resources.resourceManager.GetString("str_002");

  internal static string FailureTraceText => Resources.resourceManager.GetString("str_003");
}
