/// <summary>
/// Untyped enumerable source whose enumerator also yields values typed as T.
/// </summary>
internal interface ITypedEnumerable<T> : IEnumerableSource
{
  new ITypedEnumerator<T> GetEnumerator();
}
