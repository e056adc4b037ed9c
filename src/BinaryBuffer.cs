/// <summary>
/// Wraps another ByteBuffer and forwards each read, write and query to it unchanged, returning its
/// results as they come. Subclasses can override the virtual members to change chosen operations,
/// while all other calls still reach the wrapped buffer. Only subclasses can create instances,
/// because the constructor is protected.
/// </summary>
internal class BinaryBuffer : ByteBuffer
{
    /// <summary>
    /// The inner buffer is stored as given, with no null check, so a null inner fails on the first
    /// forwarded call rather than here.
    /// </summary>
    protected BinaryBuffer (ByteBuffer inner)
    {
        this.Inner = inner;
    }

    /// <summary>
    /// The wrapped buffer that receives every call; being readonly, it stays the same for the
    /// wrapper's whole lifetime.
    /// </summary>
    protected readonly ByteBuffer Inner;

    public virtual byte[] ReadBytes (int pos, int count)
    {
        return Inner.ReadBytes(pos, count);
    }

    public virtual byte ReadByte (int pos)
    {
        return Inner.ReadByte(pos);
    }

    public virtual int ReadInt16 (int pos)
    {
        return Inner.ReadInt16(pos);
    }

    public virtual int ReadUnsignedByte (int pos)
    {
        return Inner.ReadUnsignedByte(pos);
    }

    public virtual int ReadInt32 (int pos)
    {
        return Inner.ReadInt32(pos);
    }

    public virtual long ReadInt64 (int pos)
    {
        return Inner.ReadInt64(pos);
    }

    /// <summary>
    /// SliceAt, ClearFrom, GetLength and GetBuffer are not virtual. Subclasses
    /// cannot override them, and calls through this type always reach Inner.
    /// </summary>
    public ByteBuffer SliceAt (int pos)
    {
        // The slice comes straight from Inner, so it is not wrapped in this type and any subclass
        // overrides do not apply to it.
        return Inner.SliceAt(pos);
    }

    public virtual string ReadString (int pos, int count)
    {
        return Inner.ReadString(pos, count);
    }

    public virtual string ReadEncodedString (int pos, int count, int kind)
    {
        return Inner.ReadEncodedString(pos, count, kind);
    }

    public virtual byte[] GetDbStringBytesAtPos (int pos, int count)
    {
        return Inner.GetDbStringBytesAtPos(pos, count);
    }

    public virtual string ReadText (int pos, int count)
    {
        return Inner.ReadText(pos, count);
    }

    public virtual string ReadAsciiText (int pos, int count)
    {
        return Inner.ReadAsciiText(pos, count);
    }

    public virtual char GetCharAtPos (int pos)
    {
        return Inner.GetCharAtPos(pos);
    }

    public virtual char[] GetCharsAtPos (int pos, int count)
    {
        return Inner.GetCharsAtPos(pos, count);
    }

    public void ClearFrom (int resetPos)
    {
        Inner.ClearFrom(resetPos);
    }

    public virtual void WriteBuffer (byte[] bytes, int pos)
    {
        Inner.WriteBuffer(bytes, pos);
    }

    /// <summary>
    /// This overload fills the caller's array instead of returning a new one; the arguments pass to
    /// Inner in the same order.
    /// </summary>
    public virtual void ReadBytes (byte[] buffer, int pos, int count)
    {
        Inner.ReadBytes(buffer, pos, count);
    }

    public virtual void WritePacketBytes (byte[] buffer, int pos, int count)
    {
        Inner.WritePacketBytes(buffer, pos, count);
    }

    public virtual void WriteUTF8StringAtPos (byte[] buffer, int pos, int count)
    {
        Inner.WriteUTF8StringAtPos(buffer, pos, count);
    }

    public virtual void WriteChars (char[] value, int pos, int count)
    {
        Inner.WriteChars(value, pos, count);
    }

    public virtual void WriteByte (int nr, int pos)
    {
        Inner.WriteByte(nr, pos);
    }

    public virtual void WriteInt16 (int nr, int pos)
    {
        Inner.WriteInt16(nr, pos);
    }

    public virtual void WriteInt32 (int nr, int pos)
    {
        Inner.WriteInt32(nr, pos);
    }

    public virtual void SetLengthAtPos (int nr, int pos)
    {
        Inner.SetLengthAtPos(nr, pos);
    }

    public virtual void WriteInteger64 (long nr, int pos)
    {
        Inner.WriteInteger64(nr, pos);
    }

    public virtual int WriteAscii (string value, int pos)
    {
        return Inner.WriteAscii(value, pos);
    }

    /// <summary>
    /// The extra lenPos goes to Inner untouched, and the count Inner returns is passed back as is.
    /// </summary>
    public virtual int WriteAscii (string value, int pos, int lenPos)
    {
        return Inner.WriteAscii(value, pos, lenPos);
    }

    public int GetLength ()
    {
        return Inner.GetLength();
    }

    public virtual int WriteUnicode (string value, int pos)
    {
        return Inner.WriteUnicode(value, pos);
    }

    public virtual void WriteBytes (byte[] bytes, int pos, int count)
    {
        Inner.WriteBytes(bytes, pos, count);
    }

    /// <summary>
    /// Returns the wrapped buffer itself, not this wrapper, so calls made on the result skip any
    /// overrides a subclass defines.
    /// </summary>
    public ByteBuffer GetBuffer ()
    {
        return Inner;
    }
}
