/*
 * Tests CommProtEE31 against a StandInLine of simulated Ee31Transmitter devices reached through
 * the line's HostPort. They cover scanning, display settings and sensor settings read back after a
 * write, factory reset and reboot allowed or refused by the attached configuration, the
 * intelligent-probe scan and UI-control visibility. Configuration comes through
 * RequestAttachConfig, either as the shipped handler or as an XML document built around the
 * translations fragment. To make a device leave a command unanswered, a test swaps that command's
 * handler in the transmitter's Commands dictionary for one returning null. It lowers
 * CmdTimeoutMSec first so each wait is short, then restores the handler from a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class Ee31SettingsTests
	{
		/// <summary>
		/// MVCodeTranslations fragment mapping EE31 indexes 0 and 1 to the temperature and humidity
		/// codes; it is spliced inside EE31Protocol in every configuration the tests build
		/// themselves.
		/// </summary>
		private const string translations =
			"<MVCodeTranslations Cmd=\"0x33\"><MVCodeTranslation EE31Index=\"0\" MVCode=\"TEMP__DEG_C\" /><MVCodeTranslation EE31Index=\"1\" MVCode=\"RH__PCT\" /></MVCodeTranslations>";

		/// <summary>
		/// A RequestAttachConfig handler attaching the given configuration document.
		/// </summary>
		private static ACommProtBase.RequestAttachConfigHandler attach(string xml)
		{
			// The XML is parsed again each time the handler runs, so every attached device gets
			// its own navigator; malformed XML would throw from XPathDocument while the scan
			// attaches the configuration.
			return (prot, device) => prot.AttachConfig(device, new XPathDocument(new StringReader(xml)).CreateNavigator());
		}

		[Fact]
		public void DisplaySettings_ChangedOnWhatWasReadAreReadBack()
		{
			// Kept in a variable because its Commands dictionary is changed further down to
			// silence single commands.
			var first = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			using (var line = new StandInLine(new[] { first, new Ee31Transmitter(2, "S0002", "Second", 22, 50) }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				// Ordering by serial number makes devices[0] the S0001 transmitter held in first,
				// whatever order the scan reports devices in.
				var devices = prot.Scan(line.HostPort).OrderBy(d => d.SerialNumber).ToList();
				Assert.Equal(2, devices.Count);
				// Read before the write so the second device's values can later be compared with
				// what it held before.
				var other = prot.GetDisplaySettings(devices[1]);

				// A host fills what it read, as it would outside the library.
				var settings = prot.GetDisplaySettings(devices[0]);
				settings.DisplayMode = DisplayMode.FIVE_VALUES;
				// MVCode.None is part of the list, and the read-back below expects all three
				// entries in the same order.
				settings.AssignedMeasurands = new List<MVCode>() { MVCode.RH__PCT, MVCode.TEMP__DEG_C, MVCode.None };
				settings.SwitchInterval = 2500;
				settings.BacklightActive = false;
				settings.BacklightBrightness = 60;
				settings.Contrast = 71;
				settings.DisplayOrientation = DisplayOrientation.UpsideDown;
				prot.SetDisplaySettings(devices[0], settings);
				var read = prot.GetDisplaySettings(devices[0]);

				Assert.Equal(DisplayMode.FIVE_VALUES, read.DisplayMode);
				Assert.Equal(new[] { MVCode.RH__PCT, MVCode.TEMP__DEG_C, MVCode.None }, read.AssignedMeasurands);
				Assert.Equal(2500, read.SwitchInterval);
				Assert.False(read.BacklightActive);
				Assert.Equal(60, read.BacklightBrightness);
				Assert.Equal(71, read.Contrast);
				Assert.Equal(DisplayOrientation.UpsideDown, read.DisplayOrientation);
				// The second device must keep its contrast and orientation after the first device
				// is written.
				var otherAfter = prot.GetDisplaySettings(devices[1]);
				Assert.Equal(other.Contrast, otherAfter.Contrast);
				Assert.Equal(other.DisplayOrientation, otherAfter.DisplayOrientation);
				// Device 1 must not already hold 71; otherwise the equality above could hold by
				// chance instead of showing that the write reached only device 0.
				Assert.NotEqual(71, otherAfter.Contrast);

				// a display command left unanswered is not taken for the ACK of the one before it
				prot.CmdTimeoutMSec = 200;
				// A copy of the handlers is taken before any swap so each original can be put
				// back; a handler returning null leaves its command unanswered.
				var handlers = new Dictionary<byte, Func<byte[], Reply>>(first.Commands);
				first.Commands[0xDF] = p => null;
				// An unanswered read does not throw: GetDisplaySettings still returns settings,
				// with a null Contrast.
				Assert.Null(prot.GetDisplaySettings(devices[0]).Contrast);
				// Restored before the write checks so that only the command under test stays
				// silent.
				first.Commands[0xDF] = handlers[0xDF];
				// Each command is silenced on its own and restored after its attempt, so each
				// CommProtException comes from exactly one unanswered command.
				foreach (byte cmd in new byte[] { 0xBA, 0xB9 })
				{
					first.Commands[cmd] = p => null;
					Assert.Throws<CommProtException>(() => prot.SetDisplaySettings(devices[0], settings));
					first.Commands[cmd] = handlers[cmd];
				}
			}
		}

		/// <summary>
		/// Scans without any RequestAttachConfig handler, and the device still reports both
		/// capabilities.
		/// </summary>
		[Fact]
		public void FactoryResetAndReboot_ReachTheDeviceWhenTheConfigGrantsThem()
		{
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);
				Assert.True(device.SupportsFactoryReset);
				Assert.True(device.SupportsReboot);
				// Setting 95.5 first makes the reset visible, since afterwards the pressure must
				// read 101.325 again.
				prot.SetAirPressure(device, new MeasValue(MVCode.AirPressureAbs_kPa, MVOrigin.Nominal, 95.5));

				prot.FactoryReset(device);
				prot.Reboot(device);

				Assert.Equal(101.325, prot.GetAirPressure(device).Value, 3);
				Assert.Equal(1, transmitter.Reboots);
			}
		}

		[Fact]
		public void FactoryResetAndReboot_AreRefusedWhenTheConfigMarksThemUnsupported()
		{
			// Same starting state as the granting test, but the configuration marks 0x63 and 0x62
			// as Unsupported.
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				// Only the CmdSpecialTreatments entries differ from a bare configuration, so the
				// refusals below come from them.
				prot.RequestAttachConfig += attach("<CommProt><EE31Protocol>" + translations
					+ "<CmdSpecialTreatments><CmdSpecialTreatment Cmd=\"0x63\" Unsupported=\"true\" /><CmdSpecialTreatment Cmd=\"0x62\" Unsupported=\"true\" /></CmdSpecialTreatments>"
					+ "</EE31Protocol></CommProt>");
				var device = Assert.Single(prot.Scan(line.HostPort));
				prot.SetAirPressure(device, new MeasValue(MVCode.AirPressureAbs_kPa, MVOrigin.Nominal, 95.5));

				// No LocalizeStringMethod is set on this instance, and the messages are compared
				// with the exception keys as they stand.
				Assert.Equal("exception.factoryreset.unsupported", Assert.Throws<CommProtException>(() => prot.FactoryReset(device)).Message);
				Assert.Equal("exception.reboot.unsupported", Assert.Throws<CommProtException>(() => prot.Reboot(device)).Message);

				// Pressure still at 95.5 and no reboot counted show that the refused calls changed
				// nothing on the device.
				Assert.Equal(95.5, prot.GetAirPressure(device).Value, 3);
				Assert.Equal(0, transmitter.Reboots);
			}
		}

		[Fact]
		public void SensorSettings_WrittenAreReadBack()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);
				// These out variables are reused by every getter; each assertion reads them right
				// after its own getter.
				double a, b, c, d, e;
				TimeSpanObj span;
				bool enabled;
				MeasValue value;

				prot.SetAirPressure(device, new MeasValue(MVCode.AirPressureAbs_kPa, MVOrigin.Nominal, 95.5));
				Assert.Equal(95.5, prot.GetAirPressure(device).Value, 3);

				// Read back as 90 minutes, so the four arguments are days, hours, minutes,
				// seconds: 0 d 1 h 30 min 0 s.
				prot.SetAutoAdjustmentCycleTime(device, new TimeSpanObj(0, 1, 30, 0));
				Assert.Equal(TimeSpan.FromMinutes(90), prot.GetAutoAdjustmentCycleTime(device).Value);

				// Three arguments read back as 125 s: 0 h, 2 min, 5 s.
				prot.SetOutputFreezeTime(device, new TimeSpanObj(0, 2, 5));
				Assert.Equal(TimeSpan.FromSeconds(125), prot.GetOutputFreezeTime(device).Value);

				prot.SetHumiditySensorProperties(device, 350.5, 12);
				Assert.True(prot.GetHumiditySensorProperties(device, out a, out b));
				// The expected tuple uses 12.0 so both tuples are (double, double); with 12 the
				// types would differ and Assert.Equal would fail.
				Assert.Equal((350.5, 12.0), (a, b));

				prot.SetHumiditySensorOffsetGain(device, 1.5, 0.75);
				Assert.True(prot.GetHumiditySensorOffsetGain(device, out a, out b));
				Assert.Equal((1.5, 0.75), (a, b));

				// Sensors 1 and 2 are written with different values so the reads show that each
				// index keeps its own pair.
				prot.SetTemperatureSensorProperties(device, 1, 1000, 3850);
				prot.SetTemperatureSensorProperties(device, 2, 100, 3910);
				Assert.True(prot.GetTemperatureSensorProperties(device, 1, out a, out b));
				Assert.Equal((1000.0, 3850.0), (a, b));
				Assert.True(prot.GetTemperatureSensorProperties(device, 2, out a, out b));
				Assert.Equal((100.0, 3910.0), (a, b));

				prot.SetTemperatureSensorResistanceOffset(device, 0.25);
				Assert.True(prot.GetTemperatureSensorResistanceOffset(device, out a));
				Assert.Equal(0.25, a);

				// Only the Max duration is written with the flag true, and only that flag is
				// checked after its read.
				prot.SetAutoRecoveryDuration(device, DurationType.AutoRecovery_Initial, new TimeSpanObj(0, 10, 0), false);
				prot.SetAutoRecoveryDuration(device, DurationType.AutoRecovery_CheckInterval, new TimeSpanObj(1, 0, 0), false);
				prot.SetAutoRecoveryDuration(device, DurationType.AutoRecovery_Max, new TimeSpanObj(2, 0, 0), true);
				Assert.True(prot.GetAutoRecoveryDuration(device, DurationType.AutoRecovery_Initial, out span, out enabled));
				Assert.Equal(TimeSpan.FromMinutes(10), span.Value);
				Assert.True(prot.GetAutoRecoveryDuration(device, DurationType.AutoRecovery_CheckInterval, out span, out enabled));
				Assert.Equal(TimeSpan.FromHours(1), span.Value);
				Assert.True(prot.GetAutoRecoveryDuration(device, DurationType.AutoRecovery_Max, out span, out enabled));
				Assert.Equal(TimeSpan.FromHours(2), span.Value);
				Assert.True(enabled);

				// a write left unanswered reaches the caller
				prot.CmdTimeoutMSec = 200;
				var commands = line.StandIn.Transmitters[0].Commands;
				var handlers = new Dictionary<byte, Func<byte[], Reply>>(commands);
				// Both commands are silenced at once; each setter below must hit one of them and
				// time out.
				commands[0xD6] = commands[0xD3] = p => null;
				// An unanswered write reaches the caller as TimeoutException, while the display
				// settings write above throws CommProtException.
				Assert.Throws<TimeoutException>(() => prot.SetAutoRecoveryDuration(device, DurationType.AutoRecovery_Initial, new TimeSpanObj(0, 5, 0), false));
				Assert.Throws<TimeoutException>(() => prot.SetAutoRecoveryHumidityTriggerValue(device, new MeasValue(MVCode.RH__PCT, MVOrigin.Nominal, 80), true));
				commands[0xD6] = handlers[0xD6];
				commands[0xD3] = handlers[0xD3];

				// 85 differs from the 80 of the attempt that timed out, so the read-back shows the
				// value of this write.
				prot.SetAutoRecoveryHumidityTriggerValue(device, new MeasValue(MVCode.RH__PCT, MVOrigin.Nominal, 85), true);
				Assert.True(prot.GetAutoRecoveryHumidityTriggerValue(device, out value, out enabled));
				Assert.Equal(85, value.Value);
				Assert.True(enabled);

				prot.SetWaterContentParametersAB(device, 1.25, -0.5);
				Assert.True(prot.GetWaterContentParametersAB(device, out a, out b));
				Assert.Equal((1.25, -0.5), (a, b));

				prot.SetWaterContentParametersC1ToC4(device, 1, 2, 3, 4);
				Assert.True(prot.GetWaterContentParametersC1ToC4(device, out a, out b, out c, out d));
				Assert.Equal((1.0, 2.0, 3.0, 4.0), (a, b, c, d));

				prot.SetOilName(device, "Mineral");
				Assert.Equal("Mineral", prot.GetOilName(device));

				// Five coefficients plus a reference temperature of 25 °C, and all of them must
				// come back.
				prot.SetSorptionIsotherm(device, 0.5, 0.25, -0.125, 2, 4, new MeasValue(MVCode.TEMP__DEG_C, MVOrigin.Nominal, 25));
				Assert.True(prot.GetSorptionIsotherm(device, out a, out b, out c, out d, out e, out value));
				Assert.Equal((0.5, 0.25, -0.125, 2.0, 4.0), (a, b, c, d, e));
				Assert.Equal(25, value.Value);
			}
		}

		[Fact]
		public void ScanForIntelligentProbes_FindsTheProbesWithTheirSerials()
		{
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			// Probes are set only at ids 1 and 3; the other slots stay empty.
			transmitter.ProbeSerials[1] = "PR0001";
			transmitter.ProbeSerials[3] = "PR0003";
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);

				// With 4 passed as the limit, only the two set slots are expected back, in
				// ascending id order and with their serials.
				var probes = prot.ScanForIntelligentProbes(device, 4);

				Assert.Equal(new[] { 1, 3 }, probes.Select(p => p.ProbeId));
				Assert.Equal(new[] { "PR0001", "PR0003" }, probes.Select(p => p.SerialNumber));
			}
		}

		[Fact]
		public void MayShowUIControl_AnswersFromTheConfigAndTheDevice()
		{
			var plain = new Ee31Transmitter(2, "S0002", "Plain", 21.5f, 45);
			// Without the 0xBA handler this transmitter never answers that command.
			plain.Commands.Remove(0xBA);
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 21.5f, 45), plain }))
			using (var prot = new CommProtEE31())
			{
				// address 1: reboot granted and one measurement interval; address 2: neither
				var rich = attach("<CommProt><Capabilities Reboot=\"true\" /><EE31Protocol>" + translations
					+ "<MeasurementIntervals><MeasurementInterval EE31Index=\"64\" MVClass=\"Global\" MinValue=\"1\" MaxValue=\"3600\" DataType=\"5\" /></MeasurementIntervals>"
					+ "</EE31Protocol></CommProt>");
				var bare = attach("<CommProt><EE31Protocol>" + translations + "</EE31Protocol></CommProt>");
				// The configuration is chosen by bus address: the rich one for address 1 and the
				// bare one for every other address.
				prot.RequestAttachConfig += (p, d) => (d.BusAddr == 1 ? rich : bare)(p, d);
				var devices = prot.Scan(line.HostPort).OrderBy(d => d.BusAddr).ToList();
				// 30 lies inside the configured range of 1 to 3600 for the Global class.
				prot.SetMeasurementIntervals(devices[0], new List<KeyValuePair<MVClass, double>>() { new KeyValuePair<MVClass, double>(MVClass.Global, 30) });

				// Each control name is also passed as the assertion message, so a failure names
				// the control.
				foreach (string control in new[] { "DisplaySettings", "Reboot", "GetMeasurementInterval" })
				{
					Assert.True(prot.MayShowUIControl(devices[0], control, null), control);
					Assert.False(prot.MayShowUIControl(devices[1], control, null), control);
				}
			}
		}
	}
}
