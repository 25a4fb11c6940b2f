using System.Globalization;
using System.Linq;

namespace CommProt
{
    /// <summary>
    /// Unit conversions of measured values, and values found among or converted from others.
    /// </summary>
    public class Conversions
    {
        /// <summary>
        /// Converts the value into the unit system that the device's unit conversion strategy
        /// selects; LeaveAsIs, or a strategy without a known unit system, leaves it as it is.
        /// </summary>
        public MeasValue ApplyUnitConversionStrategy(Device device, MeasValue measValue)
        {
            SIUSUnit target = SIUSUnit.Undefined;
            SIUSUnit language = RegionInfo.CurrentRegion.IsMetric ? SIUSUnit.SI : SIUSUnit.US;
            switch (device.UnitConversion)
            {
                case UnitConversionStrategy.DeviceSetting:
                    target = device.SIUS;
                    break;
                case UnitConversionStrategy.DeviceOverLanguageSetting:
                    target = device.SIUS != SIUSUnit.Undefined ? device.SIUS : language;
                    break;
                case UnitConversionStrategy.LanguageSetting:
                    target = language;
                    break;
                case UnitConversionStrategy.FixedSI:
                    target = SIUSUnit.SI;
                    break;
                case UnitConversionStrategy.FixedUS:
                    target = SIUSUnit.US;
                    break;
            }
            if (target == SIUSUnit.SI || target == SIUSUnit.US)
                return ConvertMeasValueToUnitSystem(measValue, target);
            return measValue;
        }

        /// <summary>
        /// Converts src into the unit of target (e.g. 1100 mbar into about 15.95 psi). False, and a
        /// null dst, when target is another quantity.
        /// </summary>
        public bool ConvertMeasValueIfNeeded(MVCode target, MeasValue src, out MeasValue dst)
        {
            dst = null;
            if (src.Code == target)
            {
                dst = src;
                return true;
            }
            MVEnumerator.Unit from, to;
            if (!MVEnumerator.Units.TryGetValue(src.Code, out from) || !MVEnumerator.Units.TryGetValue(target, out to) || from.Base != to.Base)
                return false;
            double baseValue = src.Value * from.Factor + from.Offset;
            dst = new MeasValue(src);
            dst.Code = target;
            dst.Value = (baseValue - to.Offset) / to.Factor;
            return true;
        }

        /// <summary>
        /// The value in the given unit system; a code without unit system stays as it is.
        /// </summary>
        public MeasValue ConvertMeasValueToUnitSystem(MeasValue measValue, SIUSUnit siusUnit)
        {
            MVCode target = siusUnit == SIUSUnit.US ? MVEnumerator.EnsureUnitSystemUS(measValue.Code) : MVEnumerator.EnsureUnitSystemSI(measValue.Code);
            MeasValue converted;
            if (ConvertMeasValueIfNeeded(target, measValue, out converted))
                return converted;
            return measValue;
        }

        /// <summary>
        /// Finds mvCode among the values, or a value of the same quantity in another unit and
        /// converts it.
        /// </summary>
        public bool TryGetMeasValue(MVCode mvCode, MeasValue[] measVals, out MeasValue measValue)
        {
            measValue = null;
            if (mvCode == MVCode.INVALID || mvCode == MVCode.None)
                return false;
            measValue = measVals.FirstOrDefault(mv => mv != null && mv.Code == mvCode);
            if (measValue != null)
                return true;
            foreach (MeasValue mv in measVals)
            {
                if (mv != null && ConvertMeasValueIfNeeded(mvCode, mv, out measValue))
                    return true;
            }
            return false;
        }
    }
}
