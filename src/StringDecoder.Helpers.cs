using System;
using System.Security;

internal static partial class StringDecoder
{
  [Flags]
  private enum DecoderFlags
  {
    None = 0,
    ReflectionCaller = 1,
    CallerVerified = 2,
    UnverifiedCaller = 4,
  }
}

/// <summary>
/// The licence check that guards the string key. This build holds no licence, so it gives no key
/// and refuses.
/// </summary>
internal static class AssemblyLicenseCheck
{
  internal static long GetLicenseKey()
  {
    throw new SecurityException("No assembly licence is installed.");
  }
}

internal static class Sequences
{
  /// <summary>
  /// A sequence of count numbers counting up from Seed.
  /// </summary>
  internal sealed class NumberSequence : ITypedEnumerable<int>
  {
    private readonly int count;

    public NumberSequence(int count)
    {
      this.count = count;
    }

    public int Seed { get; set; }

    public ITypedEnumerator<int> GetEnumerator() => new Enumerator(this);

    IUntypedEnumerator IEnumerableSource.GetEnumerator() => this.GetEnumerator();

    private sealed class Enumerator : ITypedEnumerator<int>
    {
      private readonly NumberSequence sequence;
      private int index = -1;

      public Enumerator(NumberSequence sequence)
      {
        this.sequence = sequence;
      }

      public bool MoveNext() => ++this.index < this.sequence.count;

      public int GetCurrentObject() => this.sequence.Seed + this.index;

      object IUntypedEnumerator.GetCurrentObject() => this.GetCurrentObject();

      public void Reset() => this.index = -1;

      public void Release() => this.index = this.sequence.count;
    }
  }
}
