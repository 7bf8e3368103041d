using System;

internal static partial class HexDecoder
{
    private static byte DecodeChar(char ch)
    {
        return charValues.TryGetValue(ch, out var value) ? value : throw new FormatException("Unexpected character '" + ch + "'.");
    }
}
