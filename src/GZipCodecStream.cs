/*
 * Streams data through a ZStream codec in one direction, compressing or decompressing according to
 * the mode, with optional zlib or gzip wrapping. The first Read or Write fixes the stream as
 * reader or writer, and calling the other afterwards throws. Writes push the caller's data through
 * the codec into the base stream via a shared working buffer. Reads stage base-stream data in that
 * buffer and let the codec fill the caller's array. For gzip, a Checksum tracks the uncompressed
 * bytes: a decompressing reader parses the header on its first read and checks the trailer on
 * close, while a compressing writer appends the trailer on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal sealed partial class GZipCodecStream : Stream
{
    protected internal ZStream zStream;
    protected internal FlushKind flushMode;
    protected internal HeaderFormat wrapperFormat;
    protected internal CompressionMethod compressionMode;
    protected internal CompressionStrategy compressionLevel;
    protected internal bool leaveOpen;
    protected internal byte[] buffer;
    protected internal Stream baseStream;
    protected internal PresetDictionary presetDictionary;
    /// <summary>
    /// Created only for gzip wrapping and null otherwise, so each use either checks for null or
    /// sits on a gzip-only path.
    /// </summary>
    private Checksum crc;
    protected internal string fileName;
    protected internal string comment;
    protected internal DateTime modificationTime;
    protected internal int headerLength;
    private bool endOfInput;
    /// <summary>
    /// Undefined until the first Read or Write, which sets Reader or Writer for the rest of the
    /// stream's life.
    /// </summary>
    protected internal StreamState state = StreamState.Undefined;
    /// <summary>
    /// Size of the working buffer, which GetWorkingBuffer allocates on first use and then reuses
    /// for every pass.
    /// </summary>
    protected internal int bufferSize = 16384;
    /// <summary>
    /// Reused one-byte buffer for reading zero-terminated header strings a byte at a time.
    /// </summary>
    protected internal byte[] singleByte = new byte[1];

    public GZipCodecStream(Stream stream, CompressionMethod mode, CompressionStrategy level, HeaderFormat format, bool leaveOpen)
      : base()
    {
      flushMode = FlushKind.None;
      baseStream = stream;
      this.leaveOpen = leaveOpen;
      compressionMode = mode;
      wrapperFormat = format;
      compressionLevel = level;
      if (format == HeaderFormat.GZip)
        crc = new Checksum();
    }

    internal int CurrentChecksum()
    {
      if (crc == null)
        return 0;
      else
        return crc.GetCrc32();
    }

    protected internal bool IsCompressing()
    {
      return compressionMode == CompressionMethod.Compress;
    }

    /// <summary>
    /// Creates the codec lazily, so presetDictionary can be assigned after construction. Only zlib
    /// wrapping asks the codec for its own header; gzip framing is read and written by this class.
    /// </summary>
    private ZStream GetZStream()
    {
      if (zStream == null)
      {
        bool wantZlibHeader = wrapperFormat == HeaderFormat.Zlib;
        zStream = new ZStream();
        if (compressionMode == CompressionMethod.Decompress)
          zStream.InitializeWithWrap(wantZlibHeader);
        else
        {
          zStream.Dictionary = presetDictionary;
          zStream.InitializeWithStrategyAndWrap(compressionLevel, wantZlibHeader);
        }
      }
      return zStream;
    }

    private byte[] GetWorkingBuffer()
    {
      if (buffer == null)
        buffer = new byte[bufferSize];
      return buffer;
    }

    public override void Write(byte[] array, int offset, int count)
    {
      // The checksum covers the caller's bytes as given, which is the uncompressed data when
      // compressing, and is updated before the state check.
      if (crc != null)
        crc.Update(array, offset, count);
      if (state == StreamState.Undefined)
        state = StreamState.Writer;
      else if (state != StreamState.Writer)
        throw new AppException(Resources.GetString(-1216001624));
      if (count == 0)
        return;
      // Points the codec at the caller's array without copying, with offset and count marking the
      // input range.
      GetZStream().InputBuffer = array;
      zStream.InputOffset = offset;
      zStream.AvailableIn = count;
      bool done = false;
      do
      {
        zStream.OutputBuffer = GetWorkingBuffer();
        zStream.OutputOffset = 0;
        zStream.AvailableOut = buffer.Length;
        // Any result code other than 0 or 1 is treated as an error and reported with the codec's
        // message.
        int result = IsCompressing() ? zStream.Deflate(flushMode) : zStream.InflateWith(flushMode);
        if (result != 0 && result != 1)
          throw new AppException((IsCompressing() ? Resources.GetString(-1215998339) : Resources.GetString(-1215998390)) + Resources.GetString(-1215998364) + zStream.Message);
        baseStream.Write(buffer, 0, buffer.Length - zStream.AvailableOut);
        // The loop ends once all input is consumed and the last pass left free room in the output
        // buffer, meaning the codec had nothing more to emit. When decompressing gzip, it instead
        // stops with exactly 8 bytes unconsumed, the size of the gzip trailer (CRC-32 and length).
        done = zStream.AvailableIn == 0 && zStream.AvailableOut != 0;
        if (wrapperFormat == HeaderFormat.GZip && !IsCompressing())
          done = zStream.AvailableIn == 8 && zStream.AvailableOut != 0;
      }
      while (!done);
    }

    private void Finish()
    {
      if (zStream == null)
        return;
      if (state == StreamState.Writer)
      {
        bool done = false;
        do
        {
          zStream.OutputBuffer = GetWorkingBuffer();
          zStream.OutputOffset = 0;
          zStream.AvailableOut = buffer.Length;
          // Calls the codec with Finish until it stops filling the whole buffer, writing out only
          // non-empty output.
          int result = IsCompressing() ? zStream.Deflate(FlushKind.Finish) : zStream.InflateWith(FlushKind.Finish);
          if (result != 1 && result != 0)
          {
            string operation = (IsCompressing() ? Resources.GetString(-1215998339) : Resources.GetString(-1215998390)) + Resources.GetString(-1215998444);
            if (zStream.Message == null)
              throw new AppException(string.Format(Resources.GetString(-1215998438), operation, result));
            else
              throw new AppException(operation + Resources.GetString(-1215998416) + zStream.Message);
          }
          if (buffer.Length - zStream.AvailableOut > 0)
            baseStream.Write(buffer, 0, buffer.Length - zStream.AvailableOut);
          done = zStream.AvailableIn == 0 && zStream.AvailableOut != 0;
          if (wrapperFormat == HeaderFormat.GZip && !IsCompressing())
            done = zStream.AvailableIn == 8 && zStream.AvailableOut != 0;
        }
        while (!done);
        Flush();
        // Writes the gzip trailer with BitConverter, which follows host byte order: the CRC-32 of
        // the uncompressed data, then its length modulo 2^32. Example: 5,000,000,000 bytes are
        // written as 705,032,704.
        if (wrapperFormat == HeaderFormat.GZip)
        {
          if (IsCompressing())
          {
            int crcValue = crc.GetCrc32();
            baseStream.Write(BitConverter.GetBytes(crcValue), 0, 4);
            int totalLength = (int)(crc.GetTotalBytes() & uint.MaxValue);
            baseStream.Write(BitConverter.GetBytes(totalLength), 0, 4);
          }
          else
            throw new AppException(Resources.GetString(-1215998405));
        }
      }
      else if (state == StreamState.Reader && wrapperFormat == HeaderFormat.GZip)
      {
        if (!IsCompressing())
        {
          // A reader that produced no output has no trailer to check.
          if (zStream.TotalOut == 0L)
            return;
          byte[] trailer = new byte[8];
          // Part of the trailer may still be in the base stream. Example: 3 trailer bytes left in
          // the working buffer are copied, then 5 more are read; a shorter read throws with the
          // number of bytes actually found.
          if (zStream.AvailableIn < 8)
          {
            Array.Copy(zStream.InputBuffer, zStream.InputOffset, trailer, 0, zStream.AvailableIn);
            int missing = 8 - zStream.AvailableIn;
            int read = baseStream.Read(trailer, zStream.AvailableIn, missing);
            if (missing != read)
              throw new AppException(string.Format(Resources.GetString(-1215998220), zStream.AvailableIn + read));
          }
          else
            Array.Copy(zStream.InputBuffer, zStream.InputOffset, trailer, 0, trailer.Length);
          int expectedCrc = BitConverter.ToInt32(trailer, 0);
          int actualCrc = crc.GetCrc32();
          int expectedLength = BitConverter.ToInt32(trailer, 4);
          // The length is compared modulo 2^32, matching the width of the trailer field.
          int actualLength = (int)(zStream.TotalOut & uint.MaxValue);
          if (actualCrc != expectedCrc)
            throw new AppException(string.Format(Resources.GetString(-1215998285), actualCrc, expectedCrc));
          if (actualLength != expectedLength)
            throw new AppException(string.Format(Resources.GetString(-1215998081), actualLength, expectedLength));
        }
        else
          throw new AppException(Resources.GetString(-1215998158));
      }
    }

    private void EndCodec()
    {
      if (GetZStream() == null)
        return;
      if (IsCompressing())
        zStream.EndDeflate();
      else
        zStream.EndInflate();
      // Dropping the codec means a later GetZStream call would build and initialise a new one.
      zStream = null;
    }

    public void CloseStream()
    {
      if (baseStream == null)
        return;
      // The finally block ends the codec and releases the base stream even when Finish throws over
      // a bad trailer. Setting baseStream to null makes a second CloseStream return at once.
      try
      {
        Finish();
      }
      finally
      {
        EndCodec();
        if (!leaveOpen)
          baseStream.Dispose();
        baseStream = null;
      }
    }

    public override void Flush()
    {
      baseStream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      baseStream.SetLength(value);
    }

    private string ReadZeroTerminatedString()
    {
      var bytes = new List<byte>();
      bool terminated = false;
      do
      {
        // Running out of data before the zero byte throws, and the terminator itself is not kept.
        if (baseStream.Read(singleByte, 0, 1) != 1)
          throw new AppException(Resources.GetString(-1215998003));
        if (singleByte[0] == 0)
          terminated = true;
        else
          bytes.Add(singleByte[0]);
      }
      while (!terminated);
      byte[] array = bytes.ToArray();
      return GzipCompressionStream.TextEncoding.GetString(array, 0, array.Length);
    }

    private int ReadGzipHeader()
    {
      byte[] header = new byte[10];
      int totalRead = 0;
      // An empty base stream yields 0, which Read treats as end of data. Any other short read of
      // the fixed 10-byte header throws.
      int read = baseStream.Read(header, 0, header.Length);
      if (read == 0)
        return 0;
      if (read != 10)
        throw new AppException(Resources.GetString(-1215998057));
      // Bytes 31 and 139 are the gzip magic and 8 is the deflate method. Bytes 4 to 7 hold the
      // modification time as seconds added to GzipCompressionStream.UnixEpoch.
      if (header[0] != 31 || header[1] != 139 || header[2] != 8)
        throw new AppException(Resources.GetString(-1215998028));
      int seconds = BitConverter.ToInt32(header, 4);
      modificationTime = GzipCompressionStream.UnixEpoch.AddSeconds(seconds);
      totalRead += read;
      if ((header[3] & 4) == 4)
      {
        // Reading the 2-byte extra length into header overwrites only header[0] and header[1], so
        // the flag byte header[3] stays valid for the later checks. The length is little-endian:
        // bytes 10 and 1 give 10 + 256 = 266.
        read = baseStream.Read(header, 0, 2);
        totalRead += read;
        int extraLength = header[0] + header[1] * 256;
        byte[] extra = new byte[extraLength];
        read = baseStream.Read(extra, 0, extra.Length);
        if (read != extraLength)
          throw new AppException(Resources.GetString(-1215998035));
        totalRead += read;
      }
      // File name and comment bytes are not added to totalRead, so the returned count covers the
      // fixed header, the extra field and the header CRC only.
      if ((header[3] & 8) == 8)
        fileName = ReadZeroTerminatedString();
      if ((header[3] & 16) == 16)
        comment = ReadZeroTerminatedString();
      // Flag 2: a two-byte header CRC, which is skipped.
      if ((header[3] & 2) == 2)
        totalRead += baseStream.Read(header, 0, 2);
      return totalRead;
    }

    public override int Read(byte[] array, int offset, int count)
    {
      if (state == StreamState.Undefined)
      {
        if (!baseStream.CanRead)
          throw new AppException(Resources.GetString(-1215998849));
        state = StreamState.Reader;
        // Input starts empty, so the first pass of the loop below refills the working buffer from
        // the base stream.
        GetZStream().AvailableIn = 0;
        if (wrapperFormat == HeaderFormat.GZip)
        {
          headerLength = ReadGzipHeader();
          if (headerLength == 0)
            return 0;
        }
      }
      if (state != StreamState.Reader)
        throw new AppException(Resources.GetString(-1215998951));
      if (count == 0)
        return 0;
      // A compressing reader whose input has run out returns 0 on every later call.
      if (endOfInput && IsCompressing())
        return 0;
      if (array == null)
        throw new ArgumentNullException(Resources.GetString(-1215998920));
      if (count < 0)
        throw new ArgumentOutOfRangeException(Resources.GetString(-1215998931));
      if (offset < array.GetLowerBound(0))
        throw new ArgumentOutOfRangeException(Resources.GetString(-1215998762));
      if (offset + count > array.GetLength(0))
        throw new ArgumentOutOfRangeException(Resources.GetString(-1215998757));
      int result = 0;
      zStream.OutputBuffer = array;
      zStream.OutputOffset = offset;
      zStream.AvailableOut = count;
      // Output goes straight into the caller's array. Base-stream data is staged in the shared
      // working buffer, and any unconsumed tail carries over to the next call through the codec's
      // input offset and count.
      zStream.InputBuffer = GetWorkingBuffer();
      // The loop condition reduces to: output room left, base stream not exhausted and a last
      // result of 0. So it stops on result 1, on a full output array or at end of input.
      do
      {
        if (zStream.AvailableIn == 0 && !endOfInput)
        {
          zStream.InputOffset = 0;
          zStream.AvailableIn = baseStream.Read(buffer, 0, buffer.Length);
          if (zStream.AvailableIn == 0)
            endOfInput = true;
        }
        result = IsCompressing() ? zStream.Deflate(flushMode) : zStream.InflateWith(flushMode);
        // Result -5 after the base stream is exhausted ends the call with 0.
        if (endOfInput && result == -5)
          return 0;
        if (result != 0 && result != 1)
          throw new AppException(string.Format(Resources.GetString(-1215998772), (IsCompressing() ? Resources.GetString(-1215998339) : Resources.GetString(-1215998390)), result, zStream.Message));
      }
      while ((!endOfInput && result != 1 || zStream.AvailableOut != count) && zStream.AvailableOut > 0 && (!endOfInput && result == 0));
      if (zStream.AvailableOut > 0)
      {
        // A compressing reader whose input ran out finishes the deflate stream, flushing the
        // remaining output into the caller's array.
        if (endOfInput && IsCompressing())
        {
          result = zStream.Deflate(FlushKind.Finish);
          if (result != 0 && result != 1)
            throw new AppException(string.Format(Resources.GetString(-1215998743), result, zStream.Message));
        }
      }
      result = count - zStream.AvailableOut;
      // The checksum covers the bytes returned to the caller, which is the decompressed data when
      // inflating. Finish compares this with the gzip trailer.
      if (crc != null)
        crc.Update(array, offset, result);
      return result;
    }

    public override bool CanRead
    {
      get
      {
        return baseStream.CanRead;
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
        return baseStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        return baseStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// These helpers take ownership of the given stream and dispose it when done. Text is encoded
    /// as UTF-8.
    /// </summary>
    public static void WriteAllTextToStream(string text, Stream stream)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(text);
      using (stream)
      {
        stream.Write(bytes, 0, bytes.Length);
      }
    }

    public static void WriteAllBytesToStream(byte[] data, Stream stream)
    {
      using (stream)
      {
        stream.Write(data, 0, data.Length);
      }
    }

    /// <summary>
    /// Copies the stream into memory in 1,024-byte chunks until a read returns 0, disposes the
    /// input stream, then decodes the whole result as UTF-8. StreamReader honours a byte-order mark
    /// if one is present.
    /// </summary>
    public static string ReadAllText(byte[] data, Stream stream)
    {
      byte[] readBuffer = new byte[1024];
      MemoryStream output = new MemoryStream();
      try
      {
        using (stream)
        {
          int count;
          while ((count = stream.Read(readBuffer, 0, readBuffer.Length)) != 0)
            output.Write(readBuffer, 0, count);
        }
        output.Seek(0L, SeekOrigin.Begin);
        return new StreamReader(output, Encoding.UTF8).ReadToEnd();
      }
      finally
      {
        output.Dispose();
      }
    }

    /// <summary>
    /// Uses the same chunked copy as ReadAllText but returns the raw bytes, with the input stream
    /// disposed.
    /// </summary>
    public static byte[] ReadAllBytes(byte[] data, Stream stream)
    {
      byte[] readBuffer = new byte[1024];
      MemoryStream output = new MemoryStream();
      try
      {
        using (stream)
        {
          int count;
          while ((count = stream.Read(readBuffer, 0, readBuffer.Length)) != 0)
            output.Write(readBuffer, 0, count);
        }
        return output.ToArray();
      }
      finally
      {
        output.Dispose();
      }
    }
}
