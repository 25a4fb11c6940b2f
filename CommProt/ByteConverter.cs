/*
 * Moves the protocol's numbers between .NET values and raw bytes, and parses text into a single
 * byte. The To... readers decode 2 or 4 bytes at an offset, in the byte order the caller names.
 * CopyToArray writes into a given buffer and AppendToList grows a list, both little-endian;
 * AppendToList reuses CopyToArray on a scratch array. Parsing takes decimal, or hexadecimal marked
 * by a "0x" prefix in any case. The current-culture and invariant-culture entry points share one
 * private parse routine.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Conversions between numbers and bytes, and parsing of byte values. Writing is always
    /// little-endian, the byte order of the protocol; reading takes the byte order as argument.
    /// </summary>
    public static class ByteConverter
    {
        #region bytes to numbers
        /// <summary>
        /// Reads the four bytes at startIndex as an IEEE single. The span constructor throws
        /// ArgumentOutOfRangeException when fewer than four bytes remain, so a short buffer fails
        /// here before any byte is read.
        /// </summary>
        public static float ToFloat(byte[] data, int startIndex, bool bigEndian)
        {
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(data, startIndex, 4);
            return bigEndian ? BinaryPrimitives.ReadSingleBigEndian(span) : BinaryPrimitives.ReadSingleLittleEndian(span);
        }

        /// <summary>
        /// Signed result: bytes 0xFF, 0xFF give -1 in either byte order.
        /// </summary>
        public static Int16 ToInt16(byte[] data, int startIndex, bool bigEndian)
        {
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(data, startIndex, 2);
            return bigEndian ? BinaryPrimitives.ReadInt16BigEndian(span) : BinaryPrimitives.ReadInt16LittleEndian(span);
        }

        /// <summary>
        /// Example: bytes 0x01, 0x02 at startIndex give 0x0201 = 513 little-endian and 0x0102 = 258
        /// with bigEndian true.
        /// </summary>
        public static UInt16 ToUInt16(byte[] data, int startIndex, bool bigEndian)
        {
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(data, startIndex, 2);
            return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(span) : BinaryPrimitives.ReadUInt16LittleEndian(span);
        }

        public static UInt32 ToUInt32(byte[] data, int startIndex, bool bigEndian)
        {
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(data, startIndex, 4);
            return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
        }
        #endregion

        #region numbers to bytes (little-endian)
        /// <summary>
        /// Only the four bytes at startIndex are overwritten; the rest of data keeps its content,
        /// so a frame can be filled field by field.
        /// </summary>
        public static void CopyToArray(float value, byte[] data, int startIndex)
        {
            BinaryPrimitives.WriteSingleLittleEndian(new Span<byte>(data, startIndex, 4), value);
        }

        public static void CopyToArray(Int16 value, byte[] data, int startIndex)
        {
            BinaryPrimitives.WriteInt16LittleEndian(new Span<byte>(data, startIndex, 2), value);
        }

        /// <summary>
        /// Example: 0x1234 puts 0x34 at startIndex and 0x12 after it.
        /// </summary>
        public static void CopyToArray(UInt16 value, byte[] data, int startIndex)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(data, startIndex, 2), value);
        }

        public static void CopyToArray(UInt32 value, byte[] data, int startIndex)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(data, startIndex, 4), value);
        }

        /// <summary>
        /// Goes through a scratch array, so the list receives exactly the bytes, in the same
        /// little-endian order, that CopyToArray would write into a frame.
        /// </summary>
        public static void AppendToList(float value, IList<byte> list)
        {
            byte[] bytes = new byte[4];
            CopyToArray(value, bytes, 0);
            foreach (byte b in bytes)
                list.Add(b);
        }

        public static void AppendToList(Int16 value, IList<byte> list)
        {
            byte[] bytes = new byte[2];
            CopyToArray(value, bytes, 0);
            foreach (byte b in bytes)
                list.Add(b);
        }

        public static void AppendToList(UInt16 value, IList<byte> list)
        {
            byte[] bytes = new byte[2];
            CopyToArray(value, bytes, 0);
            foreach (byte b in bytes)
                list.Add(b);
        }
        #endregion

        #region parsing
        /// <summary>
        /// Decimal, or hexadecimal with a leading "0x" (for example "0x63"); current culture.
        /// </summary>
        public static byte Parse(String s)
        {
            // Throws FormatException for text that is not a number and OverflowException for
            // values outside 0..255, as Byte.Parse does.
            return parse(s, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Decimal, or hexadecimal with a leading "0x"; invariant culture.
        /// </summary>
        public static byte ParseInvariantCulture(String s)
        {
            return parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As Parse, but gives false instead of throwing.
        /// </summary>
        public static bool TryParse(String s, out byte value)
        {
            // Follows parse step by step but uses Byte.TryParse, so malformed or out-of-range text
            // gives false and value 0. It always uses the current culture.
            String t = s.Trim();
            // The prefix test ignores case, so "0X1f" is read as hex 1F = 31. The text after the
            // prefix must be bare hex digits, since AllowHexSpecifier permits no sign and no
            // spaces.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Byte.TryParse(t.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out value);

            return Byte.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        private static byte parse(String s, IFormatProvider provider)
        {
            // Trimming first lets surrounding spaces come before the "0x" check. Without it, "
            // 0x10" would fail the prefix test and then fail again as decimal.
            String t = s.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Byte.Parse(t.Substring(2), NumberStyles.AllowHexSpecifier, provider);

            // NumberStyles.Integer allows a leading sign and surrounding spaces, and the culture
            // only decides the sign symbols. "255" gives 255, while "256" and "-1" throw
            // OverflowException.
            return Byte.Parse(t, NumberStyles.Integer, provider);
        }
        #endregion
    }
}
