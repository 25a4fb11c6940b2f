using System;
using System.IO;
using System.Xml.XPath;
using CommProt;

namespace Example
{
	/// <summary>
	/// Scans a serial port and prints each device found: Example PORT [--e2]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Example PORT [--e2]");
				return 2;
			}

			using (ACommProtBase prot = (args.Length > 1 && args[1] == "--e2") ? new CommProtE2Bus() : new CommProtEE31())
			{
				// The host hands the library the configuration of each device type it finds.
				prot.RequestAttachConfig += (p, device) =>
				{
					string file = Path.Combine(AppContext.BaseDirectory, "config", device.ProductId + ".xml");
					if (File.Exists(file))
						p.AttachConfig(device, new XPathDocument(file).CreateNavigator());
				};

				foreach (Device device in prot.Scan(args[0]))
				{
					Console.WriteLine("{0} at {1}: serial {2}, firmware {3}, name \"{4}\"",
						device.ProductId, device.BusAddr, device.SerialNumber, device.FirmwareVersion, prot.GetDeviceName(device));
					foreach (Probe probe in prot.GetMeasCapabilities(device, MVOrigin.Measured))
					{
						foreach (MVCode code in probe.MVCodes)
						{
							MeasValue value = prot.GetMeasValue(device, MVType.Any, probe.ProbeId, code, MVOrigin.Any);
							Console.WriteLine("  {0} = {1}", code, value);
						}
					}
				}
				prot.Disconnect();
			}
			return 0;
		}
	}
}
