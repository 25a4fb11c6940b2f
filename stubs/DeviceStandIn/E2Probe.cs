// Stand-in for a measuring device: an E2 adapter with one probe, not part of the library.
using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceStandIn
{
	/// <summary>
	/// Stand-in for the E2 adapter with one probe behind it. The probe keeps three byte memories
	/// (EuE, customer, output area); every answer is read from them or from the values below. A
	/// command missing from Commands gets NAK 0xFE.
	/// </summary>
	public class E2Probe
	{
		/// <summary>Value bits of 0x58 / 0x51 0x31: bit 0 = value 1 (RH), bit 1 = value 2 (T).</summary>
		public const byte HumidityBit = 0x01;
		public const byte TemperatureBit = 0x02;

		// customer memory addresses
		public const int AddrFirmware = 0x00;
		/// <summary>Seven availability bytes: calibration offset/gain, saved points, general
		/// calibration date, per-class calibration dates, general config, mode, special conditions.</summary>
		public const int AddrAvailability = 0x03;
		/// <summary>Calibration records: offset i16 (value * 100), gain u16 (32768 = 1), points.</summary>
		public const int AddrCalHumidity = 0x40;
		public const int AddrCalTemperature = 0x48;
		/// <summary>Calibration dates: year - 2000, month, day.</summary>
		public const int AddrCalDateGlobal = 0x80;
		public const int AddrCalDateHumidity = 0x83;
		public const int AddrCalDateTemperature = 0x86;
		public const int AddrCustomerSerial = 0xA0;
		public const int AddrName = 0xB0;
		/// <summary>Measurement interval u16 in 0.1 s.</summary>
		public const int AddrInterval = 0xC6;
		/// <summary>Bit 0 set: auto adjustment running.</summary>
		public const int AddrAutoAdjust = 0xD9;
		// EuE memory: factory serial of probe type 99 with sub-type key 0; value limits (u16:
		// RH * 100 min, max; T in K * 100 min, max)
		public const int AddrFactorySerial = 0x06;
		public const int AddrLimits = 0x30;

		public int ProbeType { get; set; }
		public byte ProbeSubType { get; set; }
		public byte[] AdapterVersion { get; set; }
		/// <summary>The last 0x54 speed byte (Hz / 50).</summary>
		public byte AdapterSpeed { get; set; }

		public byte[] EuE { get; private set; }
		public byte[] Customer { get; private set; }
		public byte[] OutputArea { get; private set; }
		/// <summary>The password 0x50 must send before the EuE memory is read or written.</summary>
		public byte Password { get; set; }
		/// <summary>Whether the last 0x50 sent the right password.</summary>
		public bool EuEUnlocked { get; private set; }
		/// <summary>The next writes that do not reach the memory (a disturbed bus); a write with
		/// adapter compare then reads back different and gets NAK 0xFF.</summary>
		public int DisturbedWrites { get; set; }

		/// <summary>Available values (0x51 0x31).</summary>
		public byte Available { get; set; }
		/// <summary>Status byte (0x51 0x71, end of 0x58): a set bit marks that value invalid.</summary>
		public byte Status { get; set; }
		/// <summary>°C</summary>
		public double Temperature { get; set; }
		/// <summary>%</summary>
		public double Humidity { get; set; }

		public IDictionary<byte, Func<byte[], Reply>> Commands { get; private set; }

		public E2Probe(string serial, string name, double temperature, double humidity)
		{
			this.ProbeType = 99;
			this.ProbeSubType = 0;
			this.AdapterVersion = new byte[] { 1, 0 };
			this.EuE = new byte[256];
			this.Customer = new byte[256];
			this.OutputArea = new byte[256];
			this.Available = HumidityBit | TemperatureBit;
			this.Temperature = temperature;
			this.Humidity = humidity;

			this.Password = 112;

			// firmware 1.00; calibration offset/gain, per-class dates and the general date of
			// RH (01) and T (02); general config: customer serial (01), name (02), interval (10);
			// special conditions: auto adjustment (01)
			this.Customer[AddrFirmware] = 1;
			this.Customer[AddrFirmware + 1] = 0;
			byte[] availability = { 0x03, 0x00, 0x01, 0x03, 0x13, 0x00, 0x01 };
			Array.Copy(availability, 0, this.Customer, AddrAvailability, availability.Length);
			this.writeText(this.Customer, AddrCustomerSerial, serial);
			this.writeText(this.Customer, AddrName, name);
			this.writeText(this.EuE, AddrFactorySerial, serial);
			this.writeWords(this.EuE, AddrLimits, 0, 10000, 23315, 45315);
			// neutral calibration over the limits; RH last calibrated on 2024-03-05
			this.writeWords(this.Customer, AddrCalHumidity, 0, 32768, 0, 10000);
			this.writeWords(this.Customer, AddrCalTemperature, 0, 32768, 23315, 45315);
			byte[] date = { 24, 3, 5 };
			Array.Copy(date, 0, this.Customer, AddrCalDateGlobal, 3);
			Array.Copy(date, 0, this.Customer, AddrCalDateHumidity, 3);
			this.Customer[AddrCalDateTemperature] = 0xFF;
			this.writeWords(this.Customer, AddrInterval, 50);
			// output area: total size, one writeable customer block for hardware port 1 (current
			// output, index 1 = T in °C * 100: -40..60 °C on 4..20 mA * 1000), end of blocks
			this.OutputArea[0] = 16;
			this.OutputArea[1] = 15;
			this.OutputArea[2] = 0xC1;
			this.OutputArea[3] = 1;
			this.OutputArea[4] = 0x64;
			this.OutputArea[5] = 1;
			this.writeWords(this.OutputArea, 6, 0, unchecked((ushort)-4000), 6000, 4000, 20000);

			this.Commands = new Dictionary<byte, Func<byte[], Reply>>()
			{
				{ 0x5A, p => Reply.Ack(0x00, this.AdapterVersion[0], this.AdapterVersion[1]) },
				{ 0x54, this.setSpeed },
				{ 0x51, this.readControlByte },
				{ 0x50, this.setPassword },
				{ 0x55, this.readMemory },
				{ 0x56, p => this.writeMemory(p, false) },
				{ 0x57, p => this.writeMemory(p, true) },
				{ 0x58, this.readValues },
			};
		}

		public Reply Handle(byte cmd, byte[] param)
		{
			Func<byte[], Reply> handler;
			if (!this.Commands.TryGetValue(cmd, out handler))
				return Reply.Nak(Reply.Unsupported);
			return handler(param);
		}

		/// <summary>
		/// The 16-bit word of value 1..4 as the probe sends it: RH * 100, T in K * 100, each
		/// after its customer calibration.
		/// </summary>
		public ushort ValueWord(int valueNumber)
		{
			switch (valueNumber)
			{
				case 1: return (ushort)Math.Round(this.calibrated(this.Humidity, AddrCalHumidity) * 100);
				case 2: return (ushort)Math.Round(this.calibrated(this.Temperature + 273.15, AddrCalTemperature) * 100);
				default: return 0;
			}
		}

		private Reply setSpeed(byte[] param)
		{
			this.AdapterSpeed = param[0];
			return Reply.Ack(0x00);
		}

		private Reply readControlByte(byte[] param)
		{
			byte ctrl = param[0];
			byte data;
			switch (ctrl)
			{
				case 0x11: data = (byte)(this.ProbeType & 0xFF); break;
				case 0x41: data = (byte)(this.ProbeType >> 8); break;
				case 0x21: data = this.ProbeSubType; break;
				case 0x31: data = this.Available; break;
				case 0x71: data = this.Status; break;
				default:
					// 0x81, 0x91 … 0xF1: low and high byte of values 1-4
					if ((ctrl & 0x0F) != 0x01 || ctrl < 0x81)
						return Reply.Nak(Reply.InvalidParams);
					int n = (ctrl - 0x81) >> 4;
					ushort word = this.ValueWord(n / 2 + 1);
					data = (byte)((n % 2 == 0) ? (word & 0xFF) : (word >> 8));
					break;
			}
			return Reply.Ack(0x00, data);
		}

		private Reply setPassword(byte[] param)
		{
			// 80 00 pwd
			this.EuEUnlocked = (param.Length == 3) && (param[2] == this.Password);
			return this.EuEUnlocked ? Reply.Ack(0x00) : Reply.Nak(Reply.InvalidParams);
		}

		private Reply readMemory(byte[] param)
		{
			// area addr n -> status, n bytes
			byte[] memory;
			switch (param[0])
			{
				case 0x01: memory = this.EuEUnlocked ? this.EuE : null; break;
				case 0x51: memory = this.Customer; break;
				case 0x61: memory = this.OutputArea; break;
				default: memory = null; break;
			}
			if (memory == null)
				return Reply.Nak(Reply.InvalidParams);
			byte[] payload = new byte[1 + param[2]];
			for (int i = 0; i < param[2]; i++)
				payload[1 + i] = memory[(param[1] + i) & 0xFF];
			return Reply.Ack(payload);
		}

		/// <summary>
		/// 0x56: area addr delay data…; 0x57 (adapter compare): area addr delay 02 pwd data…, read
		/// back after writing, NAK 0xFF when it differs.
		/// </summary>
		private Reply writeMemory(byte[] param, bool compare)
		{
			byte[] memory;
			switch (param[0])
			{
				case 0x00: memory = this.EuEUnlocked ? this.EuE : null; break;
				case 0x10: memory = this.Customer; break;
				case 0x20: memory = this.OutputArea; break;
				default: memory = null; break;
			}
			int start = compare ? 5 : 3;
			if (memory == null)
				return Reply.Nak(Reply.InvalidParams);
			if (this.DisturbedWrites > 0)
				this.DisturbedWrites--;
			else
				Array.Copy(param, start, memory, param[1], param.Length - start);
			for (int i = start; compare && (i < param.Length); i++)
			{
				if (memory[(param[1] + i - start) & 0xFF] != param[i])
					return Reply.Nak(0xFF);
			}
			return Reply.Ack(0x00);
		}

		private Reply readValues(byte[] param)
		{
			// 00 mask<<4 interval -> 00, one word LE per requested value, status
			int requested = param[1] >> 4;
			List<byte> payload = new List<byte>() { 0x00 };
			for (int bit = 0; bit < 4; bit++)
			{
				if ((requested & (1 << bit)) != 0)
					payload.AddRange(Ee31Transmitter.U16(this.ValueWord(bit + 1)));
			}
			payload.Add((byte)(this.Status | (requested & ~this.Available)));
			return Reply.Ack(payload.ToArray());
		}

		private double calibrated(double raw, int addr)
		{
			// offset i16 (* 100), gain u16 (32768 = 1)
			short offset = (short)(this.Customer[addr] | (this.Customer[addr + 1] << 8));
			ushort gain = (ushort)(this.Customer[addr + 2] | (this.Customer[addr + 3] << 8));
			return raw * gain / 32768.0 + offset / 100.0;
		}

		private void writeWords(byte[] memory, int addr, params ushort[] words)
		{
			foreach (ushort word in words)
			{
				Array.Copy(Ee31Transmitter.U16(word), 0, memory, addr, 2);
				addr += 2;
			}
		}

		private void writeText(byte[] memory, int addr, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			Array.Copy(bytes, 0, memory, addr, Math.Min(16, bytes.Length));
		}
	}
}
