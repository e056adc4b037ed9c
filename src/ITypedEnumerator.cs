/// <summary>
/// Typed variant whose GetCurrentObject hides the untyped one.
/// </summary>
internal interface ITypedEnumerator<T0> : IUntypedEnumerator, IEnumeratorCleanup
{
  [System.Runtime.CompilerServices.SpecialName]
  new T0 GetCurrentObject();
}
