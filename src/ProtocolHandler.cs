/*
 * Sends a DBM command's text over the session's connection and stores the reply on the command's
 * result. The text is written as ASCII or encoded with one of two encodings chosen by the
 * connection's encoding type. The send length is padded to a multiple of 8. When the reply
 * arrives, its leading characters decide between success and error.
 */
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Exceptions;
using System;
using System.Text;
using System.Threading.Tasks;

internal sealed class ProtocolHandler : IAsyncCommandWithContextHandler<DbmCommand>
{
    public ProtocolHandler()
      : base()
    {
    }

    public async Task HandleCommandAsync(DbmCommand command, object context)
    {
      string text = command.Command;
      ConnectionOptions options = ((CommandSession)context).GetOptions();
      ByteBuffer request = options.CreatePacket();
      int length;
      if (options.IsAscii())
      {
        // Rounds up to a multiple of 8: a 13-character command gives (13 + 7) / 8 * 8 = 16. Only
        // the length passed to the send is padded.
        length = (text.Length + 8 - 1) / 8 * 8;
        request.WriteAscii(text, 0);
      }
      else
      {
        string encodingName = options.GetEncodingType() == 0 ? Resources.GetString(-1216003327) : Resources.GetString(-1216002738);
        byte[] bytes;
        try
        {
          bytes = Encoding.GetEncoding(encodingName).GetBytes(text);
        }
        catch (ArgumentException)
        {
          // An encoding name the platform does not recognise surfaces as a DbmException naming
          // that encoding.
          throw new DbmException(ErrorCode.DBM_READ_ERROR, Resources.GetString(-1216002328), Resources.GetString(-1216002611) + encodingName);
        }
        length = (bytes.Length + 8 - 1) / 8 * 8;
        request.WriteBuffer(bytes, 0);
      }
      await options.SendPacketAsync(request, length).ConfigureAwait(false);
      ByteBuffer reply = await options.ReceiveAsync().ConfigureAwait(false);
      // At most the first 4 characters are read, so replies shorter than 4 are still handled.
      string header = reply.ReadString(0, Math.Min(4, reply.GetLength()));
      if (header.StartsWith(Resources.GetString(-1216002669)))
      {
        // If no newline appears within those 4 characters, IndexOf gives -1 and start becomes 0,
        // so the whole reply is taken. Both the decoded text and the raw bytes of the same range
        // are kept.
        int start = header.IndexOf('\n') + 1;
        command.Result.Text = reply.ReadEncodedString(start, reply.GetLength() - start, options.GetEncodingType());
        command.Result.Binary = reply.ReadBytes(start, reply.GetLength() - start);
      }
      else
      {
        // The parsed error is stored on the result before it is thrown, so a caller catching it
        // can still read it there.
        command.Result.Exception = ErrorParser.ParseError(reply);
        throw command.Result.Exception;
      }
    }
}
