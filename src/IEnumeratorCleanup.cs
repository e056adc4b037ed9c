/// <summary>
/// Lets an enumerator release whatever it holds once enumeration ends.
/// </summary>
internal interface IEnumeratorCleanup
{
  void Release();
}
