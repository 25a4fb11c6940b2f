namespace CommProt {
    /// <summary>
    /// Additional properties, which can be set individually from outside of the device enclosure.
    /// The properties are applied on preprocessing the device configration after the loading of the device.
    /// </summary>
    internal class MVCodeProps {
        #region public properties
        /// <summary>
        /// Null means no override; GetDefaultDecimals then falls back to its built-in table for the
        /// code.
        /// </summary>
        public int? FormatOptionalDecimals { get; set; }
        /// <summary>
        /// Also the count of leading decimals written as "0" rather than "#" in the format mask.
        /// </summary>
        public int? FormatFixedDecimals { get; set; }
        #endregion

        #region ctor(s)
        public MVCodeProps()
        {

            FormatOptionalDecimals = null;
            FormatFixedDecimals = null;
        }
        #endregion
    }
}
