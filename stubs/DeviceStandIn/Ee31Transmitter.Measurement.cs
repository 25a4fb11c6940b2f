// Stand-in for a measuring device: the measurement commands of an EE31 transmitter, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	public partial class Ee31Transmitter
	{
		/// <summary>0xD6 index of the measurement interval (u16, in 0.1 s).</summary>
		public const byte MeasIntervalIndex = 0x10;

		/// <summary>The value indices the device measures (0xE4); 0x33 reports the others as
		/// not available.</summary>
		public ISet<byte> EnabledValues { get; private set; }
		/// <summary>The extreme range (min, max) of each value index, in SI units (0xCF).</summary>
		public IDictionary<byte, float[]> ExtremeRanges { get; private set; }
		/// <summary>The measurement interval (0xD6, u16 in 0.1 s) and the bounds the device accepts.</summary>
		public ushort MeasInterval { get; set; }
		public ushort MeasIntervalMin { get; set; }
		public ushort MeasIntervalMax { get; set; }

		partial void addMeasurementCommands()
		{
			this.EnabledValues = new HashSet<byte>(this.Values.Keys);
			this.ExtremeRanges = new Dictionary<byte, float[]>()
			{
				{ TemperatureIndex, new float[] { -40, 180 } },
				{ HumidityIndex, new float[] { 0, 100 } },
			};
			this.MeasInterval = 150;
			this.MeasIntervalMin = 10;
			this.MeasIntervalMax = 36000;

			this.Commands[0x33] = this.readEnabledCapabilities;
			this.Commands[0xE4] = this.enableValues;
			this.Commands[0xCF] = this.readExtremeRange;
			// 0xD6 at other indices: the indexed parameters of the settings (Ee31Transmitter.Settings.cs)
			this.Commands[0xD6] = this.measurementInterval;
		}

		private Reply readEnabledCapabilities(byte[] param)
		{
			// count, then (index, 01 = available / 00 = not) per value
			List<byte> payload = new List<byte>() { (byte)this.Values.Count };
			foreach (byte idx in this.Values.Keys)
			{
				payload.Add(idx);
				payload.Add(this.EnabledValues.Contains(idx) ? (byte)0x01 : (byte)0x00);
			}
			return Reply.Ack(payload.ToArray());
		}

		private Reply enableValues(byte[] param)
		{
			// 00 FF = disable all; 01 idx… = enable these
			if ((param.Length == 2) && (param[0] == 0x00) && (param[1] == 0xFF))
			{
				this.EnabledValues.Clear();
				return Reply.Ack();
			}
			if ((param.Length < 1) || (param[0] != 0x01) || param.Skip(1).Any(idx => !this.Values.ContainsKey(idx)))
				return Reply.Nak(Reply.InvalidParams);
			foreach (byte idx in param.Skip(1))
				this.EnabledValues.Add(idx);
			return Reply.Ack();
		}

		private Reply readExtremeRange(byte[] param)
		{
			// 00 idx -> 00 idx min max
			float[] range;
			if ((param.Length != 2) || (param[0] != 0x00) || !this.ExtremeRanges.TryGetValue(param[1], out range))
				return Reply.Nak(Reply.InvalidParams);
			byte[] payload = new byte[10];
			payload[0] = 0x00;
			payload[1] = param[1];
			BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(2), range[0]);
			BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(6), range[1]);
			return Reply.Ack(payload);
		}

		private Reply measurementInterval(byte[] param)
		{
			// read 00 idx -> 00 idx 05 u16; write 01 idx 05 u16, refused outside the bounds
			if ((param.Length < 2) || (param[1] != MeasIntervalIndex))
				return indexed(this.IndexedParameters, param);
			if ((param.Length == 2) && (param[0] == 0x00))
				return Reply.Ack(new byte[] { 0x00, MeasIntervalIndex, 0x05 }.Concat(U16(this.MeasInterval)).ToArray());
			if ((param.Length == 5) && (param[0] == 0x01) && (param[2] == 0x05))
			{
				ushort value = BinaryPrimitives.ReadUInt16LittleEndian(param.AsSpan(3));
				if ((value >= this.MeasIntervalMin) && (value <= this.MeasIntervalMax))
				{
					this.MeasInterval = value;
					return Reply.Ack();
				}
			}
			return Reply.Nak(Reply.InvalidParams);
		}
	}
}
