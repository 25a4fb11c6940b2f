/*
 * Checks that Conversions derives quantities from the given values whatever their units, and
 * reports failure when inputs are missing.
 */
using Xunit;

namespace CommProt.Tests
{
	public class CalculationTests
	{
		/// <summary>
		/// Asserts that the conversion succeeds, so a test fails here rather than on a null value.
		/// </summary>
		private static MeasValue Get(MVCode code, params MeasValue[] values)
		{
			MeasValue value;
			Assert.True(new Conversions().TryGetMeasValue(code, values, out value));
			return value;
		}

		[Fact]
		public void DewPoint_FromTemperatureAndHumidity_InSIAndUS()
		{
			var t = new MeasValue(MVCode.TEMP__DEG_F, MVOrigin.Measured, 68);
			var rh = new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 50);
			// 68 °F is 20 °C. The dew point of 9.3 °C is 48.7 °F, since 9.3 * 9/5 + 32 = 48.74.
			MeasValue td = Get(MVCode.Td__DEG_C, t, rh);
			Assert.Equal(9.3, td.Value, 1);
			Assert.Equal(MVOrigin.Calculated, td.Origin);
			Assert.Equal(48.7, Get(MVCode.Td__DEG_F, t, rh).Value, 1);
		}

		[Fact]
		public void DewFrostPoint_IsFrostPointBelowZeroOnly()
		{
			var rh = new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 80);
			var cold = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, -10);
			Assert.Equal(-12.8, Get(MVCode.Td__DEG_C, cold, rh).Value, 1);
			Assert.Equal(-11.4, Get(MVCode.TdTf__DEG_C, cold, rh).Value, 1);
			var warm = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 20);
			Assert.Equal(Get(MVCode.Td__DEG_C, warm, rh).Value, Get(MVCode.TdTf__DEG_C, warm, rh).Value, 6);
		}

		[Fact]
		public void MixingRatio_TakesPressureFromValuesElseStandardAtmosphere()
		{
			var t = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 20);
			var rh = new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 50);
			// 800 / 68.9475729 psi converts back to 800 mbar. The lower pressure raises the mixing
			// ratio from 7.24 to 9.20.
			var p = new MeasValue(MVCode.AirPres__PSI, MVOrigin.Measured, 800 / 68.9475729);
			Assert.Equal(7.24, Get(MVCode.r__G_KG, t, rh).Value, 2);
			Assert.Equal(9.20, Get(MVCode.r__G_KG, t, rh, p).Value, 2);
		}

		[Fact]
		public void Quantity_WithoutItsInputs_GivesFalse()
		{
			var conv = new Conversions();
			MeasValue value;
			var t = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 20);
			Assert.False(conv.TryGetMeasValue(MVCode.Td__DEG_C, new[] { t }, out value));
			Assert.Null(value);
			// CO2 cannot be derived from temperature and humidity, so even a complete humidity
			// input set gives false.
			Assert.False(conv.TryGetMeasValue(MVCode.CO2_MEAN__PPM, new[] { t, new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 50) }, out value));
		}
	}
}
