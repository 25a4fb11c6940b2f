// Stand-in for a measuring device: display, reset, reboot, sensor settings and probes of the EE31 transmitter stand-in, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	public partial class Ee31Transmitter
	{
		/// <summary>Write command -> (read command, bytes stored; 0 = text up to its 0).</summary>
		private static readonly IDictionary<byte, (byte Read, int Length)> settingPairs = new Dictionary<byte, (byte, int)>()
		{
			{ 0x5D, (0x5E, 4) },	// air pressure (kPa)
			{ 0x8A, (0x8B, 2) },	// auto-adjustment cycle time (min)
			{ 0x8E, (0x8F, 2) },	// output freeze time (s)
			{ 0x59, (0x5A, 6) },	// humidity sensor: capacity, coefficient
			{ 0x79, (0x7E, 8) },	// humidity offset, gain (a trailing trigger byte)
			{ 0x5B, (0x5C, 6) },	// temperature sensor 1: R0, coefficient
			{ 0x82, (0x83, 6) },	// temperature sensor 2 (a trailing index byte)
			{ 0x7A, (0x7F, 4) },	// temperature resistance offset
			{ 0xAB, (0xAC, 8) },	// water content A, B
			{ 0xB1, (0xB2, 16) },	// water content C1..C4
			{ 0xAF, (0xB0, 0) },	// oil name
			{ 0xAD, (0xAE, 24) },	// sorption isotherm a0..a4, temperature
			{ 0xD3, (0xD4, 16) },	// humidity fault trigger limits
		};

		/// <summary>Display byte of 0xBA / 0xB9: b7 raw measurand codes, b5 backlight, b0-4 mode.</summary>
		public byte DisplayFlags { get; set; }
		/// <summary>The measurand bytes assigned to the display.</summary>
		public byte[] DisplayMeasurands { get; set; }
		/// <summary>0xDF: switch interval / 100 ms, backlight brightness, contrast, orientation.</summary>
		public byte[] DisplayPanel { get; set; }
		/// <summary>Sensor settings by their read command, as their write command stored them.</summary>
		public IDictionary<byte, byte[]> SensorSettings { get; private set; }
		/// <summary>0xD6 parameters by index: data type, then the value.</summary>
		public IDictionary<byte, byte[]> IndexedParameters { get; private set; }
		/// <summary>0xD5 enable flags by quantity: data type, then the value.</summary>
		public IDictionary<byte, byte[]> EnableFlags { get; private set; }
		/// <summary>Serial numbers of the intelligent probes by probe number (1..127).</summary>
		public IDictionary<int, string> ProbeSerials { get; private set; }
		public int Reboots { get; private set; }

		partial void addSettingsCommands()
		{
			this.DisplayFlags = 0x80 | 0x20 | 0x01;
			this.DisplayMeasurands = new byte[] { 1, 4 };
			this.DisplayPanel = new byte[] { 30, 80, 50, 0 };
			this.resetSensorSettings();
			this.IndexedParameters = new Dictionary<byte, byte[]>();
			this.EnableFlags = new Dictionary<byte, byte[]>();
			this.ProbeSerials = new Dictionary<int, string>();

			this.Commands[0xBA] = p => Reply.Ack(new byte[] { this.DisplayFlags }.Concat(this.DisplayMeasurands).ToArray());
			this.Commands[0xB9] = this.writeDisplay;
			this.Commands[0xDF] = this.displayPanel;
			this.Commands[0x62] = p => { this.Reboots++; return Reply.Ack(); };
			foreach (KeyValuePair<byte, (byte Read, int Length)> pair in settingPairs)
			{
				byte read = pair.Value.Read;
				int length = pair.Value.Length;
				this.Commands[read] = p => Reply.Ack(this.SensorSettings[read]);
				this.Commands[pair.Key] = p => this.writeSetting(read, length, p);
			}
			this.Commands[0xD5] = p => indexed(this.EnableFlags, p);
			// 0xD6 holds other indexed parameters too (measurement intervals); one store serves all.
			if (!this.Commands.ContainsKey(0xD6))
				this.Commands[0xD6] = p => indexed(this.IndexedParameters, p);

			// 0x63 and 0xF0 have other forms, handled where those jobs add them.
			Func<byte[], Reply> other63 = this.Commands.ContainsKey(0x63) ? this.Commands[0x63] : null;
			this.Commands[0x63] = p => this.factoryReset(p, other63);
			Func<byte[], Reply> otherF0 = this.Commands.ContainsKey(0xF0) ? this.Commands[0xF0] : null;
			this.Commands[0xF0] = p => this.readProbeSerial(p, otherF0);
		}

		private void resetSensorSettings()
		{
			this.SensorSettings = settingPairs.Values.ToDictionary(s => s.Read, s => new byte[Math.Max(s.Length, 1)]);
			BinaryPrimitives.WriteSingleLittleEndian(this.SensorSettings[0x5E], 101.325f);
			BinaryPrimitives.WriteSingleLittleEndian(this.SensorSettings[0x7E].AsSpan(4), 1f);
		}

		private Reply writeSetting(byte read, int length, byte[] param)
		{
			if (length == 0)
				length = Array.IndexOf(param, (byte)0) + 1;
			if ((length <= 0) || (param.Length < length))
				return Reply.Nak(Reply.InvalidParams);
			this.SensorSettings[read] = param.Take(length).ToArray();
			return Reply.Ack();
		}

		private Reply writeDisplay(byte[] param)
		{
			if (param.Length < 2)
				return Reply.Nak(Reply.InvalidParams);
			this.DisplayFlags = param[0];
			this.DisplayMeasurands = param.Skip(1).ToArray();
			return Reply.Ack();
		}

		private Reply displayPanel(byte[] param)
		{
			// 00 = read; 01 + 4 bytes = write, 0xFF leaves a byte as it is
			if ((param.Length == 1) && (param[0] == 0x00))
				return Reply.Ack(new byte[] { 0x00 }.Concat(this.DisplayPanel).ToArray());
			if ((param.Length != 5) || (param[0] != 0x01))
				return Reply.Nak(Reply.InvalidParams);
			for (int i = 0; i < 4; i++)
			{
				if (param[i + 1] != 0xFF)
					this.DisplayPanel[i] = param[i + 1];
			}
			return Reply.Ack();
		}

		/// <summary>
		/// Read <c>00 idx</c> -> <c>00 idx type value</c>; write <c>01 idx type value</c>.
		/// </summary>
		private static Reply indexed(IDictionary<byte, byte[]> store, byte[] param)
		{
			byte[] stored;
			if ((param.Length == 2) && (param[0] == 0x00) && store.TryGetValue(param[1], out stored))
				return Reply.Ack(new byte[] { 0x00, param[1] }.Concat(stored).ToArray());
			if ((param.Length > 3) && (param[0] == 0x01))
			{
				store[param[1]] = param.Skip(2).ToArray();
				return Reply.Ack();
			}
			return Reply.Nak(Reply.InvalidParams);
		}

		private Reply factoryReset(byte[] param, Func<byte[], Reply> other)
		{
			// 00 FF = back to the factory settings
			if ((param.Length == 2) && (param[0] == 0x00) && (param[1] == 0xFF))
			{
				this.resetSensorSettings();
				return Reply.Ack();
			}
			return (other != null) ? other(param) : Reply.Nak(Reply.InvalidParams);
		}

		private Reply readProbeSerial(byte[] param, Func<byte[], Reply> other)
		{
			// n|80 00 61 = serial of probe n (bit 7: the factory serial, the same here)
			if ((param.Length == 3) && (param[1] == 0x00) && (param[2] == 0x61))
			{
				string serial;
				if (!this.ProbeSerials.TryGetValue(param[0] & 0x7F, out serial))
					return Reply.Nak(Reply.InvalidParams);
				return Reply.Ack(Text(serial, 16));
			}
			return (other != null) ? other(param) : Reply.Nak(Reply.Unsupported);
		}
	}
}
