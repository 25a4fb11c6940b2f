/*
 * Scan tests over a StandInLine: CommProtEE31 finds two transmitters with their bus address,
 * product, serial and firmware version and tracks its connection state, and CommProtE2Bus finds a
 * single E2 probe.
 */
using System.Linq;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class ScanTests
	{
		[Fact]
		public void Scan_FindsTwoEE31TransmittersWithTheirIdentity()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 21.5f, 45), new Ee31Transmitter(5, "S0005", "Second", 18, 60) }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				// Sorted by bus address so the assertions don't depend on the order the scan
				// reports devices in.
				var devices = prot.Scan(line.HostPort).OrderBy(d => d.BusAddr).ToList();

				Assert.Equal(new[] { 1, 5 }, devices.Select(d => d.BusAddr));
				Assert.All(devices, d => Assert.Equal("TX31", d.ProductId));
				Assert.Equal(new[] { "S0001", "S0005" }, devices.Select(d => d.SerialNumber));
				// Trim lets the version match even with surrounding whitespace.
				Assert.All(devices, d => Assert.Equal("1.23", d.FirmwareVersion.Trim()));
				Assert.True(prot.IsConnected);
				// Disconnect must clear IsConnected.
				prot.Disconnect();
				Assert.False(prot.IsConnected);
			}
		}

		[Fact]
		public void Scan_FindsTheE2Probe()
		{
			using (var line = new StandInLine(new E2Probe("P0001", "Probe", 21.5, 45)))
			using (var prot = new CommProtE2Bus())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				var device = Assert.Single(prot.Scan(line.HostPort));

				Assert.Equal("EE99", device.ProductId);
				Assert.Equal("P0001", device.SerialNumber);
			}
		}
	}
}
