using System.Collections.Generic;

namespace CommProt
{
    /// <summary>
    /// Boxes typed lists into object lists.
    /// </summary>
    public static class Boxer
    {
        public static IList<object> List<T>(IList<T> items)
        {
            IList<object> result = new List<object>();
            foreach (T item in items)
                result.Add(item);
            return result;
        }
    }
}
