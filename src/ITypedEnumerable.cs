/// <summary>
/// Typed enumerable whose enumerator must be released after use.
/// </summary>
internal interface ITypedEnumerable<T0> : IEnumerableSource
{
  new ITypedEnumerator<T0> GetEnumerator();
}
