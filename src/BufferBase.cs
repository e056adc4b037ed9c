using System;

/// <summary>
/// Byte-array packet buffer; every position is counted from dataOffset. Numbers are big-endian
/// here, LittleEndianBuffer reads and writes them little-endian, and characters are 2-byte code units
/// in the buffer's byte order.
/// </summary>
internal class BufferBase : ByteBuffer
{
    protected byte[] data;
    protected int dataOffset;

    public BufferBase(int size) : this(new byte[size]) { }

    public BufferBase(byte[] data) : this(data, 0) { }

    public BufferBase(byte[] data, int dataOffset)
    {
        this.data = data;
        this.dataOffset = dataOffset;
    }

    /// <summary>
    /// The raw array, header bytes before dataOffset included.
    /// </summary>
    public byte[] GetBuffer() => data;

    public int GetLength() => data.Length - dataOffset;

    public virtual int ReadInt16(int offset)
    {
        int pos = dataOffset + offset;
        return data[pos] << 8 | data[pos + 1];
    }

    public virtual int ReadInt32(int offset)
    {
        int pos = dataOffset + offset;
        return data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
    }

    public virtual void WriteInt16(int value, int offset)
    {
        data[dataOffset + offset] = (byte)(value >> 8);
        data[dataOffset + offset + 1] = (byte)value;
    }

    public virtual void WriteInt32(int value, int offset)
    {
        for (int i = 3; i >= 0; i--, value >>= 8)
            data[dataOffset + offset + i] = (byte)value;
    }

    public void WriteByte(int value, int offset) => data[dataOffset + offset] = (byte)value;

    public byte ReadByte(int offset) => data[dataOffset + offset];

    /// <summary>
    /// One unsigned byte.
    /// </summary>
    public int ReadUnsignedByte(int offset) => data[dataOffset + offset];

    public long ReadInt64(int offset) => (long)ReadInt32(offset) << 32 | (uint)ReadInt32(offset + 4);

    public void WriteInteger64(long value, int offset)
    {
        WriteInt32((int)(value >> 32), offset);
        WriteInt32((int)value, offset + 4);
    }

    /// <summary>
    /// The length in the form LengthPrefixedBuffer reads: one byte up to 245, else 255 and 16 bits.
    /// </summary>
    public void SetLengthAtPos(int length, int offset)
    {
        if (length <= 245)
        {
            WriteByte(length, offset);
            return;
        }
        WriteByte(255, offset);
        WriteInt16(length, offset + 1);
    }

    public ByteBuffer SliceAt(int offset) => new BufferBase(data, dataOffset + offset);

    public void ClearFrom(int offset) => Array.Clear(data, dataOffset + offset, GetLength() - offset);

    public byte[] ReadBytes(int offset, int count)
    {
        byte[] result = new byte[count];
        Buffer.BlockCopy(data, dataOffset + offset, result, 0, count);
        return result;
    }

    public byte[] GetDbStringBytesAtPos(int offset, int count) => ReadBytes(offset, count);

    public void ReadBytes(byte[] destination, int offset, int count) => Buffer.BlockCopy(data, dataOffset + offset, destination, 0, count);

    public void WriteBytes(byte[] value, int offset, int count) => Buffer.BlockCopy(value, 0, data, dataOffset + offset, count);

    public void WriteBuffer(byte[] value, int offset) => WriteBytes(value, offset, value.Length);

    /// <summary>
    /// Takes the bytes of a packet part from the caller's array into this buffer.
    /// </summary>
    public void WritePacketBytes(byte[] value, int offset, int count) => WriteBytes(value, offset, count);

    /// <summary>
    /// Takes text already encoded as UTF-8 (ASCII included) into this buffer.
    /// </summary>
    public void WriteUTF8StringAtPos(byte[] value, int offset, int count) => WriteBytes(value, offset, count);

    /// <summary>
    /// One byte per character (its low 8 bits); gives the count written.
    /// </summary>
    public int WriteAscii(string value, int offset) => WriteAscii(value, offset, value.Length);

    public int WriteAscii(string value, int offset, int length)
    {
        int count = Math.Min(length, value.Length);
        for (int i = 0; i < count; i++)
            data[dataOffset + offset + i] = (byte)value[i];
        return count;
    }

    /// <summary>
    /// The text as 2-byte characters; gives the bytes written.
    /// </summary>
    public int WriteUnicode(string value, int offset)
    {
        WriteChars(value.ToCharArray(), offset, value.Length * 2);
        return value.Length * 2;
    }

    /// <summary>
    /// length counts bytes, two per character.
    /// </summary>
    public void WriteChars(char[] value, int offset, int length)
    {
        for (int i = 0; i < value.Length && i < length / 2; i++)
            WriteInt16(value[i], offset + i * 2);
    }

    /// <summary>
    /// One character per byte.
    /// </summary>
    public string ReadString(int offset, int count)
    {
        char[] chars = new char[count];
        for (int i = 0; i < count; i++)
            chars[i] = (char)data[dataOffset + offset + i];
        return new string(chars);
    }

    public string ReadAsciiText(int offset, int count) => new string(ByteUtils.ToUtf8Chars(ReadBytes(offset, count)));

    public char GetCharAtPos(int offset) => (char)ReadInt16(offset);

    public char[] GetCharsAtPos(int offset, int count)
    {
        char[] chars = new char[count / 2];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = GetCharAtPos(offset + i * 2);
        return chars;
    }

    public string ReadText(int offset, int count) => new string(GetCharsAtPos(offset, count));

    /// <summary>
    /// Encoding type 0 is one byte per character, any other two.
    /// </summary>
    public string ReadEncodedString(int offset, int count, int kind) => kind == 0 ? ReadString(offset, count) : ReadText(offset, count);
}
