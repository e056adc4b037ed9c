/// <summary>
/// CRC-32 (the reflected polynomial 0xEDB88320 of gzip) over the bytes it is given, and their
/// count.
/// </summary>
internal sealed class Checksum
{
    private static readonly uint[] Table = BuildTable();

    private uint crc = 0xFFFFFFFFu;

    private long totalBytes;

    private static uint[] BuildTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }

    public void Update(byte[] buffer, int offset, int count)
    {
        for (int i = offset; i < offset + count; i++)
        {
            crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        }
        totalBytes += count;
    }

    public int GetCrc32()
    {
        return (int)~crc;
    }

    public long GetTotalBytes()
    {
        return totalBytes;
    }
}

internal static class ChecksumUtil
{
    /// <summary>
    /// Adler-32 (RFC 1950): continues adler over length bytes of buffer from offset. A null buffer
    /// gives the starting value 1.
    /// </summary>
    internal static uint Adler32(uint adler, byte[] buffer, int offset, int length)
    {
        if (buffer == null)
        {
            return 1u;
        }
        uint a = adler & 0xFFFF;
        uint b = adler >> 16;
        for (int i = offset; i < offset + length; i++)
        {
            a += buffer[i];
            if (a >= 65521)
            {
                a -= 65521;
            }
            b += a;
            if (b >= 65521)
            {
                b -= 65521;
            }
        }
        return (b << 16) | a;
    }
}
