/*
 * Carries display configuration in which every setting is nullable, so an instance can hold any
 * subset of values; AssignedMeasurands starts null, and the constructor sets only
 * MVCodesNumberTranslationNeeded, to false.
 */
namespace CommProt {
    using System.Collections.Generic;

    public class DisplaySettings
    {
        #region public properties
        public DisplayMode? DisplayMode { get; set; }
        public DisplayOrientation? DisplayOrientation { get; set; }
        public int? SwitchInterval { get; set; }
        public bool? BacklightActive { get; set; }
        public int? BacklightBrightness { get; set; }
        public int? Contrast { get; set; }
        public List<MVCode> AssignedMeasurands { get; set; }
        public bool MVCodesNumberTranslationNeeded { get; set; }
        #endregion

        #region ctor(s)
        public DisplaySettings()
        {
            MVCodesNumberTranslationNeeded = false;
        }
        #endregion
    }
}
