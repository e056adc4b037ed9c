/// <summary>
/// Minimal enumerator contract: advance, read the current item as object, reset.
/// </summary>
internal interface IUntypedEnumerator
{
  bool MoveNext();

  object GetCurrentObject();

  void Reset();
}
