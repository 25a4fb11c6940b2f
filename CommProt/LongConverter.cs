using System;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Parses Int64 values independent of the current culture.
    /// </summary>
    public static class LongConverter
    {
        public static Int64 ParseInvariantCulture(String s)
        {
            return Int64.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
