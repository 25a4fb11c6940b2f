/*
 * Provides text helpers for protocol strings: bracket extraction, truncation at a marker, and
 * conversion between byte buffers and strings using the default code page, where a buffer may end
 * its text with a zero or 0xFF byte.
 */
using System;
using System.Text;

namespace CommProt
{
    /// <summary>
    /// Several Helper Methods for strings
    /// </summary>
    public static class StringHelper
    {
        // Functions below for extracting sub string like serial number or the mvclass from a mv class response string
        public static string GetSubstringInsideOf(string openBracket, 
            string closeBracket, string source)
        {
            int first = source.IndexOf(openBracket);
            // The closing marker is looked for after the opening one.
            int second = (-1 == first) ? -1 : source.IndexOf(closeBracket, first + openBracket.Length);
            
            if (-1 == first || -1 == second)
            {
                return string.Empty;
            }

            return source.Substring(first + openBracket.Length, 
                second - first - openBracket.Length );
        }

        public static string TruncateAt(string marker, string source)
        {
            int first = source.IndexOf(marker);

            if (-1 == first)
			{
                return source;
            }

            // The marker and everything after it are removed, then trailing whitespace, so "X [1]"
            // becomes "X"; without the marker the source comes back untouched, spaces included.
            string tmp = source.Remove(first);
			tmp = tmp.TrimEnd();
            return tmp;
        }

        public static string ExtractStringContent(byte[] response)
        {
            return ExtractStringContent(response, 0, response.Length);
        }

        public static string ExtractStringContent(byte[] response, int startIdx, int count)
        {
            // Modifies response in place: from the first zero or 0xFF byte in the range, every
            // byte up to startIdx+count becomes zero. Trailing zeros are then dropped and the rest
            // is decoded, so bytes 'A','B',0xFF,'C' give "AB".
            int idx;
            bool zeroReached = false;

			// parse all given bytes ...
			for (idx = startIdx; idx < (startIdx + count); idx++)
			{
                // check for 'first' zero character or 0xFF appearing in strings ...
                if (zeroReached)
                {
                    response[idx] = 0;
                }
                else 
                {
                    // handle 0xFF as zeros ...
                    if (0xFF == response[idx])
                    {
                        response[idx] = 0;
                    }

                    // wipeout all trailing characters after the zero ...
					if (response[idx] == 0)
					{
						zeroReached = true;
					}
				}
			}

            // look for last non trailing zero or 0xFF
            for(idx=(count-1); ((idx >= 0) && (0 == response[startIdx+idx])); idx--)
            {
            }
            
            // finally all characters are zero ...
            if (idx < 0)
            {
                // Reached when every byte in the range is zero, or when count is 0.
                return string.Empty;
            }

            byte[] stringContent = new byte[idx+1];
            // do not exceed as we can get 'there' for 0xFF are been considered ...
            Array.Copy(response, startIdx, stringContent, 0, idx + 1);

            // use default codepage for conversion ...
            return System.Text.Encoding.Default.GetString(stringContent);
        }

        public static byte[] StringToByteArray(string value)
        {
            return StringToByteArray(value, 0, value.Length);
        }

        public static byte[] StringToByteArray(string value, int startIdx, int count)
        {
            char[] destination = new char[count];

            // Copies count characters from startIdx and encodes them; the byte count differs from
            // count when the default encoding uses more than one byte per character.
            Array.Copy(value.ToCharArray(startIdx, count), destination, count);

            // use default codepage for conversion ...
            return Encoding.Default.GetBytes(destination);
        }
    }
}
