using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.XPath;
using DeviceStandIn;

namespace CommProt.Tests
{
	/// <summary>
	/// A serial line for the tests: socat's pty pair, the device stand-in on the device end and
	/// the library on the host end (the test host runs with the modem-line shim preloaded).
	/// </summary>
	public sealed class StandInLine : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
		private readonly Process socat;

		public string HostPort { get; private set; }
		public StandIn StandIn { get; private set; }

		public StandInLine(IEnumerable<Ee31Transmitter> transmitters)
			: this()
		{
			StandIn = new StandIn(Path.Combine(dir, "device"), transmitters);
			StandIn.Start();
		}

		public StandInLine(E2Probe probe)
			: this()
		{
			StandIn = new StandIn(Path.Combine(dir, "device"), probe);
			StandIn.Start();
		}

		private StandInLine()
		{
			Directory.CreateDirectory(dir);
			HostPort = Path.Combine(dir, "host");
			socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", HostPort, Path.Combine(dir, "device")));
			for (int i = 0; i < 100 && !(File.Exists(HostPort) && File.Exists(Path.Combine(dir, "device"))); i++)
				Thread.Sleep(20);
		}

		/// <summary>
		/// Attaches the shipped configuration of the device's type, as a host does in its
		/// RequestAttachConfig handler.
		/// </summary>
		public static void AttachShippedConfig(ACommProtBase prot, Device device)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "config", device.ProductId + ".xml");
			if (File.Exists(file))
				prot.AttachConfig(device, new XPathDocument(file).CreateNavigator());
		}

		/// <summary>
		/// Attaches the shipped configurations and scans for the one device on the line.
		/// </summary>
		public Device ScanOne(ACommProtBase prot)
		{
			prot.RequestAttachConfig += AttachShippedConfig;
			return Xunit.Assert.Single(prot.Scan(HostPort));
		}

		public void Dispose()
		{
			if (StandIn != null)
				StandIn.Dispose();
			if (!socat.HasExited)
				socat.Kill();
			socat.WaitForExit();
			Directory.Delete(dir, true);
		}
	}
}
