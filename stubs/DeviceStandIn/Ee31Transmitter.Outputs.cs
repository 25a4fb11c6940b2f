// Stand-in for a measuring device: the physical outputs of an EE31 transmitter, not part of the library.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	/// <summary>
	/// One analog output of the stand-in transmitter: its physical type and range, the value
	/// index it puts out with that value's range, and its constant output.
	/// </summary>
	public class AnalogPort
	{
		/// <summary>EE31 physical type: 0 = current (mA), 1 = voltage (V).</summary>
		public byte Type { get; set; }
		public float PhysMin { get; set; }
		public float PhysMax { get; set; }
		/// <summary>EE31 value index of the measurand.</summary>
		public byte ValueIndex { get; set; }
		public float ValueMin { get; set; }
		public float ValueMax { get; set; }
		/// <summary>0x00 = no constant output, 0xFF = constant measured value, other = the code of a physical constant.</summary>
		public byte ConstantSelector { get; set; }
		public float ConstantValue { get; set; }

		public AnalogPort Copy()
		{
			return (AnalogPort)this.MemberwiseClone();
		}
	}

	/// <summary>
	/// One relay of the stand-in transmitter: the value index it watches and its two switching points.
	/// </summary>
	public class RelayPort
	{
		public byte ValueIndex { get; set; }
		public float LowerPoint { get; set; }
		public float UpperPoint { get; set; }
	}

	public partial class Ee31Transmitter
	{
		/// <summary>Analog outputs by hardware port (1-based).</summary>
		public IDictionary<byte, AnalogPort> AnalogPorts { get; private set; }
		/// <summary>Relays by wire port (0-based).</summary>
		public IDictionary<byte, RelayPort> RelayPorts { get; private set; }
		/// <summary>true: the older two-port design (0x54-0x57 for ports 1 and 2) instead of the
		/// per-port commands 0xA0-0xA3.</summary>
		public bool TwoPortDesign { get; set; }

		partial void addOutputCommands()
		{
			this.AnalogPorts = new Dictionary<byte, AnalogPort>()
			{
				{ 1, new AnalogPort() { Type = 0, PhysMin = 4, PhysMax = 20, ValueIndex = TemperatureIndex, ValueMin = -40, ValueMax = 60 } },
				{ 2, new AnalogPort() { Type = 1, PhysMin = 0, PhysMax = 10, ValueIndex = HumidityIndex, ValueMin = 0, ValueMax = 100 } },
			};
			this.RelayPorts = new Dictionary<byte, RelayPort>()
			{
				{ 0, new RelayPort() { ValueIndex = TemperatureIndex, LowerPoint = 20, UpperPoint = 25 } },
			};

			this.Commands[0xA1] = p => this.perPort(p, 1, port => Reply.Ack(this.readPhysical(port)));
			this.Commands[0xA0] = p => this.perPort(p, 10, port => this.writePhysical(port, p, 1));
			this.Commands[0xA3] = p => this.perPort(p, 1, port => Reply.Ack(this.readScaling(port)));
			this.Commands[0xA2] = p => this.perPort(p, 10, port => this.writeScaling(port, p, 1));
			this.Commands[0x55] = p => this.twoPorts(this.readPhysical);
			this.Commands[0x54] = p => this.twoPorts(p, this.writePhysical);
			this.Commands[0x57] = p => this.twoPorts(this.readScaling);
			this.Commands[0x56] = p => this.twoPorts(p, this.writeScaling);
			this.Commands[0xE7] = this.constantOutput;
			this.Commands[0x69] = this.readRelay;
			this.Commands[0x68] = this.writeRelay;
			this.Commands[0x53] = this.writeUnitSystem;
		}

		/// <summary>
		/// A per-port command (0xA0-0xA3): port first; the older design does not know them.
		/// </summary>
		private Reply perPort(byte[] param, int length, Func<AnalogPort, Reply> handler)
		{
			AnalogPort port;
			if (this.TwoPortDesign)
				return Reply.Nak(Reply.Unsupported);
			if ((param.Length < length) || !this.AnalogPorts.TryGetValue(param[0], out port))
				return Reply.Nak(Reply.InvalidParams);
			return handler(port);
		}

		/// <summary>
		/// A two-port read (0x55 / 0x57): the two leading bytes of ports 1 and 2, then their
		/// min/max; only the older design knows it.
		/// </summary>
		private Reply twoPorts(Func<AnalogPort, byte[]> read)
		{
			if (!this.TwoPortDesign)
				return Reply.Nak(Reply.Unsupported);
			byte[] port1 = read(this.AnalogPorts[1]);
			byte[] port2 = read(this.AnalogPorts[2]);
			return Reply.Ack(new byte[] { port1[0], port2[0] }.Concat(port1.Skip(1)).Concat(port2.Skip(1)).ToArray());
		}

		/// <summary>
		/// A two-port write (0x54 / 0x56), laid out as its read; both ports are checked before
		/// either is changed.
		/// </summary>
		private Reply twoPorts(byte[] param, Func<AnalogPort, byte[], int, Reply> write)
		{
			if (!this.TwoPortDesign)
				return Reply.Nak(Reply.Unsupported);
			if (param.Length < 18)
				return Reply.Nak(Reply.InvalidParams);
			AnalogPort[] copies = new AnalogPort[] { this.AnalogPorts[1].Copy(), this.AnalogPorts[2].Copy() };
			for (int i = 0; i < 2; i++)
			{
				byte[] portParam = new byte[] { param[i] }.Concat(param.Skip(2 + 8 * i).Take(8)).ToArray();
				Reply reply = write(copies[i], portParam, 0);
				if (reply.Type != Reply.TypeAck)
					return reply;
			}
			this.AnalogPorts[1] = copies[0];
			this.AnalogPorts[2] = copies[1];
			return Reply.Ack();
		}

		private byte[] readPhysical(AnalogPort port)
		{
			return new byte[] { port.Type }.Concat(outputF32(port.PhysMin)).Concat(outputF32(port.PhysMax)).ToArray();
		}

		/// <summary>
		/// type, min, max from offset; refused (NAK FC) outside 0..20 mA or 0..10 V.
		/// </summary>
		private Reply writePhysical(AnalogPort port, byte[] param, int offset)
		{
			byte type = param[offset];
			float min = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(offset + 1));
			float max = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(offset + 5));
			float limit = (type == 0) ? 20 : 10;
			if ((type > 1) || (min < 0) || (max > limit) || (min >= max))
				return Reply.Nak(Reply.InvalidParams);
			port.Type = type;
			port.PhysMin = min;
			port.PhysMax = max;
			return Reply.Ack();
		}

		private byte[] readScaling(AnalogPort port)
		{
			return new byte[] { port.ValueIndex }.Concat(outputF32(port.ValueMin)).Concat(outputF32(port.ValueMax)).ToArray();
		}

		/// <summary>
		/// value index, min, max from offset; an index the device does not measure is refused.
		/// </summary>
		private Reply writeScaling(AnalogPort port, byte[] param, int offset)
		{
			if (!this.Values.ContainsKey(param[offset]))
				return Reply.Nak(Reply.InvalidParams);
			port.ValueIndex = param[offset];
			port.ValueMin = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(offset + 1));
			port.ValueMax = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(offset + 5));
			return Reply.Ack();
		}

		/// <summary>
		/// 0xE7 read `port 00` / write `port 01 selector f32`; both answer `port selector f32`.
		/// </summary>
		private Reply constantOutput(byte[] param)
		{
			AnalogPort port;
			if ((param.Length < 2) || !this.AnalogPorts.TryGetValue(param[0], out port))
				return Reply.Nak(Reply.InvalidParams);
			if (param[1] == 0x01)
			{
				if (param.Length < 7)
					return Reply.Nak(Reply.InvalidParams);
				port.ConstantSelector = param[2];
				port.ConstantValue = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(3));
			}
			return Reply.Ack(new byte[] { param[0], port.ConstantSelector }.Concat(outputF32(port.ConstantValue)).ToArray());
		}

		/// <summary>
		/// 0x69 `port` -> `port idx lower upper 00`: the library reads at least 11 bytes and uses
		/// the first 10.
		/// </summary>
		private Reply readRelay(byte[] param)
		{
			RelayPort relay;
			if ((param.Length < 1) || !this.RelayPorts.TryGetValue(param[0], out relay))
				return Reply.Nak(Reply.InvalidParams);
			return Reply.Ack(new byte[] { param[0], relay.ValueIndex }.Concat(outputF32(relay.LowerPoint)).Concat(outputF32(relay.UpperPoint)).Concat(new byte[] { 0x00 }).ToArray());
		}

		/// <summary>
		/// 0x68 `port idx lower upper`; an index the device does not measure is refused.
		/// </summary>
		private Reply writeRelay(byte[] param)
		{
			RelayPort relay;
			if ((param.Length < 10) || !this.RelayPorts.TryGetValue(param[0], out relay) || !this.Values.ContainsKey(param[1]))
				return Reply.Nak(Reply.InvalidParams);
			relay.ValueIndex = param[1];
			relay.LowerPoint = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(2));
			relay.UpperPoint = BinaryPrimitives.ReadSingleLittleEndian(param.AsSpan(6));
			return Reply.Ack();
		}

		/// <summary>
		/// 0x53 `00` SI / `01` US.
		/// </summary>
		private Reply writeUnitSystem(byte[] param)
		{
			if ((param.Length < 1) || (param[0] > 1))
				return Reply.Nak(Reply.InvalidParams);
			this.UnitSystem = param[0];
			return Reply.Ack();
		}

		private static byte[] outputF32(float value)
		{
			byte[] f = new byte[4];
			BinaryPrimitives.WriteSingleLittleEndian(f, value);
			return f;
		}
	}
}
