using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class Ee31IdentityTests
	{
		private static Ee31Transmitter transmitter(int addr)
		{
			// The serial number and name are derived from the bus address, so address 5 gives
			// serial S0005.
			return new Ee31Transmitter(addr, "S000" + addr, "Transmitter " + addr, 21.5f, 45);
		}

		[Fact]
		public void Scan_StopsAtTheExpectedCountAndDisposeSwitchesBackToTheNativeProtocol()
		{
			var transmitters = new[] { transmitter(1), transmitter(5) };
			using (var line = new StandInLine(transmitters))
			{
				using (var prot = new CommProtEE31())
				{
					FirmwareUpdateProcessInfo fwNeeded;
					// without an expected count the scan ends after three rounds that add no device
					Assert.Equal(2, prot.Scan(line.HostPort, out fwNeeded).Count);
					Assert.Null(fwNeeded);
					// At least four rounds run: one or more that find the two devices, then the
					// three empty ones that end the scan.
					Assert.True(line.StandIn.BroadcastDiscoveries >= 4);
					// The scan leaves every transmitter at protocol value 177; the check after the
					// using block shows that disposing the protocol sets them back to 176.
					Assert.All(transmitters, t => Assert.Equal(177, t.Protocol));
					Assert.Equal(200, prot.GetProtocolId());

					int rounds = line.StandIn.BroadcastDiscoveries;
					// Given the expected count, the scan stops once both devices are found, so
					// only one to three rounds run instead of the empty-round tail.
					Assert.Equal(2, prot.Scan(line.HostPort, 2, out fwNeeded).Count);
					Assert.InRange(line.StandIn.BroadcastDiscoveries - rounds, 1, 3);

					rounds = line.StandIn.BroadcastDiscoveries;
					// An expected count of 1 with two devices present still returns devices within
					// one to three rounds.
					Assert.NotEmpty(prot.Scan(line.HostPort, 1));
					Assert.InRange(line.StandIn.BroadcastDiscoveries - rounds, 1, 3);
				}
				Assert.All(transmitters, t => Assert.Equal(176, t.Protocol));
			}
		}

		[Fact]
		public void BusScan_FindsTheDevicesAtTheirAddressesAndNothingElsewhere()
		{
			using (var line = new StandInLine(new[] { transmitter(2), transmitter(4) }))
			using (var prot = new CommProtEE31())
			{
				FirmwareUpdateProcessInfo fwNeeded;
				// Only addresses 2 and 4 answer within 1 to 4, so the result holds exactly those
				// two devices, in address order.
				var devices = prot.BusScan(line.HostPort, 1, 4, out fwNeeded, 200);

				Assert.Equal(new[] { 2, 4 }, devices.Select(d => d.BusAddr));
				Assert.Equal(new[] { "S0002", "S0004" }, devices.Select(d => d.SerialNumber));
				Assert.Null(fwNeeded);
			}
		}

		[Fact]
		public void QueryDevice_ReturnsTheDeviceAtItsAddressAndNullWhereNoneAnswers()
		{
			using (var line = new StandInLine(new[] { transmitter(5) }))
			using (var prot = new CommProtEE31())
			{
				// Queries one address directly, with the product id given, instead of
				// broadcasting.
				var device = prot.QueryDevice(line.HostPort, 5, "TX31", "", new ComPortSettings());

				Assert.Equal(5, device.BusAddr);
				Assert.Equal("TX31", device.ProductId);
				Assert.Equal("S0005", device.SerialNumber);
				// Trim allows for padding around the version text.
				Assert.Equal("1.23", device.FirmwareVersion.Trim());

				// A shorter command timeout keeps the wait brief at address 3, where no
				// transmitter answers and null is returned.
				prot.CmdTimeoutMSec = 300;
				Assert.Null(prot.QueryDevice(line.HostPort, 3, "TX31", "", new ComPortSettings()));
			}
		}

		[Fact]
		public void VerifyDeviceAliveAndSameId_PassesForTheSameDeviceAndThrowsWhenSwapped()
		{
			using (var line = new StandInLine(new[] { transmitter(1) }))
			using (var prot = new CommProtEE31())
			{
				var device = Assert.Single(prot.Scan(line.HostPort, 1));
				// e.g. after a power cycle the transmitter is back in its native protocol
				line.StandIn.Transmitters[0].Protocol = 176;
				// RevitalizeDevice brings the transmitter back to protocol value 177 and reports
				// success, after which the identity check passes.
				Assert.True(prot.RevitalizeDevice(device));
				Assert.Equal(177, line.StandIn.Transmitters[0].Protocol);
				prot.VerifyDeviceAliveAndSameId(device);

				// Putting a transmitter with another serial at the same address makes the check
				// throw, and the exception carries both serials.
				line.StandIn.Transmitters[0] = new Ee31Transmitter(1, "S0099", "Other", 20, 50);
				var ex = Assert.Throws<CommProtExceptionDeviceReplaced>(() => prot.VerifyDeviceAliveAndSameId(device));
				Assert.Equal("S0001", ex.SerialBefore);
				Assert.Equal("S0099", ex.SerialAfter);
			}
		}

		[Fact]
		public void SerialNumbers_SetThenReadBack()
		{
			using (var line = new StandInLine(new[] { transmitter(1) }))
			using (var prot = new CommProtEE31())
			{
				var device = Assert.Single(prot.Scan(line.HostPort, 1));
				// The factory and customer serials are separate values, and each reads back what
				// was written to it.
				prot.SetFactorySerialNumber(device, "F-4711");
				prot.SetCustomerSerialNumber(device, "C-0815");

				string factory, customer;
				prot.GetFactorySerialNumber(device, out factory);
				prot.GetCustomerSerialNumber(device, out customer);
				Assert.Equal("F-4711", factory);
				Assert.Equal("C-0815", customer);

				// a serial the device refuses is not reported as written
				line.StandIn.Transmitters[0].Commands[0x60] = p => Reply.Nak(Reply.InvalidParams);
				Assert.Throws<CommProtException>(() => prot.SetFactorySerialNumber(device, "F-0001"));
			}
		}

		[Fact]
		public void DeviceName_SetThenReadBack()
		{
			using (var line = new StandInLine(new[] { transmitter(1) }))
			using (var prot = new CommProtEE31())
			{
				var device = Assert.Single(prot.Scan(line.HostPort, 1));
				prot.SetDeviceName(device, "Boiler room");

				// a device found anew has no cached name: it is read from the transmitter
				var again = prot.QueryDevice(line.HostPort, 1, device.ProductId, "", device.ComPortSettingsActive);
				// The name written through the first Device object is read from the transmitter
				// itself.
				Assert.Equal("Boiler room", prot.GetDeviceName(again));
			}
		}

		[Fact]
		public void CommParameters_ValidItemsFromTheConfigThenMovedToANewAddressAndBaudRate()
		{
			using (var line = new StandInLine(new[] { transmitter(1) }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				var device = Assert.Single(prot.Scan(line.HostPort, 1));

				IList<object> items;
				// The valid bus addresses and baud rates come from the shipped configuration that
				// the handler above attached.
				Assert.True(prot.MayChangeCommParameters(device, "BusAddress", out items));
				Assert.Equal(new object[] { 1, 99 }, items);
				Assert.True(prot.MayChangeCommParameters(device, "baudrate", out items));
				Assert.Equal(new object[] { 9600, 19200, 38400 }, items);
				// not in the configuration: only the current value, and no change
				Assert.False(prot.MayChangeCommParameters(device, "stopbits", out items));
				Assert.Equal(new object[] { StopBits.One }, items);

				// an address outside the range is not sent
				prot.ChangeCommParameters(device, 100, device.ComPortSettingsCustomer);
				// The refused change leaves the Device's bus address at 1.
				Assert.Equal(1, device.BusAddr);

				var cps = new ComPortSettings() { Baudrate = 19200, Parity = Parity.Even };
				// A valid change updates the Device object's address and active port settings to
				// the new values.
				prot.ChangeCommParameters(device, 7, cps);
				Assert.Equal(7, device.BusAddr);
				Assert.Equal(cps, device.ComPortSettingsActive);

				// The transmitter now answers at address 7 with the new settings, and its stored
				// customer settings match them.
				var moved = prot.QueryDevice(line.HostPort, 7, "TX31", "", cps);
				Assert.Equal("S0001", moved.SerialNumber);
				prot.ReadCustomerCommParameters(moved);
				Assert.Equal(19200, moved.ComPortSettingsCustomer.Baudrate);
				Assert.Equal(Parity.Even, moved.ComPortSettingsCustomer.Parity);
			}
		}
	}
}
