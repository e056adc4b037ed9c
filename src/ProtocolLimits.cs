/// <summary>
/// Fixed sizes and kind codes for protocol segments. TotalBufferSize is 256 + 1 + 29 = 286; static
/// readonly fields initialize in textual order, so both inputs are set before it is computed.
/// </summary>
internal static class ProtocolLimits
{
    internal static readonly int ReplyHeaderSize = 15;
    internal static readonly int ColumnDescriptorSize = 19;
    internal static readonly int SegmentHeaderSize = 30;
    internal static readonly int MaxPayloadSize = 256;
    internal static readonly int ErrorSegmentSize = 29;
    internal static readonly int TotalBufferSize = ProtocolLimits.MaxPayloadSize + 1 + ProtocolLimits.ErrorSegmentSize;
    internal static readonly int StatementKind = 7;
    internal static readonly int ResultKindA = 16;
    internal static readonly int ResultKindB = 17;
    internal static readonly int ResultKindC = 18;
}
