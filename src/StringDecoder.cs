/*
 * Resolves integer ids to strings stored encrypted in an embedded resource. The static constructor
 * inspects its caller and folds the result into a mixing value. The first Decode call opens the
 * resource, reads key material, and derives a key from that mix, a license value and a generated
 * number sequence, recording a state value that later branches compare against. Each lookup seeks
 * to a position derived from the id, decrypts and maybe decompresses the bytes, then caches the
 * interned string. Resolve serializes all of this under a lock on the cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class StringDecoder
{
  /// <summary>
  /// Set by the static constructor, consumed once when the key is derived, then zeroed.
  /// </summary>
  private static int callerMix;
  /// <summary>
  /// Token of the executing assembly, or null when it has none; feeds an extra XOR pass whose
  /// condition also depends on state.
  /// </summary>
  private static byte[] publicKeyToken;
  private static StringDecoder.StringCache cache;
  /// <summary>
  /// Key read once from the resource header; when set, every entry uses it instead of a key of its
  /// own.
  /// </summary>
  private static byte[] sharedKey;
  /// <summary>
  /// Null until the first decode, and null again once the cache reaches a set count, so the next
  /// miss reopens the resource.
  /// </summary>
  private static StringDecoder.BinaryStreamReader reader;
  /// <summary>
  /// Value built up during initialization; several later branches compare it with fixed constants
  /// to choose what Decode returns.
  /// </summary>
  private static int state;
  /// <summary>
  /// Derived key kept for later decodes and for unmasking per-entry keys.
  /// </summary>
  private static int keyMix;
  /// <summary>
  /// Per-entry key length read from the header when no shared key exists; -1 means each entry
  /// stores its own masked length.
  /// </summary>
  private static short keyLength;
  /// <summary>
  /// Records how the static constructor classified its caller; only CallerVerified is tested later.
  /// </summary>
  private static StringDecoder.DecoderFlags flags;

  [MethodImpl(MethodImplOptions.NoInlining)]
  static StringDecoder()
  {
    int seed = -992812915;
    int mix = seed ^ -381013750;
    StringDecoder.cache = new StringDecoder.StringCache(-227823179 - seed ^ mix);
    // Skipping 2 frames and taking index 0 reads the frame two levels up; if that is missing,
    // frame 1 of a full trace is used.
    int skipFrames = 2;
    StackTrace stackTrace = new StackTrace(skipFrames, false);
    skipFrames -= 2;
    StackFrame frame = stackTrace.GetFrame(skipFrames);
    int frameIndex = skipFrames;
    if (frame == null)
    {
      stackTrace = new StackTrace();
      frameIndex = 1;
      frame = stackTrace.GetFrame(frameIndex);
    }
    int value = (1 - ((-2136860609 ^ seed) + mix)) ^ (2 - (-542026702 - seed - mix));
    MethodBase method = frame != null ? frame.GetMethod() : null;
    if (frame != null)
      value ^= -((2071973620 ^ seed) + mix);
    Type callerType = method != null ? method.DeclaringType : null;
    // Three caller kinds each XOR a different constant into value: a RuntimeMethodHandle caller, a
    // caller with no declaring type checked by assembly token, and any ordinary type.
    if (callerType == typeof (RuntimeMethodHandle))
    {
      value ^= 1757803553 + seed - mix + skipFrames;
      StringDecoder.flags |= StringDecoder.DecoderFlags.ReflectionCaller;
    }
    else if (callerType == null)
    {
      if (StringDecoder.IsTrustedCaller(stackTrace, frameIndex))
      {
        StringDecoder.flags |= StringDecoder.DecoderFlags.CallerVerified;
        value ^= -(380998422 ^ seed ^ mix) - skipFrames;
      }
      else
      {
        value ^= 1 - (-227860129 - seed - mix);
        StringDecoder.flags |= StringDecoder.DecoderFlags.UnverifiedCaller;
      }
    }
    else
    {
      value ^= -(380998419 ^ seed ^ mix) - 3 - skipFrames;
      StringDecoder.flags |= StringDecoder.DecoderFlags.CallerVerified;
    }
    // Adds rather than assigns, so the result combines with whatever callerMix already holds.
    StringDecoder.callerMix += value;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  internal static string Resolve(int id)
  {
    // Holding the cache lock across Decode keeps the shared reader position, state and cache
    // consistent between threads.
    lock (StringDecoder.cache)
    {
      return StringDecoder.cache.Find(id) ?? StringDecoder.Decode(id, true);
    }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private static string Decode(int id, bool cacheResult)
  {
    int seed = 1008943939;
    int mix = seed ^ 1615012878;
    // Loops only when an entry redirects to another id that is not yet cached; every other path
    // returns.
    while (true)
    {
      int keySeed;
      // One-time setup of reader, key material, token and keyMix; later calls reuse keyMix.
      if (StringDecoder.reader == null)
      {
        Assembly assembly = Assembly.GetExecutingAssembly();
        StringDecoder.state |= -1734591214 - seed - mix;
        // The resource name is assembled two characters at a time from the low and high 16 bits of
        // computed integers.
        StringBuilder nameBuilder = new StringBuilder();
        int nameChars = (-8193029 ^ seed) + mix;
        nameBuilder.Append((char) nameChars).Append((char) (nameChars >> 16));
        nameChars = seed + 1078002691 ^ mix;
        nameBuilder.Append((char) (nameChars >> 16)).Append((char) nameChars);
        nameChars = (-7668738 ^ seed) + mix;
        nameBuilder.Append((char) (nameChars >> 16)).Append((char) nameChars);
        nameChars = -1198667113 - seed - mix;
        nameBuilder.Append((char) nameChars).Append((char) (nameChars >> 16));
        nameChars = seed + 1078264835 ^ mix;
        nameBuilder.Append((char) nameChars).Append((char) (nameChars >> 16));
        nameChars = (seed ^ 1615053837) - mix;
        nameBuilder.Append((char) nameChars);
        Stream resource = assembly.GetManifestResourceStream(nameBuilder.ToString());
        // Repeats the static constructor's caller inspection, this time folding the result into
        // state instead of callerMix.
        int skipFrames = 2;
        StackTrace stackTrace = new StackTrace(skipFrames, false);
        StringDecoder.state ^= seed + 1736208054 + mix | skipFrames;
        skipFrames -= 2;
        StackFrame frame = stackTrace.GetFrame(skipFrames);
        int frameIndex = skipFrames;
        if (frame == null)
        {
          stackTrace = new StackTrace();
          frameIndex = 1;
          frame = stackTrace.GetFrame(frameIndex);
        }
        MethodBase method = frame != null ? frame.GetMethod() : null;
        StringDecoder.state ^= skipFrames + ((1615013006 ^ seed) - mix);
        Type callerType = method != null ? method.DeclaringType : null;
        if (frame == null)
          StringDecoder.state ^= seed + 541064379 ^ mix;
        bool suspicious = callerType == typeof (RuntimeMethodHandle);
        StringDecoder.state ^= -540877674 - seed + mix;
        if (!suspicious)
        {
          suspicious = callerType == null;
          if (suspicious)
          {
            if (StringDecoder.IsTrustedCaller(stackTrace, frameIndex))
              suspicious = false;
            else
              StringDecoder.state ^= 541064347 + seed ^ mix;
          }
        }
        if (suspicious)
          StringDecoder.state ^= 32;
        StringDecoder.state ^= (seed ^ 1615053808) - mix | skipFrames + 1;
        StringDecoder.reader = new StringDecoder.BinaryStreamReader(resource);
        // A nonzero first header field is the size of a shared key that follows; zero means a
        // second field gives the per-entry key length.
        short keySize = (short) (StringDecoder.reader.ReadInt16() ^ (short) (2 - (540881417 + seed ^ mix)));
        if (keySize == 0)
          StringDecoder.keyLength = (short) (StringDecoder.reader.ReadInt16() ^ (short) (1 - (-1736182144 - seed - mix)));
        else
          StringDecoder.sharedKey = StringDecoder.reader.ReadBytes(keySize);
        StringDecoder.publicKeyToken = StringDecoder.GetPublicKeyToken(StringDecoder.GetAssemblyName(assembly));
        // callerMix is consumed here and cleared, so it affects only this derivation.
        keySeed = StringDecoder.callerMix;
        keySeed ^= (seed ^ -360301819) + mix;
        StringDecoder.callerMix = 0;
        long licenseKey = AssemblyLicenseCheck.GetLicenseKey();
        keySeed ^= (int) licenseKey;
        keySeed ^= -1153043878 - seed - mix;
        int accumulator = 0;
        int hash = (seed + 1736206877 + mix) * keySeed % (-1712689693 - seed ^ mix);
        hash ^= seed + 113389294 - mix;
        // Each generated number is XORed into hash together with a running accumulator, which then
        // grows by hash shifted right three bits.
        Sequences.NumberSequence sequence = new Sequences.NumberSequence((seed ^ -1615012878) + mix);
        sequence.Seed = hash;
        ITypedEnumerator<int> enumerator = ((ITypedEnumerable<int>) sequence).GetEnumerator();
        try
        {
          while (enumerator.MoveNext())
          {
            int number = enumerator.GetCurrentObject();
            hash ^= accumulator + number;
            accumulator += hash >> 3;
          }
        }
        finally
        {
          // Release runs even if enumeration throws.
          if (enumerator != null)
            enumerator.Release();
        }
        keySeed ^= -(-1383434178 + seed - mix) - 3;
        keySeed += hash;
        StringDecoder.state = StringDecoder.state & (-1883055230 - seed ^ mix) ^ (seed ^ 1615053458) - mix;
        StringDecoder.keyMix = keySeed;
        // Without the CallerVerified flag from the static constructor, state is overwritten with a
        // fixed value, which steers the checks below.
        if ((StringDecoder.flags & StringDecoder.DecoderFlags.CallerVerified) == 0)
          StringDecoder.state = (seed ^ 1614958660) - mix;
      }
      else
        keySeed = StringDecoder.keyMix;
      // When state equals this constant, a fixed three-character string is returned instead of any
      // stored entry.
      if (StringDecoder.state == (-1736175558 - seed ^ mix))
        return new string(new char[3]
        {
          (char) ((seed ^ -1615013304) + mix),
          '0',
          (char) (-1736201496 - seed - mix)
        });
      // The stream position is the id XORed with constants and the derived key, so the same id
      // lands elsewhere under a different key.
      int position = id ^ -1707624296 + seed + mix ^ keySeed;
      position ^= (seed ^ -2037086686) - mix;
      StringDecoder.reader.GetStream().Position = position;
      byte[] key;
      if (StringDecoder.sharedKey != null)
      {
        key = StringDecoder.sharedKey;
      }
      else
      {
        // With no shared key, the length is keyLength unless that is -1; in that case a length
        // masked with the position is read from the entry.
        short length = StringDecoder.keyLength != -1 ? StringDecoder.keyLength : (short) (StringDecoder.reader.ReadInt16() ^ 1736176908 + seed + mix ^ position);
        if (length == 0)
        {
          key = null;
        }
        else
        {
          key = StringDecoder.reader.ReadBytes(length);
          // Stored keys are masked: byte i is XORed with byte (i & 3) of keyMix, low byte first,
          // so byte 5 uses the second-lowest byte.
          for (int i = 0; i != key.Length; ++i)
            key[i] ^= (byte) (StringDecoder.keyMix >> ((3 & i) << 3));
        }
      }
      // The 32-bit header is unmasked with the position, a constant and the key; one particular
      // value marks a redirect entry.
      int header = StringDecoder.reader.ReadInt32() ^ position ^ (1 - ((-2003266628 ^ seed) - mix)) ^ keySeed;
      if (header == (-540877834 - seed ^ mix))
      {
        // A redirect carries a 4-byte target id in shuffled byte order; a cache hit returns it,
        // otherwise the loop decodes the new id.
        byte[] target = StringDecoder.reader.ReadBytes(4);
        id = -941508007 + seed - mix ^ keySeed;
        id = (target[2] | target[3] << 16 | target[0] << 8 | target[1] << 24) ^ -id;
        string cached = StringDecoder.cache.Find(id);
        if (cached != null)
          return cached;
        continue;
      }
      // The remaining header bits flag single-byte characters, compression and skipping the cache;
      // the masked low bits give the data length.
      bool isAscii = (header & (411282064 - seed ^ mix)) != 0;
      bool isCompressed = (header & (seed ^ 1078141966) - mix) != 0;
      bool skipCache = (header & (seed + -532863990 ^ mix)) != 0;
      int dataLength = header & -1467766129 - seed - mix;
      byte[] data = StringDecoder.reader.ReadBytes(dataLength);
      byte keyByte = key[1];
      int count = data.Length;
      // Each output byte depends on the previous ciphertext byte, which is seeded from the length
      // and key byte. A linear congruential generator seeded from key bytes gives two stream bytes
      // per step, low byte for even i and high byte for odd i.
      byte previous = (byte) (11 + count ^ keyByte + 7);
      uint random = (key[0] | (uint) key[2] << 8) + ((uint) previous << 3);
      ushort keyStream = 0;
      for (int i = 0; i < count; ++i)
      {
        if ((1 & i) == 0)
        {
          random = random * (uint) (1736415597 + seed + mix) + (uint) (1617279693 ^ seed ^ mix);
          keyStream = (ushort) (random >> 16);
        }
        byte streamByte = (byte) keyStream;
        keyStream >>= 8;
        byte current = data[i];
        data[i] = (byte) (keyByte ^ current ^ previous + 3 ^ streamByte);
        previous = current;
      }
      // Extra pass: each byte is XORed with token byte i & 7 rotated left three bits, so 0x01
      // becomes 0x08. It applies only when token presence matches the state test.
      if ((StringDecoder.publicKeyToken != null) == (StringDecoder.state == -539270020 - seed + mix))
      {
        for (int i = 0; i < dataLength; ++i)
        {
          byte tokenByte = StringDecoder.publicKeyToken[7 & i];
          tokenByte = (byte) (tokenByte << 3 | tokenByte >> 5);
          data[i] = (byte) (data[i] ^ tokenByte);
        }
      }
      // check carries state forward; a mismatch further down replaces the decoded text.
      int check = StringDecoder.state - 12;
      byte[] plain;
      int plainLength;
      if (!isCompressed)
      {
        plain = data;
        plainLength = dataLength;
      }
      else
      {
        // Compressed data starts with a 4-byte output length in shuffled byte order, and the
        // compressed stream follows at offset 4.
        plainLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
        plain = new byte[plainLength];
        StringDecoder.Decompress(data, 4, plain);
      }
      string result;
      // Single-byte text maps each byte straight to a char; otherwise the bytes are read as UTF-16
      // little-endian.
      if (isAscii && check == (seed ^ 1616620660 ^ mix))
      {
        char[] chars = new char[plainLength];
        for (int i = 0; i < plainLength; ++i)
          chars[i] = (char) plain[i];
        result = new string(chars);
      }
      else
        result = Encoding.Unicode.GetString(plain, 0, plain.Length);
      check += 540877961 + seed - mix + (3 & check) << 5;
      // On mismatch, the decoded text is discarded and a number derived from the id, length and
      // check is formatted instead.
      if (check != -539265904 - seed + mix)
      {
        int fallbackValue = id + dataLength ^ (seed + 541780466 ^ mix) ^ check & -540876541 - seed + mix;
        StringBuilder format = new StringBuilder();
        format.Append((char) (byte) (1615012950 ^ seed ^ mix));
        result = fallbackValue.ToString(format.ToString());
      }
      // Entries flagged to skip the cache, or calls with cacheResult false, are decoded again on
      // every request.
      if (!skipCache & cacheResult)
      {
        result = string.Intern(result);
        StringDecoder.cache.Insert(id, result);
        // At a set entry count the reader and key material are dropped; a later miss would rebuild
        // them.
        if (StringDecoder.cache.GetCount() == 1736201759 + seed + mix)
        {
          StringDecoder.reader.Close();
          StringDecoder.reader = null;
          StringDecoder.sharedKey = null;
          StringDecoder.publicKeyToken = null;
        }
      }
      return result;
    }
  }

  private static AssemblyName GetAssemblyName(Assembly assembly)
  {
    // Falls back to parsing FullName when GetName throws.
    try
    {
      return assembly.GetName();
    }
    catch
    {
      return new AssemblyName(assembly.FullName);
    }
  }

  private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
  {
    byte[] token = assemblyName.GetPublicKeyToken();
    // An empty token becomes null, so callers need to test only for null.
    if (token != null && token.Length == 0)
      token = (byte[]) null;
    return token;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private static bool IsTrustedCaller(StackTrace stackTrace, int frameIndex)
  {
    // Looks one frame above the given index and accepts it only when its assembly's token is eight
    // bytes with particular first and last bytes.
    StackFrame frame = stackTrace.GetFrame(frameIndex + 1);
    Assembly assembly = frame != null ? frame.GetMethod()?.DeclaringType?.Assembly : null;
    if (assembly != null)
    {
      byte[] token = StringDecoder.GetPublicKeyToken(StringDecoder.GetAssemblyName(assembly));
      if (token != null && token.Length == 8 && token[0] == 183 && token[7] == 137)
        return true;
    }
    return false;
  }

  /// <summary>
  /// Expands an LZ-style stream. A control byte supplies eight flags, low bit first; a clear flag
  /// copies one literal byte. A set flag reads two bytes: length is (first &gt;&gt; 2) + 3 and
  /// distance is the low 10 bits, so 0x08 0x05 copies 5 bytes from 5 back.
  /// </summary>
  private static void Decompress(byte[] source, int offset, byte[] destination)
  {
    int written = 0;
    // Starting at 128 makes the first shift reach 256, so a control byte is read before any data.
    int mask = 128;
    int control = 0;
    int length = destination.Length;
    while (written < length)
    {
      if ((mask <<= 1) == 256)
      {
        mask = 1;
        control = (int) source[offset++];
      }
      if ((control & mask) != 0)
      {
        int count = ((int) source[offset] >> 2) + 3;
        int distance = ((int) source[offset] << 8 | (int) source[offset + 1]) & 1023;
        offset += 2;
        int from = written - distance;
        // A distance reaching before the start of the output ends decoding and leaves the rest
        // zero.
        if (from < 0)
          return;
        // Copying byte by byte lets a match overlap its own output to repeat short patterns, and
        // it stops at the destination's end.
        while ((count = count - 1) >= 0 && written < length)
          destination[written++] = destination[from++];
      }
      else
        destination[written++] = source[offset++];
    }
  }

  /// <summary>
  /// Open-addressing table from int ids to strings. Its size is a power of two, so key &amp;
  /// (length - 1) picks the start slot, and linear probing wraps to slot 0.
  /// </summary>
  internal sealed class StringCache
  {
    private StringDecoder.StringCache.CacheEntry[] entries;
    private int count;

    public StringCache()
    {
      this.entries = new StringDecoder.StringCache.CacheEntry[16];
    }

    /// <summary>
    /// Doubles from 16 until it reaches twice the requested capacity (20 gives 16, 32, 64); if
    /// doubling overflows to a negative size, 16 is used.
    /// </summary>
    public StringCache(int capacity)
    {
      int size = 16;
      int required = capacity << 1;
      while (size < required)
      {
        if (size > 0)
          size <<= 1;
        else
          break;
      }
      if (size < 0)
        size = 16;
      this.entries = new StringDecoder.StringCache.CacheEntry[size];
    }

    public int GetCount()
    {
      return this.count;
    }

    /// <summary>
    /// Rehashes every occupied slot into an array twice as large and recounts. If doubling
    /// overflows, the table keeps its size.
    /// </summary>
    private void Grow()
    {
      StringDecoder.StringCache.CacheEntry[] oldEntries = this.entries;
      int oldLength = oldEntries.Length;
      int newLength = oldLength * 2;
      if (newLength <= 0)
        return;
      StringDecoder.StringCache.CacheEntry[] newEntries = new StringDecoder.StringCache.CacheEntry[newLength];
      int newCount = 0;
      for (int oldIndex = 0; oldIndex < oldLength; ++oldIndex)
      {
        string value = oldEntries[oldIndex].Value;
        if (value != null)
        {
          int key = oldEntries[oldIndex].Key;
          int newIndex = key & newLength - 1;
          while (newEntries[newIndex].Value != null)
          {
            if (++newIndex >= newLength)
              newIndex = 0;
          }
          newEntries[newIndex].Value = value;
          newEntries[newIndex].Key = key;
          ++newCount;
        }
      }
      this.entries = newEntries;
      this.count = newCount;
    }

    public string Find(int key)
    {
      StringDecoder.StringCache.CacheEntry[] entries = this.entries;
      int length = entries.Length;
      // Probes from the start slot until the key matches or an empty slot ends the search; a miss
      // yields null, and so does key 0 meeting an empty slot's default key.
      int index = key & length - 1;
      string value = (string) null;
      while (true)
      {
        if (entries[index].Key == key)
        {
          value = entries[index].Value;
          break;
        }
        if (entries[index].Value == null)
          break;
        if (++index >= length)
          index = 0;
      }
      return value;
    }

    public void Insert(int key, string value)
    {
      StringDecoder.StringCache.CacheEntry[] entries = this.entries;
      int length = entries.Length;
      // Growing once more than half the slots are used keeps an empty slot for probes to stop at.
      int limit = length >> 1;
      int index = key & length - 1;
      while (true)
      {
        bool isEmpty = entries[index].Value == null;
        if (entries[index].Key == key || isEmpty)
        {
          // An existing key gets its value replaced without changing count.
          entries[index].Value = value;
          if (isEmpty)
          {
            entries[index].Key = key;
            if (++this.count > limit)
              this.Grow();
          }
          return;
        }
        if (++index >= length)
          index = 0;
      }
    }

    internal struct CacheEntry
    {
      public int Key;
      public string Value;
    }
  }

  /// <summary>
  /// Little-endian reader over the resource stream; fixed-size reads throw EndOfStreamException
  /// when the stream runs short.
  /// </summary>
  private sealed class BinaryStreamReader
  {
    private Stream stream;
    private byte[] buffer;

    public BinaryStreamReader(Stream stream)
    {
      this.stream = stream;
      this.buffer = new byte[4];
    }

    public Stream GetStream()
    {
      return this.stream;
    }

    public short ReadInt16()
    {
      this.FillBuffer(2);
      return (short) ((int) this.buffer[0] | (int) this.buffer[1] << 8);
    }

    public int ReadInt32()
    {
      this.FillBuffer(4);
      return (int) this.buffer[0] | (int) this.buffer[1] << 8 | (int) this.buffer[2] << 16 | (int) this.buffer[3] << 24;
    }

    private void ThrowEndOfStream()
    {
      throw new EndOfStreamException();
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested.
    /// </summary>
    private void FillBuffer(int count)
    {
      int offset = 0;
      if (count == 1)
      {
        int value = this.stream.ReadByte();
        if (value == -1)
          this.ThrowEndOfStream();
        this.buffer[0] = (byte) value;
      }
      else
      {
        do
        {
          int read = this.stream.Read(this.buffer, offset, count - offset);
          if (read == 0)
            this.ThrowEndOfStream();
          offset += read;
        }
        while (offset < count);
      }
    }

    /// <summary>
    /// Clears the fields before closing, so a second call does nothing.
    /// </summary>
    public void Close()
    {
      Stream stream = this.stream;
      this.stream = (Stream) null;
      if (stream != null)
        stream.Close();
      this.buffer = (byte[]) null;
    }

    /// <summary>
    /// A short stream is not an error here: asking for 10 bytes with 6 left returns a 6-byte array.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
      if (count < 0)
        throw new ArgumentOutOfRangeException();
      byte[] buffer = new byte[count];
      int offset = 0;
      do
      {
        int read;
        if ((read = this.stream.Read(buffer, offset, count)) != 0)
        {
          offset += read;
          count -= read;
          continue;
        }
        break;
      }
      while (count > 0);
      if (offset != buffer.Length)
      {
        byte[] dst = new byte[offset];
        Buffer.BlockCopy((Array) buffer, 0, (Array) dst, 0, offset);
        buffer = dst;
      }
      return buffer;
    }
  }
}
