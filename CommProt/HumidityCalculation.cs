using System;

namespace CommProt
{
    /// <summary>
    /// Humidity quantities from temperature t (°C), relative humidity rh (%, over water, as the
    /// WMO defines it also below 0 °C) and air pressure p (mbar), in the base (SI) unit of each code.
    /// Saturation vapour pressure: Magnus formula with the coefficients of Sonntag (1990) as given
    /// in WMO-No. 8, Annex 4.B, over water ew = 6.112 exp(17.62 t / (243.12 + t)) and over ice
    /// ei = 6.112 exp(22.46 t / (272.62 + t)), without the enhancement factor f(p). Dew and frost
    /// point are these formulas solved for t. The quantities that need the pressure (r, h, Wv, X,
    /// Tw, PctS) take it from the values or, when they hold none, the standard atmosphere.
    /// </summary>
    internal static class HumidityCalculation
    {
        private const double MagnusA = 6.112;

        /// <summary>
        /// The value of baseCode; false for a code that is not calculated from t, rh and p.
        /// </summary>
        public static bool TryCalculate(MVCode baseCode, double t, double rh, double p, out double value)
        {
            double e = rh / 100 * SaturationOverWater(t);
            double x = Math.Log(e / MagnusA);
            double td = 243.12 * x / (17.62 - x);
            switch (baseCode)
            {
                case MVCode.Td__DEG_C:
                    value = td;
                    break;
                case MVCode.TdTf__DEG_C:
                    // Below 0 °C (e under 6.112 mbar) the frost point, over ice.
                    value = x < 0 ? 272.62 * x / (22.46 - x) : td;
                    break;
                case MVCode.Tw__DEG_C:
                    value = WetBulb(t, td, e, p);
                    break;
                case MVCode.e__MBAR:
                    value = e;
                    break;
                case MVCode.dv__G_M3:
                    // Ideal gas, water vapour Rv = 461.5 J/(kg K): dv = 100 e / (Rv T) in kg/m3.
                    value = 1e5 * e / (461.5 * (t + 273.15));
                    break;
                case MVCode.r__G_KG:
                    value = 1000 * MixingRatio(e, p);
                    break;
                case MVCode.h__KJ_KG:
                    // ASHRAE Fundamentals, per kg dry air: h = 1.006 t + r (2501 + 1.86 t).
                    value = 1.006 * t + MixingRatio(e, p) * (2501 + 1.86 * t);
                    break;
                case MVCode.Wv__PPM:
                    // Parts per million by volume of the dry gas.
                    value = 1e6 * e / (p - e);
                    break;
                case MVCode.X__PPM:
                    // Parts per million by mass of the dry gas: the mixing ratio in mg/kg.
                    value = 1e6 * MixingRatio(e, p);
                    break;
                case MVCode.Aw__1:
                    value = rh / 100;
                    break;
                case MVCode.PctS__PCT:
                    // Mixing ratio over the mixing ratio at saturation.
                    value = 100 * MixingRatio(e, p) / MixingRatio(SaturationOverWater(t), p);
                    break;
                default:
                    value = 0;
                    return false;
            }
            return true;
        }

        private static double SaturationOverWater(double t)
        {
            return MagnusA * Math.Exp(17.62 * t / (243.12 + t));
        }

        /// <summary>
        /// Mixing ratio in kg/kg: 0.622 (molar mass of water over that of dry air) e / (p - e).
        /// </summary>
        private static double MixingRatio(double e, double p)
        {
            return 0.622 * e / (p - e);
        }

        /// <summary>
        /// The psychrometer formula of WMO-No. 8, Annex 4.B (Assmann psychrometer, over water),
        /// ew(tw) - 6.53e-4 (1 + 0.000944 tw) p (t - tw) = e, solved by bisection between the dew
        /// point and the temperature.
        /// </summary>
        private static double WetBulb(double t, double td, double e, double p)
        {
            double low = Math.Min(t, td);
            double high = Math.Max(t, td);
            for (int i = 0; i < 40; i++)
            {
                double tw = (low + high) / 2;
                if (SaturationOverWater(tw) - 6.53e-4 * (1 + 0.000944 * tw) * p * (t - tw) > e)
                    high = tw;
                else
                    low = tw;
            }
            return (low + high) / 2;
        }
    }
}
