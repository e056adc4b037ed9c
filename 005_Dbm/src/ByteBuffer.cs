using Sellalor.MaxDb.Dbm;

/// <summary>
/// Packet buffer access. Several members take an explicit position, and the rest use an offset and
/// count into the caller's array.
/// </summary>
internal interface ByteBuffer
{
    void WriteBytes(byte[] buffer, int offset, int count);

    int ReadInt(int position);

    int ReadLength(int position);

    string FormatMessage(int position, int length, int kind);

    void WriteBuffer(byte[] buffer, int position);

    void ReadBytes(byte[] buffer, int offset, int count);

    void ReadPacketBytes(byte[] buffer, int offset, int count);

    void CopyBytes(byte[] buffer, int offset, int count);

    void WriteChars(char[] chars, int offset, int count);

    int WriteString(string value, int position);

    int WriteStringRange(string value, int position, int length);

    int GetPendingCount();

    void WriteInteger64(long value, int position);

    int ReadString(string value, int position);
}
