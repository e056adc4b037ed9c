/// <summary>
/// Enumerator contract. MoveNext must be called before the current value is read.
/// </summary>
internal interface IEnumerator2
{
  bool MoveNext();

  object GetCurrentObject();

  void Reset();
}
