// Stand-in for a measuring device: part of the device stand-in, not of the library.
using System;

namespace DeviceStandIn
{
	/// <summary>
	/// What a stand-in device answers to one request: ACK with a payload or NAK with a code.
	/// </summary>
	public class Reply
	{
		public const byte TypeAck = 0x06;
		public const byte TypeNak = 0x15;

		/// <summary>NAK code: the device does not know the command.</summary>
		public const byte Unsupported = 0xFE;
		/// <summary>NAK code: the parameters are invalid.</summary>
		public const byte InvalidParams = 0xFC;

		public byte Type { get; private set; }
		public byte[] Payload { get; private set; }

		public static Reply Ack(params byte[] payload)
		{
			return new Reply() { Type = TypeAck, Payload = payload };
		}

		public static Reply Nak(byte code)
		{
			return new Reply() { Type = TypeNak, Payload = new byte[] { code } };
		}
	}
}
