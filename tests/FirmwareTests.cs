using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceStandIn;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CommProt.Tests
{
	public class FirmwareTests : IDisposable
	{
		/// <summary>
		/// The GUID in "N" format gives every test instance its own folder, so tests running side
		/// by side don't share files.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "firmware-" + Guid.NewGuid().ToString("N"));

		/// <summary>A bootloader command and a 300-byte image for memory 0 from address 0, which
		/// starts with the image's version (2.5.1); the stand-in takes 128-byte chunks.</summary>
		private static readonly byte[] bootloaderCommand = new byte[] { 0x5A, 0x01, 0x02, 0x03 };
		/// <summary>
		/// (byte)(i * 7) wraps at 256, so bytes keep varying over the whole image; for example i =
		/// 40 gives 280, stored as 24.
		/// </summary>
		private static readonly byte[] image = new byte[] { 2, 5, 1 }.Concat(Enumerable.Range(0, 297).Select(i => (byte)(i * 7))).ToArray();

		public FirmwareTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// Recursive delete also removes every file written by write and the .efx archive.
			Directory.Delete(dir, true);
		}

		[Fact]
		public void LoadAvailableFirmwares_ReadsEfwEfxAndFolders_LeavesDamagedFilesOut()
		{
			string efw = write("v2.efw", firmwareFile(2, 5, 1));
			string efx = Path.Combine(dir, "v3.efx");
			// One encrypted .efw entry inside a zip; loading it later must yield version 3.0.0.
			using (var zip = new ZipOutputStream(File.Create(efx)))
			{
				zip.Password = "EFX_ZIP_PASSWORD_PLACEHOLDER";
				zip.PutNextEntry(new ZipEntry("v3.efw"));
				byte[] content = firmwareFile(3, 0, 0);
				zip.Write(content, 0, content.Length);
			}
			byte[] badCrc = firmwareFile(4, 0, 0);
			// The last byte belongs to the trailing CRC-16, so flipping its bits makes the
			// checksum mismatch.
			badCrc[badCrc.Length - 1] ^= 0xFF;
			string badCrcFile = write("badcrc.efw", badCrc);
			byte[] badMagic = firmwareFile(5, 0, 0);
			// The first byte is part of the 'EEFW' magic at the head of the file.
			badMagic[0] = (byte)'X';
			write("badmagic.efw", badMagic);

			using (var prot = new CommProtEE31())
			{
				prot.LoadAvailableFirmwares(efw);
				var fw = Assert.Single(prot.AvailableFirmwares);
				Assert.Equal("2.5.1", fw.FirmwareVersionToDisplay);
				Assert.Equal(Device.BuildFirmwareVersionCoded(2, 5, 1), fw.FirmwareVersionCoded);
				Assert.Equal(new[] { "31", "4711" }, fw.SuitableForHWCodes);
				Assert.Equal("Test firmware", fw.ReleaseNotes);
				Assert.Equal(new[] { FirmwareUpdateDefinition.BlockType.BootloaderCommand, FirmwareUpdateDefinition.BlockType.MemoryContent }, fw.DataBlocks.Select(b => b.BlockType));
				Assert.Equal(bootloaderCommand, fw.DataBlocks[0].Data);
				Assert.Equal(image, fw.DataBlocks[1].Data);
				// the same definition read twice is one key
				Assert.Single(new HashSet<FirmwareUpdateDefinition> { fw, FirmwareUpdateDefinition.CreateFromFile(efw, String.Empty) });

				prot.ClearAvailableFirmwares();
				// After clearing, AvailableFirmwares is null, not an empty list.
				Assert.Null(prot.AvailableFirmwares);
				prot.LoadAvailableFirmwares(efx);
				Assert.Equal("3.0.0", Assert.Single(prot.AvailableFirmwares).FirmwareVersionToDisplay);

				prot.ClearAvailableFirmwares();
				prot.LoadAvailableFirmwares(badCrcFile);
				// A file whose CRC fails is not added, so the list stays null.
				Assert.Null(prot.AvailableFirmwares);
				// The folder yields the .efw and .efx firmwares but neither damaged file; sorting
				// makes the check independent of directory enumeration order.
				prot.LoadAvailableFirmwares(dir);
				Assert.Equal(new[] { "2.5.1", "3.0.0" }, prot.AvailableFirmwares.Select(f => f.FirmwareVersionToDisplay).OrderBy(v => v));
			}
		}

		[Fact]
		public void FirmwareUpdate_OfAScannedDevice_ProgramsTheBlocksAndStartsTheNewFirmware()
		{
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				prot.LoadAvailableFirmwares(write("v2.efw", firmwareFile(2, 5, 1)));
				var device = Assert.Single(prot.Scan(line.HostPort));
				// The loaded 2.5.1 firmware is the only candidate offered for this device.
				var fw = Assert.Single(device.FirmwareUpdatePossibleTo);
				var progress = new List<double>();
				prot.FirmwareUpdateProgress += (p, args) => progress.Add(args.PercentDone);

				prot.FirmwareUpdate(fw, device, false);

				// The whole sequence is fixed, repeats included, so any change in the number or
				// order of progress reports fails.
				Assert.Equal(new double[] { 0, 0, 50, 100, 100, 100 }, progress);
				assertProgrammed(transmitter);
				// the bootloader was asked for the fastest rate, 115200 8N1
				Assert.Equal((byte)0x0E, transmitter.BootloaderCommSettings);
				// Rescanning shows the new version, and with nothing newer loaded
				// FirmwareUpdatePossibleTo is null.
				device = Assert.Single(prot.Scan(line.HostPort));
				Assert.Equal(Device.BuildFirmwareVersionCoded(2, 5, 1), device.FirmwareVersionCoded);
				Assert.Null(device.FirmwareUpdatePossibleTo);
			}
		}

		[Fact]
		public void Scan_OfADeviceInItsBootloader_AsksForFirmware()
		{
			// Starts in its bootloader, so the scan finds it only as a firmware need.
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) { InBootloader = true };
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				FirmwareUpdateProcessInfo fwNeeded;
				// no firmware for its hardware code
				Assert.Throws<CommProtException>(() => prot.Scan(line.HostPort, out fwNeeded));

				// With a suitable firmware loaded, the scan returns no devices and reports the
				// need through fwNeeded instead of throwing.
				prot.LoadAvailableFirmwares(write("v2.efw", firmwareFile(2, 5, 1)));
				Assert.Empty(prot.Scan(line.HostPort, out fwNeeded));
				Assert.Equal("31", fwNeeded.HWCode);
				Assert.True(fwNeeded.IsUpdateMandatory);
				// Device is null because the transmitter was met only as a bootloader.
				Assert.Null(fwNeeded.Device);
				var fw = Assert.Single(fwNeeded.SuitableFirmwares);
				// the overload without fwNeeded hands it on in an exception
				Assert.Equal("31", Assert.Throws<CommProtExceptionFirmwareUpdate>(() => prot.Scan(line.HostPort)).FirmwareUpdateInfo.HWCode);

				// This overload programs from the process info, as there is no Device to pass.
				prot.FirmwareUpdate(fw, fwNeeded);

				assertProgrammed(transmitter);
				var device = Assert.Single(prot.Scan(line.HostPort));
				Assert.Equal(Device.BuildFirmwareVersionCoded(2, 5, 1), device.FirmwareVersionCoded);
			}
		}

		[Fact]
		public void ScanAndBusScan_KeepTheFirmwareNeedOfABootloaderWhenALaterDeviceIsIdentified()
		{
			var bootloader = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) { InBootloader = true };
			var later = new Ee31Transmitter(2, "S0002", "Second", 18, 60);
			using (var line = new StandInLine(new[] { bootloader }))
			using (var prot = new CommProtEE31())
			{
				prot.RequestAttachConfig += StandInLine.AttachShippedConfig;
				prot.LoadAvailableFirmwares(write("v2.efw", firmwareFile(2, 5, 1)));
				// the second transmitter answers only after the bootloader was identified
				prot.RequestOnlineFirmwareFilesCheck += (p, hwCode, productId, version) =>
				{
					// The handler runs during the scan: it marks the bootloader's discovery as
					// acknowledged using the low 16 bits of the current id (0x12345 becomes
					// 0x2345) and only then puts the second transmitter on the line.
					bootloader.AcknowledgedDiscoveryId = (int)(ACommProtBase.CurrentDiscoveryId & 0xFFFF);
					line.StandIn.Transmitters.Add(later);
				};
				FirmwareUpdateProcessInfo fwNeeded;

				// Only S0002 comes back, yet fwNeeded still carries the bootloader's hardware
				// code.
				Assert.Equal("S0002", Assert.Single(prot.Scan(line.HostPort, out fwNeeded)).SerialNumber);
				Assert.Equal("31", fwNeeded.HWCode);
				// the same over the addresses: the bootloader at 1, the transmitter at 2
				Assert.Equal("S0002", Assert.Single(prot.BusScan(line.HostPort, 1, 2, out fwNeeded)).SerialNumber);
				Assert.Equal("31", fwNeeded.HWCode);
			}
		}

		/// <summary>
		/// Checks that the transmitter left its bootloader, received exactly one bootloader
		/// command, and holds the image in memory 0 from address 0; an address never written makes
		/// the dictionary indexer throw KeyNotFoundException.
		/// </summary>
		private static void assertProgrammed(Ee31Transmitter transmitter)
		{
			Assert.False(transmitter.InBootloader);
			Assert.Equal(bootloaderCommand, Assert.Single(transmitter.BootloaderCommands));
			IDictionary<uint, byte> memory = transmitter.Memories[0];
			Assert.Equal(image, Enumerable.Range(0, image.Length).Select(i => memory[(uint)i]));
		}

		/// <summary>
		/// Writes into this instance's folder and returns the full path for the loader.
		/// </summary>
		private string write(string name, byte[] content)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		/// <summary>
		/// A firmware file for the hardware codes 31 and 4711 with release notes, the bootloader
		/// command and the image (memory 0, address 0), closed by 'Z' and the CRC-16.
		/// </summary>
		private static byte[] firmwareFile(byte major, byte minor, byte build)
		{
			byte[] notes = System.Text.Encoding.ASCII.GetBytes("Test firmware");
			// Starts with the 'EEFW' magic, followed by fixed header bytes and then the major,
			// minor and build version bytes.
			var content = new List<byte>() { (byte)'E', (byte)'E', (byte)'F', (byte)'W', 1, 2, 31, 0, 0x67, 0x12, major, minor, build };
			// A length covering the 2-byte notes length plus the notes; BitConverter writes in the
			// machine's byte order.
			content.AddRange(BitConverter.GetBytes((ushort)(2 + notes.Length)));
			content.AddRange(BitConverter.GetBytes((ushort)notes.Length));
			content.AddRange(notes);
			content.Add((byte)FirmwareUpdateDefinition.BlockType.BootloaderCommand);
			content.AddRange(BitConverter.GetBytes((ushort)bootloaderCommand.Length));
			content.AddRange(bootloaderCommand);
			// Memory content block: type byte, memory index 0, a 4-byte start address of 0, a
			// 4-byte length, then the image bytes.
			content.Add((byte)FirmwareUpdateDefinition.BlockType.MemoryContent);
			content.Add(0);
			content.AddRange(BitConverter.GetBytes(0u));
			content.AddRange(BitConverter.GetBytes((uint)image.Length));
			content.AddRange(image);
			content.Add((byte)'Z');
			// The CRC covers every byte so far, the closing 'Z' included, and is appended last.
			content.AddRange(BitConverter.GetBytes(CalcCRC16.GetCRC16(content.ToArray(), content.Count)));
			return content.ToArray();
		}
	}
}
