using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class Ee31MeasurementTests
	{
		[Fact]
		public void MeasCapabilities_ListMeasuredAndCalculated_SetEnablesASubset()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 20, 50);
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);

				// Temperature and humidity are the measured codes, and dew point appears among the
				// calculated ones.
				Assert.Equal(new[] { MVCode.TEMP__DEG_C, MVCode.RH__PCT }, Assert.Single(prot.GetMeasCapabilities(device, MVOrigin.Measured)).MVCodes);
				Assert.Contains(MVCode.Td__DEG_C, Assert.Single(prot.GetMeasCapabilities(device, MVOrigin.Calculated)).MVCodes);
				Assert.Equal(new[] { MVClass.Temperature, MVClass.Humidity }, device.GetSupportedMVClasses(MVOrigin.Measured));

				// Enabling only temperature is written to the transmitter, which then holds just
				// the temperature index.
				prot.SetMeasCapabilities(device, new List<MVCode> { MVCode.TEMP__DEG_C });

				Assert.Equal(new byte[] { Ee31Transmitter.TemperatureIndex }, tx.EnabledValues);
				Assert.True(prot.IsMeasValueSupported(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Measured));
				Assert.False(prot.IsMeasValueSupported(device, MVType.Any, 1, MVCode.RH__PCT, MVOrigin.Measured));
				// With humidity switched off, the dew point, which is calculated, is reported as
				// unsupported as well.
				Assert.False(prot.IsMeasValueSupported(device, MVType.Any, 1, MVCode.Td__DEG_C, MVOrigin.Any));
			}
		}

		[Fact]
		public void GetMeasValue_ReadsTemperatureHumidityAndDewPoint_IntervalsFromTheConfig()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 20, 50) }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);

				Assert.Equal(20, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 3);
				Assert.Equal(50, prot.GetMeasValue(device, MVType.Any, 1, MVCode.RH__PCT, MVOrigin.Any).Value, 3);
				// The dew point at 20 °C and 50 % RH comes out at about 9.3 °C and is marked
				// Calculated rather than read from the device.
				MeasValue td = prot.GetMeasValue(device, MVType.Any, 1, MVCode.Td__DEG_C, MVOrigin.Any);
				Assert.Equal(9.3, td.Value, 1);
				Assert.Equal(MVOrigin.Calculated, td.Origin);
				// The trigger must complete without error.
				prot.TriggerMeasurement(device);
				// The minimum interval of 1000 ms and the 1500 ms cache time come from the
				// configuration.
				Assert.Equal(1000u, prot.GetMinimumMeasInterval(device));
				Assert.Equal(1500u, prot.GetCacheMeasValsMSec(device));
			}
		}

		[Theory]
		[InlineData(null, MVCode.TEMP__DEG_F, 68)]
		[InlineData("FixedSI", MVCode.TEMP__DEG_C, 20)]
		public void GetMeasValue_DeviceSetToUS_UnitsAsTheConversionStrategySays(string strategy, MVCode measured, double value)
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 20, 50) { UnitSystem = 1 };
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				// Loads the shipped configuration and, when a strategy is given, appends a Product
				// element carrying it as DefaultUnitConversion before attaching the result.
				prot.RequestAttachConfig += (p, d) =>
				{
					var doc = new XmlDocument();
					doc.Load(Path.Combine(AppContext.BaseDirectory, "config", "TX31.xml"));
					if (strategy != null)
					{
						XmlElement product = doc.CreateElement("Product");
						product.SetAttribute("DefaultUnitConversion", strategy);
						doc.DocumentElement.AppendChild(product);
					}
					p.AttachConfig(d, doc.CreateNavigator());
				};
				Device device = Assert.Single(prot.Scan(line.HostPort));

				// Without a strategy, the device's US setting is followed and temperature is
				// reported in °F, with 20 °C as 68 °F; with FixedSI it stays in °C at 20.
				Assert.Equal(new[] { measured, MVCode.RH__PCT }, Assert.Single(prot.GetMeasCapabilities(device, MVOrigin.Measured)).MVCodes);
				Assert.Equal(value, prot.GetMeasValue(device, MVType.Any, 1, measured, MVOrigin.Measured).Value, 3);
				// The dew point stays in °C, at about 9.3, in both cases.
				Assert.Equal(9.3, prot.GetMeasValue(device, MVType.Any, 1, MVCode.Td__DEG_C, MVOrigin.Calculated).Value, 1);
			}
		}

		[Fact]
		public void GetMeasValue_AllowAge_ReusesARecentRead()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 20, 50);
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				// The last argument is the allowed age in milliseconds; 60000 lets any read from
				// the last minute be reused.
				Assert.Equal(20, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any, 60000).Value, 3);

				tx.Values[Ee31Transmitter.TemperatureIndex] = 25;
				Assert.Equal(20, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any, 60000).Value, 3);
				Thread.Sleep(10);
				// After a 10 ms pause, an allowed age of 1 ms is exceeded, which forces a fresh
				// read of 25.
				Assert.Equal(25, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any, 1).Value, 3);
			}
		}

		[Fact]
		public void GetMeasValueRange_FactoryFromTheConfig_ExtremeFromTheDevice()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 20, 50) }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				double min, max;

				// The factory range is -40 to 60 °C; in °F it becomes -40 and 140, since -40 is
				// the same on both scales and 60 × 9/5 + 32 = 140.
				Assert.True(prot.GetMeasValueRange(device, 0, MVCode.TEMP__DEG_C, RangeType.Factory, out min, out max));
				Assert.Equal(new[] { -40.0, 60.0 }, new[] { min, max });
				Assert.True(prot.GetMeasValueRange(device, 0, MVCode.TEMP__DEG_F, RangeType.Factory, out min, out max));
				Assert.Equal(-40, min, 3);
				Assert.Equal(140, max, 3);

				// The extreme range is -40 to 180 °C, and 180 × 9/5 + 32 = 356 °F.
				Assert.True(prot.GetMeasValueRange(device, 0, MVCode.TEMP__DEG_C, RangeType.Extreme, out min, out max));
				Assert.Equal(new[] { -40.0, 180.0 }, new[] { min, max });
				Assert.True(prot.GetMeasValueRange(device, 0, MVCode.TEMP__DEG_F, RangeType.Extreme, out min, out max));
				Assert.Equal(-40, min, 3);
				Assert.Equal(356, max, 3);
			}
		}

		[Fact]
		public void MeasurementIntervals_SetThenReadBack_OutsideTheRangeRefused()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 20, 50);
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);

				// The global interval range is 1 to 3600, and the interval after the scan is 15.
				MinMax<double> range = prot.GetMeasurementIntervalRange(device, MVClass.Global);
				Assert.Equal(new[] { 1.0, 3600.0 }, new[] { range.Min, range.Max });
				Assert.Equal(15, Assert.Single(prot.GetMeasurementIntervals(device), i => i.Key == MVClass.Global).Value, 6);

				Assert.True(prot.SetMeasurementIntervals(device, new[] { new KeyValuePair<MVClass, double>(MVClass.Global, 30) }));
				Assert.Equal(30, Assert.Single(prot.GetMeasurementIntervals(device)).Value, 6);

				Assert.False(prot.SetMeasurementIntervals(device, new[] { new KeyValuePair<MVClass, double>(MVClass.Global, 5000) }));
				Assert.Equal(30, Assert.Single(prot.GetMeasurementIntervals(device)).Value, 6);
				Assert.Equal(300, tx.MeasInterval);
			}
		}
	}
}
