/*
 * Declares the packet buffer that connection code reads and writes: ConnectionOptions creates,
 * sends and receives packets as ByteBuffer values, and it sends with an explicit length. Members
 * cover integers from one to eight bytes, raw bytes, chars and several string forms, plus length,
 * clearing and slicing; byte order, encodings and bounds are left to each implementation.
 */
using Sellalor.MaxDb.Dbm;

/// <summary>
/// Packet buffer access. Several members take an explicit position, and the rest use an offset and
/// count into the caller's array.
/// </summary>
internal interface ByteBuffer
{
    void WriteBytes(byte[] buffer, int offset, int count);

    int ReadUnsignedByte(int position);

    int ReadInt32(int position);

    string ReadEncodedString(int position, int length, int kind);

    void WriteBuffer(byte[] buffer, int position);

    void ReadBytes(byte[] buffer, int offset, int count);

    void WritePacketBytes(byte[] buffer, int offset, int count);

    void WriteUTF8StringAtPos(byte[] buffer, int offset, int count);

    void WriteChars(char[] chars, int offset, int count);

    int WriteAscii(string value, int position);

    int WriteAscii(string value, int position, int length);

    int GetLength();

    void WriteInteger64(long value, int position);

    int WriteUnicode(string value, int position);

    byte[] ReadBytes(int position, int count);

    byte ReadByte(int position);

    int ReadInt16(int position);

    long ReadInt64(int position);

    /// <summary>
    /// Returns a ByteBuffer rather than raw bytes, so the result takes the same position-based
    /// reads and writes as this buffer.
    /// </summary>
    ByteBuffer SliceAt(int position);

    string ReadString(int position, int count);

    byte[] GetDbStringBytesAtPos(int position, int count);

    string ReadText(int position, int count);

    string ReadAsciiText(int position, int count);

    char GetCharAtPos(int position);

    char[] GetCharsAtPos(int position, int count);

    void ClearFrom(int position);

    void WriteByte(int value, int position);

    void WriteInt16(int value, int position);

    void WriteInt32(int value, int position);

    void SetLengthAtPos(int value, int position);
}
