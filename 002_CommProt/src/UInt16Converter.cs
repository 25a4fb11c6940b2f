using System;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Parses UInt16 values: decimal, or hexadecimal with a leading "0x" (for example "0x1F40").
    /// </summary>
    public static class UInt16Converter
    {
        public static UInt16 Parse(String s)
        {
            return parse(s, CultureInfo.CurrentCulture);
        }

        public static UInt16 ParseInvariantCulture(String s)
        {
            return parse(s, CultureInfo.InvariantCulture);
        }

        private static UInt16 parse(String s, IFormatProvider provider)
        {
            String t = s.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return UInt16.Parse(t.Substring(2), NumberStyles.AllowHexSpecifier, provider);

            return UInt16.Parse(t, NumberStyles.Integer, provider);
        }
    }
}
