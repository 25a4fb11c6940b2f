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
		public const int AddrAvailability = 0x03;
		public const int AddrGenCfgAvail = 0x07;
		public const int AddrCustomerSerial = 0xA0;
		public const int AddrName = 0xB0;
		// EuE memory: factory serial of probe type 99 with sub-type key 0
		public const int AddrFactorySerial = 0x06;

		public int ProbeType { get; set; }
		public byte ProbeSubType { get; set; }
		public byte[] AdapterVersion { get; set; }
		/// <summary>The last 0x54 speed byte (Hz / 50).</summary>
		public byte AdapterSpeed { get; set; }

		public byte[] EuE { get; private set; }
		public byte[] Customer { get; private set; }
		public byte[] OutputArea { get; private set; }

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

			// firmware 1.00; general config availability: customer serial (01) and name (02)
			this.Customer[AddrFirmware] = 1;
			this.Customer[AddrFirmware + 1] = 0;
			this.Customer[AddrGenCfgAvail] = 0x03;
			this.writeText(this.Customer, AddrCustomerSerial, serial);
			this.writeText(this.Customer, AddrName, name);
			this.writeText(this.EuE, AddrFactorySerial, serial);

			this.Commands = new Dictionary<byte, Func<byte[], Reply>>()
			{
				{ 0x5A, p => Reply.Ack(0x00, this.AdapterVersion[0], this.AdapterVersion[1]) },
				{ 0x54, this.setSpeed },
				{ 0x51, this.readControlByte },
				{ 0x55, this.readMemory },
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
		/// The 16-bit word of value 1..4 as the probe sends it: RH * 100, T in K * 100.
		/// </summary>
		public ushort ValueWord(int valueNumber)
		{
			switch (valueNumber)
			{
				case 1: return (ushort)Math.Round(this.Humidity * 100);
				case 2: return (ushort)Math.Round((this.Temperature + 273.15) * 100);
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

		private Reply readMemory(byte[] param)
		{
			// area addr n -> status, n bytes
			byte[] memory;
			switch (param[0])
			{
				case 0x01: memory = this.EuE; break;
				case 0x51: memory = this.Customer; break;
				case 0x61: memory = this.OutputArea; break;
				default: return Reply.Nak(Reply.InvalidParams);
			}
			byte[] payload = new byte[1 + param[2]];
			for (int i = 0; i < param[2]; i++)
				payload[1 + i] = memory[(param[1] + i) & 0xFF];
			return Reply.Ack(payload);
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

		private void writeText(byte[] memory, int addr, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			Array.Copy(bytes, 0, memory, addr, Math.Min(16, bytes.Length));
		}
	}
}
