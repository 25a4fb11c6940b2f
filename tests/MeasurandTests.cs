/*
 * Unit tests of the measurand helpers: parsing code and class names, adding and removing codes in
 * lists, converting MeasValue between units, applying a device's UnitConversionStrategy and SIUS
 * through Conversions, and localizing CommProtException messages. NewDevice builds a minimal
 * Device carrying just the strategy and unit system under test.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CommProt.Tests
{
	public class MeasurandTests
	{
		private static Device NewDevice(UnitConversionStrategy strategy, SIUSUnit sius)
		{
			var device = new Device("port", 1, 0, "TX31", null, null);
			device.UnitConversion = strategy;
			device.SIUS = sius;
			return device;
		}

		[Fact]
		public void MeasurandHelpers_ParseAddRemoveAndConvert()
		{
			var codes = new List<MVCode>();
			// Both ';' and '|' separate names; "Tx" adds TEMP__DEG_C.
			MVCodeHelper.Add(codes, "Tx;RH__PCT|Td");
			// "Td" is both a code and a class: the code and every code of the class are added.
			Assert.Equal(new[] { MVCode.TEMP__DEG_C, MVCode.RH__PCT, MVCode.Td__DEG_C, MVCode.Td__DEG_F, MVCode.Td__DEG_K }, codes);
			// Removing "Td" takes out the code and the class members that were added with it.
			MVCodeHelper.Remove(codes, "Td");
			Assert.Equal(new[] { MVCode.TEMP__DEG_C, MVCode.RH__PCT }, codes);
			Assert.Equal(MVClass.Humidity, MVClassHelper.ParseSafe("humidity [%]"));
			Assert.Equal("b", StringHelper.GetSubstringInsideOf("\"", "\"", "a \"b\" c"));

			var value = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 20);
			// 20 °C becomes 20 × 9/5 + 32 = 68 °F.
			value.EnsureUnitSystemUS();
			Assert.Equal(MVCode.TEMP__DEG_F, value.Code);
			Assert.Equal(68, value.Value, 6);
			// 68 °F becomes (68 − 32) × 5/9 + 273.15 = 293.15 K.
			value.EnsureMVCode(MVCode.TEMP__DEG_K);
			Assert.Equal(293.15, value.Value, 6);
			// Kelvin counts as SI here, so the code stays TEMP__DEG_K.
			value.EnsureUnitSystemSI();
			Assert.Equal(MVCode.TEMP__DEG_K, value.Code);

			var device = NewDevice(UnitConversionStrategy.LeaveAsIs, SIUSUnit.Undefined);
			Assert.Equal(MVCode.AirPres__MBAR, device.ParseMVCode("AirPres__MBAR [mbar]"));
			Assert.Equal(MVClass.Temperature, device.ParseMVClass("Tx"));
			Assert.Equal("{0:0.##}", device.GetDefaultStringFormat(MVCode.TEMP__DEG_C));
		}

		[Fact]
		public void ParseSafe_TolerantNamesWithAndWithoutUnits()
		{
			Assert.Equal(MVCode.TdTf__DEG_F, MVCodeHelper.ParseSafe("tdtf__deg_f"));
			Assert.Equal(MVCode.e__MBAR, MVCodeHelper.ParseSafe("Ex [mbar]"));
			Assert.Equal(MVCode.e__PSI, MVCodeHelper.ParseSafe("Ex", false));
			Assert.Equal(MVCode.RH__PCT, MVCodeHelper.ParseSafe("Uw"));
			Assert.Equal(MVCode.X__PPM, MVCodeHelper.ParseSafe("Xk"));
			Assert.Equal(MVCode.INVALID, MVCodeHelper.ParseSafe("nothing"));
			Assert.Equal(MVCode.INVALID, MVCodeHelper.ParseSafe(null));
		}

		[Fact]
		public void EnsureMVCode_ConvertsWithinQuantityOnly()
		{
			var pressure = new MeasValue(MVCode.AirPres__MBAR, MVOrigin.Measured, 1100);
			pressure.EnsureMVCode(MVCode.AirPres__PSI);
			// 1100 mbar × about 0.0145 psi per mbar gives about 15.95 psi, checked to two
			// decimals.
			Assert.Equal(15.95, pressure.Value, 2);

			var temperature = new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 20);
			// Dew point is a different quantity from temperature, so the call throws and leaves
			// code and value untouched.
			Assert.Throws<ArgumentException>(() => temperature.EnsureMVCode(MVCode.Td__DEG_C));
			Assert.Equal(MVCode.TEMP__DEG_C, temperature.Code);
			Assert.Equal(20, temperature.Value);
		}

		[Theory]
		[InlineData(UnitConversionStrategy.LeaveAsIs, SIUSUnit.US, MVCode.TEMP__DEG_C)]
		[InlineData(UnitConversionStrategy.DeviceSetting, SIUSUnit.US, MVCode.TEMP__DEG_F)]
		[InlineData(UnitConversionStrategy.DeviceSetting, SIUSUnit.Undefined, MVCode.TEMP__DEG_C)]
		[InlineData(UnitConversionStrategy.DeviceOverLanguageSetting, SIUSUnit.US, MVCode.TEMP__DEG_F)]
		[InlineData(UnitConversionStrategy.FixedUS, SIUSUnit.SI, MVCode.TEMP__DEG_F)]
		[InlineData(UnitConversionStrategy.FixedSI, SIUSUnit.US, MVCode.TEMP__DEG_C)]
		public void ApplyUnitConversionStrategy_FollowsStrategy(UnitConversionStrategy strategy, SIUSUnit sius, MVCode expected)
		{
			// A fresh Device per row, converting 10 °C according to that row's strategy and unit
			// system.
			var converted = new Conversions().ApplyUnitConversionStrategy(NewDevice(strategy, sius), new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 10));
			Assert.Equal(expected, converted.Code);
		}

		[Fact]
		public void CommProtException_MessageLocalizedAndFormatted()
		{
			using (var prot = new CommProtEE31())
			{
				// The localizer returns a format string for one key and passes every other key
				// through unchanged; the exception fills {0} from its arguments.
				prot.LocalizeStringMethod = key => key == "exception.device.firmware.needed.unavailable" ? "Firmware for {0} missing" : key;
				var ex = new CommProtException(prot, "exception.device.firmware.needed.unavailable", new object[] { "0x1234" });
				Assert.Equal("Firmware for 0x1234 missing", ex.Message);
			}
		}
	}
}
