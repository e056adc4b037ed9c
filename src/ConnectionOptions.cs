/*
 * Declares a connection that can send and receive packets asynchronously as ByteBuffers and create
 * new packets. It also reports the transport type, the command prefix and encoding details, and
 * the maximum packet size.
 */
using System.Threading.Tasks;

using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Exceptions;

internal interface ConnectionOptions : IConnection
{
    Task SendPacketAsync(ByteBuffer buffer, int length);

    Task<ByteBuffer> ReceiveAsync();

    ByteBuffer CreatePacket();

    bool IsSocketConnection();

    string GetCommandPrefix();

    bool IsAscii();

    int GetEncodingType();

    int GetMaxPacketSize();
}
