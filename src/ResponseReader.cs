/*
 * Parses a text-headed response chunk and serves its payload as bytes, fetching further chunks
 * from the connection when needed. The header has four newline-terminated lines: a name, a decimal
 * payload length, an identifier returned by GetResponseId, and a marker that sets m_moreData.
 * ReadAsync drains m_buffer; when it runs out and m_moreData is false, ReadFromConnectionAsync
 * requests the next chunk by name and ProcessStreamHeader replaces the buffer. Failures surface as
 * IOException, with the cause kept for ThrowIfFailed.
 */
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Exceptions;
using System;
using System.IO;

internal sealed class ResponseReader
{
    private readonly ConnectionOptions m_dbmConnection;
    /// <summary>
    /// Payload bytes of the current chunk; m_offset is the next unread position and is reset to 0
    /// whenever a new chunk is parsed.
    /// </summary>
    private byte[] m_buffer;
    private int m_offset;
    private string m_encoding;
    /// <summary>
    /// True when the header marker differs from the resource string; while true, reads never fetch
    /// another chunk and a drained buffer yields -1.
    /// </summary>
    private bool m_moreData;
    private DbmException m_dbmException;
    private RteException m_rteException;
    private string m_name;

    public ResponseReader(
        ConnectionOptions dbmConnection, ByteBuffer buffer, int offset
    )
    {
        m_dbmConnection = dbmConnection;
        ProcessStreamHeader(buffer, offset);
    }


    private void ProcessStreamHeader(
        ByteBuffer buffer, int offset
    )
    {
        // Only the first 320 characters are examined, so all four header lines must end within
        // that window or the header is rejected.
        string text = buffer.ReadString(offset, Math.Min(320, buffer.GetLength() - offset));
        int lineEnd = text.IndexOf('\n');
        if (lineEnd == -1)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003536));
        }
        m_name = text.Substring(0, lineEnd).Trim();
        int lineStart = lineEnd + 1;
        lineEnd = text.IndexOf('\n', lineStart);
        if (lineEnd == -1)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003536));
        }
        int payloadLength;
        try
        {
            payloadLength = Convert.ToInt32(text.Substring(lineStart, lineEnd - lineStart).Trim());
        }
        catch (FormatException)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003536));
        }
        lineStart = lineEnd + 1;
        lineEnd = text.IndexOf('\n', lineStart);
        if (lineEnd == -1)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003536));
        }
        m_encoding = text.Substring(lineStart, lineEnd - lineStart).Trim();
        lineStart = lineEnd + 1;
        lineEnd = text.IndexOf('\n', lineStart);
        if (lineEnd == -1)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003536));
        }
        string marker = text.Substring(lineStart, lineEnd - lineStart).Trim();
        m_moreData = marker != Resources.GetString(-1216003387);
        lineEnd++;
        // After the increment, lineEnd is the header length, so everything left in the buffer must be
        // exactly the declared payload length.
        int received = buffer.GetLength() - offset - lineEnd;
        if (received != payloadLength)
        {
            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003379) + received + Resources.GetString(-1216003336) + payloadLength + Resources.GetString(-1216003443));
        }
        m_buffer = buffer.ReadBytes(offset + lineEnd, payloadLength);
        m_offset = 0;
    }

    private async Task ReadFromConnectionAsync()
    {
        try
        {
            ByteBuffer request = m_dbmConnection.CreatePacket();
            string command = Resources.GetString(-1216003560) + m_name;
            // Rounds the packet length up to a multiple of 8; a 13-character command gives
            // (13+7)/8*8 = 16.
            int length = (command.Length + 8 - 1) / 8 * 8;
            request.WriteAscii(command, 0);
            await m_dbmConnection.SendPacketAsync(request, length).ConfigureAwait(continueOnCapturedContext: false);
            ByteBuffer response = await m_dbmConnection.ReceiveAsync().ConfigureAwait(continueOnCapturedContext: false);
            string text = response.ReadString(0, Math.Min(4, response.GetLength()));
            int offset;
            // A response starting with the expected prefix carries a new header after its first
            // line; if no newline appears in the first four characters, IndexOf yields -1 and
            // parsing starts at 0.
            if (text.StartsWith(Resources.GetString(-1216002669)))
            {
                offset = (text.IndexOf('\n') + 1);
                try
                {
                    ProcessStreamHeader(response, offset);
                    return;
                }
                catch (DbmException dbmException)
                {
                    m_dbmException = dbmException;
                    throw new IOException();
                }
            }
            // Any other response is treated as an error report.
            m_dbmException = ErrorParser.ParseError(response);
            throw new IOException();
        }
        catch (RteException rteException)
        {
            m_rteException = rteException;
            throw new IOException();
        }
    }

    public string GetResponseId()
    {
        return m_encoding;
    }

    public async Task<int> ReadAsync(byte[] destination, int destinationOffset, int remaining)
    {
        int result;
        // A positive request on a drained buffer with m_moreData set returns -1 instead of
        // copying; a request of zero or less returns 0.
        if (remaining > 0 && m_offset == m_buffer.Length && m_moreData)
        {
            result = -1;
        }
        else
        {
            int copied = 0;
            while (remaining > 0)
            {
                int available = m_buffer.Length - m_offset;
                if (available >= remaining)
                {
                    Buffer.BlockCopy(m_buffer, m_offset, destination, destinationOffset, remaining);
                    copied += remaining;
                    m_offset += remaining;
                    remaining = 0;
                    break;
                }
                Buffer.BlockCopy(m_buffer, m_offset, destination, destinationOffset, available);
                destinationOffset += available;
                copied += available;
                m_offset += available;
                // With m_moreData set, a short read returns what was copied rather than fetching.
                if (m_moreData)
                {
                    remaining = 0;
                    break;
                }
                remaining -= available;
                // On success the new chunk has replaced m_buffer and reset m_offset, so the loop
                // continues copying; on failure the IOException leaves ReadAsync with the cause
                // stored.
                await ReadFromConnectionAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            result = copied;
        }
        return result;
    }

    public void ThrowIfFailed()
    {
        // The DbmException is checked first, so it wins if both causes were recorded.
        if (m_dbmException != null)
        {
            throw m_dbmException;
        }
        if (m_rteException != null)
        {
            throw m_rteException;
        }
    }
}
