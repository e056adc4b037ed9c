/// <summary>
/// Untyped source of an IUntypedEnumerator.
/// </summary>
internal interface IEnumerableSource
{
  IUntypedEnumerator GetEnumerator();
}
