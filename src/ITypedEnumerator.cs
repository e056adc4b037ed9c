/// <summary>
/// Untyped enumerator that also returns its current item typed and supports release.
/// </summary>
internal interface ITypedEnumerator<T> : IUntypedEnumerator, IEnumeratorCleanup
{
  [System.Runtime.CompilerServices.SpecialName]
  new T GetCurrentObject();
}
