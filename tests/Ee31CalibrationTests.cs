using System;
using System.Linq;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class Ee31CalibrationTests
	{
		private static CalData00 temperatureCalibration(CommProtEE31 prot, Device device)
		{
			return (CalData00)prot.Backup(device, BackupRestoreMode.CustomerCalibrations).CalDatas[MVClass.Temperature];
		}

		[Fact]
		public void CustomerCalibration_ReportsTheDateAndResetClearsIt()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			// The three date bytes are day, month and two-digit year, as the date asserted below
			// shows.
			tx.Calibrations[Ee31Transmitter.TemperatureIndex].Date = new byte[] { 15, 6, 23 };
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				DateTime? date;

				Assert.True(prot.IsCustomerCalibrationSupported(device, MVClass.Temperature));
				// A record with a date counts as customer calibrated, and the date comes back
				// through the out parameter.
				Assert.True(prot.IsCustomerCalibrated(device, MVClass.Temperature, out date));
				Assert.Equal(new DateTime(2023, 6, 15), date);
				// Humidity keeps its default record, so it is reported as uncalibrated and the out
				// date is null.
				Assert.False(prot.IsCustomerCalibrated(device, MVClass.Humidity, out date));
				Assert.Null(date);

				// The reset clears the record, so the same query now reports false.
				prot.ResetCustomerCalibration(device, MVClass.Temperature);
				Assert.False(prot.IsCustomerCalibrated(device, MVClass.Temperature, out date));
			}
		}

		[Fact]
		public void CustomerCalibration_ClassesTheDeviceLacksAndGlobalReset()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			tx.Calibrations[Ee31Transmitter.TemperatureIndex].Date = new byte[] { 15, 6, 23 };
			// Both measured classes get a date so that the global reset below has something to
			// clear in each.
			tx.Calibrations[Ee31Transmitter.HumidityIndex].Date = new byte[] { 1, 2, 24 };
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				DateTime? date;

				// This transmitter measures no pressure, so no customer calibration is offered for
				// that class.
				Assert.False(prot.IsCustomerCalibrationSupported(device, MVClass.Pressure));

				// MVClass.Global resets every class at once, so neither temperature nor humidity
				// stays calibrated.
				prot.ResetCustomerCalibration(device, MVClass.Global);
				Assert.False(prot.IsCustomerCalibrated(device, MVClass.Temperature, out date));
				Assert.False(prot.IsCustomerCalibrated(device, MVClass.Humidity, out date));
			}
		}

		[Fact]
		public void CustomerCalibration_WithoutTheDateCommandReadsTheConfiguredAddresses()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			tx.Commands.Remove(0xE1);
			CalibrationRecord record = tx.Calibrations[Ee31Transmitter.TemperatureIndex];
			// A nonzero offset together with the date makes temperature count as calibrated on
			// this read path.
			record.Offset = 0.5f;
			record.Date = new byte[] { 15, 6, 23 };
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				DateTime? date;

				Assert.True(prot.IsCustomerCalibrated(device, MVClass.Temperature, out date));
				Assert.Equal(new DateTime(2023, 6, 15), date);
				// offset 0 and gain 1: supported, not calibrated
				Assert.True(prot.IsCustomerCalibrationSupported(device, MVClass.Humidity));
				Assert.False(prot.IsCustomerCalibrated(device, MVClass.Humidity, out date));
			}
		}

		[Fact]
		public void MultiPointCalibration_DeviceHoldsTheLineThroughBothPoints()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 0.4f, 45);
			// The second transmitter is never calibrated; its reading is checked later to show
			// that calibrating one device leaves the other untouched.
			using (var line = new StandInLine(new[] { tx, new Ee31Transmitter(2, "S0002", "Second", 40.8f, 45) }))
			using (var prot = new CommProtEE31())
			{
				// The handler attaches the shipped configuration to each device the scan finds.
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				var devices = prot.Scan(line.HostPort).OrderBy(d => d.SerialNumber).ToList();
				Device device = devices[0];

				// Init prepares a two-point run on the temperature class, and the returned
				// MultiPtCalData carries the run's state through the set-point and finalize calls,
				// which must follow in that order.
				MultiPtCalData mpcd = prot.MultiPointCalibrationInit(device, MVClass.Temperature, 0, 2);
				prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.AbsoluteValue, 0.0), null);
				tx.Values[Ee31Transmitter.TemperatureIndex] = 40.8f;
				prot.MultiPointCalibrationSetPoint(mpcd, 2, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.AbsoluteValue, 40.0), null);
				prot.MultiPointCalibrationFinalize(mpcd);

				// raw 0.4 -> 0 and raw 40.8 -> 40
				CalData00 cal = temperatureCalibration(prot, device);
				// Gain is the reference span over the raw span, 40 / (40.8 - 0.4) = 40 / 40.4 ≈
				// 0.9901, and the offset maps raw 0.4 to 0: 0 - 0.9901 × 0.4 ≈ -0.396.
				Assert.Equal(40.0 / 40.4, cal.gain, 4);
				Assert.Equal(-0.4 * 40.0 / 40.4, cal.offset, 4);
				// Finalizing stamps the record with today's date.
				Assert.Equal(DateTime.Today, cal.timestamp);
				// The calibrated device now reports the raw 40.8 as 40, while the second device
				// still reports 40.8.
				Assert.Equal(40.0, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 3);
				Assert.Equal(40.8, prot.GetMeasValue(devices[1], MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 3);

				prot.ResetCustomerCalibration(device, MVClass.Temperature);
				// After the reset, the raw value passes through unchanged again.
				Assert.Equal(40.8, prot.GetMeasValue(device, MVType.Any, 1, MVCode.TEMP__DEG_C, MVOrigin.Any).Value, 3);
			}
		}

		[Fact]
		public void MultiPointCalibration_OutOfRangeRefusedAndUnfinishedRunRolledBack()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 0.4f, 45);
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);

				// This is a three-point run, of which only one point is completed below.
				MultiPtCalData mpcd = prot.MultiPointCalibrationInit(device, MVClass.Temperature, 0, 3);
				// A reference of 80 against a raw reading of 0.4 is refused with this message key,
				// and the run stays usable, as the retry on the same MultiPtCalData shows.
				var ex = Assert.Throws<CommProtException>(() => prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.AbsoluteValue, 80.0), null));
				Assert.Equal("exception.customer.adjustment.values.out.of.range", ex.Message);

				prot.MultiPointCalibrationSetPoint(mpcd, 1, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.AbsoluteValue, 0.0), null);
				// Each accepted point is written to the device at once, so the gain already
				// differs from 1 before finalizing.
				Assert.NotEqual(1.0, temperatureCalibration(prot, device).gain);
				// one of three points done: finalizing writes the calibration from before back
				prot.MultiPointCalibrationFinalize(mpcd);
				CalData00 cal = temperatureCalibration(prot, device);
				Assert.Equal(1.0, cal.gain);
				Assert.Equal(0.0, cal.offset);
			}
		}

		[Fact]
		public void AutoAdjustment_ConfiguredClassStartsAndRuns()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);

				// Only humidity is listed as auto-adjustable for this transmitter, and nothing is
				// running right after the scan.
				Assert.Equal(new[] { MVClass.Humidity }, prot.GetAutoAdjustmentSupportedMVClasses(device));
				Assert.True(prot.IsAutoAdjustmentSupported(device, MVClass.Humidity));
				Assert.False(prot.IsAutoAdjustmentSupported(device, MVClass.Temperature));
				Assert.False(prot.IsAutoAdjusting(device, MVClass.Humidity));

				// A successful start returns true, and the device then reports the adjustment as
				// in progress.
				Assert.True(prot.StartAutoAdjustment(device, MVClass.Humidity));
				Assert.True(prot.IsAutoAdjusting(device, MVClass.Humidity));
				// a second start while one runs is refused by the device
				Assert.False(prot.StartAutoAdjustment(device, MVClass.Humidity));
			}
		}

		[Fact]
		public void BackupRestore_BringsTheBackedUpRecordsBack()
		{
			var tx = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			// Each field of the temperature record gets a distinct value so that the restore can
			// be checked field by field.
			tx.Calibrations[Ee31Transmitter.TemperatureIndex] = new CalibrationRecord() { Offset = 0.5f, Gain = 1.02f, PtLo = 5f, PtHi = 35f, Date = new byte[] { 15, 6, 23 } };
			using (var line = new StandInLine(new[] { tx }))
			using (var prot = new CommProtEE31())
			{
				Device device = line.ScanOne(prot);
				DateTime? date;

				// A full backup holds one calibration entry per measured class, temperature first
				// and then humidity.
				BackupRestoreData data = prot.Backup(device, BackupRestoreMode.Full);
				Assert.Equal(new[] { MVClass.Temperature, MVClass.Humidity }, data.CalDatas.Keys);

				prot.ResetCustomerCalibration(device, MVClass.Temperature);
				// Restore without a mode puts back the whole record, date included, that the reset
				// had just cleared.
				prot.Restore(device, data);
				CalibrationRecord record = tx.Calibrations[Ee31Transmitter.TemperatureIndex];
				Assert.Equal(new[] { 0.5f, 1.02f, 5f, 35f }, new[] { record.Offset, record.Gain, record.PtLo, record.PtHi });
				Assert.True(prot.IsCustomerCalibrated(device, MVClass.Temperature, out date));
				Assert.Equal(new DateTime(2023, 6, 15), date);

				prot.ResetCustomerCalibration(device, MVClass.Temperature);
				// Restoring only the customer calibrations also brings the gain back.
				prot.Restore(device, data, BackupRestoreMode.CustomerCalibrations);
				Assert.Equal(1.02f, tx.Calibrations[Ee31Transmitter.TemperatureIndex].Gain);
			}
		}
	}
}
