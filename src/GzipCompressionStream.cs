/*
 * Gzip stream over another stream. A GZipCodecStream held in Core does the codec work, while this
 * class writes the gzip header and exposes file name, comment, modification time and checksum. On
 * a write while Core is in its undefined state and compressing, a header goes straight to the base
 * stream before data is passed to Core. After the first read, the file name and comment Core holds
 * are copied in. Disposing closes Core and records its checksum. Static helpers compress or
 * decompress whole strings or byte arrays in memory.
 */
using System;
using System.IO;
using System.Text;

internal sealed class GzipCompressionStream : System.IO.Stream, IDisposable
{
    public GzipCompressionStream(System.IO.Stream nextStream, CompressionMethod mode) : this(nextStream, mode, CompressionStrategy.Default, false)
    {

    }

    public GzipCompressionStream(System.IO.Stream nextStream, CompressionMethod mode, CompressionStrategy level) : this(nextStream, mode, level, false)
    {

    }

    public GzipCompressionStream(System.IO.Stream nextStream, CompressionMethod mode, bool leaveOpen) : this(nextStream, mode, CompressionStrategy.Default, leaveOpen)
    {

    }

    /// <summary>
    /// Every other constructor ends here; Core is created with the gzip header format, and
    /// leaveOpen is handed to it unchanged.
    /// </summary>
    public GzipCompressionStream(System.IO.Stream nextStream, CompressionMethod mode, CompressionStrategy level, bool leaveOpen)
    {
        Core = new GZipCodecStream(nextStream, mode, level, HeaderFormat.GZip, leaveOpen);
    }

    /// <summary>
    /// Reference point for the header's modification time, stored as whole seconds since this
    /// instant.
    /// </summary>
    internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Latin-1 gives one byte per character for the file name and comment in the header.
    /// </summary>
    internal static readonly Encoding TextEncoding = Encoding.GetEncoding("ISO-8859-1");
    /// <summary>
    /// If still null when the header is built, it is set to the current UTC time.
    /// </summary>
    public DateTime? ModifiedTime;
    /// <summary>
    /// Size of the header this class wrote, added to Core's output total when reporting Position
    /// while writing.
    /// </summary>
    private int headerLength;
    internal GZipCodecStream Core;
    private bool isDisposed;
    /// <summary>
    /// Set after the first Read, so the file name and comment are copied from Core only once.
    /// </summary>
    private bool isFilled;
    private string filename;
    private string comment;
    /// <summary>
    /// Captured from Core on dispose; zero until then.
    /// </summary>
    private int checksum;

    public string GetComment()
    {
        return this.comment;
    }

    public void SetComment(string comment)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        this.comment = comment;
    }

    public string GetFileName()
    {
        return this.filename;
    }

    /// <summary>
    /// Normalizes the name: forward slashes become backslashes, a trailing backslash is rejected,
    /// and a name that still has a backslash is passed to Path.GetFileName to drop its directory
    /// part.
    /// </summary>
    public void SetFileName(string name)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        this.filename = name;
        // Null clears the name, so the header gets no name field.
        if (this.filename == null)
        {
            return;
        }

        if (this.filename.IndexOf('/') != -1)
        {
            this.filename = this.filename.Replace('/', '\\');
        }

        if (this.filename.EndsWith("\\") == true)
        {
            throw new Exception(Resources.GetString(-1216001261));
        }

        if (this.filename.IndexOf('\\') != -1)
        {
            this.filename = Path.GetFileName(this.filename);
        }
    }

    public int GetChecksum()
    {
        return this.checksum;
    }

    public FlushKind GetFlushMode()
    {
        return Core.flushMode;
    }

    public void SetFlushMode(FlushKind flushMode)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        Core.flushMode = flushMode;
    }

    public int GetBufferSize()
    {
        return Core.bufferSize;
    }

    public void SetBufferSize(int size)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        // The size can change only before Core has allocated its buffer, and it must be at least
        // 1024 bytes.
        if (Core.buffer != null)
        {
            throw new AppException(Resources.GetString(-1216001293));
        }

        if (size < 1024)
        {
            throw new AppException(string.Format(Resources.GetString(-1216001382), size, 1024));
        }

        Core.bufferSize = size;
    }

    public long GetInputBytes()
    {
        return Core.zStream.TotalIn;
    }

    public long GetOutputBytes()
    {
        return Core.zStream.TotalOut;
    }

    /// <summary>
    /// Core is closed only on the disposing path, and its checksum is read after closing.
    /// isDisposed is set on both paths, and base.Dispose runs even if closing throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!isDisposed)
            {
                if (disposing && Core != null)
                {
                    Core.CloseStream();
                    checksum = Core.CurrentChecksum();
                }

                isDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    public override bool CanRead
    {
        get
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(Resources.GetString(-1216001168));
            }

            return Core.baseStream.CanRead;
        }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(Resources.GetString(-1216001168));
            }

            return Core.baseStream.CanWrite;
        }
    }

    public override void Flush()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        Core.Flush();
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            // While writing, Position counts compressed output plus this class's header; while
            // reading, it counts consumed input plus the header length Core parsed; otherwise it
            // is 0. For example, a 20-byte header and 100 compressed bytes give 120.
            if (Core.state == GZipCodecStream.StreamState.Writer)
            {
                return Core.zStream.TotalOut + headerLength;
            }

            if (Core.state == GZipCodecStream.StreamState.Reader)
            {
                return Core.zStream.TotalIn + Core.headerLength;
            }

            return 0;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        var read = Core.Read(buffer, offset, count);
        // Because the values pass through the setters, a name read from the stream is normalized
        // the same way as one set by the caller.
        if (isFilled == false)
        {
            isFilled = true;
            SetFileName(Core.fileName);
            SetComment(Core.comment);
        }
        return read;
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
        if (isDisposed)
        {
            throw new ObjectDisposedException(Resources.GetString(-1216001168));
        }

        // The header is written only while Core is undefined and compressing; a write in that
        // state on a decompressing stream throws.
        if (Core.state == GZipCodecStream.StreamState.Undefined)
        {
            if (Core.IsCompressing())
            {
                headerLength = this.CreateHeader();
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        Core.Write(buffer, offset, count);
    }

    private int CreateHeader()
    {
        // Each optional field takes its bytes plus one zero terminator; for example, the name
        // "a.txt" takes 6 bytes.
        var comment = GetComment() == null ? null : TextEncoding.GetBytes(GetComment());
        var name = GetFileName() == null ? null : TextEncoding.GetBytes(GetFileName());
        var commentLength = GetComment() == null ? 0 : comment.Length + 1;
        var nameLength = GetFileName() == null ? 0 : name.Length + 1;

        // Ten fixed bytes: two magic bytes, method 8 (deflate), the flags, four time bytes, extra
        // flags 0 and OS byte 0xff.
        var header = new byte[10 + commentLength + nameLength];
        int index = 0;

        header[index++] = 0x1f;
        header[index++] = 0x8b;
        header[index++] = 8;

        // Flag 16 marks a comment field and 8 a name field; each bit is toggled once from zero, so
        // XOR acts as OR here.
        byte flags = 0;
        if (GetComment() != null)
        {
            flags ^= 16;
        }
        if (GetFileName() != null)
        {
            flags ^= 8;
        }

        header[index++] = flags;

        if (ModifiedTime == null)
        {
            ModifiedTime = DateTime.UtcNow;
        }

        // Whole seconds since the epoch, cast to int and written in the machine's byte order by
        // BitConverter. For example, 100 seconds after the epoch gives 64 00 00 00 on a
        // little-endian machine.
        Array.Copy(BitConverter.GetBytes((int)((ModifiedTime.Value - UnixEpoch).TotalSeconds)), 0, header, index, 4);
        index += 4;
        header[index++] = 0;
        header[index++] = 0xff;

        // The name is written before the comment, each ending with a zero byte.
        if (nameLength != 0) {
            Array.Copy(name, 0, header, index, nameLength - 1);
            index += nameLength - 1;
            header[index++] = 0;
        }

        if (commentLength != 0) {
            Array.Copy(comment, 0, header, index, commentLength - 1);
            index += commentLength - 1;
            header[index++] = 0;
        }

        // Written to the base stream directly, bypassing Core, so the header is not compressed and
        // is not part of Core's totals.
        Core.baseStream.Write(header, 0, header.Length);
        return header.Length;
    }

    public static byte[] CompressString(string inputString)
    {
        using(var memoryStream = new MemoryStream())
        {
            // Finishing the gzip data is left to WriteAllTextToStream; ToArray then copies
            // whatever the memory stream holds.
            System.IO.Stream stream = new GzipCompressionStream(memoryStream, CompressionMethod.Compress, CompressionStrategy.BestCompression);
            GZipCodecStream.WriteAllTextToStream(inputString, stream);

            return memoryStream.ToArray();
        }
    }

    public static byte[] CompressBytes(byte[] inputBytes)
    {
        using(var memoryStream = new MemoryStream())
        {
            System.IO.Stream stream = new GzipCompressionStream(memoryStream, CompressionMethod.Compress, CompressionStrategy.BestCompression);
            GZipCodecStream.WriteAllBytesToStream(inputBytes, stream);

            return memoryStream.ToArray();
        }
    }

    public static string DecompressText(byte[] inputBytes)
    {
        using(var memoryStream = new MemoryStream(inputBytes))
        {
            System.IO.Stream stream = new GzipCompressionStream(memoryStream, CompressionMethod.Decompress);
            // Both the raw bytes and the decompressing stream go to ReadAllText; the memory stream
            // is disposed after it returns.
            return GZipCodecStream.ReadAllText(inputBytes, stream);
        }
    }

    public static byte[] DecompressBytes(byte[] inputBytes)
    {
        using(var memoryStream = new MemoryStream(inputBytes))
        {
            System.IO.Stream stream = new GzipCompressionStream(memoryStream, CompressionMethod.Decompress);
            return GZipCodecStream.ReadAllBytes(inputBytes, stream);
        }
    }
}
