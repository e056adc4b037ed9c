using System;
using System.IO;

/// <summary>
/// Reads deflate data in the zlib format (RFC 1950) from the stream under it and returns the bytes
/// it holds. CommandHandler stacks one per compression layer of a DBM reply.
/// </summary>
internal sealed class DecompressStream : Stream
{
    internal GZipCodecStream Core;

    /// <summary>
    /// method names how the data under it was compressed: the DBM server's replies are Deflate,
    /// which this reads; it never compresses.
    /// </summary>
    public DecompressStream(Stream stream, CompressionMethod method)
    {
        Core = new GZipCodecStream(stream, CompressionMethod.Decompress, CompressionStrategy.Default, HeaderFormat.Zlib, false);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return Core.Read(buffer, offset, count);
    }

    public override bool CanRead
    {
        get { return Core.CanRead; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override long Length
    {
        get { throw new NotSupportedException(); }
    }

    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override void Flush()
    {
        Core.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing)
            {
                Core.CloseStream();
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}
