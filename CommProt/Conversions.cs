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
        /// Air pressure in mbar (standard atmosphere) for the quantities that need it when the
        /// values hold none.
        /// </summary>
        private const double StandardAtmosphere = 1013.25;

        /// <summary>
        /// Finds mvCode among the values, or a value of the same quantity in another unit and
        /// converts it, or calculates it from temperature and relative humidity (and air pressure)
        /// among the values (see HumidityCalculation).
        /// </summary>
        public bool TryGetMeasValue(MVCode mvCode, MeasValue[] measVals, out MeasValue measValue)
        {
            return FindMeasValue(mvCode, measVals, out measValue) || CalculateMeasValue(mvCode, measVals, out measValue);
        }

        private bool FindMeasValue(MVCode mvCode, MeasValue[] measVals, out MeasValue measValue)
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

        /// <summary>
        /// Calculates mvCode in the base (SI) unit of its quantity and converts it into the unit
        /// of mvCode. The result keeps the timestamp of the temperature it comes from.
        /// </summary>
        private bool CalculateMeasValue(MVCode mvCode, MeasValue[] measVals, out MeasValue measValue)
        {
            measValue = null;
            MeasValue t, rh, p;
            if (!FindMeasValue(MVCode.TEMP__DEG_C, measVals, out t) || !FindMeasValue(MVCode.RH__PCT, measVals, out rh))
                return false;
            double pressure = FindMeasValue(MVCode.AirPres__MBAR, measVals, out p) ? p.Value : StandardAtmosphere;
            MVEnumerator.Unit unit;
            MVCode baseCode = MVEnumerator.Units.TryGetValue(mvCode, out unit) ? unit.Base : mvCode;
            double value;
            if (!HumidityCalculation.TryCalculate(baseCode, t.Value, rh.Value, pressure, out value))
                return false;
            MeasValue calculated = new MeasValue(t);
            calculated.Code = baseCode;
            calculated.Origin = MVOrigin.Calculated;
            calculated.Value = value;
            return ConvertMeasValueIfNeeded(mvCode, calculated, out measValue);
        }
    }
}
