// Stand-in for a measuring device: the measurement commands of an EE31 transmitter, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	/// <summary>
	/// One indexed parameter of the device (0xD6): its coded data type (1 f32, 2 i32, 3 u32,
	/// 4 i16, 5 u16, 6/7 u8), its value and the bounds the device accepts on a write.
	/// </summary>
	public class IndexedParameter
	{
		public byte Type { get; set; }
		public double Value { get; set; }
		public double Min { get; set; }
		public double Max { get; set; }
	}

	public partial class Ee31Transmitter
	{
		/// <summary>0xD6 index of the measurement interval (u16, in 0.1 s).</summary>
		public const byte MeasIntervalIndex = 0x10;

		/// <summary>The value indices the device measures (0xE4); 0x33 reports the others as
		/// not available.</summary>
		public ISet<byte> EnabledValues { get; private set; }
		/// <summary>The extreme range (min, max) of each value index, in SI units (0xCF).</summary>
		public IDictionary<byte, float[]> ExtremeRanges { get; private set; }
		/// <summary>Indexed parameters by index (0xD6).</summary>
		public IDictionary<byte, IndexedParameter> IndexedParameters { get; private set; }

		partial void addMeasurementCommands()
		{
			this.EnabledValues = new HashSet<byte>(this.Values.Keys);
			this.ExtremeRanges = new Dictionary<byte, float[]>()
			{
				{ TemperatureIndex, new float[] { -40, 180 } },
				{ HumidityIndex, new float[] { 0, 100 } },
			};
			this.IndexedParameters = new Dictionary<byte, IndexedParameter>()
			{
				{ MeasIntervalIndex, new IndexedParameter() { Type = 5, Value = 150, Min = 10, Max = 36000 } },
			};

			this.Commands[0x33] = this.readEnabledCapabilities;
			this.Commands.Add(0xE4, this.enableValues);
			this.Commands.Add(0xCF, this.readExtremeRange);
			this.Commands.Add(0xD6, this.readWriteIndexedParameter);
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

		private Reply readWriteIndexedParameter(byte[] param)
		{
			// read: 00 idx -> 00 idx type value; write: 01 idx type value (refused outside the bounds)
			IndexedParameter parameter;
			if ((param.Length < 2) || !this.IndexedParameters.TryGetValue(param[1], out parameter))
				return Reply.Nak(Reply.InvalidParams);
			if (param[0] == 0x00)
				return Reply.Ack(new byte[] { 0x00, param[1], parameter.Type }.Concat(EncodeCoded(parameter.Type, parameter.Value)).ToArray());

			double value;
			if ((param[0] != 0x01) || (param.Length < 3) || !DecodeCoded(param[2], param, 3, out value)
				|| (value < parameter.Min) || (value > parameter.Max))
				return Reply.Nak(Reply.InvalidParams);
			parameter.Type = param[2];
			parameter.Value = value;
			return Reply.Ack();
		}

		private static byte[] EncodeCoded(byte type, double value)
		{
			byte[] bytes = new byte[CodedSize(type)];
			switch (type)
			{
				case 1: BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value); break;
				case 2: BinaryPrimitives.WriteInt32LittleEndian(bytes, (int)value); break;
				case 3: BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)value); break;
				case 4: BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)value); break;
				case 5: BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)value); break;
				default: bytes[0] = (byte)value; break;
			}
			return bytes;
		}

		private static bool DecodeCoded(byte type, byte[] buffer, int start, out double value)
		{
			value = 0;
			if ((type < 1) || (type > 7) || (buffer.Length < start + CodedSize(type)))
				return false;
			ReadOnlySpan<byte> bytes = buffer.AsSpan(start);
			switch (type)
			{
				case 1: value = BinaryPrimitives.ReadSingleLittleEndian(bytes); break;
				case 2: value = BinaryPrimitives.ReadInt32LittleEndian(bytes); break;
				case 3: value = BinaryPrimitives.ReadUInt32LittleEndian(bytes); break;
				case 4: value = BinaryPrimitives.ReadInt16LittleEndian(bytes); break;
				case 5: value = BinaryPrimitives.ReadUInt16LittleEndian(bytes); break;
				default: value = bytes[0]; break;
			}
			return true;
		}

		private static int CodedSize(byte type)
		{
			return (type <= 3) ? 4 : ((type <= 5) ? 2 : 1);
		}
	}
}
