// Stand-in for a measuring device: the EE31 transmitter's identity commands, not part of the library.
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
	public partial class Ee31Transmitter
	{
		/// <summary>
		/// The protocol the last discovery addressed to this transmitter switched it to: 177 = EE31,
		/// 176 = its native protocol (the state at power-up). The stand-in answers EE31 frames in
		/// either.
		/// </summary>
		public byte Protocol { get; set; } = 176;

		partial void addIdentityCommands()
		{
			this.Commands.Add(0x50, this.setBusAddress);
			this.Commands.Add(0x60, p => { this.FactorySerial = TextOf(p); return Reply.Ack(); });
			this.Commands.Add(0xF0, this.writeCustomerSerial);
			this.Commands.Add(0x3B, p => { this.Name = TextOf(p); return Reply.Ack(); });
			// the bus takes the new line settings after the answer (StandIn)
			this.Commands.Add(0xE2, p => { this.CommSettings = p[0]; return Reply.Ack(); });
		}

		private Reply setBusAddress(byte[] param)
		{
			// lo hi; the answer still comes from the old address
			this.Address = param[0] | (param[1] << 8);
			return Reply.Ack();
		}

		private Reply writeCustomerSerial(byte[] param)
		{
			// 00 00 60 + 16 bytes writes the customer serial number
			if ((param.Length < 3) || (param[2] != 0x60))
				return Reply.Nak(Reply.InvalidParams);
			this.CustomerSerial = TextOf(param.Skip(3).ToArray());
			return Reply.Ack();
		}

		/// <summary>
		/// ASCII text up to the first 00 or FF.
		/// </summary>
		internal static string TextOf(byte[] bytes)
		{
			return Encoding.ASCII.GetString(bytes.TakeWhile(b => (b != 0x00) && (b != 0xFF)).ToArray());
		}
	}
}
