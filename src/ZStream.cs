/*
 * Holds the input and output buffers, offsets and running totals that an Inflater or Deflater
 * works on. The constructor or an Initialize method creates exactly one engine, and the
 * deflate-side initializers refuse while an inflater exists. Inflating means InitializeInflate,
 * repeated InflateWith calls and EndInflate. Deflating means an Initialize variant, Deflate calls,
 * then FinishDeflate or EndDeflate. Callers refill InputBuffer and drain OutputBuffer between
 * calls, and the engines move the offsets, counts and totals.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

[Guid("ebc25cf6-9120-4283-b972-0e5520d0000D")]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
[ComVisible(true)]
internal sealed class ZStream
{
    /// <summary>
    /// These defaults apply when an initializer does not supply a strategy or window size; 15 gives
    /// the largest window Inflater accepts.
    /// </summary>
    public CompressionStrategy Strategy = CompressionStrategy.Default;
    public int WindowBits = 15;

    public byte[] InputBuffer;

    public int InputOffset;

    /// <summary>
    /// Bytes left to read from InputOffset. The inflater decrements it for each byte it consumes
    /// and adds to TotalIn.
    /// </summary>
    public int AvailableIn;

    public long TotalIn;

    public byte[] OutputBuffer;

    public int OutputOffset;

    public int AvailableOut;

    public long TotalOut;

    /// <summary>
    /// Set on decode errors and cleared on initialize or reset. The inflater puts it into the
    /// exception it throws once in the Bad state.
    /// </summary>
    public string Message;

    internal Deflater ActiveDeflater;

    internal Inflater ActiveInflater;

    /// <summary>
    /// After the inflater reads a dictionary id it holds that id. On the deflate side, ReadInput
    /// updates it over the bytes it copies.
    /// </summary>
    internal uint Adler32;

    public PresetDictionary Dictionary;

    public ZStream()
    {
    }

    /// <summary>
    /// A nonzero result from either initializer becomes an exception, and any other method value
    /// also throws.
    /// </summary>
    public ZStream(CompressionMethod method)
    {
        switch (method)
        {
            case CompressionMethod.Deflate:
                if (InitializeDeflate() != 0)
                {
                    throw new AppException(Resources.GetString(-1215998837));
                }
                break;
            case CompressionMethod.Inflate:
                if (InitializeInflate() != 0)
                {
                    throw new AppException(Resources.GetString(-1215998634));
                }
                break;
            default:
                throw new AppException(Resources.GetString(-1215998595));
        }
    }

    public int GetAdler32()
    {
        return (int)Adler32;
    }

    public int InitializeInflate()
    {
        return InitializeWindowBits(WindowBits);
    }

    public int InitializeWithWrap(bool wrap)
    {
        return InitializeWithWrapAndBits(WindowBits, wrap);
    }

    /// <summary>
    /// Records the bits, then initializes with the header wrapped.
    /// </summary>
    public int InitializeWindowBits(int windowBits)
    {
        WindowBits = windowBits;
        return InitializeWithWrapAndBits(windowBits, true);
    }

    /// <summary>
    /// WindowBits is stored before the deflater check, so it changes even when this throws. An
    /// existing inflater is replaced rather than rejected.
    /// </summary>
    public int InitializeWithWrapAndBits(int windowBits, bool wrap)
    {
        WindowBits = windowBits;
        if (ActiveDeflater != null)
        {
            throw new AppException(Resources.GetString(-1215998691));
        }
        ActiveInflater = new Inflater(wrap);
        return ActiveInflater.Initialize(this, windowBits);
    }

    public int InflateWith(FlushKind flush)
    {
        if (ActiveInflater == null)
        {
            throw new AppException(Resources.GetString(-1215998525));
        }
        return ActiveInflater.Inflate(flush);
    }

    /// <summary>
    /// Clears ActiveInflater after releasing its window so that a later initializer can start a new
    /// engine.
    /// </summary>
    public int EndInflate()
    {
        if (ActiveInflater == null)
        {
            throw new AppException(Resources.GetString(-1215998525));
        }
        int result = ActiveInflater.ReleaseWindow();
        ActiveInflater = null;
        return result;
    }

    public int SyncInflateStream()
    {
        if (ActiveInflater == null)
        {
            throw new AppException(Resources.GetString(-1215998525));
        }
        return ActiveInflater.SyncInflate();
    }

    public int InitializeDeflate()
    {
        return CreateDeflater(true);
    }

    public int InitializeWithStrategy(CompressionStrategy strategy)
    {
        Strategy = strategy;
        return CreateDeflater(true);
    }

    public int InitializeWithStrategyAndWrap(CompressionStrategy strategy, bool wrap)
    {
        Strategy = strategy;
        return CreateDeflater(wrap);
    }

    public int InitializeWithStrategyAndBits(CompressionStrategy strategy, int windowBits)
    {
        Strategy = strategy;
        WindowBits = windowBits;
        return CreateDeflater(true);
    }

    public int InitializeFull(CompressionStrategy strategy, int windowBits, bool wrap)
    {
        Strategy = strategy;
        WindowBits = windowBits;
        return CreateDeflater(wrap);
    }

    /// <summary>
    /// Uses the Strategy, WindowBits and Dictionary fields, which is why the public initializers
    /// assign these fields before calling here.
    /// </summary>
    private int CreateDeflater(bool wrap)
    {
        if (ActiveInflater != null)
        {
            throw new AppException(Resources.GetString(-1215998469));
        }
        ActiveDeflater = new Deflater();
        ActiveDeflater.SetWrapHeader(wrap);
        return ActiveDeflater.Initialize(this, Strategy, WindowBits, Dictionary);
    }

    public int Deflate(FlushKind flush)
    {
        if (ActiveDeflater == null)
        {
            throw new AppException(Resources.GetString(-1215998551));
        }
        return ActiveDeflater.Deflate(flush);
    }

    /// <summary>
    /// Only drops the deflater reference without calling its End. FinishDeflate calls End but keeps
    /// the reference.
    /// </summary>
    public int EndDeflate()
    {
        if (ActiveDeflater == null)
        {
            throw new AppException(Resources.GetString(-1215998551));
        }
        ActiveDeflater = null;
        return 0;
    }

    public void FinishDeflate()
    {
        if (ActiveDeflater == null)
        {
            throw new AppException(Resources.GetString(-1215998551));
        }
        ActiveDeflater.End();
    }

    public int SetParameters(CompressionStrategy strategy, PresetDictionary dictionary)
    {
        if (ActiveDeflater == null)
        {
            throw new AppException(Resources.GetString(-1215998551));
        }
        return ActiveDeflater.SetParameters(strategy, dictionary);
    }

    /// <summary>
    /// The inflater is asked first; an exception follows when neither engine is active.
    /// </summary>
    public int SetDictionary(byte[] dictionary)
    {
        if (ActiveInflater != null)
        {
            return ActiveInflater.SetDictionary(dictionary);
        }
        if (ActiveDeflater != null)
        {
            return ActiveDeflater.SetDictionary(dictionary);
        }
        throw new AppException(Resources.GetString(-1215999423));
    }

    /// <summary>
    /// Copies at most AvailableOut bytes from ActiveDeflater.PendingBuffer, starting at
    /// PendingOffset. For example, with PendingLength 100 and AvailableOut 40, 40 bytes are copied
    /// and PendingLength becomes 60.
    /// </summary>
    internal void CopyPendingOutput()
    {
        int length = ActiveDeflater.PendingLength;
        if (length > AvailableOut)
        {
            length = AvailableOut;
        }
        if (length == 0)
        {
            return;
        }
        // Rejects the copy when either offset is already at or past its array's end, or when the
        // range would run past either array. The message reports the pending buffer size and the
        // pending length.
        if (ActiveDeflater.PendingBuffer.Length <= ActiveDeflater.PendingOffset || OutputBuffer.Length <= OutputOffset || ActiveDeflater.PendingBuffer.Length < ActiveDeflater.PendingOffset + length || OutputBuffer.Length < OutputOffset + length)
        {
            throw new AppException(string.Format(CultureInfo.CurrentCulture, Resources.GetString(-1215999390), ActiveDeflater.PendingBuffer.Length, ActiveDeflater.PendingLength));
        }
        Array.Copy(ActiveDeflater.PendingBuffer, ActiveDeflater.PendingOffset, OutputBuffer, OutputOffset, length);
        OutputOffset += length;
        ActiveDeflater.PendingOffset += length;
        TotalOut += length;
        AvailableOut -= length;
        ActiveDeflater.PendingLength -= length;
        // Once PendingLength reaches 0, PendingOffset goes back to 0.
        if (ActiveDeflater.PendingLength == 0)
        {
            ActiveDeflater.PendingOffset = 0;
        }
    }

    /// <summary>
    /// Copies up to count bytes of input into buffer and returns how many were copied, or 0 when
    /// none are available. For example, with AvailableIn 10 and count 4 it copies 4 and leaves
    /// AvailableIn at 6. It reads ActiveDeflater, so it needs a deflater in place.
    /// </summary>
    internal int ReadInput(byte[] buffer, int offset, int count)
    {
        int length = AvailableIn;
        if (length > count)
        {
            length = count;
        }
        if (length == 0)
        {
            return 0;
        }
        AvailableIn -= length;
        // The checksum is updated before InputOffset moves, so it covers exactly the copied bytes,
        // and only when GetWrapHeader() is true.
        if (ActiveDeflater.GetWrapHeader())
        {
            Adler32 = ChecksumUtil.Adler32(Adler32, InputBuffer, InputOffset, length);
        }
        Array.Copy(InputBuffer, InputOffset, buffer, offset, length);
        InputOffset += length;
        TotalIn += length;
        return length;
    }
}
