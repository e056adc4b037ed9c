/*
 * Builds a connect request. The constructor fills a fixed 40-byte header at offsets 0 to 39, then
 * appends variable-length records from offset 40. Each record is a length byte counting the whole
 * record, a key byte and the value. Callers may add flag records with WriteFlag and must call
 * Finish last, because Finish stores the final length at offset 2.
 */
using System.Diagnostics;

using Sellalor.MaxDb.Dbm;

internal sealed class ConnectPacket : BufferBase
{
    /// <summary>
    /// Offset where the next record is written; every writer advances it by the size of the record
    /// it wrote.
    /// </summary>
    private int position;

    public ConnectPacket(byte[] data, string name, ConnectionInfo connection, int port, ServiceType type)
        : base(data, 24)
    {
        position = 40;
        this.WriteByte(0, 0);
        this.WriteByte(1, 1);
        // Placeholder length; Finish later overwrites offset 2 with the real total.
        this.WriteInt16(8236, 2);
        this.WriteByte((int)type, 4);
        this.WriteByte(13, 5);
        this.WriteByte(0, 6);
        this.WriteByte(0, 7);
        this.WriteInt32(connection.GetPatchLevel(), 8);
        this.WriteInt32(connection.GetMinorVersion(), 12);
        this.WriteInt32(connection.GetProtocolVersion(), 16);
        this.WriteInt32(connection.GetBuildNumber(), 20);
        string text = name;
        // Names over 8 characters are cut to their first six plus "/1", so "ABCDEFGHIJ" becomes
        // "ABCDEF/1", which fills the 8-byte field exactly; the full name still goes out in the
        // key 88 record.
        if (name.Length > 8)
        {
            text = name.Substring(0, 6) + "/1";
        }
        this.WriteAscii(text, 24, 8);
        this.WriteAscii("00000000", 32, 8);
        this.WriteNumber(Process.GetCurrentProcess().Id, 73);
        this.WriteShort(port, 80);
        this.WriteOption(114);
        this.WriteString(88, name);
    }

    public void WriteFlag(bool flag, int key)
    {
        int value = flag ? 1 : 0;
        this.WriteByte(3, this.position);
        this.WriteByte(key, this.position + 1);
        this.WriteByte(value, this.position + 2);
        this.position += 3;
    }

    private void WriteNumber(int value, int key)
    {
        this.WriteString(value.ToString(), key);
    }

    public void WriteString(string value, int key)
    {
        // The length counts the length byte, the key byte, the text and a trailing zero, so "ab"
        // gives the 5 bytes 5, key, 'a', 'b', 0.
        int length = value.Length + 3;
        this.WriteByte(length, this.position);
        this.WriteByte(key, this.position + 1);
        this.WriteAscii(value, this.position + 2);
        this.WriteByte(0, this.position + length - 1);
        this.position += length;
    }

    private void WriteShort(int value, int key)
    {
        this.WriteByte(4, this.position);
        this.WriteByte(key, this.position + 1);
        // The value is stored high byte first, so port 1234 gives 4 and then 210.
        this.WriteByte(value / 256, this.position + 2);
        this.WriteByte(value % 256, this.position + 3);
        this.position += 4;
    }

    private void WriteOption(int key)
    {
        this.WriteByte(3, this.position);
        this.WriteByte(key, this.position + 1);
        this.WriteByte(1, this.position + 2);
        this.position += 3;
    }

    private void WriteString(int key, string value)
    {
        // Same layout as the public overload with the arguments swapped; the record size is the
        // text length plus 3.
        int length = 2 + value.Length;
        this.WriteByte(length + 1, this.position);
        this.WriteByte(key, this.position + 1);
        this.WriteAscii(value, this.position + 2);
        this.WriteByte(0, this.position + length);
        this.position += length + 1;
    }

    public int GetPosition()
    {
        return this.position;
    }

    public void Finish()
    {
        int length = this.GetPosition();
        // The reported length is never below the 40-byte header, since position is raised to 40
        // before it is written.
        if (length < 40)
        {
            this.position += 40 - length;
        }
        this.WriteInt16(this.position, 2);
    }
}
