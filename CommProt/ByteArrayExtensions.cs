using System.Collections.Generic;

namespace CommProt
{
    /// <summary>
    /// Extension methods for byte arrays.
    /// </summary>
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// All positions from startIndex on where pattern occurs in buffer, in ascending order
        /// (overlapping occurrences included); empty when there is none.
        /// </summary>
        public static List<int> IndexOfSequence(this byte[] buffer, byte[] pattern, int startIndex)
        {
            List<int> positions = new List<int>();
            for (int i = startIndex; i <= buffer.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    positions.Add(i);
            }
            return positions;
        }
    }
}
