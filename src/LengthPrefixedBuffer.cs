/*
 * Reads and writes a buffer laid out as a 2-byte item count followed by items, each preceded by a
 * length prefix. One cursor, position, serves both directions. The read overrides treat their
 * first argument as a 1-based item number, step there with MoveTo and use the item's own value
 * length. The write overrides ignore the offset and put a prefix and value at the cursor. The
 * constructor reads the count at offset 0, so a new instance writes from offset 2.
 */
using System;
using Sellalor.MaxDb.Dbm.Exceptions;

internal sealed class LengthPrefixedBuffer : BinaryBuffer
{
    /// <summary>
    /// Number of the current item, counted from 1; 0 means the cursor is before the first item.
    /// </summary>
    private int itemIndex;
    private int valueLength;
    /// <summary>
    /// Bytes from position to the next item's prefix. For marker items it is negative, so the next
    /// step does not skip any data.
    /// </summary>
    private int itemLength;
    /// <summary>
    /// Offset of the first item's prefix, just past the count header; Rewind returns here.
    /// </summary>
    private int partStart;
    private int itemCount;
    private int position;

    public LengthPrefixedBuffer(ByteBuffer buffer)
      : base(buffer)
    {
        this.Reset();
    }

    private void Reset()
    {
        // partStart is zeroed before Rewind so that position lands on offset 0 for the header.
        // ReadHeader then moves partStart past the 2-byte count.
        this.position = 0;
        this.itemCount = 0;
        this.partStart = 0;
        this.Rewind();
        this.ReadHeader();
    }

    private void Rewind()
    {
        this.itemIndex = 0;
        this.valueLength = 0;
        this.itemLength = 0;
        this.position = this.partStart;
    }

    private void ReadHeader()
    {
        this.itemCount = base.ReadInt16(this.position);
        this.position += 2;
        this.itemIndex = 0;
        this.valueLength = 0;
        this.itemLength = 0;
        this.partStart = this.position;
    }

    public bool MoveNextItem()
    {
        // Stops once itemCount items have been visited, so a zero or negative count yields no
        // items.
        if (this.itemIndex >= this.itemCount)
            return false;
        ++this.itemIndex;
        // Skips the previous item's data; its prefix bytes were already passed when that item was
        // entered.
        if (this.itemLength > 0)
            this.position += this.itemLength;
        this.itemLength = this.ReadLength(this.position);
        this.valueLength = this.itemLength;
        // Advances past the prefix: 3 bytes when the length is above 245, otherwise 1. The 1-byte
        // case also covers the markers that ReadLength maps to -1, -2 and -3.
        this.position += this.itemLength > 245 ? 3 : 1;
        // For the -3 marker, a 2-byte total length follows, then an inner prefix holding the value
        // length. itemLength is reduced by the inner prefix so it still counts from position. For
        // example, with total 20 and inner byte 10, valueLength is 10, position moves past the
        // inner byte and itemLength becomes 19.
        if (this.itemLength == -3)
        {
            this.itemLength = base.ReadInt16(this.position);
            this.position += 2;
            this.valueLength = this.ReadLength(this.position);
            if (this.valueLength > 245)
            {
                this.position += 3;
                this.itemLength -= 3;
            }
            else
            {
                ++this.position;
                --this.itemLength;
            }
        }
        return true;
    }

    public int GetValueLength()
    {
        return this.valueLength;
    }

    public int GetPosition()
    {
        return this.position;
    }

    private int ReadLength(int offset)
    {
        // Byte values 0 to 245 are the length itself, and 255 means the length is in the next two
        // bytes. 254, 251 and 249 map to -1, -2 and -3, and any other value throws
        // CommunicationException.
        int lengthByte = base.ReadUnsignedByte(offset);
        if (lengthByte <= 245)
            return lengthByte;
        if (lengthByte == 255)
            return base.ReadInt16(offset + 1);
        if (lengthByte == 254)
            return -1;
        if (lengthByte == 251)
            return -2;
        if (lengthByte == 249)
            return -3;
        throw new CommunicationException(string.Format(Resources.GetString(-1216003209), lengthByte));
    }

    private int WriteLength(int length, int offset)
    {
        // Mirrors the plain and 255 cases of ReadLength. For example, 200 writes one byte and
        // returns 1, while 300 writes 255 and then 300 as a 2-byte value and returns 3.
        if (length <= 245)
        {
            base.WriteByte(length, offset);
            return 1;
        }
        base.WriteByte(255, offset);
        base.WriteInt16(length, offset + 1);
        return 3;
    }

    public override void WriteChars(char[] value, int offset, int length)
    {
        // The prefix counts bytes, two per char, so 10 chars give a prefix of 20.
        int len = value.Length * 2;
        this.position += this.WriteLength(len, this.position);
        base.WriteChars(value, this.position, len);
        this.position += len;
    }

    public override void WriteBytes(byte[] value, int offset, int length)
    {
        int len = value.Length;
        this.position += this.WriteLength(len, this.position);
        base.WriteBytes(value, this.position, len);
        this.position += len;
    }

    public override void WriteBuffer(byte[] value, int offset)
    {
        int length = value.Length;
        this.position += this.WriteLength(length, this.position);
        base.WriteBuffer(value, this.position);
        this.position += length;
    }

    public override void WriteByte(int value, int offset)
    {
        // Fixed-size values still get a prefix: one value byte is written as prefix 1 followed by
        // the byte, two bytes in all.
        int length = 1;
        this.position += this.WriteLength(length, this.position);
        base.WriteByte(value, this.position);
        this.position += length;
    }

    public override void WriteInt16(int value, int offset)
    {
        int length = 2;
        this.position += this.WriteLength(length, this.position);
        base.WriteInt16(value, this.position);
        this.position += length;
    }

    public override void WriteInt32(int value, int offset)
    {
        int length = 4;
        this.position += this.WriteLength(length, this.position);
        base.WriteInt32(value, this.position);
        this.position += length;
    }

    public override void WriteInteger64(long value, int offset)
    {
        int length = 8;
        this.position += this.WriteLength(length, this.position);
        base.WriteInteger64(value, this.position);
        this.position += length;
    }

    public override int WriteAscii(string value, int offset, int length)
    {
        // The prefix records what the base call writes: the string cut to the caller's length.
        int len = Math.Min(length, value.Length);
        this.position += this.WriteLength(len, this.position);
        int written = base.WriteAscii(value, this.position, length);
        this.position += len;
        return written;
    }

    public override int WriteAscii(string value, int offset)
    {
        int length = value.Length;
        this.position += this.WriteLength(length, this.position);
        int written = base.WriteAscii(value, this.position, length);
        this.position += length;
        return written;
    }

    public override void WriteUTF8StringAtPos(byte[] value, int offset, int length)
    {
        int len = value.Length;
        this.position += this.WriteLength(len, this.position);
        base.WriteUTF8StringAtPos(value, this.position, len);
        this.position += len;
    }

    public override void WritePacketBytes(byte[] value, int offset, int length)
    {
        int len = value.Length;
        this.position += this.WriteLength(len, this.position);
        base.WritePacketBytes(value, this.position, len);
        this.position += len;
    }

    private void MoveTo(int index)
    {
        // Moving backwards rewinds to the first item and steps forward again. Any exception while
        // stepping, such as an unknown prefix byte, is caught here and the cursor stays where it
        // stopped; the next read uses that position.
        try
        {
            if (index < this.itemIndex)
                this.Rewind();
            while (this.itemIndex < index && this.MoveNextItem())
            {
            }
        }
        catch (Exception)
        {
        }
    }

    public override byte[] ReadBytes(int index, int length)
    {
        this.MoveTo(index);
        // The item's value length, not the length argument, decides how many bytes are read.
        return base.ReadBytes(this.GetPosition(), this.GetValueLength());
    }

    public override byte ReadByte(int index)
    {
        this.MoveTo(index);
        return base.ReadByte(this.GetPosition());
    }

    public override int ReadUnsignedByte(int index)
    {
        this.MoveTo(index);
        return base.ReadUnsignedByte(this.GetPosition());
    }

    public override int ReadInt16(int index)
    {
        this.MoveTo(index);
        return base.ReadInt16(this.GetPosition());
    }

    public override int ReadInt32(int index)
    {
        this.MoveTo(index);
        return base.ReadInt32(this.GetPosition());
    }

    public override long ReadInt64(int index)
    {
        this.MoveTo(index);
        return base.ReadInt64(this.GetPosition());
    }

    public override string ReadString(int index, int length)
    {
        this.MoveTo(index);
        return base.ReadString(this.GetPosition(), this.GetValueLength());
    }

    public override byte[] GetDbStringBytesAtPos(int index, int length)
    {
        this.MoveTo(index);
        return base.GetDbStringBytesAtPos(this.GetPosition(), this.GetValueLength());
    }

    public override string ReadText(int index, int length)
    {
        this.MoveTo(index);
        return base.ReadText(this.GetPosition(), this.GetValueLength());
    }

    public override string ReadAsciiText(int index, int length)
    {
        this.MoveTo(index);
        return base.ReadAsciiText(this.GetPosition(), this.GetValueLength());
    }

    public override char GetCharAtPos(int index)
    {
        this.MoveTo(index);
        return base.GetCharAtPos(this.GetPosition());
    }

    public override char[] GetCharsAtPos(int index, int length)
    {
        this.MoveTo(index);
        // As in the other reads, the item's value length replaces the length argument.
        return base.GetCharsAtPos(this.GetPosition(), this.GetValueLength());
    }
}
