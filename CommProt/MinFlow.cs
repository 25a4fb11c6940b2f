/*
 * Immutable pair of a minimum flow value and its hysteresis, both set only by the constructor.
 */
namespace CommProt {
    public class MinFlow
    {
        #region public properties
        public double MinValue { get; private set; }
        public double Hysteresis { get; private set; }
        #endregion

        #region ctor(s)
        public MinFlow(double minValue, double hysteresis)
        {
            MinValue = minValue;
            Hysteresis = hysteresis;
        }
        #endregion
    }
}
