using System.Collections.Generic;

namespace CommProt
{
    /// <summary>
    /// Unboxes object lists into typed lists.
    /// </summary>
    public static class Unboxer
    {
        public static IList<int> IntList(IList<object> items)
        {
            IList<int> result = new List<int>();
            foreach (object item in items)
                result.Add((int)item);
            return result;
        }
    }
}
