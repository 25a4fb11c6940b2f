/*
 * Turns text such as a device response into an MVClass value: it cuts everything from the first
 * "[", trims the rest and returns MVClass.INVALID for null, empty or unparsable input.
 */
using System;
using System.Linq;

namespace CommProt
{
    /// <summary>
    /// Several Helper Methods for MVClass Enumerable
    /// </summary>
    public static class MVClassHelper
    {
        public static MVClass ParseSafe(string possibleMVClass)
        {
            if (!string.IsNullOrEmpty(possibleMVClass))
            {
                string mvClass = StringHelper.TruncateAt("[", possibleMVClass).Trim();

                try
                {
                    // Matching ignores case.
                    return (MVClass)Enum.Parse(typeof(MVClass), mvClass, true);
                }
                catch {
                    // do nothing here . just need it to avoid exception and lower complexity resharper warning
                }
            }

            return MVClass.INVALID;
        }
    }
 }
