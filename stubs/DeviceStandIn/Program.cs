// Stand-in for measuring devices: console start of the device stand-in, not part of the library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace DeviceStandIn
{
	/// <summary>
	/// DeviceStandIn --port PATH [--mode EE31|E2] --device key=value,... [--device ...]
	/// Keys: addr, serial, name, id (EE31 product id), type (E2 probe type), T (°C), RH (%).
	/// Runs until killed.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string portName = null;
			string mode = "EE31";
			List<Dictionary<string, string>> devices = new List<Dictionary<string, string>>();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": portName = args[i + 1]; break;
					case "--mode": mode = args[i + 1].ToUpperInvariant(); break;
					case "--device":
						devices.Add(args[i + 1].Split(',').Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]));
						break;
				}
			}
			if ((portName == null) || (devices.Count == 0) || ((mode != "EE31") && (mode != "E2")))
			{
				Console.Error.WriteLine("usage: DeviceStandIn --port PATH [--mode EE31|E2] --device addr=1,serial=S1,name=N,T=21.5,RH=45 [--device ...]");
				return 2;
			}

			StandIn standIn;
			if (mode == "E2")
			{
				Dictionary<string, string> d = devices[0];
				E2Probe probe = new E2Probe(get(d, "serial", "P0001"), get(d, "name", "Probe"), number(d, "T", 21.5), number(d, "RH", 45));
				probe.ProbeType = (int)number(d, "type", probe.ProbeType);
				standIn = new StandIn(portName, probe);
			}
			else
			{
				List<Ee31Transmitter> transmitters = new List<Ee31Transmitter>();
				foreach (Dictionary<string, string> d in devices)
				{
					Ee31Transmitter t = new Ee31Transmitter((int)number(d, "addr", transmitters.Count + 1), get(d, "serial", "S000" + (transmitters.Count + 1)),
						get(d, "name", "Transmitter"), (float)number(d, "T", 21.5), (float)number(d, "RH", 45));
					t.ProductId = get(d, "id", t.ProductId);
					transmitters.Add(t);
				}
				standIn = new StandIn(portName, transmitters);
			}

			standIn.Start();
			Console.WriteLine("DeviceStandIn ({0}) answering on {1}", mode, portName);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		private static string get(Dictionary<string, string> d, string key, string defaultValue)
		{
			string value;
			return d.TryGetValue(key, out value) ? value : defaultValue;
		}

		private static double number(Dictionary<string, string> d, string key, double defaultValue)
		{
			string value;
			return d.TryGetValue(key, out value) ? Double.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
		}
	}
}
