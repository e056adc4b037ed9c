internal sealed partial class Inflater
{
    /// <summary>
    /// Current step of the decoding state machine. Inflate resumes from this step on every call, so
    /// a header, dictionary id or trailer may be split across several calls.
    /// </summary>
    private InflateState mode;

    internal ZStream Stream;

    /// <summary>
    /// Keeps the first header byte so that the Flag step can check it together with the second
    /// byte.
    /// </summary>
    internal int CurrentByte;

    /// <summary>
    /// Value returned by Window.Reset when the compressed blocks finish. The four trailer bytes are
    /// compared against it.
    /// </summary>
    internal uint ExpectedChecksum;

    /// <summary>
    /// Four bytes are assembled here, most significant first. It is used for the dictionary id
    /// after the header and again for the trailer.
    /// </summary>
    internal uint Checksum;

    /// <summary>
    /// Count of SyncMarker bytes matched so far by SyncInflate. Header and trailer errors set it to
    /// 5, so a later SyncInflate with input returns -3 without scanning, because its loop runs only
    /// while the count is below 4.
    /// </summary>
    internal int MarkerMatched;

    internal int WindowBits;

    internal SlidingWindow Window;

    /// <summary>
    /// When true, the zlib header and the four-byte trailer are read. When false, decoding starts
    /// at Blocks and ends as soon as the blocks finish.
    /// </summary>
    private bool wrapHeader = true;

    /// <summary>
    /// The four bytes SyncInflate searches the input for before decoding can resume.
    /// </summary>
    private static readonly byte[] SyncMarker = new byte[4]
    {
        0,
        0,
        byte.MaxValue,
        byte.MaxValue
    };

    public Inflater()
    {
    }

    public Inflater(bool wrap)
    {
        wrapHeader = wrap;
    }

    internal bool GetWrapHeader()
    {
        return wrapHeader;
    }

    internal void SetWrapHeader(bool wrap)
    {
        wrapHeader = wrap;
    }

    /// <summary>
    /// Zeroes the stream totals, clears the message and restarts at the header (wrapped) or at
    /// Blocks (unwrapped). It calls Window.Reset, so it must run only after Initialize has created
    /// the window.
    /// </summary>
    internal int ResetStream()
    {
        Stream.TotalIn = Stream.TotalOut = 0L;
        Stream.Message = null;
        mode = GetWrapHeader() ? InflateState.Method : InflateState.Blocks;
        Window.Reset();
        return 0;
    }

    internal int ReleaseWindow()
    {
        if (Window != null)
        {
            Window.Release();
        }
        Window = null;
        return 0;
    }

    /// <summary>
    /// Binds this inflater to the stream and creates a window of 1 &lt;&lt; windowBits bytes; for
    /// example, 15 gives 32768. Values outside 8..15 throw before any window exists.
    /// </summary>
    internal int Initialize(ZStream stream, int windowBits)
    {
        Stream = stream;
        Stream.Message = null;
        Window = null;
        if (windowBits < 8 || windowBits > 15)
        {
            ReleaseWindow();
            throw new AppException(Resources.GetString(-1216001691));
        }
        WindowBits = windowBits;
        // The window receives this inflater only when the header is wrapped.
        Window = new SlidingWindow(stream, GetWrapHeader() ? this : null, 1 << windowBits);
        ResetStream();
        return 0;
    }

    /// <summary>
    /// Runs the state machine until it finishes, fails or runs out of input, consuming
    /// Stream.InputBuffer one byte at a time for header and trailer fields. It returns 1 when done,
    /// 2 when a preset dictionary is needed, or the current result when input runs dry. The Bad
    /// state throws.
    /// </summary>
    internal int Inflate(FlushKind flush)
    {
        if (Stream.InputBuffer == null)
        {
            throw new AppException(Resources.GetString(-1216001774));
        }
        int ok = 0;
        // The result starts at -5 and becomes 0 once any byte is consumed. A call that finds
        // AvailableIn 0 at Method returns -5, while a call that reads one header byte and then
        // runs dry returns 0.
        int result = -5;
        while (true)
        {
            switch (mode)
            {
                // Once done, every later call returns 1 immediately.
                case InflateState.Done:
                    return 1;
                case InflateState.Bad:
                    // Errors found earlier left their text in Stream.Message, which goes into this
                    // exception.
                    throw new AppException(string.Format(Resources.GetString(-1216001614), Stream.Message));
                case InflateState.Method:
                    {
                        if (Stream.AvailableIn == 0)
                        {
                            return result;
                        }
                        result = ok;
                        Stream.AvailableIn--;
                        Stream.TotalIn++;
                        CurrentByte = Stream.InputBuffer[Stream.InputOffset++];
                        // The low four bits of the first byte must be 8, or the header is
                        // rejected.
                        if ((CurrentByte & 0xF) != 8)
                        {
                            mode = InflateState.Bad;
                            Stream.Message = string.Format(Resources.GetString(-1216001738), CurrentByte);
                            MarkerMatched = 5;
                            continue;
                        }
                        // The high four bits plus 8 give the window size the data needs. For
                        // example, 0x78 gives 7 + 8 = 15, which fails when WindowBits is below 15.
                        if ((CurrentByte >> 4) + 8 > WindowBits)
                        {
                            mode = InflateState.Bad;
                            Stream.Message = string.Format(Resources.GetString(-1216001574), (CurrentByte >> 4) + 8);
                            MarkerMatched = 5;
                            continue;
                        }
                        mode = InflateState.Flag;
                        break;
                    }
                case InflateState.Flag:
                    {
                        if (Stream.AvailableIn == 0)
                        {
                            return result;
                        }
                        result = ok;
                        Stream.AvailableIn--;
                        Stream.TotalIn++;
                        int flag = Stream.InputBuffer[Stream.InputOffset++] & 0xFF;
                        // The two header bytes read as one big-endian number must be a multiple of
                        // 31. For example, 0x78 0x9C gives 30876, which is 31 × 996, so the check
                        // passes.
                        if (((CurrentByte << 8) + flag) % 31 != 0)
                        {
                            mode = InflateState.Bad;
                            Stream.Message = Resources.GetString(-1216001542);
                            MarkerMatched = 5;
                            continue;
                        }
                        // Bit 0x20 of the second byte means a four-byte dictionary id follows.
                        mode = ((flag & 0x20) == 0) ? InflateState.Blocks : InflateState.Dict4;
                        break;
                    }
                case InflateState.Dict4:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    // Dict4 to Dict1 read the dictionary id most significant byte first, one byte
                    // per step.
                    Checksum = (uint)(Stream.InputBuffer[Stream.InputOffset++] << 24 & 0xFF000000u);
                    mode = InflateState.Dict3;
                    break;
                case InflateState.Dict3:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += (uint)Stream.InputBuffer[Stream.InputOffset++] << 16 & 0xFF0000u;
                    mode = InflateState.Dict2;
                    break;
                case InflateState.Dict2:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += (uint)Stream.InputBuffer[Stream.InputOffset++] << 8 & 0xFF00u;
                    mode = InflateState.Dict1;
                    break;
                case InflateState.Dict1:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += Stream.InputBuffer[Stream.InputOffset++] & 0xFFu;
                    // The id is published on the stream so that SetDictionary can check the
                    // caller's dictionary against it.
                    Stream.Adler32 = Checksum;
                    mode = InflateState.Dict0;
                    // The caller must call SetDictionary now; calling Inflate again first reaches
                    // Dict0 and fails.
                    return 2;
                case InflateState.Dict0:
                    // Reaching Dict0 means Inflate ran again without a successful SetDictionary.
                    mode = InflateState.Bad;
                    Stream.Message = Resources.GetString(-1216000859);
                    MarkerMatched = 0;
                    return -2;
                case InflateState.Blocks:
                    // The window decodes the blocks. A -3 turns into the Bad state, a 0 becomes
                    // the normal result, and anything other than 1 goes back to the caller
                    // unchanged.
                    result = Window.Inflate(result);
                    if (result == -3)
                    {
                        mode = InflateState.Bad;
                        MarkerMatched = 0;
                        continue;
                    }
                    if (result == 0)
                    {
                        result = ok;
                    }
                    if (result != 1)
                    {
                        return result;
                    }
                    result = ok;
                    // The blocks have finished; the value from Window.Reset is kept for the
                    // trailer comparison.
                    ExpectedChecksum = Window.Reset();
                    if (!GetWrapHeader())
                    {
                        mode = InflateState.Done;
                        return 1;
                    }
                    // Check4 to Check1 read the trailer most significant byte first, as was done
                    // for the dictionary id.
                    mode = InflateState.Check4;
                    break;
                case InflateState.Check4:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum = (uint)(Stream.InputBuffer[Stream.InputOffset++] << 24 & 0xFF000000u);
                    mode = InflateState.Check3;
                    break;
                case InflateState.Check3:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += (uint)Stream.InputBuffer[Stream.InputOffset++] << 16 & 0xFF0000u;
                    mode = InflateState.Check2;
                    break;
                case InflateState.Check2:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += (uint)Stream.InputBuffer[Stream.InputOffset++] << 8 & 0xFF00u;
                    mode = InflateState.Check1;
                    break;
                // C# matches case labels regardless of their order, so default handles only states
                // that no case names.
                default:
                    throw new AppException(Resources.GetString(-1216000584));
                case InflateState.Check1:
                    if (Stream.AvailableIn == 0)
                    {
                        return result;
                    }
                    result = ok;
                    Stream.AvailableIn--;
                    Stream.TotalIn++;
                    Checksum += Stream.InputBuffer[Stream.InputOffset++] & 0xFFu;
                    // A trailer that differs from ExpectedChecksum is a data error.
                    if (ExpectedChecksum != Checksum)
                    {
                        mode = InflateState.Bad;
                        Stream.Message = Resources.GetString(-1216001639);
                        MarkerMatched = 5;
                        continue;
                    }
                    mode = InflateState.Done;
                    return 1;
            }
        }
    }

    /// <summary>
    /// Accepts a preset dictionary only while decoding is paused at Dict0. The dictionary's
    /// Adler-32, computed from a starting value of 1, must equal the id read from the header;
    /// otherwise it returns -3 and stays in Dict0.
    /// </summary>
    internal int SetDictionary(byte[] dictionary)
    {
        int offset = 0;
        int length = dictionary.Length;
        if (mode != InflateState.Dict0)
        {
            throw new AppException(Resources.GetString(-1216000584));
        }
        if (ChecksumUtil.Adler32(1u, dictionary, 0, dictionary.Length) != Stream.Adler32)
        {
            return -3;
        }
        Stream.Adler32 = ChecksumUtil.Adler32(0u, null, 0, 0);
        // Only the last (1 << WindowBits) - 1 bytes fit in the window. For example, with
        // WindowBits 8 a 300-byte dictionary gives length 255 and offset 45.
        if (length >= 1 << WindowBits)
        {
            length = (1 << WindowBits) - 1;
            offset = dictionary.Length - length;
        }
        Window.SetDictionary(dictionary, offset, length);
        // Decoding continues with the compressed blocks on the next Inflate call.
        mode = InflateState.Blocks;
        return 0;
    }

    /// <summary>
    /// Skips input until the bytes 00 00 FF FF have been seen, then resumes decoding at Blocks. It
    /// returns -5 with no input, -3 when the marker is not yet complete (progress is kept in
    /// MarkerMatched for the next call), and 0 on success.
    /// </summary>
    internal int SyncInflate()
    {
        if (mode != InflateState.Bad)
        {
            mode = InflateState.Bad;
            MarkerMatched = 0;
        }
        int available;
        if ((available = Stream.AvailableIn) == 0)
        {
            return -5;
        }
        int position = Stream.InputOffset;
        int matched = MarkerMatched;
        // A byte equal to the next expected marker byte advances the count. Any other nonzero byte
        // restarts it at 0.
        while (available != 0 && matched < 4)
        {
            if (Stream.InputBuffer[position] == SyncMarker[matched])
            {
                matched++;
            }
            else if (Stream.InputBuffer[position] != 0)
            {
                matched = 0;
            }
            else
            {
                // This case is a zero where FF was expected. The count becomes the number of
                // trailing zeros that can still start the marker: 2 stays 2, and 3 (00 00 FF seen)
                // becomes 1.
                matched = 4 - matched;
            }
            position++;
            available--;
        }
        // All scanned bytes count as consumed, whether or not the marker was found.
        Stream.TotalIn += position - Stream.InputOffset;
        Stream.InputOffset = position;
        Stream.AvailableIn = available;
        MarkerMatched = matched;
        if (matched != 4)
        {
            return -3;
        }
        // ResetStream zeroes the totals, so they are saved here and restored after it.
        long totalIn = Stream.TotalIn;
        long totalOut = Stream.TotalOut;
        ResetStream();
        Stream.TotalIn = totalIn;
        Stream.TotalOut = totalOut;
        // This overrides the header step that ResetStream would choose for a wrapped stream,
        // because decoding resumes in the middle of the data.
        mode = InflateState.Blocks;
        return 0;
    }

    /// <summary>
    /// The answer comes entirely from the window's SyncPoint.
    /// </summary>
    internal int SyncPoint(ZStream stream)
    {
        return Window.SyncPoint();
    }
}
