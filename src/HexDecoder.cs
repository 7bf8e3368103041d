/*
 * Converts a string to bytes through a character table built once by the static constructor, which
 * maps each character of a stored string to its index.
 */
using System.Collections.Generic;
using System.Linq;

internal static partial class HexDecoder
{
    private static readonly Dictionary<char, byte> charValues;
    static HexDecoder()
    {
        charValues = StringTable.GetString(21489).Select((char ch, int index) => new CharBytePair<char, byte>(ch, (byte)index)).ToDictionary(pair => pair.Char, pair => pair.Value);
    }

    public static byte[] DecodeString(string hex)
    {
        // Null input returns null, not an empty array.
        if (hex == null)
            return null;
        byte[] result = new byte[hex.Length];
        for(int index = ConstantSource.GetValue(0x0); index < result.Length; index += ConstantSource.GetValue(0x2))
        {
            result[index] = DecodeChar(hex[index]);
        };
        return result;
    }
}
