using System;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Parses float values written with a dot as decimal separator.
    /// </summary>
    public static class FloatConverter
    {
        public static float ParseInvariantCulture(String s)
        {
            return Single.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
