using System.Linq;
using DeviceStandIn;
using Xunit;

namespace CommProt.Tests
{
	public class Ee31OutputTests
	{
		[Fact]
		public void PhysicalOutputs_AreReadChangedAndReadBack()
		{
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45);
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);

				var outputs = prot.GetPhysicalOutputs(device);
				// Ports 1 and 2 are analog outputs for temperature and humidity, and port 3 is a
				// relay.
				Assert.Equal(new[] { 1, 2, 3 }, outputs.Select(o => o.PortId));
				var temperature = Assert.IsType<AnalogOutput>(outputs[0]);
				Assert.Equal(PhysOutputType.I, temperature.Type);
				// Temperature starts as a 4 to 20 current output spread over -40 to 60 °C.
				Assert.Equal(new[] { 4.0, 20.0, -40.0, 60.0 }, new[] { temperature.PhysRange.Min, temperature.PhysRange.Max, temperature.MVRange.Min, temperature.MVRange.Max });
				Assert.Equal(MVCode.TEMP__DEG_C, temperature.Code);
				Assert.Equal(MVCode.RH__PCT, outputs[1].Code);
				var relay = Assert.IsType<RelaisOutput>(outputs[2]);
				// The relay switch points 20 and 25 are in °C.
				Assert.Equal(new[] { 20.0, 25.0 }, new[] { relay.LowerPoint, relay.UpperPoint });

				// A measurand of the other unit system switches the device to US; the relay that
				// shares the setting is converted with it.
				Assert.True(prot.SetPhysicalOutput(device, new AnalogOutput(device, PhysOutputType.U, 1, MVCode.TEMP__DEG_F, 1, new MinMax<double>(0, 10), new MinMax<double>(-40, 140))));
				// After the switch to US, the relay points read 68 and 77, which are 20 and 25 °C
				// converted with × 9/5 + 32.
				Assert.Equal(new[] { 68f, 77f }, new[] { transmitter.RelayPorts[0].LowerPoint, transmitter.RelayPorts[0].UpperPoint });
				var humidity = new AnalogOutput(device, PhysOutputType.I, 2, MVCode.RH__PCT, 1, new MinMax<double>(0, 20), new MinMax<double>(10, 90));
				// Sets a constant output value of 12 on the humidity output, which the readback
				// below shows as active.
				humidity.SetConstantOutputProperties(true, true, 12, true, false, 0);
				// Both writes return false, yet the readback below shows that their settings were
				// applied.
				Assert.False(prot.SetPhysicalOutput(device, humidity));
				Assert.False(prot.SetPhysicalOutput(device, new RelaisOutput(device, PhysOutputType.Relais, 3, MVCode.TEMP__DEG_F, 1, null, null, 70, 80)));

				outputs = prot.GetPhysicalOutputs(device);
				temperature = (AnalogOutput)outputs[0];
				// The readback confirms unit system 1 and a 0 to 10 voltage output over -40 to 140
				// °F for temperature.
				Assert.Equal(1, transmitter.UnitSystem);
				Assert.Equal(PhysOutputType.U, temperature.Type);
				Assert.Equal(MVCode.TEMP__DEG_F, temperature.Code);
				Assert.Equal(new[] { 0.0, 10.0, -40.0, 140.0 }, new[] { temperature.PhysRange.Min, temperature.PhysRange.Max, temperature.MVRange.Min, temperature.MVRange.Max });
				humidity = (AnalogOutput)outputs[1];
				Assert.Equal(new[] { 0.0, 20.0, 10.0, 90.0 }, new[] { humidity.PhysRange.Min, humidity.PhysRange.Max, humidity.MVRange.Min, humidity.MVRange.Max });
				Assert.True(humidity.IsConstantPhysOutputActive);
				Assert.Equal(12, humidity.ConstantPhysOutputValue);
				relay = (RelaisOutput)outputs[2];
				Assert.Equal(MVCode.TEMP__DEG_F, relay.Code);
				Assert.Equal(new[] { 70.0, 80.0 }, new[] { relay.LowerPoint, relay.UpperPoint });

				// ConvertTo changes only the object, back to °C: -40 °F stays -40 and (140 - 32) ×
				// 5/9 = 60.
				temperature.ConvertTo(SIUSUnit.SI);
				Assert.Equal(MVCode.TEMP__DEG_C, temperature.Code);
				Assert.Equal(-40, temperature.MVRange.Min, 3);
				Assert.Equal(60, temperature.MVRange.Max, 3);
			}
		}

		[Fact]
		public void SetPhysicalOutput_RangeOutsideTheDevicesLimits_IsRefused()
		{
			using (var line = new StandInLine(new[] { new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);
				prot.GetPhysicalOutputs(device);

				// 0xA0 refuses 0..25 mA; the two-port commands the code then tries are unknown to
				// this device, so the NAK reaches the caller.
				var refused = Assert.Throws<CommProtException>(() => prot.SetPhysicalOutput(device, new AnalogOutput(device, PhysOutputType.I, 1, MVCode.TEMP__DEG_C, 1, new MinMax<double>(0, 25), new MinMax<double>(-40, 60))));
				Assert.Equal("54: fe", refused.AdditionalInfo);
				// The refused write leaves the temperature output's upper current at 20.
				Assert.Equal(20, ((AnalogOutput)prot.GetPhysicalOutputs(device)[0]).PhysRange.Max);
			}
		}

		[Fact]
		public void PhysicalOutputs_UseTheTwoPortDesign_When0xA1IsUnsupported()
		{
			var transmitter = new Ee31Transmitter(1, "S0001", "First", 21.5f, 45) { TwoPortDesign = true };
			using (var line = new StandInLine(new[] { transmitter }))
			using (var prot = new CommProtEE31())
			{
				var device = line.ScanOne(prot);
				var outputs = prot.GetPhysicalOutputs(device);
				Assert.Equal(new[] { MVCode.TEMP__DEG_C, MVCode.RH__PCT, MVCode.TEMP__DEG_C }, outputs.Select(o => o.Code));
				// The humidity output starts with an upper physical value of 10.
				Assert.Equal(10, ((AnalogOutput)outputs[1]).PhysRange.Max);

				prot.SetPhysicalOutput(device, new AnalogOutput(device, PhysOutputType.I, 2, MVCode.RH__PCT, 1, new MinMax<double>(4, 20), new MinMax<double>(0, 80)));

				Assert.Equal(0, transmitter.AnalogPorts[2].Type);
				Assert.Equal(80, transmitter.AnalogPorts[2].ValueMax);
				Assert.Equal(60, transmitter.AnalogPorts[1].ValueMax);
				var humidity = (AnalogOutput)prot.GetPhysicalOutputs(device)[1];
				Assert.Equal(new[] { 4.0, 20.0, 0.0, 80.0 }, new[] { humidity.PhysRange.Min, humidity.PhysRange.Max, humidity.MVRange.Min, humidity.MVRange.Max });
			}
		}
	}
}
