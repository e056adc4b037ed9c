using System;

/// <summary>
/// The compressing side of ZStream in its plainest form: the input goes out in stored deflate
/// blocks (RFC 1951, 3.2.4), inside the zlib header and Adler-32 trailer (RFC 1950) unless
/// SetWrapHeader(false) asked for bare deflate data. Output waits in PendingBuffer (PendingLength
/// bytes from PendingOffset) until ZStream.CopyPendingOutput moves it to the caller.
/// </summary>
internal sealed class Deflater
{
    private const int MaxStoredBlock = 65535;

    internal byte[] PendingBuffer;

    internal int PendingOffset;

    internal int PendingLength;

    private ZStream stream;

    private bool wrap = true;

    private int windowBits;

    private bool headerWritten;

    private bool finished;

    private bool hasDictionary;

    private uint dictionaryId;

    internal void SetWrapHeader(bool wrap)
    {
        this.wrap = wrap;
    }

    /// <summary>
    /// True when the input's Adler-32 is kept for the zlib trailer.
    /// </summary>
    internal bool GetWrapHeader()
    {
        return wrap;
    }

    internal int Initialize(ZStream stream, CompressionStrategy strategy, int windowBits, PresetDictionary dictionary)
    {
        // The zlib header can declare windows of 2^8 to 2^15 bytes only.
        if (windowBits < 8 || windowBits > 15)
        {
            return -2;
        }
        this.stream = stream;
        this.windowBits = windowBits;
        PendingBuffer = new byte[MaxStoredBlock + 16];
        PendingOffset = PendingLength = 0;
        stream.TotalIn = stream.TotalOut = 0L;
        stream.Message = null;
        stream.Adler32 = 1u;
        return SetParameters(strategy, dictionary);
    }

    /// <summary>
    /// Stored blocks come out the same under every strategy; a dictionary is announced in the header
    /// if that is not written yet.
    /// </summary>
    internal int SetParameters(CompressionStrategy strategy, PresetDictionary dictionary)
    {
        return dictionary == null ? 0 : SetDictionary(dictionary.Bytes);
    }

    /// <summary>
    /// Returns -2 once the header is out or without the zlib wrapper, as there is then no place for
    /// the dictionary's id.
    /// </summary>
    internal int SetDictionary(byte[] dictionary)
    {
        if (!wrap || headerWritten)
        {
            return -2;
        }
        dictionaryId = ChecksumUtil.Adler32(1u, dictionary, 0, dictionary.Length);
        hasDictionary = true;
        return 0;
    }

    /// <summary>
    /// Moves input into stored blocks and pending output to the caller. Returns 1 once Finish has
    /// written the last block and trailer and all of it has been handed out, else 0.
    /// </summary>
    internal int Deflate(FlushKind flush)
    {
        if (!headerWritten)
        {
            headerWritten = true;
            if (wrap)
            {
                // Method 8 and the window size, then flags whose check bits make the two bytes,
                // read big-endian, a multiple of 31.
                int header = (((windowBits - 8) << 4) | 8) << 8;
                if (hasDictionary)
                {
                    header |= 0x20;
                }
                header += 31 - header % 31;
                PendingBuffer[PendingLength++] = (byte)(header >> 8);
                PendingBuffer[PendingLength++] = (byte)header;
                if (hasDictionary)
                {
                    PutBigEndian(dictionaryId);
                }
            }
        }
        while (true)
        {
            stream.CopyPendingOutput();
            if (PendingLength != 0)
            {
                return 0;
            }
            if (finished)
            {
                return 1;
            }
            if (stream.AvailableIn == 0 && flush != FlushKind.Finish)
            {
                return 0;
            }
            int length = Math.Min(stream.AvailableIn, MaxStoredBlock);
            bool last = flush == FlushKind.Finish && length == stream.AvailableIn;
            PendingBuffer[PendingLength++] = (byte)(last ? 1 : 0);
            PendingBuffer[PendingLength++] = (byte)length;
            PendingBuffer[PendingLength++] = (byte)(length >> 8);
            PendingBuffer[PendingLength++] = (byte)~length;
            PendingBuffer[PendingLength++] = (byte)(~length >> 8);
            PendingLength += stream.ReadInput(PendingBuffer, PendingLength, length);
            if (last)
            {
                if (wrap)
                {
                    PutBigEndian(stream.Adler32);
                }
                finished = true;
            }
        }
    }

    /// <summary>
    /// Ends the deflater: what is still pending is dropped and later calls produce nothing more.
    /// </summary>
    internal void End()
    {
        PendingBuffer = null;
        PendingOffset = PendingLength = 0;
        headerWritten = true;
        finished = true;
    }

    private void PutBigEndian(uint value)
    {
        PendingBuffer[PendingLength++] = (byte)(value >> 24);
        PendingBuffer[PendingLength++] = (byte)(value >> 16);
        PendingBuffer[PendingLength++] = (byte)(value >> 8);
        PendingBuffer[PendingLength++] = (byte)value;
    }
}
