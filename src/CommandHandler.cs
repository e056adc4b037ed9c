/*
 * Sends a DBM command over a socket connection when the session context asks for it and turns the
 * reply into the command's result; in every other case it passes the command to the wrapped
 * handler. HandleCommandAsync picks the route. SendCommandAsync prefixes, encodes, pads and sends
 * the text, then checks the reply header. ReadResponseAsync drains the rest of the reply through
 * ResponseReader, undoes any Deflate layers and fills command.Result. A reply that signals failure
 * is parsed into an exception, stored in Result.Exception and then thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Exceptions;

internal sealed class CommandHandler : IAsyncCommandWithContextHandler<DbmCommand>
{
    private readonly IAsyncCommandWithContextHandler<DbmCommand> inner;

    public CommandHandler(IAsyncCommandWithContextHandler<DbmCommand> inner)
    {
        this.inner = inner;
    }

    public async Task HandleCommandAsync(DbmCommand command, object context)
    {
        CommandSession session = context as CommandSession;
        // The inner handler receives the command with the original context when the context is
        // null or not a CommandSession, when the session is bypassed, or when its options are not
        // a socket connection.
        if (session != null && !session.IsBypassed() && session.GetOptions().IsSocketConnection())
            await this.SendCommandAsync(command, session).ConfigureAwait(false);
        else
            await this.inner.HandleCommandAsync(command, context).ConfigureAwait(false);
    }

    private async Task SendCommandAsync(DbmCommand command, CommandSession session)
    {
        string text = command.Command;
        ConnectionOptions options = session.GetOptions();
        // The prefix is joined before encoding, so the padded length below counts it too.
        text = options.GetCommandPrefix() + text;
        ByteBuffer request = options.CreatePacket();
        int length;
        if (options.IsAscii())
        {
            // Rounds up to a multiple of 8. For example, 13 characters give (13+7)/8*8 = 16, 16
            // stays 16 and empty text gives 0. SendPacketAsync receives this rounded value, not
            // the raw length.
            length = (text.Length + 8 - 1) / 8 * 8;
            request.WriteAscii(text, 0);
        }
        else
        {
            byte[] bytes;
            try
            {
                // Encoding type 0 selects one named encoding and any other value selects the
                // second. Encoding.GetEncoding throws ArgumentException for a name the platform
                // lacks, and that becomes a DbmException naming the encoding type.
                bytes = Encoding.GetEncoding(options.GetEncodingType() == 0 ? Resources.GetString(-1216002595) : Resources.GetString(-1216002738)).GetBytes(text);
            }
            catch (ArgumentException)
            {
                throw new DbmException(ErrorCode.DBM_READ_ERROR, Resources.GetString(-1216002328), Resources.GetString(-1216002611) + options.GetEncodingType());
            }
            length = (bytes.Length + 8 - 1) / 8 * 8;
            request.WriteBuffer(bytes, 0);
        }
        await options.SendPacketAsync(request, length).ConfigureAwait(false);
        ByteBuffer response = await options.ReceiveAsync().ConfigureAwait(false);
        // Only up to the first four bytes are examined. The body offset is just past the first
        // newline inside them; with no newline, IndexOf gives -1 and the offset becomes 0.
        string header = response.ReadString(0, Math.Min(4, response.GetLength()));
        if (header.StartsWith(Resources.GetString(-1216002669)))
            await this.ReadResponseAsync(command, session, response, header.IndexOf('\n') + 1).ConfigureAwait(false);
        else
        {
            // The parsed error is stored on the result before it is thrown, so code that catches
            // it and code that inspects the result see the same exception.
            command.Result.Exception = ErrorParser.ParseError(response);
            throw command.Result.Exception;
        }
    }

    private async Task ReadResponseAsync(DbmCommand command, CommandSession session, ByteBuffer response, int offset)
    {
        ResponseReader reader = new ResponseReader(session.GetOptions(), response, offset);
        // This is only a starting capacity: the smaller of the packet limit plus 320 and twice the
        // first packet's length. For example, a 1000-byte packet with a 65536 limit starts at
        // 2000, and the stream grows as needed.
        using (MemoryStream ms = new MemoryStream(Math.Min(session.GetOptions().GetMaxPacketSize() + 320, response.GetLength() * 2)))
        {
            // The parsing below reads inputStream, which is either ms itself or ms wrapped in
            // Deflate layers; the layers are built now but read only after ms is filled.
            Stream inputStream = ms;
            if (reader.GetResponseId() == Resources.GetString(-1216002662))
                inputStream = new DecompressStream(inputStream, CompressionMethod.Deflate);
            else if (reader.GetResponseId().StartsWith(Resources.GetString(-1216002662)))
            {
                try
                {
                    // The sixth character of the id gives how many Deflate layers to stack, and 0
                    // leaves ms unwrapped. A missing or non-digit character makes Substring or
                    // Convert throw, which becomes DbmException 40559.
                    for (int index = Convert.ToInt32(reader.GetResponseId().Substring(5, 1)); index > 0; --index)
                        inputStream = new DecompressStream(inputStream, CompressionMethod.Deflate);
                }
                catch (Exception ex)
                {
                    throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216002673) + reader.GetResponseId() + Resources.GetString(-1216002631) + ex.Message);
                }
            }
            else if (!reader.GetResponseId().Equals(Resources.GetString(-1216003498)))
                throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216002673) + reader.GetResponseId() + Resources.GetString(-1216003493));
            // The whole body is copied into ms first. The seek then puts ms back at its start so
            // the wrappers read from the beginning; after the copy, ms sits at its end.
            byte[] buffer = new byte[32768];
            try
            {
                int read;
                while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    ms.Write(buffer, 0, read);
                ms.Seek(0L, SeekOrigin.Begin);
            }
            catch (IOException ex)
            {
                // If ThrowIfFailed throws, its exception replaces the wrapped IOException; each
                // read below follows the same pattern.
                reader.ThrowIfFailed();
                throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003471) + ex.Message);
            }
            int byte1;
            int byte2;
            try
            {
                byte1 = inputStream.ReadByte();
                byte2 = inputStream.ReadByte();
            }
            catch (IOException ex)
            {
                reader.ThrowIfFailed();
                throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003471) + ex.Message);
            }
            // 79 and 75 are ASCII 'O' and 'K'. On this marker, the rest of the first line is
            // skipped up to byte 10 (newline) or the end of the stream.
            if (byte1 == 79 && byte2 == 75)
            {
                int nextByte;
                do
                {
                    try
                    {
                        nextByte = inputStream.ReadByte();
                    }
                    catch (IOException ex)
                    {
                        reader.ThrowIfFailed();
                        throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003471) + ex.Message);
                    }
                }
                while (nextByte != 10 && nextByte != -1);
                // A marker with nothing after its line leaves no payload, so both results are set
                // empty instead of staying unset.
                if (nextByte == -1)
                {
                    command.Result.Binary = new byte[0];
                    command.Result.Text = string.Empty;
                }
                else
                {
                    // Everything after the first line is the payload. It is kept raw in
                    // Result.Binary and decoded with the session's encoding into Result.Text.
                    using (MemoryStream bytes = new MemoryStream(ms.Capacity))
                    {
                        try
                        {
                            int count;
                            while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                                bytes.Write(buffer, 0, count);
                        }
                        catch (IOException ex)
                        {
                            reader.ThrowIfFailed();
                            throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003471) + ex.Message);
                        }
                        command.Result.Binary = bytes.ToArray();
                        try
                        {
                            Encoding encoding = Encoding.GetEncoding(session.GetOptions().GetEncodingType() == 0 ? Resources.GetString(-1216002595) : Resources.GetString(-1216002738));
                            command.Result.Text = encoding.GetString(command.Result.Binary);
                            return;
                        }
                        catch (ArgumentException)
                        {
                            throw new DbmException(ErrorCode.DBM_READ_ERROR, Resources.GetString(-1216002328), Resources.GetString(-1216002611) + session.GetOptions().GetEncodingType());
                        }
                    }
                }
            }
            else
            {
                // Without the marker, the body is error text. The two bytes already consumed are
                // written back first so the text is complete. ErrorParser then turns the text into
                // an exception, which is stored on the result and thrown.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    memoryStream.WriteByte((byte)byte1);
                    memoryStream.WriteByte((byte)byte2);
                    int count;
                    try
                    {
                        while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                            memoryStream.Write(buffer, 0, count);
                    }
                    catch (IOException ex)
                    {
                        reader.ThrowIfFailed();
                        throw new DbmException(40559, Resources.GetString(-1216002198), Resources.GetString(-1216003471) + ex.Message);
                    }
                    string encodingName = session.GetOptions().GetEncodingType() == 0 ? Resources.GetString(-1216002595) : Resources.GetString(-1216002738);
                    try
                    {
                        Encoding encoding = Encoding.GetEncoding(encodingName);
                        command.Result.Binary = memoryStream.ToArray();
                        command.Result.Text = encoding.GetString(command.Result.Binary);
                        command.Result.Exception = ErrorParser.ParseErrorText(command.Result.Text);
                        throw command.Result.Exception;
                    }
                    catch (ArgumentException)
                    {
                        throw new DbmException(ErrorCode.DBM_READ_ERROR, Resources.GetString(-1216002328), Resources.GetString(-1216002611) + encodingName);
                    }
                }
            }
        }
    }
}
