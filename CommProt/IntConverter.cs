/*
 * Parses text into an Int32 the way ByteConverter parses bytes: trimmed, hexadecimal after a "0x"
 * prefix in any case, decimal otherwise.
 */
using System;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Parses Int32 values: decimal, or hexadecimal with a leading "0x".
    /// </summary>
    public static class IntConverter
    {
        public static Int32 Parse(String s)
        {
            return parse(s, CultureInfo.CurrentCulture);
        }

        public static Int32 ParseInvariantCulture(String s)
        {
            return parse(s, CultureInfo.InvariantCulture);
        }

        internal static Int32 parse(String s, IFormatProvider provider)
        {
            String t = s.Trim();
            // Hex digits are read as the 32-bit pattern, so "0xFFFFFFFF" gives -1, while decimal
            // "4294967295" overflows.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Int32.Parse(t.Substring(2), NumberStyles.AllowHexSpecifier, provider);

            return Int32.Parse(t, NumberStyles.Integer, provider);
        }
    }
}
