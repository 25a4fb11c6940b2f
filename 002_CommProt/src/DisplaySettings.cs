namespace CommProt {
    using System.Collections.Generic;

    /// <summary>
    /// Null properties mean the value was not read; the caller must tell that apart from a real
    /// setting.
    /// </summary>
    public class DisplaySettings
    {
        #region public properties
        public DisplayMode? DisplayMode { get; internal set; }
        public DisplayOrientation? DisplayOrientation { get; internal set; }
        public int? SwitchInterval { get; internal set; }
        public bool? BacklightActive { get; internal set; }
        public int? BacklightBrightness { get; internal set; }
        public int? Contrast { get; internal set; }
        public List<MVCode> AssignedMeasurands { get; internal set; }
        /// <summary>
        /// False by default, so assigned measurand numbers are used as they stand.
        /// </summary>
        public bool MVCodesNumberTranslationNeeded { get; internal set; }
        #endregion

        #region ctor(s)
        public DisplaySettings()
        {
            MVCodesNumberTranslationNeeded = false;
        }
        #endregion
    }
}
