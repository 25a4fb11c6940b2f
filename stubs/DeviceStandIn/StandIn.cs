// Stand-in for measuring devices: the device end of the serial line, not part of the library.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace DeviceStandIn
{
	/// <summary>
	/// Stand-in for the devices on a serial line. Opens the device end of the line (DTR/RTS off),
	/// takes the request frames the library sends and answers each one at once: in EE31 mode for
	/// the transmitters at their bus addresses, in E2 mode for the adapter with its probe (frames
	/// without address bytes). The state lives in the device objects, which can be inspected and
	/// changed (or swapped) while the stand-in runs.
	/// </summary>
	public class StandIn : IDisposable
	{
		/// <summary>Length of one discovery time slice.</summary>
		public const int SliceMSec = 10;
		/// <summary>A line quiet this long ends a frame; bytes left over are dropped.</summary>
		public const int GapMSec = 100;

		private const byte CmdDiscovery = 0x52;
		private const byte CmdDiscoveryAck = 0x3F;
		private const byte ProtocolEE31 = 177;

		private readonly SerialPort port;
		private readonly List<byte> received = new List<byte>();
		private readonly Random random = new Random();
		private Thread reader;
		private volatile bool running;

		/// <summary>EE31 mode: the transmitters on the bus (null in E2 mode).</summary>
		public IList<Ee31Transmitter> Transmitters { get; private set; }
		/// <summary>E2 mode: the adapter's probe (null in EE31 mode).</summary>
		public E2Probe Probe { get; set; }
		/// <summary>EE31 mode: the discovery rounds broadcast (0x52 to address 0, protocol 177) so far.</summary>
		public int BroadcastDiscoveries { get; private set; }

		public StandIn(string portName, IEnumerable<Ee31Transmitter> transmitters)
			: this(portName)
		{
			this.Transmitters = transmitters.ToList();
		}

		public StandIn(string portName, E2Probe probe)
			: this(portName)
		{
			this.Probe = probe;
		}

		private StandIn(string portName)
		{
			this.port = new SerialPort(portName, 9600);
			this.port.DtrEnable = false;
			this.port.RtsEnable = false;
			this.port.ReadTimeout = GapMSec;
		}

		public void Start()
		{
			this.port.Open();
			this.running = true;
			this.reader = new Thread(this.readLoop) { IsBackground = true, Name = "DeviceStandIn" };
			this.reader.Start();
		}

		public void Stop()
		{
			if (!this.running)
				return;
			this.running = false;
			this.reader.Join();
			this.port.Close();
		}

		public void Dispose()
		{
			this.Stop();
			this.port.Dispose();
		}

		private bool isE2
		{
			get { return this.Transmitters == null; }
		}

		private void readLoop()
		{
			byte[] buffer = new byte[256];
			while (this.running)
			{
				int n;
				try
				{
					n = this.port.Read(buffer, 0, buffer.Length);
				}
				catch (TimeoutException)
				{
					this.received.Clear();
					continue;
				}
				catch (Exception)
				{
					// the line is gone (e.g. socat ended): nothing more to answer
					return;
				}
				this.received.AddRange(buffer.Take(n));

				byte[] frame;
				while (this.takeFrame(out frame))
					this.handle(frame);
			}
		}

		/// <summary>
		/// Takes the frame at the start of the received bytes: [addrLo addrHi] cmd len params sum.
		/// A complete frame with a wrong sum loses its first byte; an incomplete one waits.
		/// </summary>
		private bool takeFrame(out byte[] frame)
		{
			frame = null;
			int header = this.isE2 ? 0 : 2;
			while (this.received.Count >= header + 3)
			{
				int total = header + 2 + this.received[header + 1] + 1;
				if (this.received.Count < total)
					return false;
				byte sum = 0;
				for (int i = 0; i < total - 1; i++)
					sum += this.received[i];
				if (sum == this.received[total - 1])
				{
					total += this.rawDataLength(header);
					if (this.received.Count < total)
						return false;
					frame = this.received.GetRange(0, total).ToArray();
					this.received.RemoveRange(0, total);
					return true;
				}
				this.received.RemoveAt(0);
			}
			return false;
		}

		private void handle(byte[] frame)
		{
			int header = this.isE2 ? 0 : 2;
			byte cmd = frame[header];
			// any raw data after the frame (firmware chunks) is passed on after the parameters
			byte[] param = frame.Skip(header + 2).Take(frame[header + 1]).Concat(frame.Skip(header + 3 + frame[header + 1])).ToArray();

			if (this.isE2)
			{
				this.send(0, cmd, this.Probe.Handle(cmd, param));
				return;
			}

			int addr = frame[0] | (frame[1] << 8);
			if (cmd == CmdDiscovery)
			{
				this.discover(addr, frame, param);
				return;
			}
			if (cmd == CmdDiscoveryAck)
			{
				// never answered
				Ee31Transmitter acked = this.Transmitters.FirstOrDefault(t => t.Address == addr);
				if ((acked != null) && crcMatches(frame, param))
					acked.AcknowledgedDiscoveryId = discoveryId(param);
				return;
			}

			// a transmitter in its bootloader also answers at address 0, and only as the bootloader
			Ee31Transmitter transmitter = this.Transmitters.FirstOrDefault(t => t.Address == addr)
				?? this.Transmitters.FirstOrDefault(t => t.InBootloader && (addr == 0));
			if (transmitter != null)
			{
				if (transmitter.InBootloader)
				{
					this.send(addr, cmd, transmitter.HandleBootloader(cmd, param));
					return;
				}
				this.send(addr, cmd, transmitter.Handle(cmd, param));
				// a changed setting (0xE2) takes effect after the answer
				this.applyLineSettings(transmitter.CommSettings);
			}
		}

		/// <summary>
		/// Sets the line as the 0xE3 / 0xE2 byte says: bits 0-2 baud rate (4800 … 115200, with bit 7
		/// 300 … 2400), bits 3-4 parity (01 None, 10 Odd, 11 Even), bit 5 two stop bits, bit 6 seven
		/// data bits.
		/// </summary>
		private void applyLineSettings(byte settings)
		{
			int[] baudrates = ((settings & 0x80) != 0) ? new int[] { 300, 600, 1200, 2400 } : new int[] { 4800, 9600, 19200, 38400, 57600, 76800, 115200 };
			int baudrate = baudrates[Math.Min(settings & 0x07, baudrates.Length - 1)];
			Parity parity = new Parity[] { Parity.None, Parity.None, Parity.Odd, Parity.Even }[(settings >> 3) & 0x03];
			StopBits stopBits = ((settings & 0x20) != 0) ? StopBits.Two : StopBits.One;
			int dataBits = ((settings & 0x40) != 0) ? 7 : 8;
			if (this.port.BaudRate != baudrate)
				this.port.BaudRate = baudrate;
			if (this.port.Parity != parity)
				this.port.Parity = parity;
			if (this.port.StopBits != stopBits)
				this.port.StopBits = stopBits;
			if (this.port.DataBits != dataBits)
				this.port.DataBits = dataBits;
		}

		/// <summary>
		/// 0x52: 00 00 AC EB idLo idHi nSlices proto BE CA crcLo crcHi. Sent to address 0 every
		/// transmitter answers that has not been acknowledged for this id, otherwise only the one at
		/// that address. Each picks one of the nSlices time slices at random and sends its IDENT
		/// then; answers in the same slice collide and are lost.
		/// </summary>
		private void discover(int addr, byte[] frame, byte[] param)
		{
			if ((param.Length < 12) || !crcMatches(frame, param))
				return;
			// every transmitter addressed switches to the protocol asked for; only a switch to EE31 is answered
			foreach (Ee31Transmitter addressed in this.Transmitters.Where(t => (addr == 0) || (t.Address == addr)))
				addressed.Protocol = param[7];
			if (param[7] != ProtocolEE31)
				return;
			if (addr == 0)
				this.BroadcastDiscoveries++;
			int id = discoveryId(param);
			int slices = param[6];
			DateTime start = DateTime.Now;

			var slots = this.Transmitters
				.Where(t => (addr == 0) ? (t.AcknowledgedDiscoveryId != id) : (t.Address == addr))
				.GroupBy(t => (slices == 0) ? 0 : this.random.Next(slices))
				.Where(g => g.Count() == 1)
				.OrderBy(g => g.Key)
				.ToList();
			foreach (var slot in slots)
			{
				int wait = (int)(start.AddMilliseconds(slot.Key * SliceMSec) - DateTime.Now).TotalMilliseconds;
				if (wait > 0)
					Thread.Sleep(wait);
				Ee31Transmitter transmitter = slot.Single();
				this.send(transmitter.Address, CmdDiscovery, Reply.Ack(transmitter.InBootloader ? transmitter.BootloaderIdent() : transmitter.Ident()));
			}
		}

		/// <summary>
		/// Firmware update: a 0xF1 50 frame (50 mem addr32 len16 crc16) is followed by len16 raw
		/// bytes outside the frame.
		/// </summary>
		private int rawDataLength(int header)
		{
			if (this.isE2 || (this.received[header] != Ee31Transmitter.CmdFirmware) || (this.received[header + 1] < 10) || (this.received[header + 2] != 0x50))
				return 0;
			return this.received[header + 8] | (this.received[header + 9] << 8);
		}

		private static int discoveryId(byte[] param)
		{
			return param[4] | (param[5] << 8);
		}

		/// <summary>
		/// The last two parameter bytes are the CRC-16/MODBUS (LE) over everything before them.
		/// </summary>
		private static bool crcMatches(byte[] frame, byte[] param)
		{
			if (param.Length < 2)
				return false;
			ushort crc = Ee31Transmitter.Crc16(frame.Take(4 + param.Length - 2).ToArray());
			return crc == (param[param.Length - 2] | (param[param.Length - 1] << 8));
		}

		/// <summary>
		/// [addrLo addrHi] cmd L type payload sum, L = 1 + payload length.
		/// </summary>
		private void send(int addr, byte cmd, Reply reply)
		{
			if (reply == null)
				return;
			List<byte> frame = new List<byte>();
			if (!this.isE2)
			{
				frame.Add((byte)(addr & 0xFF));
				frame.Add((byte)(addr >> 8));
			}
			frame.Add(cmd);
			frame.Add((byte)(1 + reply.Payload.Length));
			frame.Add(reply.Type);
			frame.AddRange(reply.Payload);
			byte sum = 0;
			foreach (byte b in frame)
				sum += b;
			frame.Add(sum);
			this.port.Write(frame.ToArray(), 0, frame.Count);
		}
	}
}
