/// <summary>
/// The block decoder under Inflater (RFC 1951): stored, fixed Huffman and dynamic Huffman blocks,
/// with back references into a window of the last bytes written. It keeps its place between calls,
/// so input and output may come in any amounts. Input bytes are taken only when their bits are
/// needed, so after the last block the input stands at the byte after it (the zlib or gzip
/// trailer).
/// </summary>
internal sealed class SlidingWindow
{
    private enum Step
    {
        Header,
        StoredLength,
        StoredCopy,
        TableSizes,
        CodeLengthCodes,
        CodeLengths,
        Symbol,
        LengthExtra,
        Distance,
        DistanceExtra,
        Copy,
        End
    }

    /// <summary>
    /// A canonical Huffman code: how many codes there are of each length 1 to 15, and the symbols
    /// in code order (by length, then by symbol value).
    /// </summary>
    private sealed class HuffmanCode
    {
        internal readonly int[] Counts = new int[16];

        internal readonly int[] Symbols;

        internal readonly bool OverSubscribed;

        internal HuffmanCode(int[] lengths, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Counts[lengths[offset + i]]++;
            }
            Counts[0] = 0;
            int[] next = new int[16];
            int left = 1;
            for (int len = 1; len < 16; len++)
            {
                left = (left << 1) - Counts[len];
                OverSubscribed |= left < 0;
                next[len] = len == 1 ? 0 : next[len - 1] + Counts[len - 1];
            }
            Symbols = new int[next[15] + Counts[15]];
            for (int i = 0; i < count; i++)
            {
                int len = lengths[offset + i];
                if (len != 0)
                {
                    Symbols[next[len]++] = i;
                }
            }
        }
    }

    private static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

    private static readonly int[] LengthBase = new int[29];

    private static readonly int[] LengthBits = new int[29];

    private static readonly int[] DistanceBase = new int[30];

    private static readonly int[] DistanceBits = new int[30];

    private static readonly HuffmanCode FixedLiterals;

    private static readonly HuffmanCode FixedDistances;

    private readonly ZStream stream;

    /// <summary>
    /// Null for a stream without the zlib wrapper: then no Adler-32 is kept.
    /// </summary>
    private readonly Inflater checker;

    private byte[] window;

    private int position;

    /// <summary>
    /// How many bytes of history the window holds, the farthest a back reference may reach.
    /// </summary>
    private int filled;

    private uint adler = 1u;

    private uint bits;

    private int bitCount;

    private Step step;

    private bool lastBlock;

    private int storedLeft;

    private int literalCount;

    private int distanceCount;

    private int codeLengthCount;

    private int index;

    private int repeatSymbol = -1;

    private readonly int[] lengths = new int[286 + 30];

    private HuffmanCode literals;

    private HuffmanCode distances;

    private int copyLength;

    private int distance;

    static SlidingWindow()
    {
        // RFC 1951, 3.2.5: each base is the previous one plus the range of its extra bits. Length
        // codes 257-264 and distance codes 0-3 have no extra bits; after them the count grows by one
        // every four (lengths) or two (distances) codes. Code 285 is 258 without extra bits.
        LengthBase[0] = 3;
        for (int i = 0; i < 28; i++)
        {
            LengthBits[i] = i < 8 ? 0 : (i - 4) / 4;
            LengthBase[i + 1] = LengthBase[i] + (1 << LengthBits[i]);
        }
        LengthBase[28] = 258;
        DistanceBase[0] = 1;
        for (int i = 0; i < 30; i++)
        {
            DistanceBits[i] = i < 4 ? 0 : (i - 2) / 2;
            if (i < 29)
            {
                DistanceBase[i + 1] = DistanceBase[i] + (1 << DistanceBits[i]);
            }
        }
        // RFC 1951, 3.2.6: the fixed code lengths.
        int[] fixedLengths = new int[288 + 30];
        for (int i = 0; i < 288; i++)
        {
            fixedLengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
        }
        for (int i = 288; i < fixedLengths.Length; i++)
        {
            fixedLengths[i] = 5;
        }
        FixedLiterals = new HuffmanCode(fixedLengths, 0, 288);
        FixedDistances = new HuffmanCode(fixedLengths, 288, 30);
    }

    internal SlidingWindow(ZStream stream, Inflater checker, int windowSize)
    {
        this.stream = stream;
        this.checker = checker;
        window = new byte[windowSize];
    }

    /// <summary>
    /// Starts over at a block header with an empty window, and returns the Adler-32 of everything
    /// written since the last reset (the value the zlib trailer must hold).
    /// </summary>
    internal uint Reset()
    {
        uint check = adler;
        adler = 1u;
        if (checker != null)
        {
            stream.Adler32 = adler;
        }
        step = Step.Header;
        bits = 0;
        bitCount = 0;
        position = 0;
        filled = 0;
        repeatSymbol = -1;
        return check;
    }

    /// <summary>
    /// Decodes as far as input and output room allow. Returns 1 after the last block, -3 for bad
    /// data (with Stream.Message set), 0 once anything was read or written, else r unchanged.
    /// </summary>
    internal int Inflate(int r)
    {
        int start = stream.OutputOffset;
        long totalIn = stream.TotalIn;
        int result = Decode();
        int written = stream.OutputOffset - start;
        stream.TotalOut += written;
        if (checker != null && written > 0)
        {
            adler = ChecksumUtil.Adler32(adler, stream.OutputBuffer, start, written);
            stream.Adler32 = adler;
        }
        if (result == 0 && written == 0 && stream.TotalIn == totalIn)
        {
            return r;
        }
        return result;
    }

    /// <summary>
    /// Puts a preset dictionary into the window as history for back references.
    /// </summary>
    internal void SetDictionary(byte[] dictionary, int offset, int length)
    {
        for (int i = 0; i < length; i++)
        {
            Keep(dictionary[offset + i]);
        }
    }

    internal void Release()
    {
        window = null;
    }

    /// <summary>
    /// 1 when the decoder stands before the lengths of a stored block, where a flush marker's
    /// 00 00 FF FF begins; else 0.
    /// </summary>
    internal int SyncPoint()
    {
        return step == Step.StoredLength ? 1 : 0;
    }

    private int Decode()
    {
        while (true)
        {
            switch (step)
            {
                case Step.Header:
                    if (!Need(3))
                    {
                        return 0;
                    }
                    lastBlock = Take(1) == 1;
                    switch (Take(2))
                    {
                        case 0:
                            // Stored data starts at the next byte boundary.
                            Take(bitCount & 7);
                            step = Step.StoredLength;
                            break;
                        case 1:
                            literals = FixedLiterals;
                            distances = FixedDistances;
                            step = Step.Symbol;
                            break;
                        case 2:
                            step = Step.TableSizes;
                            break;
                        default:
                            return Fail("invalid block type");
                    }
                    break;
                case Step.StoredLength:
                    if (!Need(32))
                    {
                        return 0;
                    }
                    storedLeft = Take(16);
                    if (storedLeft != (~Take(16) & 0xFFFF))
                    {
                        return Fail("invalid stored block lengths");
                    }
                    step = Step.StoredCopy;
                    break;
                case Step.StoredCopy:
                    while (storedLeft > 0)
                    {
                        if (stream.AvailableIn == 0 || stream.AvailableOut == 0)
                        {
                            return 0;
                        }
                        Emit(stream.InputBuffer[stream.InputOffset++]);
                        stream.AvailableIn--;
                        stream.TotalIn++;
                        storedLeft--;
                    }
                    EndBlock();
                    break;
                case Step.TableSizes:
                    if (!Need(14))
                    {
                        return 0;
                    }
                    literalCount = Take(5) + 257;
                    distanceCount = Take(5) + 1;
                    codeLengthCount = Take(4) + 4;
                    if (literalCount > 286 || distanceCount > 30)
                    {
                        return Fail("too many length or distance symbols");
                    }
                    System.Array.Clear(lengths, 0, 19);
                    index = 0;
                    step = Step.CodeLengthCodes;
                    break;
                case Step.CodeLengthCodes:
                    while (index < codeLengthCount)
                    {
                        if (!Need(3))
                        {
                            return 0;
                        }
                        lengths[CodeLengthOrder[index++]] = Take(3);
                    }
                    literals = new HuffmanCode(lengths, 0, 19);
                    if (literals.OverSubscribed)
                    {
                        return Fail("invalid code lengths set");
                    }
                    index = 0;
                    step = Step.CodeLengths;
                    break;
                case Step.CodeLengths:
                    {
                        int result = ReadCodeLengths();
                        if (result != 1)
                        {
                            return result;
                        }
                        if (lengths[256] == 0)
                        {
                            return Fail("missing end-of-block code");
                        }
                        literals = new HuffmanCode(lengths, 0, literalCount);
                        distances = new HuffmanCode(lengths, literalCount, distanceCount);
                        if (literals.OverSubscribed || distances.OverSubscribed)
                        {
                            return Fail("invalid literal/length or distance code");
                        }
                        step = Step.Symbol;
                        break;
                    }
                case Step.Symbol:
                    {
                        if (stream.AvailableOut == 0)
                        {
                            return 0;
                        }
                        int symbol = ReadSymbol(literals);
                        if (symbol == -1)
                        {
                            return 0;
                        }
                        if (symbol < 0 || symbol > 285)
                        {
                            return Fail("invalid literal/length code");
                        }
                        if (symbol < 256)
                        {
                            Emit((byte)symbol);
                        }
                        else if (symbol == 256)
                        {
                            EndBlock();
                        }
                        else
                        {
                            index = symbol - 257;
                            step = Step.LengthExtra;
                        }
                        break;
                    }
                case Step.LengthExtra:
                    if (!Need(LengthBits[index]))
                    {
                        return 0;
                    }
                    copyLength = LengthBase[index] + Take(LengthBits[index]);
                    step = Step.Distance;
                    break;
                case Step.Distance:
                    {
                        int symbol = ReadSymbol(distances);
                        if (symbol == -1)
                        {
                            return 0;
                        }
                        if (symbol < 0 || symbol > 29)
                        {
                            return Fail("invalid distance code");
                        }
                        index = symbol;
                        step = Step.DistanceExtra;
                        break;
                    }
                case Step.DistanceExtra:
                    if (!Need(DistanceBits[index]))
                    {
                        return 0;
                    }
                    distance = DistanceBase[index] + Take(DistanceBits[index]);
                    if (distance > filled)
                    {
                        return Fail("invalid distance too far back");
                    }
                    step = Step.Copy;
                    break;
                case Step.Copy:
                    while (copyLength > 0)
                    {
                        if (stream.AvailableOut == 0)
                        {
                            return 0;
                        }
                        int from = position - distance;
                        Emit(window[from < 0 ? from + window.Length : from]);
                        copyLength--;
                    }
                    step = Step.Symbol;
                    break;
                default:
                    return 1;
            }
        }
    }

    /// <summary>
    /// Reads the code lengths of the literal/length and distance codes (RFC 1951, 3.2.7). Returns 1
    /// when all are read, 0 for more input, -3 for bad data.
    /// </summary>
    private int ReadCodeLengths()
    {
        int total = literalCount + distanceCount;
        while (index < total)
        {
            if (repeatSymbol < 0)
            {
                int symbol = ReadSymbol(literals);
                if (symbol == -1)
                {
                    return 0;
                }
                if (symbol < 0)
                {
                    return Fail("invalid code length code");
                }
                if (symbol < 16)
                {
                    lengths[index++] = symbol;
                    continue;
                }
                repeatSymbol = symbol;
            }
            // 16 repeats the previous length 3-6 times, 17 and 18 repeat zero 3-10 and 11-138 times.
            int extra = repeatSymbol == 16 ? 2 : repeatSymbol == 17 ? 3 : 7;
            if (!Need(extra))
            {
                return 0;
            }
            int count = Take(extra) + (repeatSymbol == 18 ? 11 : 3);
            int value = 0;
            if (repeatSymbol == 16)
            {
                if (index == 0)
                {
                    return Fail("repeat with no first length");
                }
                value = lengths[index - 1];
            }
            repeatSymbol = -1;
            if (index + count > total)
            {
                return Fail("too many code lengths");
            }
            while (count-- > 0)
            {
                lengths[index++] = value;
            }
        }
        return 1;
    }

    /// <summary>
    /// Reads one code bit by bit, the first bit being the code's highest. Returns the symbol, -1 when
    /// the input ends inside the code (its bits stay for the next call), or -2 when the bits form
    /// no code.
    /// </summary>
    private int ReadSymbol(HuffmanCode code)
    {
        int value = 0;
        int first = 0;
        int offset = 0;
        for (int len = 1; len < 16; len++)
        {
            if (!Need(len))
            {
                return -1;
            }
            value |= (int)(bits >> (len - 1)) & 1;
            int count = code.Counts[len];
            if (value - first < count)
            {
                Take(len);
                return code.Symbols[offset + value - first];
            }
            offset += count;
            first = (first + count) << 1;
            value <<= 1;
        }
        return -2;
    }

    /// <summary>
    /// Makes n bits available, taking input bytes only while fewer are held.
    /// </summary>
    private bool Need(int n)
    {
        while (bitCount < n)
        {
            if (stream.AvailableIn == 0)
            {
                return false;
            }
            bits |= (uint)stream.InputBuffer[stream.InputOffset++] << bitCount;
            bitCount += 8;
            stream.AvailableIn--;
            stream.TotalIn++;
        }
        return true;
    }

    private int Take(int n)
    {
        int value = (int)(bits & ((1u << n) - 1));
        bits >>= n;
        bitCount -= n;
        return value;
    }

    private void EndBlock()
    {
        step = lastBlock ? Step.End : Step.Header;
    }

    private void Emit(byte value)
    {
        Keep(value);
        stream.OutputBuffer[stream.OutputOffset++] = value;
        stream.AvailableOut--;
    }

    private void Keep(byte value)
    {
        window[position] = value;
        position = position + 1 == window.Length ? 0 : position + 1;
        if (filled < window.Length)
        {
            filled++;
        }
    }

    private int Fail(string message)
    {
        stream.Message = message;
        return -3;
    }
}
