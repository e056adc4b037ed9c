using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

// The zlib reply path: DecompressStream over GZipCodecStream, ZStream, Inflater and SlidingWindow;
// Deflater and the gzip helpers for the way back.
public class ZlibTests
{
    // zlib data (RFC 1950) around another encoder's deflate data: header 78 9C, the blocks, Adler-32.
    // Mono's DeflateStream writes no stored blocks, so for NoCompression they are laid out here (RFC 1951, 3.2.4).
    private static byte[] Zlib(byte[] data, CompressionLevel level)
    {
        var ms = new MemoryStream();
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        if (level != CompressionLevel.NoCompression)
            using (var deflate = new DeflateStream(ms, level, true))
                deflate.Write(data, 0, data.Length);
        for (int at = 0; level == CompressionLevel.NoCompression && at < data.Length; at += 40000)
        {
            int n = Math.Min(40000, data.Length - at);
            ms.Write(new[] { (byte)(at + n == data.Length ? 1 : 0), (byte)n, (byte)(n >> 8), (byte)~n, (byte)(~n >> 8) }, 0, 5);
            ms.Write(data, at, n);
        }
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        ms.Write(new[] { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a }, 0, 4);
        return ms.ToArray();
    }

    // Words from a small vocabulary: repeats for back references, spread for a dynamic code.
    private static byte[] Text(int size)
    {
        var random = new Random(5);
        string[] words = { "OK\n", "volume", "log", "backup", "data", "state", "ONLINE", "page" };
        var text = new StringBuilder();
        while (text.Length < size)
            text.Append(words[random.Next(words.Length)]).Append(random.Next(1000)).Append(' ');
        return Encoding.ASCII.GetBytes(text.ToString(0, size));
    }

    // Hands out at most three bytes per Read, so the decoder stops and resumes inside blocks and codes.
    internal sealed class Trickle : MemoryStream
    {
        public Trickle(byte[] data) : base(data) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 3));
        }
    }

    private static byte[] ReadAll(Stream stream, int chunk = 7, MemoryStream output = null)
    {
        output = output ?? new MemoryStream();
        var buffer = new byte[chunk];
        int read;
        while ((read = stream.Read(buffer, 0, chunk)) > 0)
            output.Write(buffer, 0, read);
        return output.ToArray();
    }

    [Theory]
    [InlineData(CompressionLevel.NoCompression, 70000, 0)]
    [InlineData(CompressionLevel.Optimal, 60, 1)]
    [InlineData(CompressionLevel.Optimal, 100000, 2)]
    public void CompressedReplyReadsBackInSmallChunks(CompressionLevel level, int size, int blockType)
    {
        byte[] data = Text(size);
        byte[] zlib = Zlib(data, level);
        Assert.Equal(blockType, (zlib[2] >> 1) & 3);

        var stream = new DecompressStream(new Trickle(zlib), CompressionMethod.Deflate);

        Assert.Equal(data, ReadAll(stream));
        Assert.Equal(0, stream.Read(new byte[7], 0, 7));
    }

    [Fact]
    public void StackedLayersDecode()
    {
        byte[] data = Text(20000);
        byte[] twice = Zlib(Zlib(data, CompressionLevel.Optimal), CompressionLevel.Optimal);

        Stream stream = new DecompressStream(new Trickle(twice), CompressionMethod.Deflate);
        stream = new DecompressStream(stream, CompressionMethod.Deflate);

        Assert.Equal(data, ReadAll(stream, 4096));
    }

    // Header check, block type 3 and the Adler-32 trailer: each stops the read (the message is a hidden
    // string); a bad trailer only after every byte was handed out.
    [Theory]
    [InlineData(1, 0x01, 0)]
    [InlineData(2, 0x02, 0)]
    [InlineData(-1, 0x01, 3000)]
    public void CorruptDataIsReported(int index, int flip, int goodBytes)
    {
        byte[] data = Text(3000);
        byte[] zlib = Zlib(data, CompressionLevel.Optimal);
        zlib[index < 0 ? zlib.Length + index : index] ^= (byte)flip;
        var output = new MemoryStream();

        Assert.ThrowsAny<Exception>(() => ReadAll(new DecompressStream(new Trickle(zlib), CompressionMethod.Deflate), 1, output));

        Assert.Equal(new ArraySegment<byte>(data, 0, goodBytes), output.ToArray());
    }

    [Fact]
    public void DeflaterOutputReadsBack()
    {
        byte[] data = Text(150000);
        var zlib = new MemoryStream();
        var writer = new GZipCodecStream(zlib, CompressionMethod.Compress, CompressionStrategy.Default, HeaderFormat.Zlib, true);
        writer.Write(data, 0, data.Length);
        writer.CloseStream();

        Assert.Equal(data, ReadAll(new DecompressStream(new MemoryStream(zlib.ToArray()), CompressionMethod.Deflate), 5000));

        // gzip: the project's own helpers both ways, and another reader checks its CRC-32 and length.
        byte[] gzip = GzipCompressionStream.CompressBytes(data);
        Assert.Equal(data, GzipCompressionStream.DecompressBytes(gzip));
        Assert.Equal(data, ReadAll(new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress), 5000));
    }

    [Fact]
    public void GzipWithHeaderCrcReadsBackThroughAStreamThatDoesNotSeek()
    {
        byte[] data = Text(3000);
        byte[] gzip = GzipCompressionStream.CompressBytes(data);
        gzip[3] |= 2;
        var crc = new Checksum();
        crc.Update(gzip, 0, 10);
        byte[] withCrc = new byte[gzip.Length + 2];
        Array.Copy(gzip, withCrc, 10);
        Array.Copy(gzip, 10, withCrc, 12, gzip.Length - 10);
        withCrc[10] = (byte)crc.GetCrc32();
        withCrc[11] = (byte)(crc.GetCrc32() >> 8);

        var stream = new GZipCodecStream(new MemoryStream(withCrc), CompressionMethod.Decompress, CompressionStrategy.Default, HeaderFormat.GZip, false);

        Assert.False(stream.CanSeek);
        Assert.Equal(data, ReadAll(stream, 5000));
        Assert.Equal(data, GzipCompressionStream.DecompressBytes(withCrc));
    }
}
