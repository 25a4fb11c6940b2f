// Stand-in for a measuring device: the firmware bootloader of an EE31 transmitter, not part of the library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	/// <summary>
	/// The bootloader (0xF1 sub-commands). 0xF1 10 with the device's hardware code starts it; from
	/// then on the transmitter answers only 0xF1 and 0xE2 (the line speed for the update), also at
	/// bus address 0, and a discovery gets the bootloader's IDENT. 0xF1 30 erases the memories,
	/// 40 stores a bootloader command, 50 stores a chunk at its memory address (after checking its
	/// length and CRC-16/MODBUS), 90 starts the new firmware: its version is read from the first
	/// three bytes of memory 0 (major, minor, patch) and the bootloader ends.
	/// </summary>
	public partial class Ee31Transmitter
	{
		public const byte CmdFirmware = 0xF1;
		/// <summary>Native protocol byte of the bootloader's IDENT.</summary>
		public const byte BootloaderProtocol = 174;
		/// <summary>Where the firmware image keeps its version: memory 0, from address 0.</summary>
		public const byte VersionMemoryId = 0;

		/// <summary>True while the bootloader runs (set it to start a device in its bootloader).</summary>
		public bool InBootloader { get; set; }
		/// <summary>Receive buffer of the bootloader (answer to 0xF1 30); a chunk takes half of it.</summary>
		public ushort BootloaderBufferSize { get; set; }
		/// <summary>Wait the bootloader asks for after 0xF1 10 and 0xF1 90.</summary>
		public ushort BootloaderWaitMSec { get; set; }
		/// <summary>The 0xE2 byte received by the bootloader (null if none).</summary>
		public byte? BootloaderCommSettings { get; set; }
		/// <summary>The bootloader commands (0xF1 40) received since the last 0xF1 30.</summary>
		public IList<byte[]> BootloaderCommands { get; private set; }
		/// <summary>Programmed bytes by memory id and address.</summary>
		public IDictionary<byte, IDictionary<uint, byte>> Memories { get; private set; }

		private bool flashInitialised;

		partial void addFirmwareCommands()
		{
			this.BootloaderBufferSize = 256;
			this.BootloaderWaitMSec = 100;
			this.BootloaderCommands = new List<byte[]>();
			this.Memories = new Dictionary<byte, IDictionary<uint, byte>>();
			this.Commands[CmdFirmware] = this.firmware;
		}

		/// <summary>
		/// The bootloader's answer to a request; it knows 0xF1 and 0xE2 only.
		/// </summary>
		public Reply HandleBootloader(byte cmd, byte[] param)
		{
			if (cmd == CmdFirmware)
				return this.firmware(param);
			if ((cmd == 0xE2) && (param.Length == 1))
			{
				this.BootloaderCommSettings = param[0];
				return Reply.Ack();
			}
			return Reply.Nak(Reply.Unsupported);
		}

		/// <summary>
		/// The bootloader's IDENT: 23 hwLo hwHi 00 DE 00 00 protocol type ED crcLo crcHi, the CRC
		/// over the reply frame up to the byte before it.
		/// </summary>
		public byte[] BootloaderIdent()
		{
			byte[] ident = new byte[] { 0x23, (byte)(this.HwCode & 0xFF), (byte)(this.HwCode >> 8), 0x00, 0xDE, 0x00, 0x00, BootloaderProtocol, (byte)(this.HwCode & 0xFF), 0xED, 0, 0 };
			byte[] head = new byte[] { (byte)(this.Address & 0xFF), (byte)(this.Address >> 8), 0x52, (byte)(1 + ident.Length), Reply.TypeAck };
			ushort crc = Crc16(head.Concat(ident.Take(ident.Length - 2)).ToArray());
			ident[ident.Length - 2] = (byte)(crc & 0xFF);
			ident[ident.Length - 1] = (byte)(crc >> 8);
			return ident;
		}

		private Reply firmware(byte[] param)
		{
			if (param.Length < 1)
				return Reply.Nak(Reply.InvalidParams);
			if (param[0] == 0x10)
			{
				// go to bootloader: the hardware code must be this device's
				if ((param.Length != 3) || ((param[1] | (param[2] << 8)) != this.HwCode))
					return Reply.Nak(Reply.InvalidParams);
				this.InBootloader = true;
				// status (communication enabled), boot info (booted from bootloader), wait
				return Reply.Ack(new byte[] { 0x01, 0x01 }.Concat(U16(this.BootloaderWaitMSec)).ToArray());
			}
			if (!this.InBootloader)
				return Reply.Nak(Reply.InvalidParams);

			switch (param[0])
			{
				case 0x30:
					this.BootloaderCommands.Clear();
					this.Memories.Clear();
					this.flashInitialised = true;
					return Reply.Ack(U16(this.BootloaderBufferSize));
				case 0x40:
					if (!this.flashInitialised)
						return Reply.Nak(Reply.InvalidParams);
					this.BootloaderCommands.Add(param.Skip(1).ToArray());
					return Reply.Ack();
				case 0x50:
					return this.programChunk(param);
				case 0x90:
					if (!this.flashInitialised)
						return Reply.Nak(Reply.InvalidParams);
					IDictionary<uint, byte> image;
					if (this.Memories.TryGetValue(VersionMemoryId, out image) && image.ContainsKey(0) && image.ContainsKey(1) && image.ContainsKey(2))
						this.FirmwareVersion = new byte[] { image[0], image[1], image[2] };
					this.flashInitialised = false;
					this.InBootloader = false;
					// wait at 1200 baud, wait at the general speed
					return Reply.Ack(U16(this.BootloaderWaitMSec).Concat(U16(this.BootloaderWaitMSec)).ToArray());
				default:
					return Reply.Nak(Reply.InvalidParams);
			}
		}

		/// <summary>
		/// 50 mem addr32 len16 crc16, followed by the len16 chunk bytes.
		/// </summary>
		private Reply programChunk(byte[] param)
		{
			if (!this.flashInitialised || (param.Length < 10))
				return Reply.Nak(Reply.InvalidParams);
			byte memoryId = param[1];
			uint address = BitConverter.ToUInt32(param, 2);
			int length = param[6] | (param[7] << 8);
			ushort crc = (ushort)(param[8] | (param[9] << 8));
			byte[] chunk = param.Skip(10).ToArray();
			if ((chunk.Length != length) || (length > this.BootloaderBufferSize / 2) || (Crc16(chunk) != crc))
				return Reply.Nak(Reply.InvalidParams);

			IDictionary<uint, byte> memory;
			if (!this.Memories.TryGetValue(memoryId, out memory))
				this.Memories[memoryId] = memory = new Dictionary<uint, byte>();
			for (int i = 0; i < chunk.Length; i++)
				memory[address + (uint)i] = chunk[i];
			return Reply.Ack();
		}

		/// <summary>
		/// CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF).
		/// </summary>
		internal static ushort Crc16(byte[] data)
		{
			ushort crc = 0xFFFF;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int bit = 0; bit < 8; bit++)
					crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
			}
			return crc;
		}
	}
}
