using System;
using System.Globalization;

namespace CommProt
{
    /// <summary>
    /// Parses double values written with a dot as decimal separator.
    /// </summary>
    public static class DoubleConverter
    {
        public static Double ParseInvariantCulture(String s)
        {
            return Double.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
