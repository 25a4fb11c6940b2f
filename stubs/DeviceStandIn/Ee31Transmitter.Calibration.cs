// Stand-in for a measuring device: the customer calibration of an EE31 transmitter, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DeviceStandIn
{
	/// <summary>
	/// One customer calibration record: corrected = Gain * raw + Offset, anchored at the raw
	/// values PtLo and PtHi; Date is day, month, year-2000 (FF FF FF = never adjusted).
	/// </summary>
	public class CalibrationRecord
	{
		public float Offset { get; set; }
		public float Gain { get; set; }
		public float PtLo { get; set; }
		public float PtHi { get; set; }
		public byte[] Date { get; set; }
	}

	public partial class Ee31Transmitter
	{
		/// <summary>Start of the 0x6B address map: 0x0100 + 0x10 * index, then offset (+0),
		/// gain (+4) and date (+8).</summary>
		public const ushort CalibrationAddressBase = 0x0100;

		/// <summary>Customer calibration records by EE31 value index.</summary>
		public IDictionary<byte, CalibrationRecord> Calibrations { get; private set; }
		/// <summary>Adjustment range (min, max, SI units) by EE31 value index; a reference outside
		/// it is refused, its middle decides which anchor a point moves.</summary>
		public IDictionary<byte, float[]> AdjustmentRanges { get; private set; }
		/// <summary>The device-side adjustment command of each value index.</summary>
		public IDictionary<byte, byte> AdjustmentCommands { get; private set; }
		/// <summary>How long an auto adjustment runs once started.</summary>
		public TimeSpan AutoAdjustmentDuration { get; set; }
		/// <summary>When the running auto adjustment ends; null = none started.</summary>
		public DateTime? AutoAdjustmentEnd { get; set; }

		partial void addCalibrationCommands()
		{
			this.AdjustmentRanges = new Dictionary<byte, float[]>()
			{
				{ TemperatureIndex, new float[] { -40f, 60f } },
				{ HumidityIndex, new float[] { 0f, 100f } },
			};
			this.AdjustmentCommands = new Dictionary<byte, byte>()
			{
				{ 0x84, TemperatureIndex },
				{ 0x85, HumidityIndex },
			};
			this.Calibrations = new Dictionary<byte, CalibrationRecord>();
			foreach (byte idx in this.AdjustmentRanges.Keys)
				this.Calibrations[idx] = this.FactoryCalibration(idx);
			this.AutoAdjustmentDuration = TimeSpan.FromMinutes(5);

			this.Commands[0xE1] = p => this.withRecord(p, 1, r => Reply.Ack(r.Date));
			this.Commands[0xE0] = p => this.withRecord(p, 4, r =>
			{
				r.Date = new byte[] { p[1], p[2], p[3] };
				return Reply.Ack();
			});
			this.Commands[0xCD] = p => this.withRecord(p, 1, r => Reply.Ack(calibrationFloats(r.Offset, r.Gain, r.PtLo, r.PtHi)));
			this.Commands[0x5F] = p => this.withRecord(p, 17, r =>
			{
				r.Offset = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(1));
				r.Gain = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(5));
				r.PtLo = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(9));
				r.PtHi = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(13));
				return Reply.Ack();
			});
			this.Commands[0x63] = this.resetCalibration;
			this.Commands[0x6B] = this.readByAddress;
			this.Commands[0x89] = this.autoAdjustment;
			foreach (KeyValuePair<byte, byte> adjustment in this.AdjustmentCommands)
			{
				byte idx = adjustment.Value;
				this.Commands[adjustment.Key] = p => this.adjustPoint(idx, p);
			}
		}

		/// <summary>
		/// The record the device leaves the factory with: no correction, anchors at the ends of the
		/// adjustment range, no date.
		/// </summary>
		public CalibrationRecord FactoryCalibration(byte idx)
		{
			float[] range = this.AdjustmentRanges[idx];
			return new CalibrationRecord() { Offset = 0f, Gain = 1f, PtLo = range[0], PtHi = range[1], Date = new byte[] { 0xFF, 0xFF, 0xFF } };
		}

		private Reply withRecord(byte[] param, int length, Func<CalibrationRecord, Reply> action)
		{
			CalibrationRecord record;
			if ((param.Length != length) || !this.Calibrations.TryGetValue(param[0], out record))
				return Reply.Nak(Reply.InvalidParams);
			return action(record);
		}

		private Reply resetCalibration(byte[] param)
		{
			// 02 idx = back to the factory calibration of one value, 02 FF = of all
			if ((param.Length != 2) || (param[0] != 0x02))
				return Reply.Nak(Reply.InvalidParams);
			if (param[1] == 0xFF)
			{
				foreach (byte idx in new List<byte>(this.Calibrations.Keys))
					this.Calibrations[idx] = this.FactoryCalibration(idx);
				return Reply.Ack();
			}
			if (!this.Calibrations.ContainsKey(param[1]))
				return Reply.Nak(Reply.InvalidParams);
			this.Calibrations[param[1]] = this.FactoryCalibration(param[1]);
			return Reply.Ack();
		}

		private Reply readByAddress(byte[] param)
		{
			if (param.Length != 2)
				return Reply.Nak(Reply.InvalidParams);
			int address = param[0] | (param[1] << 8);
			int offset = address - CalibrationAddressBase;
			CalibrationRecord record;
			if ((offset < 0) || (offset / 0x10 > 0xFF) || !this.Calibrations.TryGetValue((byte)(offset / 0x10), out record))
				return Reply.Nak(Reply.InvalidParams);
			switch (offset % 0x10)
			{
				case 0: return Reply.Ack(calibrationFloats(record.Offset));
				case 4: return Reply.Ack(calibrationFloats(record.Gain));
				case 8: return Reply.Ack(record.Date);
			}
			return Reply.Nak(Reply.InvalidParams);
		}

		private Reply autoAdjustment(byte[] param)
		{
			// 00 = state (01 running), 01 = start (01 started, 00 when one is already running)
			bool running = this.AutoAdjustmentEnd.HasValue && (DateTime.Now < this.AutoAdjustmentEnd.Value);
			if ((param.Length == 1) && (param[0] == 0x00))
				return Reply.Ack((byte)(running ? 1 : 0));
			if ((param.Length == 1) && (param[0] == 0x01))
			{
				if (running)
					return Reply.Ack(0);
				this.AutoAdjustmentEnd = DateTime.Now + this.AutoAdjustmentDuration;
				return Reply.Ack(1);
			}
			return Reply.Nak(Reply.InvalidParams);
		}

		/// <summary>
		/// Device-side adjustment at one point: ref (f, the device's unit system) dd mm yy. The
		/// current reading is the raw value; a reference below the middle of the range moves the
		/// low anchor, else the high one, and the line is drawn through the other anchor's corrected
		/// value and the new point.
		/// </summary>
		private Reply adjustPoint(byte idx, byte[] param)
		{
			if (param.Length != 7)
				return Reply.Nak(Reply.InvalidParams);
			float reference = BinaryPrimitives.ReadSingleLittleEndian(param);
			if ((this.UnitSystem == 1) && (idx == TemperatureIndex))
				reference = (reference - 32f) * 5f / 9f;
			float[] range = this.AdjustmentRanges[idx];
			CalibrationRecord record = this.Calibrations[idx];
			float raw = this.Values[idx];
			if ((reference < range[0]) || (reference > range[1]))
				return Reply.Nak(Reply.InvalidParams);

			if (reference < (range[0] + range[1]) / 2f)
			{
				if (raw == record.PtHi)
					return Reply.Nak(Reply.InvalidParams);
				float correctedHi = record.Gain * record.PtHi + record.Offset;
				record.Gain = (correctedHi - reference) / (record.PtHi - raw);
				record.Offset = correctedHi - record.Gain * record.PtHi;
				record.PtLo = raw;
			}
			else
			{
				if (raw == record.PtLo)
					return Reply.Nak(Reply.InvalidParams);
				float correctedLo = record.Gain * record.PtLo + record.Offset;
				record.Gain = (reference - correctedLo) / (raw - record.PtLo);
				record.Offset = reference - record.Gain * raw;
				record.PtHi = raw;
			}
			record.Date = new byte[] { param[4], param[5], param[6] };
			return Reply.Ack();
		}

		private static byte[] calibrationFloats(params float[] values)
		{
			byte[] bytes = new byte[4 * values.Length];
			for (int i = 0; i < values.Length; i++)
				BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(4 * i), values[i]);
			return bytes;
		}
	}
}
