/// <summary>
/// Reads and writes 16- and 32-bit integers in little-endian order over the inherited data array,
/// adding dataOffset to each caller offset. Reads combine bytes from highest to lowest in
/// multiply-by-256 steps, so bytes 0x34 0x12 read as 0x1234; writes store the lowest byte first,
/// shifting right by 8 after each, and the last byte takes what remains.
/// </summary>
internal sealed class LittleEndianBuffer : BufferBase
{
    public LittleEndianBuffer(byte[] data) : base(data)
    {
    }
    public override int ReadInt16(int offset)
    {
        int low = data[offset + dataOffset];
        if (low < 0) low += byte.MaxValue + 1;
        return data[offset + dataOffset + 1] * (byte.MaxValue + 1) + low;
    }

    public override int ReadInt32(int offset)
    {
        int index, value, result;
        result = 0;
        int start = offset + dataOffset;
        for (index = 3; index >= 0; index--)
        {
            value = data[start + index];
            if (value < 0) value += byte.MaxValue + 1;
            result = result * (byte.MaxValue + 1) + value;
        }
        return result;
    }

    public override void WriteInt16(int value, int offset)
    {
        data[offset + dataOffset + 1] = (byte)(value >> 8);
        data[offset + dataOffset] = (byte)(value % (byte.MaxValue + 1));
    }

    public override void WriteInt32(int value, int offset)
    {
        int index = 0;
        offset += dataOffset;
        while (index < 3)
        {
            data[offset + index] = (byte)(value % (byte.MaxValue + 1));
            value >>= 8;
            index++;
        }
        data[offset + 3] = (byte)value;
    }
}
