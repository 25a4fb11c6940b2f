/*
 * Settable min/max pair for one measurand class; the constructor leaves the class INVALID and both
 * bounds at 0, which its comment marks as unlimited.
 */
namespace CommProt {
    public class MeasurementIntervalData
    {
        public MVClass MVClass { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        #region ctor(s)
        public MeasurementIntervalData()
        {
            MVClass = MVClass.INVALID;

            // Unlimited
            MinValue = 0;
            MaxValue = 0;
        }
        #endregion

    }
}
