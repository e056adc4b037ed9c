/// <summary>
/// Typed variant whose GetCurrentObject hides the untyped one.
/// </summary>
internal interface ITypedEnumerator<T0> : IEnumerator2, IEnumeratorCleanup
{
  [System.Runtime.CompilerServices.SpecialName]
  new T0 GetCurrentObject();
}
