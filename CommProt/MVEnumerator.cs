/*
 * Holds two static tables about measurand codes. codesOfClass groups MVCode values into MVClass
 * categories. Units ties each code that has a unit to the base code of its quantity, with a system
 * (SI or US) and a linear factor and offset. GetClass and the class helpers search the first
 * table; the EnsureUnitSystem methods and the unit-system tests read the second, where a code that
 * is not listed counts as neutral (Undefined). Both tables are filled by their static initializers
 * and only read by the methods here.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommProt
{
    /// <summary>
    /// Class and unit system of each MVCode, and the codes of one class.
    /// </summary>
    public static class MVEnumerator
    {
        /// <summary>
        /// A code of a unit that converts to the base (SI) code of its quantity:
        /// value(base) = value * Factor + Offset.
        /// </summary>
        internal class Unit
        {
            /// <summary>
            /// Base is the code the conversion leads to; base codes map to themselves with factor 1
            /// and offset 0. Example for TEMP__DEG_F: 68 * 5/9 - 32 * 5/9 = 20, the value in
            /// TEMP__DEG_C.
            /// </summary>
            public MVCode Base;
            public SIUSUnit System;
            public double Factor;
            public double Offset;

            public Unit(MVCode baseCode, SIUSUnit system, double factor, double offset)
            {
                Base = baseCode;
                System = system;
                Factor = factor;
                Offset = offset;
            }
        }

        /// <summary>
        /// Order inside each array matters: GetFirstCodeOfClass returns the first element as the
        /// class preset, for example TEMP__DEG_C for Temperature. GetClass returns the first class
        /// whose array holds the code.
        /// </summary>
        private static readonly Dictionary<MVClass, MVCode[]> codesOfClass = new Dictionary<MVClass, MVCode[]>
        {
            { MVClass.Temperature, new[] { MVCode.TEMP__DEG_C, MVCode.TEMP__DEG_F, MVCode.TEMP__DEG_K, MVCode.TADT, MVCode.TADT_US, MVCode.TADT2,
                MVCode.T2DT, MVCode.TADV4, MVCode.WaterTemperature } },
            { MVClass.Humidity, new[] { MVCode.RH__PCT, MVCode.Tw__DEG_C, MVCode.Tw__DEG_F, MVCode.Tw__DEG_K, MVCode.e__MBAR, MVCode.e__PSI,
                MVCode.dv__G_M3, MVCode.dv__G_FT3, MVCode.r__G_KG, MVCode.r__G_LB, MVCode.h__KJ_KG, MVCode.h__BTU_LB, MVCode.h__FT_LBF_LB,
                MVCode.Wv__PPM, MVCode.X__PPM, MVCode.PctS__PCT, MVCode.HADT, MVCode.HADT_US, MVCode.SpecificHumidity, MVCode.MixingRatio2,
                MVCode.Enthalpy2, MVCode.WaterContent_AH, MVCode.WaterContent_WV, MVCode.WaterContent_h2o_ppmmolar,
                MVCode.WaterContent_h2o_ppm_massbased, MVCode.WaterContent_ppmwet, MVCode.WaterContent_ppmwet_compl, MVCode.WaterContent_ppmdry } },
            { MVClass.Td, new[] { MVCode.Td__DEG_C, MVCode.Td__DEG_F, MVCode.Td__DEG_K } },
            { MVClass.aw, new[] { MVCode.Aw__1 } },
            { MVClass.Specific, new[] { MVCode.TdTf__DEG_C, MVCode.TdTf__DEG_F, MVCode.TdTf__DEG_K, MVCode.DewPointPressure_Tdf2,
                MVCode.DewPointPressure_Td2, MVCode.DewPointPressure_Tdf_Hyp7mb, MVCode.DewPointPressure_Tdf_Hyp7mb2,
                MVCode.DewPointPressure_Tdf_Hyp7mb3, MVCode.DewPointPressure_Tdf_Light, MVCode.DewPointPressure_Td_Light } },
            { MVClass.Pressure, new[] { MVCode.AirPres__MBAR, MVCode.AirPres__PSI, MVCode.p, MVCode.Pressure, MVCode.PressurePaAbs,
                MVCode.AirPressureAbs_kPa, MVCode.PADT, MVCode.PADT2, MVCode.PADV, MVCode.AtmCorrPsmhPagV0 } },
            { MVClass.Velocity, new[] { MVCode.V__M_PER_SEC, MVCode.V__FT_PER_MIN, MVCode.AV, MVCode.AVO } },
            { MVClass.CO2, new[] { MVCode.CO2_MEAN__PPM, MVCode.CO2, MVCode.XCO2, MVCode.XCO2_US } },
            { MVClass.CO2Raw, new[] { MVCode.CO2_RAW__PPM } },
            { MVClass.FlowMeasurand, new[] { MVCode.FlowMeterCubicMeterPerSecond, MVCode.VDADJ, MVCode.VDADJ_US, MVCode.VDNADJ, MVCode.VDNADJ_US } },
            { MVClass.VolumeMeasurand, new[] { MVCode.SampledVolumeCubicMeters } },
        };

        /// <summary>
        /// With offset -32 * FtoC, a Fahrenheit value v becomes (v - 32) * 5/9. Kelvin entries are
        /// SI too, so a base can have two SI codes.
        /// </summary>
        private const double FtoC = 5.0 / 9.0;

        /// <summary>
        /// Codes whose unit converts to another unit of the same quantity. Codes not listed have no
        /// unit system (neutral).
        /// </summary>
        internal static readonly Dictionary<MVCode, Unit> Units = new Dictionary<MVCode, Unit>
        {
            { MVCode.TEMP__DEG_C, new Unit(MVCode.TEMP__DEG_C, SIUSUnit.SI, 1, 0) },
            { MVCode.TEMP__DEG_F, new Unit(MVCode.TEMP__DEG_C, SIUSUnit.US, FtoC, -32 * FtoC) },
            { MVCode.TEMP__DEG_K, new Unit(MVCode.TEMP__DEG_C, SIUSUnit.SI, 1, -273.15) },
            { MVCode.Td__DEG_C, new Unit(MVCode.Td__DEG_C, SIUSUnit.SI, 1, 0) },
            { MVCode.Td__DEG_F, new Unit(MVCode.Td__DEG_C, SIUSUnit.US, FtoC, -32 * FtoC) },
            { MVCode.Td__DEG_K, new Unit(MVCode.Td__DEG_C, SIUSUnit.SI, 1, -273.15) },
            { MVCode.Tw__DEG_C, new Unit(MVCode.Tw__DEG_C, SIUSUnit.SI, 1, 0) },
            { MVCode.Tw__DEG_F, new Unit(MVCode.Tw__DEG_C, SIUSUnit.US, FtoC, -32 * FtoC) },
            { MVCode.Tw__DEG_K, new Unit(MVCode.Tw__DEG_C, SIUSUnit.SI, 1, -273.15) },
            { MVCode.TdTf__DEG_C, new Unit(MVCode.TdTf__DEG_C, SIUSUnit.SI, 1, 0) },
            { MVCode.TdTf__DEG_F, new Unit(MVCode.TdTf__DEG_C, SIUSUnit.US, FtoC, -32 * FtoC) },
            { MVCode.TdTf__DEG_K, new Unit(MVCode.TdTf__DEG_C, SIUSUnit.SI, 1, -273.15) },
            { MVCode.TADT, new Unit(MVCode.TADT, SIUSUnit.SI, 1, 0) },
            { MVCode.TADT_US, new Unit(MVCode.TADT, SIUSUnit.US, FtoC, -32 * FtoC) },
            { MVCode.TADT2, new Unit(MVCode.TADT, SIUSUnit.SI, 1, -273.15) },
            { MVCode.e__MBAR, new Unit(MVCode.e__MBAR, SIUSUnit.SI, 1, 0) },
            { MVCode.e__PSI, new Unit(MVCode.e__MBAR, SIUSUnit.US, 68.9475729, 0) },
            { MVCode.AirPres__MBAR, new Unit(MVCode.AirPres__MBAR, SIUSUnit.SI, 1, 0) },
            { MVCode.AirPres__PSI, new Unit(MVCode.AirPres__MBAR, SIUSUnit.US, 68.9475729, 0) },
            { MVCode.dv__G_M3, new Unit(MVCode.dv__G_M3, SIUSUnit.SI, 1, 0) },
            { MVCode.dv__G_FT3, new Unit(MVCode.dv__G_M3, SIUSUnit.US, 35.3146667, 0) },
            { MVCode.r__G_KG, new Unit(MVCode.r__G_KG, SIUSUnit.SI, 1, 0) },
            { MVCode.r__G_LB, new Unit(MVCode.r__G_KG, SIUSUnit.US, 2.20462262, 0) },
            { MVCode.h__KJ_KG, new Unit(MVCode.h__KJ_KG, SIUSUnit.SI, 1, 0) },
            { MVCode.h__BTU_LB, new Unit(MVCode.h__KJ_KG, SIUSUnit.US, 2.326, 0) },
            { MVCode.h__FT_LBF_LB, new Unit(MVCode.h__KJ_KG, SIUSUnit.US, 0.00298906692, 0) },
            { MVCode.V__M_PER_SEC, new Unit(MVCode.V__M_PER_SEC, SIUSUnit.SI, 1, 0) },
            { MVCode.V__FT_PER_MIN, new Unit(MVCode.V__M_PER_SEC, SIUSUnit.US, 0.00508, 0) },
        };

        /// <summary>
        /// INVALID is handled before the search, so it maps to MVClass.INVALID. A valid code that
        /// appears in no array gives MVClass.None.
        /// </summary>
        public static MVClass GetClass(this MVCode mvCode)
        {
            if (mvCode == MVCode.INVALID)
                return MVClass.INVALID;
            foreach (KeyValuePair<MVClass, MVCode[]> entry in codesOfClass)
            {
                if (entry.Value.Contains(mvCode))
                    return entry.Key;
            }
            return MVClass.None;
        }

        /// <summary>
        /// True only for the one class that GetClass reports. INVALID belongs to MVClass.INVALID,
        /// and an unlisted code belongs to MVClass.None.
        /// </summary>
        public static bool IsMemberOf(this MVCode mvCode, MVClass mvClass)
        {
            return GetClass(mvCode) == mvClass;
        }

        /// <summary>
        /// An unknown class yields an enumerator over an empty array instead of null. The result is
        /// an enumerator, not a sequence: callers must call MoveNext before reading Current, and
        /// each call starts a new one.
        /// </summary>
        public static IEnumerator<MVCode> GetCodesOfClass(MVClass mvClass)
        {
            MVCode[] codes;
            if (!codesOfClass.TryGetValue(mvClass, out codes))
                codes = new MVCode[0];
            return ((IEnumerable<MVCode>)codes).GetEnumerator();
        }

        /// <summary>
        /// The first (preset) code of a class, or INVALID for a class without codes.
        /// </summary>
        public static MVCode GetFirstCodeOfClass(MVClass mvClass)
        {
            IEnumerator<MVCode> codes = GetCodesOfClass(mvClass);
            // Example: Humidity gives RH__PCT. A class missing from codesOfClass makes MoveNext
            // false and gives INVALID.
            return codes.MoveNext() ? codes.Current : MVCode.INVALID;
        }

        /// <summary>
        /// The SI code of the same quantity; a code without unit system is returned as it is.
        /// </summary>
        public static MVCode EnsureUnitSystemSI(MVCode mvCode)
        {
            Unit unit;
            // A code with no unit, or one that is already SI, comes back unchanged, so TEMP__DEG_K
            // stays kelvin and is not turned into TEMP__DEG_C. A US code becomes its base, for
            // example e__PSI gives e__MBAR.
            if (!Units.TryGetValue(mvCode, out unit) || unit.System == SIUSUnit.SI)
                return mvCode;
            return unit.Base;
        }

        /// <summary>
        /// The US code of the same quantity, or INVALID if it has none; a code without unit system
        /// is returned as it is.
        /// </summary>
        public static MVCode EnsureUnitSystemUS(MVCode mvCode)
        {
            Unit unit;
            if (!Units.TryGetValue(mvCode, out unit) || unit.System == SIUSUnit.US)
                return mvCode;
            // Searches all of Units for a US code with the same base, so TEMP__DEG_K and
            // TEMP__DEG_C both give TEMP__DEG_F. h__KJ_KG has two US partners, h__BTU_LB and
            // h__FT_LBF_LB, and gets whichever the dictionary enumeration meets first.
            foreach (KeyValuePair<MVCode, Unit> other in Units)
            {
                if (other.Value.Base == unit.Base && other.Value.System == SIUSUnit.US)
                    return other.Key;
            }
            // Reached only when the base has no US entry; every base listed in Units here has one.
            return MVCode.INVALID;
        }

        internal static SIUSUnit GetUnitSystem(MVCode mvCode)
        {
            Unit unit;
            // Codes not in Units, such as RH__PCT or CO2, report Undefined.
            return Units.TryGetValue(mvCode, out unit) ? unit.System : SIUSUnit.Undefined;
        }

        public static bool IsDifferentUnitSystem(MVCode mvCode1, MVCode mvCode2)
        {
            // Neutral versus SI counts as different, and so does SI versus US. TEMP__DEG_C and
            // TEMP__DEG_K are both SI, so they are not different.
            return GetUnitSystem(mvCode1) != GetUnitSystem(mvCode2);
        }

        public static bool IsUnitSystemNeutral(MVCode mvCode)
        {
            return GetUnitSystem(mvCode) == SIUSUnit.Undefined;
        }

        public static bool IsUnitSystemSIorNeutral(MVCode mvCode)
        {
            // True for SI and neutral codes; false only for US codes.
            return GetUnitSystem(mvCode) != SIUSUnit.US;
        }
    }
}
