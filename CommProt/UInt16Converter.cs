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
            // out of the UInt16 range: OverflowException, as UInt16.Parse throws
            return checked((UInt16)IntConverter.parse(s, provider));
        }
    }
}
