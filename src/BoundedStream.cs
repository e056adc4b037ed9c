/*
 * Wraps another stream so that every byte read or written passes through a Checksum, and can cap
 * reads at a fixed number of bytes. The checksum is the only position counter. Read, Position and
 * GetBytesProcessed all ask it for its running total, so the read limit and the reported position
 * count writes as well as reads. Seeking and resizing are refused, while Length reports either the
 * limit or the inner stream's length.
 */
using System;
using System.IO;

internal sealed class BoundedStream : Stream, IDisposable
{
    internal Stream InnerStream;
    private Checksum crc;
    private bool leaveOpen;
    /// <summary>
    /// Sentinel for no limit. The public constructors that take a length reject negatives, so the
    /// sentinel only comes from the constructors without a length.
    /// </summary>
    private static readonly long UnboundedLength = -99L;
    private long maxLength;

    public BoundedStream(Stream stream)
      : this(true, BoundedStream.UnboundedLength, stream, null)
    {
    }

    public BoundedStream(Stream stream, bool leaveOpen)
      : this(leaveOpen, BoundedStream.UnboundedLength, stream, null)
    {
    }

    public BoundedStream(Stream stream, long length)
      : this(true, length, stream, null)
    {
      // The check runs after the private constructor has stored the stream and length, so a
      // negative length throws before the instance reaches the caller.
      if (length < 0L)
        throw new ArgumentException(Resources.GetString(-1216000842));
    }

    public BoundedStream(Stream stream, long length, bool leaveOpen)
      : this(leaveOpen, length, stream, null)
    {
      if (length < 0L)
        throw new ArgumentException(Resources.GetString(-1216000842));
    }

    public BoundedStream(Stream stream, long length, bool leaveOpen, Checksum checksum)
      : this(leaveOpen, length, stream, checksum)
    {
      if (length < 0L)
        throw new ArgumentException(Resources.GetString(-1216000842));
    }

    private BoundedStream(bool leaveOpen, long length, Stream stream, Checksum checksum)
      : base()
    {
      maxLength = BoundedStream.UnboundedLength;
      InnerStream = stream;
      // A checksum passed in by the caller is used as is, so any bytes it counted earlier already
      // count toward the limit and the position.
      crc = checksum ?? new Checksum();
      maxLength = length;
      this.leaveOpen = leaveOpen;
    }

    public long GetBytesProcessed()
    {
      return crc.GetTotalBytes();
    }

    public int GetChecksum()
    {
      return crc.GetCrc32();
    }

    public bool IsLeaveOpen()
    {
      return leaveOpen;
    }

    public void SetLeaveOpen(bool value)
    {
      leaveOpen = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      int toRead = count;
      long length;
      // Example: with a limit of 100, 90 bytes counted and a count of 20, remaining is 10, so at
      // most 10 bytes are requested. Once 100 are counted, every call returns 0 without touching
      // the inner stream.
      if (maxLength != BoundedStream.UnboundedLength)
      {
        if (crc.GetTotalBytes() >= maxLength)
          return 0;
        length = maxLength - crc.GetTotalBytes();
        if (length < count)
          toRead = (int)length;
      }
      int read = InnerStream.Read(buffer, offset, toRead);
      // Only the bytes actually returned are added to the checksum, so a short read advances the
      // count by just what arrived.
      if (read > 0)
        crc.Update(buffer, offset, read);
      return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (count > 0)
        crc.Update(buffer, offset, count);
      InnerStream.Write(buffer, offset, count);
    }

    public override bool CanRead
    {
      get
      {
        return InnerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return InnerStream.CanWrite;
      }
    }

    public override void Flush()
    {
      InnerStream.Flush();
    }

    public override long Length
    {
      get
      {
        // A bounded stream reports its limit, not the bytes left and not the inner stream's
        // length.
        if (maxLength == BoundedStream.UnboundedLength)
          return InnerStream.Length;
        else
          return maxLength;
      }
    }

    public override long Position
    {
      get
      {
        return crc.GetTotalBytes();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Runs the base Stream disposal first, then closes the inner stream only when leaveOpen is
    /// false. SetLeaveOpen can still change this up to that moment.
    /// </summary>
    void IDisposable.Dispose()
    {
      Dispose();
      if (leaveOpen)
        return;
      InnerStream.Dispose();
    }
}
