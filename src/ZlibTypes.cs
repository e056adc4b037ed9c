/// <summary>
/// Direction of a codec. GZipCodecStream and the compression streams take Compress or Decompress;
/// ZStream's constructor takes Deflate or Inflate.
/// </summary>
internal enum CompressionMethod
{
    Compress,
    Decompress,
    Deflate,
    Inflate
}

internal enum CompressionStrategy
{
    Default,
    BestCompression
}

/// <summary>
/// None lets the codec keep what it has not finished; Finish ends the stream.
/// </summary>
internal enum FlushKind
{
    None,
    Finish
}

/// <summary>
/// Zlib wraps the deflate data in the RFC 1950 header and Adler-32 trailer. GZip and Raw hand the
/// codec bare deflate data; for GZip, GZipCodecStream reads and writes the gzip header and trailer.
/// </summary>
internal enum HeaderFormat
{
    Zlib,
    GZip,
    Raw
}

/// <summary>
/// Steps of Inflater: the two header bytes, the four bytes of a dictionary id, the blocks, and the
/// four bytes of the Adler-32 trailer.
/// </summary>
internal enum InflateState
{
    Method,
    Flag,
    Dict4,
    Dict3,
    Dict2,
    Dict1,
    Dict0,
    Blocks,
    Check4,
    Check3,
    Check2,
    Check1,
    Done,
    Bad
}

/// <summary>
/// A dictionary the compressor announces in the zlib header (RFC 1950, FDICT) before its first
/// output. The reader must then supply the same bytes through ZStream.SetDictionary.
/// </summary>
internal sealed class PresetDictionary
{
    internal byte[] Bytes;
}

internal sealed partial class GZipCodecStream
{
    /// <summary>
    /// The first Read or Write fixes the stream as a reader or a writer.
    /// </summary>
    protected internal enum StreamState
    {
        Undefined,
        Reader,
        Writer
    }
}
