using System;

namespace CommProt
{
    /// <summary>
    /// Parses "true" or "false" in any letter case.
    /// </summary>
    public static class BoolConverter
    {
        public static Boolean Parse(String s)
        {
            return Boolean.Parse(s);
        }
    }
}
