// Stand-in for a measuring device: an EE31 transmitter on the bus, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
	/// <summary>
	/// Stand-in for one EE31 transmitter at a bus address. Every answer is computed from the
	/// properties below; a command missing from Commands gets NAK 0xFE.
	/// </summary>
	public partial class Ee31Transmitter
	{
		/// <summary>EE31 value index of the temperature (°C, or °F in US units).</summary>
		public const byte TemperatureIndex = 0;
		/// <summary>EE31 value index of the relative humidity (%).</summary>
		public const byte HumidityIndex = 1;

		public int Address { get; set; }
		/// <summary>Four characters, sent in the discovery IDENT.</summary>
		public string ProductId { get; set; }
		/// <summary>major, minor and optionally patch.</summary>
		public byte[] FirmwareVersion { get; set; }
		public ushort HwCode { get; set; }
		public string FactorySerial { get; set; }
		public string CustomerSerial { get; set; }
		public string Name { get; set; }
		/// <summary>The 0xE3 byte; 0x09 = 9600 baud, 8N1.</summary>
		public byte CommSettings { get; set; }
		/// <summary>0 = SI, 1 = US.</summary>
		public byte UnitSystem { get; set; }
		/// <summary>Raw measured values by EE31 index, always in SI units.</summary>
		public IDictionary<byte, float> Values { get; private set; }
		/// <summary>The discovery id of the last 0x3F received; the device then stays silent on
		/// broadcast discoveries with that id.</summary>
		public int? AcknowledgedDiscoveryId { get; set; }

		/// <summary>Handlers by command byte; each gets the request parameters (a null reply is
		/// not answered).</summary>
		public IDictionary<byte, Func<byte[], Reply>> Commands { get; private set; }

		public Ee31Transmitter(int address, string serial, string name, float temperature, float humidity)
		{
			this.Address = address;
			this.ProductId = "TX31";
			this.FirmwareVersion = new byte[] { 1, 23 };
			this.HwCode = 31;
			this.FactorySerial = serial;
			this.CustomerSerial = serial;
			this.Name = name;
			this.CommSettings = 0x09;
			this.UnitSystem = 0;
			this.Values = new Dictionary<byte, float>()
			{
				{ TemperatureIndex, temperature },
				{ HumidityIndex, humidity },
			};

			this.Commands = new Dictionary<byte, Func<byte[], Reply>>()
			{
				{ 0x64, p => Reply.Ack(this.FirmwareVersion) },
				{ 0x37, p => Reply.Ack(U16(this.HwCode)) },
				{ 0x61, this.readSerial },
				{ 0xE3, p => Reply.Ack(this.CommSettings) },
				{ 0x32, this.readName },
				{ 0x33, this.readCapabilities },
				{ 0x34, this.readValues },
				{ 0x6A, p => Reply.Ack(this.UnitSystem) },
			};
			// Each group of jobs adds its commands in its own file.
			this.addIdentityCommands();
			this.addMeasurementCommands();
			this.addOutputCommands();
			this.addCalibrationCommands();
			this.addSettingsCommands();
			this.addFirmwareCommands();
		}

		partial void addIdentityCommands();
		partial void addMeasurementCommands();
		partial void addOutputCommands();
		partial void addCalibrationCommands();
		partial void addSettingsCommands();
		partial void addFirmwareCommands();

		/// <summary>
		/// The IDENT payload of the discovery answer: 04 and the product id.
		/// </summary>
		public byte[] Ident()
		{
			return new byte[] { 0x04 }.Concat(Encoding.ASCII.GetBytes(this.ProductId)).ToArray();
		}

		/// <summary>
		/// The answer to an addressed command (not 0x52 / 0x3F, which the bus handles).
		/// </summary>
		public Reply Handle(byte cmd, byte[] param)
		{
			Func<byte[], Reply> handler;
			if (!this.Commands.TryGetValue(cmd, out handler))
				return Reply.Nak(Reply.Unsupported);
			return handler(param);
		}

		private Reply readSerial(byte[] param)
		{
			// no parameter = customer serial, 0x80 = factory serial
			bool factory = (param.Length > 0) && (param[0] == 0x80);
			return Reply.Ack(Text(factory ? this.FactorySerial : this.CustomerSerial, 16));
		}

		private Reply readName(byte[] param)
		{
			byte[] name = Encoding.ASCII.GetBytes(this.Name);
			return Reply.Ack(new byte[] { (byte)name.Length }.Concat(name).ToArray());
		}

		private Reply readCapabilities(byte[] param)
		{
			// count, then (index, 01 = available) per value
			List<byte> payload = new List<byte>() { (byte)this.Values.Count };
			foreach (byte idx in this.Values.Keys)
			{
				payload.Add(idx);
				payload.Add(0x01);
			}
			return Reply.Ack(payload.ToArray());
		}

		private Reply readValues(byte[] param)
		{
			// flag (01 = US units), then one float32 LE per requested index
			List<byte> payload = new List<byte>() { this.UnitSystem };
			foreach (byte idx in param)
			{
				float value;
				if (!this.Values.TryGetValue(idx, out value))
					return Reply.Nak(Reply.InvalidParams);
				// the device answers with its customer calibration applied
				CalibrationRecord record;
				if (this.Calibrations.TryGetValue(idx, out record))
					value = record.Gain * value + record.Offset;
				if ((this.UnitSystem == 1) && (idx == TemperatureIndex))
					value = value * 9f / 5f + 32f;
				byte[] f = new byte[4];
				BinaryPrimitives.WriteSingleLittleEndian(f, value);
				payload.AddRange(f);
			}
			return Reply.Ack(payload.ToArray());
		}

		internal static byte[] U16(ushort value)
		{
			return new byte[] { (byte)(value & 0xFF), (byte)(value >> 8) };
		}

		/// <summary>
		/// ASCII text, zero padded to at least length bytes.
		/// </summary>
		internal static byte[] Text(string text, int length)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			byte[] padded = new byte[Math.Max(length, bytes.Length)];
			Array.Copy(bytes, padded, bytes.Length);
			return padded;
		}
	}
}
