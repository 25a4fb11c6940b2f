/*
 * Holds conditions under which a view is hidden: optional firmware version ranges plus two string
 * settings. Ranges are added one at a time, and IsInFWVersionRanges reports whether a version
 * falls in any of them.
 */
namespace CommProt {
    using System.Collections.Generic;

    /// <summary>
    /// Additional hide view conditions, which can be set individually from outside of the device enclosure.
    /// </summary>
    internal class HideViewConds
    {
        #region public properties
        /// <summary>
        /// Null until the first AddFWVersionRange call. Each pair is (from, to), and a null side is
        /// open.
        /// </summary>
        public IList<KeyValuePair<uint?, uint?>> FWVersionRanges = null;
        public string AppCmdLineParams { get; set; }
        public string DisplayModule { get; set; }
        #endregion

        #region ctor(s)
        public HideViewConds()
        {
            FWVersionRanges = null;

            AppCmdLineParams = null;
            DisplayModule = null;
        }
        #endregion

        #region public functions
        public void AddFWVersionRange(uint? from, uint? to)
        {
            if (FWVersionRanges == null)
            {
                FWVersionRanges = new List<KeyValuePair<uint?, uint?>>();
            }

            FWVersionRanges.Add(new KeyValuePair<uint?, uint?>(from, to));
        }

        /// <summary>
        /// Bounds are inclusive and a null bound is open, so (7003000, null) accepts 7003005 and
        /// (null, null) accepts every version. The first matching range returns true. With no
        /// ranges at all, including a null list, the result is false.
        /// </summary>
        public bool IsInFWVersionRanges(uint version)
        {
            if (FWVersionRanges != null)
            {
                foreach (KeyValuePair<uint?, uint?> range in FWVersionRanges)
                {
                    uint? from = range.Key;
                    uint? to = range.Value;
                    bool inRangeFrom = false;
                    bool inRangeTo = false;

                    if (from != null && from <= version)
                    {
                        inRangeFrom = true;
                    }
                    if (to != null && to >= version)
                    {
                        inRangeTo = true;
                    }
                    // Open intervalls or bounds
                    if (inRangeFrom && inRangeTo ||
                        inRangeFrom && to == null ||
                        inRangeTo && from == null ||
                        from == null && to == null
                        ) {
                        return true;
                    }
                }
            }
            // Others FW Versions
            return false;
        }
        #endregion
    }
}
