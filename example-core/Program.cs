using System;
using com.torvivan.core;

namespace CoreExample
{
	/// <summary>
	/// A small view model on PropertyNotificationValidationObject: prints the change events, a
	/// vetoed change, and the validation of one invalid and one valid state.
	/// </summary>
	public static class Program
	{
		private class Sensor : PropertyNotificationValidationObject
		{
			private string _name;
			private int _interval;

			public string Name
			{
				get { return _name; }
				set { SetNotifyValue("Name", ref _name, value); }
			}

			/// <summary>Measurement interval in seconds.</summary>
			public int Interval
			{
				get { return _interval; }
				set { SetNotifyValue(ref _interval, value); }
			}

			protected override object getError(string columnName)
			{
				if (columnName == "Name" && string.IsNullOrEmpty(Name))
					return "a name is needed";
				if (columnName == "Interval" && (Interval < 1 || Interval > 60))
					return "the interval must lie between 1 and 60 s";
				return null;
			}
		}

		public static void Main()
		{
			var sensor = new Sensor();
			sensor.PropertyChanged += (s, e) =>
			{
				var args = (PropertyNotificationEventArgs)e;
				Console.WriteLine("changed {0}: {1} -> {2}", args.PropertyName, args.OldValue ?? "(null)", args.NewValue ?? "(null)");
			};
			// the host vetoes an interval of 0
			sensor.PropertyChanging += (s, e) => e.Cancel = e.PropertyName == "Interval" && Equals(e.NewValue, 0);

			sensor.Interval = 90;
			sensor.Interval = 0;
			Console.WriteLine("Interval 0 vetoed, still {0}", sensor.Interval);
			sensor.Name = "";
			print(sensor);

			sensor.Name = "Cellar";
			sensor.Interval = 30;
			print(sensor);
		}

		private static void print(Sensor sensor)
		{
			Console.WriteLine("Name: {0}; Interval: {1}; HasErrors: {2}; Error: {3}",
				sensor["Name"] ?? "ok", sensor["Interval"] ?? "ok", sensor.HasErrors, sensor.Error ?? "(none)");
		}
	}
}
