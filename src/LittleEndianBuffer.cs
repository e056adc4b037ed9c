internal sealed class LittleEndianBuffer : BufferBase
{
    public LittleEndianBuffer(byte[] unmanagedBuffer) : base(unmanagedBuffer)
    {
    }
    public override int ReadInt16(int offset)
    {
        int num = data[offset + dataOffset];
        // Little-endian: low byte first, e.g. bytes 0x34, 0x12 read as 0x1234. A byte is never
        // negative in C#, so this adjustment never applies.
        if (num < 0) num += byte.MaxValue + 1;
        return data[offset + dataOffset + 1] * (byte.MaxValue + 1) + num;
    }

    public override int ReadInt32(int offset)
    {
        int num, n, num4;
        byte[] buffer = data;
        num4 = 0;
        int num5 = offset + dataOffset;
        // Walks from the highest byte down, so bytes 01 00 00 00 read as 1.
        for (num = 3; num >= 0; num--)
        {
            n = buffer[num5 + num];
            if (n < 0) n += byte.MaxValue + 1;
            num4 = num4 * (byte.MaxValue + 1) + n;
        }
        return num4;
    }

    public override void WriteInt16(int value, int offset)
    {
        // Values above 65535 or below zero are truncated by the byte casts.
        data[offset + dataOffset + 1] = (byte)(value >> 8);
        data[offset + dataOffset] = (byte)(value % (byte.MaxValue + 1));
    }

    public override void WriteInt32(int value, int offset)
    {
        int num = 0;
        offset += dataOffset;
        // Writes the three low bytes, least significant first; the top byte takes whatever
        // remains.
        while (num < 3)
        {
            data[offset + num] = (byte)(value % (byte.MaxValue + 1));
            value >>= 8;
            num++;
        }
        data[offset + 3] = (byte)value;
    }
}
