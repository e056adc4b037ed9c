/// <summary>
/// Masks[n] equals 2^n - 1, so its low n bits are set, for n from 0 to 16; for example, Masks[4] is
/// 15.
/// </summary>
internal static class BitMasks
{
    internal static readonly int[] Masks = [
        0,
        1,
        3,
        7,
        15,
        31,
        63,
        127,
        255,
        511,
        1023,
        2047,
        4095,
        8191,
        16383,
        32767,
        65535
    ];
}
