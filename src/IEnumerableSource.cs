/// <summary>
/// Untyped source of an IEnumerator2.
/// </summary>
internal interface IEnumerableSource
{
  IEnumerator2 GetEnumerator();
}
