/*
 * Runs CommProtE2Bus against an E2Probe connected through a StandInLine. Each test drives the
 * protocol code and changes the probe's memory or readings directly to see the effect. Session
 * scans the line once and keeps the Device it found; tests then call protocol methods on that
 * device, and Fresh bypasses the measurement cache. Tests change the probe's Customer array and
 * properties such as Temperature, Humidity, Status and DisturbedWrites between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class E2BusTests
	{
		/// <summary>
		/// The stand-in's E2 probe on a line, the protocol, and the device its scan found.
		/// </summary>
		private sealed class Session : IDisposable
		{
			/// <summary>
			/// Tests assign this probe's properties and memory to change what the device answers
			/// between protocol calls.
			/// </summary>
			public readonly E2Probe Probe = new E2Probe("P0001", "Probe", 21.5, 45);
			public readonly StandInLine Line;
			public readonly CommProtE2Bus Prot = new CommProtE2Bus();
			public readonly Device Device;

			public Session()
			{
				// Set in the constructor rather than as a field initializer because it needs the
				// Probe field, which an initializer may not reference.
				Line = new StandInLine(Probe);
				// Attached before Scan so the scan already uses the shipped configuration.
				Prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				// Single fails the test unless the scan finds exactly one device.
				Device = Prot.Scan(Line.HostPort).Single();
			}

			/// <summary>The value read now, not from the cache.</summary>
			public MeasValue Fresh(MVCode code)
			{
				// The sleep makes any cached value older than 1 ms, the allowed age passed last,
				// so the protocol reads the probe again.
				Thread.Sleep(5);
				return Prot.GetMeasValue(Device, MVType.Any, 1, code, MVOrigin.Any, 1);
			}

			public void Dispose()
			{
				// The protocol is disposed before the line it uses.
				Prot.Dispose();
				Line.Dispose();
			}
		}

		/// <summary>
		/// Zero-pads the text to a 16-byte field; text longer than 16 bytes throws in CopyTo.
		/// </summary>
		private static byte[] Text16(string text)
		{
			byte[] bytes = new byte[16];
			Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
			return bytes;
		}

		[Fact]
		public void QueryDevice_IdentifiesTheProbeOnlyAsItsOwnType()
		{
			using (var line = new StandInLine(new E2Probe("P0001", "Probe", 21.5, 45)))
			using (var prot = new CommProtE2Bus())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				// Asks address 0 for product "EE99". The same probe asked for "EE07" at the end
				// gives null.
				Device device = prot.QueryDevice(line.HostPort, 0, "EE99", "0", new ComPortSettings());

				Assert.Equal("EE99", device.ProductId);
				Assert.Equal("P0001", device.SerialNumber);
				// The firmware string is expected with a leading space.
				Assert.Equal(" 1.00", device.FirmwareVersion);
				Assert.Null(prot.QueryDevice(line.HostPort, 0, "EE07", "0", new ComPortSettings()));
			}
		}

		[Fact]
		public void VerifyDeviceAliveAndSameId_TellsASwappedAndASilentProbe()
		{
			using (var s = new Session())
			{
				// The freshly scanned probe answers, so RevitalizeDevice is expected to return
				// false and the check below to pass without an exception.
				Assert.False(s.Prot.RevitalizeDevice(s.Device));
				s.Prot.VerifyDeviceAliveAndSameId(s.Device);

				// Replacing the probe object on the line keeps the address but changes the serial,
				// which the check reports with both serials.
				s.Line.StandIn.Probe = new E2Probe("P0002", "Other", 20, 50);
				var replaced = Assert.Throws<CommProtExceptionDeviceReplaced>(() => s.Prot.VerifyDeviceAliveAndSameId(s.Device));
				Assert.Equal("P0001", replaced.SerialBefore);
				Assert.Equal("P0002", replaced.SerialAfter);

				// an empty serial where there was one: the probe no longer answers
				s.Line.StandIn.Probe = new E2Probe("", "Other", 20, 50);
				Assert.Throws<CommProtExceptionDeviceDead>(() => s.Prot.VerifyDeviceAliveAndSameId(s.Device));
			}

			// a probe that offers no customer serial is identified without one, and stays the same
			var probe = new E2Probe("P0003", "Probe", 21.5, 45);
			// Clears only the lowest bit of that availability byte.
			probe.Customer[E2Probe.AddrAvailability + 4] &= 0xFE;
			using (var line = new StandInLine(probe))
			using (var prot = new CommProtE2Bus())
			{
				Device device = line.ScanOne(prot);
				Assert.Null(device.SerialNumber);
				prot.VerifyDeviceAliveAndSameId(device);
			}
		}

		[Fact]
		public void SerialNumbers_FactoryInEuEMemory_CustomerReadFromCustomerMemory()
		{
			using (var s = new Session())
			{
				string serial;
				s.Prot.GetFactorySerialNumber(s.Device, out serial);
				Assert.Equal("P0001", serial);

				// Writing the factory serial leaves the customer serial untouched: it still reads
				// P0001.
				s.Prot.SetFactorySerialNumber(s.Device, "F1234");
				s.Prot.GetFactorySerialNumber(s.Device, out serial);
				Assert.Equal("F1234", serial);
				s.Prot.GetCustomerSerialNumber(s.Device, out serial);
				Assert.Equal("P0001", serial);

				s.Prot.SetCustomerSerialNumber(s.Device, "C42");
				s.Prot.GetCustomerSerialNumber(s.Device, out serial);
				Assert.Equal("C42", serial);

				// a serial the probe does not take, on every try, is not reported as written
				s.Probe.DisturbedWrites = 6;
				Assert.Throws<CommProtException>(() => s.Prot.SetCustomerSerialNumber(s.Device, "C43"));
			}
		}

		[Fact]
		public void DeviceName_IsReadAndWritten()
		{
			using (var s = new Session())
			{
				Assert.Equal("Probe", s.Prot.GetDeviceName(s.Device));
				s.Prot.SetDeviceName(s.Device, "Cellar");
				// SetDeviceName also updates the Device object, not only the probe's memory.
				Assert.Equal("Cellar", s.Device.DeviceName);
				Assert.Equal("Cellar", s.Prot.GetDeviceName(s.Device));
			}
		}

		[Fact]
		public void E2Write_WithAdapterCompare_IsResentOnceOnNakFF_ThenFails()
		{
			using (var s = new Session())
			{
				// the first write does not reach the memory: NAK 0xFF, the resend succeeds
				s.Probe.DisturbedWrites = 1;
				// Writes the raw 16-byte name field directly, which GetDeviceName then reads back
				// as text.
				s.Prot.E2WriteBytesCustomer(s.Device, E2Probe.AddrName, Text16("Cellar"));
				Assert.Equal("Cellar", s.Prot.GetDeviceName(s.Device));

				// reads back different twice: the write fails
				s.Probe.DisturbedWrites = 2;
				// The exception carries the fixed message below and leaves the stored name at its
				// previous value.
				var ex = Assert.Throws<CommProtException>(() => s.Prot.E2WriteBytesCustomer(s.Device, E2Probe.AddrName, Text16("Attic")));
				Assert.Equal("E2WriteBytesCustomer: SendCmd failed!", ex.Message);
				Assert.Equal("Cellar", s.Prot.GetDeviceName(s.Device));
			}
		}

		[Fact]
		public void Measurands_AreTheMappedE2ValuesAndWhatIsCalculatedFromThem()
		{
			using (var s = new Session())
			{
				// The probe measures only RH__PCT and TEMP__DEG_K, in that order. Celsius and the
				// dew point exist only as calculated codes, so asking for TEMP__DEG_C as Measured
				// gives false.
				var measured = s.Prot.GetMeasCapabilities(s.Device, MVOrigin.Measured).Single().MVCodes;
				Assert.Equal(new[] { MVCode.RH__PCT, MVCode.TEMP__DEG_K }, measured);
				var calculated = s.Prot.GetMeasCapabilities(s.Device, MVOrigin.Calculated).Single().MVCodes;
				Assert.Contains(MVCode.TEMP__DEG_C, calculated);
				Assert.Contains(MVCode.Td__DEG_C, calculated);
				// Any is expected to be the measured codes followed by those calculated codes not
				// already listed, which is the order Union produces.
				Assert.Equal(measured.Union(calculated), s.Prot.GetMeasCapabilities(s.Device, MVOrigin.Any).Single().MVCodes);

				Assert.True(s.Prot.IsMeasValueSupported(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any));
				Assert.False(s.Prot.IsMeasValueSupported(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Measured));
				Assert.False(s.Prot.IsMeasValueSupported(s.Device, MVType.Any, 1, MVCode.CO2_MEAN__PPM, MVOrigin.Any));
				// Td appears as a supported class although it is only calculated.
				var classes = s.Device.GetSupportedMVClasses(MVOrigin.Any);
				Assert.Contains(MVClass.Temperature, classes);
				Assert.Contains(MVClass.Humidity, classes);
				Assert.Contains(MVClass.Td, classes);
			}
		}

		[Fact]
		public void MeasValues_FromThe0x58Words_ConvertedAndCalculated()
		{
			using (var s = new Session())
			{
				MeasValue t = s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any);
				MeasValue rh = s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.RH__PCT, MVOrigin.Any);
				Assert.Equal(21.5, t.Value, 2);
				Assert.Equal(45, rh.Value, 2);
				// 21.5 °C * 9/5 + 32 = 70.7 °F.
				Assert.Equal(70.7, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_F, MVOrigin.Any).Value, 2);
				MeasValue expected;
				// The expected dew point comes from Conversions on the same two values, so the
				// device path must calculate it the same way to six digits.
				Assert.True(new Conversions().TryGetMeasValue(MVCode.Td__DEG_C, new[] { t, rh }, out expected));
				MeasValue td = s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.Td__DEG_C, MVOrigin.Any);
				Assert.Equal(expected.Value, td.Value, 6);
				Assert.Equal(MVOrigin.Calculated, td.Origin);

				s.Prot.TriggerMeasurement(s.Device);
				Assert.Equal(600u, s.Prot.GetMinimumMeasInterval(s.Device));
				Assert.Equal(900u, s.Prot.GetCacheMeasValsMSec(s.Device));
			}
		}

		[Fact]
		public void MeasValues_ComeFromTheCacheWithinTheAllowedAge_AndInvalidOnesAreLeftOut()
		{
			using (var s = new Session())
			{
				Assert.Equal(21.5, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 2);
				s.Probe.Temperature = 25;
				// An allowed age of 60000 ms accepts the cached 21.5 although the probe now reads
				// 25; Fresh then gets 25.
				Assert.Equal(21.5, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any, 60000).Value, 2);
				Assert.Equal(25, s.Fresh(MVCode.TEMP__DEG_C).Value, 2);

				// the status byte marks the temperature invalid: it and what needs it are missing
				s.Probe.Status = E2Probe.TemperatureBit;
				Assert.Null(s.Fresh(MVCode.TEMP__DEG_C));
				Assert.Null(s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.Td__DEG_C, MVOrigin.Any));
				Assert.Equal(45, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.RH__PCT, MVOrigin.Any).Value, 2);
			}
		}

		[Fact]
		public void MeasValueRange_FactoryFromTheConfiguredEuELimits_NoExtreme()
		{
			using (var s = new Session())
			{
				double min, max;
				Assert.True(s.Prot.GetMeasValueRange(s.Device, 0, MVCode.RH__PCT, RangeType.Factory, out min, out max));
				Assert.Equal(0, min);
				Assert.Equal(100, max);
				// 233.15 K and 453.15 K are -40 °C and 180 °C.
				Assert.True(s.Prot.GetMeasValueRange(s.Device, 0, MVCode.TEMP__DEG_K, RangeType.Factory, out min, out max));
				Assert.Equal(233.15, min, 6);
				Assert.Equal(453.15, max, 6);
				// The probe has no extreme range, so the call returns false.
				Assert.False(s.Prot.GetMeasValueRange(s.Device, 0, MVCode.RH__PCT, RangeType.Extreme, out min, out max));
			}
		}

		[Fact]
		public void MeasurementIntervals_OneDeviceWideIntervalForTheConfiguredClasses()
		{
			using (var s = new Session())
			{
				MinMax<double> range = s.Prot.GetMeasurementIntervalRange(s.Device, MVClass.Temperature);
				Assert.Equal(1, range.Min);
				Assert.Equal(60, range.Max);
				// A class without an interval setting gives null rather than a range.
				Assert.Null(s.Prot.GetMeasurementIntervalRange(s.Device, MVClass.Pressure));

				var intervals = s.Prot.GetMeasurementIntervals(s.Device);
				// Humidity and Temperature share one device-wide interval, so both report 5.0, and
				// setting Temperature to 12.5 changes both.
				Assert.Equal(new[] { MVClass.Humidity, MVClass.Temperature }, intervals.Select(i => i.Key));
				Assert.All(intervals, i => Assert.Equal(5.0, i.Value));

				Assert.True(s.Prot.SetMeasurementIntervals(s.Device, new[] { new KeyValuePair<MVClass, double>(MVClass.Temperature, 12.5) }));
				Assert.All(s.Prot.GetMeasurementIntervals(s.Device), i => Assert.Equal(12.5, i.Value));
			}
		}

		[Fact]
		public void PhysicalOutputs_ReadFromTheOutputArea_AChangeIsWrittenBack()
		{
			using (var s = new Session())
			{
				// A single current output, 4..20 mapped onto -40..60 °C.
				var output = Assert.IsType<AnalogOutput>(s.Prot.GetPhysicalOutputs(s.Device).Single());
				Assert.Equal(1, output.HWPortId);
				Assert.Equal(PhysOutputType.I, output.Type);
				Assert.Equal(MVCode.TEMP__DEG_C, output.Code);
				Assert.Equal(new[] { 4.0, 20.0 }, new[] { output.PhysRange.Min, output.PhysRange.Max });
				Assert.Equal(new[] { -40.0, 60.0 }, new[] { output.MVRange.Min, output.MVRange.Max });

				var changed = new AnalogOutput(s.Device, PhysOutputType.U, 1, MVCode.TEMP__DEG_C, 1, new MinMax<double>(0, 10), new MinMax<double>(-20, 80));
				s.Prot.SetPhysicalOutput(s.Device, changed);
				// Queries the device anew, so the output is read back from the probe rather than
				// taken from the object just written.
				Device again = s.Prot.QueryDevice(s.Line.HostPort, 0, "EE99", "0", new ComPortSettings());
				var reread = Assert.IsType<AnalogOutput>(s.Prot.GetPhysicalOutputs(again).Single());
				Assert.Equal(PhysOutputType.U, reread.Type);
				Assert.Equal(new[] { 0.0, 10.0 }, new[] { reread.PhysRange.Min, reread.PhysRange.Max });
				Assert.Equal(new[] { -20.0, 80.0 }, new[] { reread.MVRange.Min, reread.MVRange.Max });

				// Converting to US switches the code to TEMP__DEG_F and the range to -20 * 9/5 +
				// 32 = -4 and 80 * 9/5 + 32 = 176.
				reread.ConvertTo(SIUSUnit.US);
				Assert.Equal(MVCode.TEMP__DEG_F, reread.Code);
				Assert.Equal(-4, reread.MVRange.Min, 6);
				Assert.Equal(176, reread.MVRange.Max, 6);
			}
		}

		[Fact]
		public void CustomerCalibration_SupportDateAndReset()
		{
			using (var s = new Session())
			{
				Assert.True(s.Prot.IsCustomerCalibrationSupported(s.Device, MVClass.Humidity));
				Assert.False(s.Prot.IsCustomerCalibrationSupported(s.Device, MVClass.Pressure));
				// the global calibration hides behind the per-class ones
				Assert.False(s.Prot.IsCustomerCalibrationSupported(s.Device, MVClass.Global));
				// Passing false as the third argument makes Global report as supported.
				Assert.True(s.Prot.IsCustomerCalibrationSupported(s.Device, MVClass.Global, false));

				DateTime? date;
				Assert.True(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
				Assert.Equal(new DateTime(2024, 3, 5), date);
				Assert.False(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Temperature, out date));
				Assert.Null(date);

				// an offset of +2 %RH in the probe's calibration record, then reset
				s.Probe.Customer[E2Probe.AddrCalHumidity] = 200;
				// 45 %RH plus the +2 offset reads 47. The reset removes the record, so both the
				// value and the calibrated flag go back.
				Assert.Equal(47, s.Fresh(MVCode.RH__PCT).Value, 2);
				s.Prot.ResetCustomerCalibration(s.Device, MVClass.Humidity);
				Assert.False(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
				Assert.Equal(45, s.Fresh(MVCode.RH__PCT).Value, 2);
			}
		}

		[Fact]
		public void MultiPointCalibration_TwoPointsMoveTheLineThroughBothReferences()
		{
			using (var s = new Session())
			{
				// Humidity, two points: the probe reads 45 when the first reference, 40, is set,
				// and 80 when the second, 85, is set.
				MultiPtCalData mpcd = s.Prot.MultiPointCalibrationInit(s.Device, MVClass.Humidity, 0, 2);
				s.Prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 40), null);
				s.Probe.Humidity = 80;
				s.Prot.MultiPointCalibrationSetPoint(mpcd, 2, new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 85), null);
				s.Prot.MultiPointCalibrationFinalize(mpcd);

				// The new line maps 80 to 85 and 45 to 40, a slope of 45 / 35; finishing also
				// stamps today's date.
				Assert.Equal(85, s.Fresh(MVCode.RH__PCT).Value, 1);
				s.Probe.Humidity = 45;
				Assert.Equal(40, s.Fresh(MVCode.RH__PCT).Value, 1);
				DateTime? date;
				Assert.True(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
				Assert.Equal(DateTime.Today, date);
			}
		}

		[Fact]
		public void MultiPointCalibration_LeftAfterOnePoint_IsRolledBack()
		{
			using (var s = new Session())
			{
				MultiPtCalData mpcd = s.Prot.MultiPointCalibrationInit(s.Device, MVClass.Humidity, 0, 2);
				s.Prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.RH__PCT, MVOrigin.Measured, 40), null);
				// The first point takes effect at once, so the reading already shows 40 before
				// Finalize.
				Assert.Equal(40, s.Fresh(MVCode.RH__PCT).Value, 1);
				s.Prot.MultiPointCalibrationFinalize(mpcd);

				// Finalizing with a point missing restores the reading of 45 and the earlier
				// calibration date.
				Assert.Equal(45, s.Fresh(MVCode.RH__PCT).Value, 2);
				DateTime? date;
				Assert.True(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
				Assert.Equal(new DateTime(2024, 3, 5), date);
			}
		}

		[Fact]
		public void AutoAdjustment_OfTheDewPointClass_StartsOnTheProbe()
		{
			using (var s = new Session())
			{
				Assert.Equal(new[] { MVClass.Specific }, s.Prot.GetAutoAdjustmentSupportedMVClasses(s.Device));
				Assert.True(s.Prot.IsAutoAdjustmentSupported(s.Device, MVClass.Specific));
				Assert.False(s.Prot.IsAutoAdjustmentSupported(s.Device, MVClass.Humidity));
				Assert.False(s.Prot.IsAutoAdjusting(s.Device, MVClass.Specific));
				// Once StartAutoAdjustment returns true, IsAutoAdjusting reports the running state
				// at once.
				Assert.True(s.Prot.StartAutoAdjustment(s.Device, MVClass.Specific));
				Assert.True(s.Prot.IsAutoAdjusting(s.Device, MVClass.Specific));
			}
		}

		[Fact]
		public void BackupAndRestore_BringBackTheCustomerCalibration()
		{
			using (var s = new Session())
			{
				s.Probe.Customer[E2Probe.AddrCalHumidity] = 200;
				// temperature: offset 1, gain 1.01, points 233.15 .. 453.15 K
				byte[] temperatureRecord = { 100, 0, 0x48, 0x81, 0x13, 0x5B, 0x03, 0xB1 };
				Array.Copy(temperatureRecord, 0, s.Probe.Customer, E2Probe.AddrCalTemperature, 8);
				// Backup with CustomerCalibrations returns one calibration record per class; both
				// the humidity and the temperature records are expected.
				BackupRestoreData backup = s.Prot.Backup(s.Device, BackupRestoreMode.CustomerCalibrations);
				Assert.Contains(MVClass.Humidity, backup.CalDatas.Keys);
				var temperature = (CalData00)backup.CalDatas[MVClass.Temperature];
				// Values are rounded to two places before comparing.
				Assert.Equal(new[] { 1, 1.01, 233.15, 453.15 }, new[] { temperature.offset, temperature.gain, temperature.ptLo, temperature.ptHi }.Select(v => Math.Round(v, 2)));

				// Resetting Global clears every class, so RH reads the raw 45 again.
				s.Prot.ResetCustomerCalibration(s.Device, MVClass.Global);
				Assert.Equal(45, s.Fresh(MVCode.RH__PCT).Value, 2);
				// one point below the middle of the output range, 5.5 -> 5 °C: the line turns about
				// the kept high point
				s.Probe.Temperature = 5.5;
				Assert.Equal(5.5, s.Fresh(MVCode.TEMP__DEG_C).Value, 2);
				MultiPtCalData mpcd = s.Prot.MultiPointCalibrationInit(s.Device, MVClass.Temperature, 0, 1);
				s.Prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Measured, 5), null);
				s.Prot.MultiPointCalibrationFinalize(mpcd);
				s.Probe.Temperature = 35;
				// The kept high point is 453.15 K = 180 °C and the new point is 5.5 -> 5, so the
				// slope is 175 / 174.5. A reading of 35 therefore gives 5 + 29.5 * 175 / 174.5 =
				// 34.58.
				Assert.Equal(34.58, s.Fresh(MVCode.TEMP__DEG_C).Value, 2);
				Assert.Equal(453.15, ((CalData00)s.Prot.Backup(s.Device, BackupRestoreMode.CustomerCalibrations).CalDatas[MVClass.Temperature]).ptHi, 2);

				// Restore writes back the humidity offset, the exact temperature bytes and the
				// earlier calibration date.
				s.Prot.Restore(s.Device, backup);
				Assert.Equal(47, s.Fresh(MVCode.RH__PCT).Value, 2);
				Assert.Equal(temperatureRecord, s.Probe.Customer.Skip(E2Probe.AddrCalTemperature).Take(8));
				DateTime? date;
				Assert.True(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
				Assert.Equal(new DateTime(2024, 3, 5), date);
			}
		}

		[Fact]
		public void FactoryReset_ResetsTheCalibrations()
		{
			using (var s = new Session())
			{
				s.Probe.Customer[E2Probe.AddrCalHumidity] = 200;
				s.Probe.Customer[E2Probe.AddrCalTemperature] = 100;
				// Both offsets show in the readings: 21.5 becomes 22.5.
				Assert.Equal(22.5, s.Fresh(MVCode.TEMP__DEG_C).Value, 2);

				// FactoryReset removes both customer records.
				s.Prot.FactoryReset(s.Device);
				Assert.Equal(21.5, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 2);
				Assert.Equal(45, s.Prot.GetMeasValue(s.Device, MVType.Any, 1, MVCode.RH__PCT, MVOrigin.Any).Value, 2);
				DateTime? date;
				Assert.False(s.Prot.IsCustomerCalibrated(s.Device, MVClass.Humidity, out date));
			}
		}

		[Fact]
		public void MayShowUIControl_FollowsWhatTheProbeOffers()
		{
			using (var s = new Session())
			{
				// Controls are named by string. The answers follow what this probe offers, such as
				// a changeable name, intervals and auto adjustment, but no display settings and no
				// reboot.
				Assert.True(s.Prot.MayShowUIControl(s.Device, "ChangeDeviceName", null));
				Assert.True(s.Prot.MayShowUIControl(s.Device, "GetMeasurementInterval", null));
				Assert.True(s.Prot.MayShowUIControl(s.Device, "AutoAdjustment", null));
				Assert.False(s.Prot.MayShowUIControl(s.Device, "DisplaySettings", null));
				Assert.False(s.Prot.MayShowUIControl(s.Device, "Reboot", null));
				// CalibrationReset takes the class as a parameter and agrees with
				// IsCustomerCalibrationSupported: yes for Humidity, no for Pressure.
				Assert.True(s.Prot.MayShowUIControl(s.Device, "CalibrationReset", new Dictionary<string, string> { { "MVClass", "Humidity" } }));
				Assert.False(s.Prot.MayShowUIControl(s.Device, "CalibrationReset", new Dictionary<string, string> { { "MVClass", "Pressure" } }));
			}
		}
	}
}
