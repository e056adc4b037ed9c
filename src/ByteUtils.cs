/*
 * Low-level byte helpers: a zero-fill right shift, copying characters from a reader into bytes,
 * and UTF-8 conversion.
 */
using System.IO;
using System.Text;

internal sealed class ByteUtils
{
    public ByteUtils()
    {
    }

    /// <summary>
    /// The &gt;&gt;&gt; operator shifts in zeros, so -16 &gt;&gt;&gt; 28 gives 15, where &gt;&gt;
    /// would give -1.
    /// </summary>
    public static int UnsignedShiftRight(int x, int bits) => x >>> bits;

    public static int ReadBytes(TextReader reader, byte[] dest, int startIndex, int length)
    {
        if (0 == dest.Length)
        {
            return 0;
        }

        char[] chars = new char[dest.Length];

        // Characters land at the same indexes in dest, so startIndex + length must not exceed
        // dest.Length or Read throws.
        int read = reader.Read(chars, startIndex, length);
        if (0 == read)
        {
            return -1;
        }

        for (int i = startIndex; i < startIndex + read; i++)
        {
            // The cast keeps only the low 8 bits of each char.
            dest[i] = (byte)chars[i];
        }

        return read;
    }

    //
    // Utility methods for converting between strings and byte-arrays
    //

    internal static byte[] ToUtf8Bytes(string value)
    {
        return Encoding.UTF8.GetBytes(value);
    }

    internal static char[] ToUtf8Chars(byte[] chunk)
    {
        return Encoding.UTF8.GetChars(chunk);
    }
}
