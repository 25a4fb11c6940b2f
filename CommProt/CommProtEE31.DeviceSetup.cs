using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace CommProt
{
	public partial class CommProtEE31 : ACommProtBase
	{
		#region Firmware Update

		protected override void firmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo)
		{
			if (null == fwToApply || null == fwInfo)
				return;

			//	 0: Get Status                          1F
			//	10: Go to bootloader             FF 00 00
			//	20: Get Bootloader Info:            "5230"
			//	30: Init Flash Update (only if Status indicates not in bootloader)
			//	40: Unlock Memory Segment to Program "5020"
			//	50: Program Memory Segment
			//	60: Set PC and Verify
			//	70: Lock All Memory Segments
			//	80: Reset Device
			//	90: Activate Firmware

			//	 0: HW Code
			//	 1: block count N
			//	 3: block a
			//	 5: block a memorytype
			//	 6: block a block-datatype (downloadable=50, user-readable=51, not-user-readable=52)
			//	 7: block a start address
			//	11: block a count M
			//	15: block a payload
			//	 :
			//	 :
			//	 :
			//	15+M: block a CRC

			int busAddr = 0;
			byte[] cmdBuffer = null;
			byte[] data = null;
			int shallWait;
			ComPortSettings activeCPSs = base.CurrentComPortSettings;

			UInt16 hwCode = UInt16.Parse(fwInfo.HWCode);

			cmdBuffer = new byte[3];
			cmdBuffer[0] = 0x10;
			// The hardware code goes low byte first; 0x1234 gives 10 34 12. UInt16.Parse throws if
			// HWCode is not a number in 0..65535.
			cmdBuffer[1] = (byte)(hwCode & 0xFF);
			cmdBuffer[2] = (byte)((hwCode >> 8) & 0xFF);

			ensureNeededComPortSettings(fwInfo.ComPortSettingsWithPort);

			// When the update is mandatory or no device is known, the bootloader request is
			// skipped and busAddr stays 0.
			if (!fwInfo.IsUpdateMandatory && null != fwInfo.Device)
			{
				busAddr = fwInfo.Device.BusAddr;

				OnFirmwareUpdateProgress(fwInfo, 0, "fw.update.activate.bootloader");

				//	10: Go to bootloader					FF 00 00
				//	FF: device specific Hardware Code	(16 Bit)
				//	00
				//	00
				//	Bootloader is only accessable for ~1s after power up
				if (!cmd0xF1(cmdBuffer, out data, busAddr))
				{
					string dataStr = GetAsHexBlocks(data);
					throw new CommProtException(this, "Firmware update failed code F1.10.1 (" + dataStr + ")!");
				}

				// These defaults apply when the reply is short. A missing byte 1 leaves bootByte
				// at 0 and fails the boot-mode check below, and a missing byte 0 leaves status bit
				// 0 set, which forces 9600 baud.
				byte statusByte = 1;
				byte bootByte = 0;
				shallWait = 2000;

				//	data.Length = 4
				//	Byte 0: Status Information
				//	Bit 0: Communication with device enabled
				//	Bit 1: Bootloader started after reset
				//	Bit 2..7: Reserved (0)
				//
				//	Byte 1: Boot Information
				//	Bit 0: Device successfully booted from bootloader
				//	Bit 1..7: Reserved (0)
				//
				//	Byte 2: Timeout in ms until start of bootloader after reset
				//
				//	Byte 3: Timeout in ms till bootloader can be started

				if (null != data)
				{
					if (1 <= data.Count())
						statusByte = data[0];
					if (2 <= data.Count())
						bootByte = data[1];
					if (4 <= data.Count())
						shallWait = ByteConverter.ToUInt16(data, 2, false);
				}

				if (0 != shallWait)
					System.Threading.Thread.Sleep(shallWait);

				if (1 == (statusByte & 1))
					ensureNeededComPortSettings(new ComPortSettings { Baudrate = 9600 });

				if (1 != (bootByte & 1))
				{
                    string s = "";
                    foreach (byte b in data ?? new byte[0])
                    {
                        s += String.Format("{0:X2} ",b);
                    }

					busAddr = 0;
					throw new CommProtException(this, "Device data: " + s + " not in bootmode. Firmware update cannot continue!");
				}
			}

			OnFirmwareUpdateProgress(fwInfo, 0, "fw.update.init");

			//	30: Init Flash Update (only if Status indicates not in bootloader)

			{
				// Reuses the 3-byte buffer, so the hardware code from the bootloader request still
				// rides in bytes 1-2.
				cmdBuffer[0] = 0x30;

				//	30: Init Flash Update					only if in Bootloader
				if (!cmd0xF1(cmdBuffer, out data, busAddr))
				{
					string dataStr = GetAsHexBlocks(data);
					throw new CommProtException(this, "Firmware update failed code F1.30.1 (" + dataStr + ")!");
				}


                //	default ReceiveBufferSize : Datasegment size :
                //	256								128
                //	512								256
                //	4096							2048
                //	65536							32768							-> magic number 65536 ignores devicereply, and is intended for 64k buffersizes!
                UInt32 receivebufferSize = 0x10000;
                // A 16-bit reply cannot express 65536, so a missing, short or zero reply means a
                // 64 KiB buffer (data segments of up to 32 KiB).
                if (data != null && data.Count() >= 2)
                    receivebufferSize = ByteConverter.ToUInt16(data, 0, false);

                if(0x0000 == receivebufferSize)
                    receivebufferSize = 0x10000;

				//	Do higher baudrate if available;
				//	FastCom requires that target is able to continue at 9600 baud!
				//

				//	read current EE31 ports settings
				if (!fwInfo.MultipleDevicesFound)
				{
					IList<ComPortSettings> upgrade_CPSList = new List<ComPortSettings>();
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 115200 });
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 76800 });
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 57600 });
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 38400 });
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 19200 });
					upgrade_CPSList.Add(new ComPortSettings { Baudrate = 9600 });

					foreach (ComPortSettings upgradeCPS in upgrade_CPSList)
					{
						// The list runs from fastest to slowest, so only rates above the current
						// one are tried. The first rate the device acknowledges is applied, and
						// the rest are skipped.
						if (upgradeCPS.Baudrate <= base.CurrentComPortSettings.Baudrate)
							break;

						bool dummyApply;
						if (SendCmd0xE2(upgradeCPS, 0, out dummyApply))
						{
							ensureNeededComPortSettings(upgradeCPS);
							break;
						}
					}
				}

				data = new byte[10];

				//	40: Unlock Flash Memory
				//	50: Program Flash Memory
				//	60: Set PC and Verify
				//	70: Lock All Memory Segments

				double progVal = 1;
				double progMax = fwToApply.DataBlocks.Count();

				foreach (var block in fwToApply.DataBlocks)
				{
					// For 4 blocks, progress reports 25, 50, 75 and 100; Math.Min caps rounding
					// above 100.
					OnFirmwareUpdateProgress(fwInfo, Math.Min(100, progVal++ / progMax * 100), "fw.update.tx.blocks");

					if (FirmwareUpdateDefinition.BlockType.BootloaderCommand == block.BlockType)
					{
						data = new byte[1 + block.Data.Length];
						data[0] = 0x40;
						System.Array.Copy(block.Data, 0, data, 1, block.Data.Length);
						// The reply lands in cmdBuffer, so from here on it holds device replies,
						// not a command.
						if (!cmd0xF1(data, out cmdBuffer, busAddr))
						{
							string dataStr = GetAsHexBlocks(cmdBuffer);
							throw new CommProtException(this, "Firmware update failed code F1.40.1 (" + dataStr + ")!");
						}
					}

					if (FirmwareUpdateDefinition.BlockType.MemoryContent == block.BlockType)
					{
						uint addr = block.StartAddress;
						uint count = (uint)block.Data.Length;
						int copied = 0;

						// Splits the block into data segments of at most half the receive buffer
						// (see the table above), and address and offset advance by each chunk. For
						// example, 300 bytes with a 256-byte buffer at address A go out as 128
						// bytes at A, 128 at A+128, then 44 bytes at A+256.
						while (0 < count)
						{
							byte[] src = new byte[Math.Min(count, receivebufferSize / 2)];
							Array.Copy(block.Data, copied, src, 0, src.Length);

							data = new byte[10];
							data[0] = 0x50;
							data[1] = block.MemoryId;
							ByteConverter.CopyToArray(addr, data, 2);
							ByteConverter.CopyToArray((UInt16)src.Length, data, 6);
							ByteConverter.CopyToArray(CalcCRC16.GetCRC16(src, src.Length), data, 8);

							if (!cmd0xF1(data, out cmdBuffer, busAddr, src))
							{
								string dataStr = GetAsHexBlocks(cmdBuffer);
								throw new CommProtException(this, "Firmware update failed code F1.50.1 (" + dataStr + ")!");
							}

							count -= (uint)src.Length;
							copied += src.Length;
							addr += (uint)src.Length;
						}
					}
				}
				OnFirmwareUpdateProgress(fwInfo, 100, "fw.update.finishing");

				data = new byte[1];

				data[0] = 0x90;
				if (!cmd0xF1(data, out cmdBuffer, busAddr))
				{
					string dataStr = GetAsHexBlocks(cmdBuffer);
					throw new CommProtException(this, "Firmware update failed code F1.90.1 (" + dataStr + ")!");
				}
				//	May take a while since device has to reboot by itself!!!
				//	wait at least above value+10ms and then send reboot-signal for half a second
				shallWait = 2000;

				//	 0: wait time in ms@1200bps (default: 2000ms)	! may depend on used speed during Fastupdate and used M2 speed !
				//	 2: wait time in ms@generalspeed
				//	 4-127: filled with 0xFF
                if (cmdBuffer != null && cmdBuffer.Count() >= 4) //  filled with 0xFF                    
					shallWait = ByteConverter.ToUInt16(cmdBuffer, 2, false);

				if (0 != shallWait)
					System.Threading.Thread.Sleep(shallWait);

				// Restores the settings captured before any 9600 or fast-rate switch made during
				// the update.
				ensureNeededComPortSettings(activeCPSs);

				OnFirmwareUpdateProgress(fwInfo, 100, "fw.update.finished");
			}
		}

		/// <summary>
		/// Turns {0x0A, 0xFF} into "0A FF", and null into "null".
		/// </summary>
		string GetAsHexBlocks(byte[] response)
		{
			if (null == response)
				return "null";

			string str = "";
			foreach (byte b in response)
				str += String.Format("{0:X2} ", b);
			return str.TrimEnd();
		}
		#endregion	//	Firmware Update

		protected override void changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
		{
			IList<object> allowedValues;

			if (base.MayChangeCommParameters(device, "busaddress", out allowedValues))
			{
				IList<int> range = Unboxer.IntList(allowedValues);

				// Needs exactly two allowed values, read as an inclusive [min, max].
				if (newBusAddr != device.BusAddr && 2 == range.Count)
				{
					if (newBusAddr >= range[0] && newBusAddr <= range[1])
					{
						byte[] data = new byte[2];
						// New address goes low byte first, as command 0x50; getDeviceName uses
						// decimal 50 (0x32).
						data[0] = (byte)(newBusAddr & 0xFF);
						data[1] = (byte)((newBusAddr >> 8) & 0xFF);

						byte[] recvData;
						EE31Result result = EE31Result.Invalid;
						bool success = false;

						for (int i = 2; !success && 0 < i; i--)
						{
							try
							{
								result = SendCmd(0x50, data, device.BusAddr, out recvData);
								success = true;
							}
							catch (TimeoutException ex)
							{
								if (0 < base.DiagnosticOutputsLevel)
									base.DiagnosticMsg("changeCommParameters", "Exception: " + ex.Message);
							}
						}

						if (EE31Result.ACK == result)
							device.BusAddr = newBusAddr;

						// Gives the device a moment after the address change, whether or not it
						// succeeded.
						System.Threading.Thread.Sleep(50);
					}
				}
			}


			// Starts from the customer settings, so fields not allowed to change keep their
			// current values.
			ComPortSettings newCPS = new ComPortSettings(device.ComPortSettingsCustomer);

			if (base.MayChangeCommParameters(device, "baudrate", out allowedValues))
				newCPS.Baudrate = newCps.Baudrate;

			if (base.MayChangeCommParameters(device, "databits", out allowedValues))
				newCPS.Databits = newCps.Databits;

			if (base.MayChangeCommParameters(device, "parity", out allowedValues))
				newCPS.Parity = newCps.Parity;

			if (base.MayChangeCommParameters(device, "stopbits", out allowedValues))
				newCPS.Stopbits = newCps.Stopbits;

			if (!newCPS.Equals(device.ComPortSettingsCustomer))
			{
				bool newSetsToBeApplied;
				// device.BusAddr is already the new address if the change above was acknowledged.
				if (SendCmd0xE2(newCPS, device.BusAddr, out newSetsToBeApplied))
				{
					device.ComPortSettingsCustomer = newCPS;

					if (newSetsToBeApplied)
					{
						device.ComPortSettingsActive = newCPS;
						ensureNeededComPortSettings(newCPS);
					}
				}
				//	even on Error we have to revitalize the device since secondary
				//	modem link (via other HW/SW) may need to be set too 
				//		(principally independent from above error on relevant and used port)
				revitalizeDevice(device);
			}
		}

		bool SendCmd0xE2(ComPortSettings cps, int busAddr, out bool applyNewSettings)
		{
			applyNewSettings = true;

			// Settings byte layout: bits 0-2 baud index, bit 7 picks the slow table (300-2400),
			// bits 3-4 parity, bit 5 stop bits, bit 6 data bits. For example, 19200 8N1 gives 0x02
			// | 0x08 = 0x0A. Keep this in step with the decoding in readCustomerCommParameters.
			byte settingsByte = 0;
			switch (cps.Baudrate)
			{
			case 300: settingsByte |= 0x80 + 0; break;		// 0x80
			case 600: settingsByte |= 0x80 + 1; break;		// 0x81
			case 1200: settingsByte |= 0x80 + 2; break;	// 0x82
			case 2400: settingsByte |= 0x80 + 3; break;	// 0x83
			case 4800: settingsByte |= 0 + 0; break;	// 0x00
			case 9600: settingsByte |= 0 + 1; break;	// 0x01
			case 19200: settingsByte |= 0 + 2; break;	// 0x02
			case 38400: settingsByte |= 0 + 3; break;	// 0x03
			case 57600: settingsByte |= 0 + 4; break;	// 0x04
			case 76800: settingsByte |= 0 + 5; break;	// 0x05
			case 115200: settingsByte |= 0 + 6; break;	// 0x06
			default: throw new ArgumentException("Invalid baud rate setting!");
			}

			switch (cps.Parity)
			{
			case Parity.None: settingsByte |= 0 + 8; break;		// 0x08
			case Parity.Odd: settingsByte |= 0 + 16; break;		// 0x10
			case Parity.Even: settingsByte |= 0 + 24; break;	// 0x18
			default: throw new ArgumentException("Invalid parity setting!"); //	0x18 = 11000
			}

			switch (cps.Stopbits)
			{
			case StopBits.One: settingsByte |= 0 + 0; break;	// 0x00
			case StopBits.Two: settingsByte |= 0 + 32; break;	// 0x20
			default: throw new ArgumentException("Invalid stop bits setting!");
			}

			switch (cps.Databits)
			{
			case 8: settingsByte |= 0 + 0; break;	// 0x00
			case 7: settingsByte |= 0 + 64; break;	// 0x40
			default: throw new ArgumentException("Invalid data bits setting!");
			}
			byte[] dataIn = new byte[1];
			dataIn[0] = settingsByte;

			byte[] dataOut;
			EE31Result result = EE31Result.Invalid;
			bool success = false;

			// At most two attempts, retried only on TimeoutException; other exceptions propagate.
			for (int i = 2; !success && 0 < i; i--)
			{
				try
				{
					result = SendCmd(0xE2, dataIn, busAddr, out dataOut);

					if (EE31Result.ACK == result && null != dataOut && 1 <= dataOut.Length)
					{
						// A reply byte of 1 means the device will not switch now. Without reply
						// data, applyNewSettings stays true.
						if (1 == dataOut[0])
							applyNewSettings = false;
					}
					success = true;
				}
				catch (TimeoutException ex)
				{
					if (0 < base.DiagnosticOutputsLevel)
						base.DiagnosticMsg("SendCmd0xE2", "Exception: " + ex.Message);
				}
			}

			return (EE31Result.ACK == result);
		}

		protected override void readCustomerCommParameters(Device device)
		{
			// /!\ Use ComPortSettingsActive as base instead of ComPortSettingsCustomer because on newer devices 0xE2 might not have been used so far
			ComPortSettings cps = new ComPortSettings(device.ComPortSettingsActive);

			byte[] dataIn = null, dataOut;
			EE31Result result = EE31Result.Invalid;
			bool success = false;

			for (int i = 2; !success && 0 < i; i--)
			{
				try
				{
					result = SendCmd(0xE3, dataIn, device.BusAddr, out dataOut);

					if (EE31Result.ACK == result && null != dataOut && 1 <= dataOut.Length)
					{
						byte settingsByte = dataOut[0];

						if (0x80 == (settingsByte & 0x80))	// 0x80
						{
							switch (settingsByte & 7)
							{
							case 0x00: cps.Baudrate = 300; break;
							case 0x01: cps.Baudrate = 600; break;
							case 0x02: cps.Baudrate = 1200; break;
							case 0x03: cps.Baudrate = 2400; break;
							default: throw new ArgumentException("Invalid baud rate setting!");
							}
						}
						else
						{
							switch (settingsByte & 0x07)
							{
							case 0x00: cps.Baudrate = 4800; break;
							case 0x01: cps.Baudrate = 9600; break;
							case 0x02: cps.Baudrate = 19200; break;
							case 0x03: cps.Baudrate = 38400; break;
							case 0x04: cps.Baudrate = 57600; break;
							case 0x05: cps.Baudrate = 76800; break;
							case 0x06: cps.Baudrate = 115200; break;
							default: throw new ArgumentException("Invalid baud rate setting!");
							}
						}

						// A parity field of 00 has no meaning and throws; that ArgumentException
						// is not caught by the timeout handler.
						switch (settingsByte & 0x18)	// 0x18 = 11000
						{
						case 0x08: cps.Parity = Parity.None; break;
						case 0x10: cps.Parity = Parity.Odd; break;
						case 0x18: cps.Parity = Parity.Even; break;
						default: throw new ArgumentException("Invalid parity setting!"); //	0x18 = 11000
						}

						switch (settingsByte & 0x20)
						{
						case 0x00: cps.Stopbits = StopBits.One; break;
						case 0x20: cps.Stopbits = StopBits.Two; break;
						default: throw new ArgumentException("Invalid stop bits setting!");
						}

						switch (settingsByte & 0x40)
						{
						case 0x00: cps.Databits = 8; break;
						case 0x40: cps.Databits = 7; break;
						default: throw new ArgumentException("Invalid data bits setting!");
						}
					}
					success = true;
				}
				catch (TimeoutException ex)
				{
					if (0 < base.DiagnosticOutputsLevel)
						base.DiagnosticMsg("readCustomerCommParameters", "Exception: " + ex.Message);
				}
			}

			// On failure, the customer settings keep their old value.
			if (EE31Result.ACK == result)
				device.ComPortSettingsCustomer = cps;
		}

		protected override void loadEarlyXmlDeviceConfigSettings(Device device)
		{
			LoadCmdSpecialTreatments(device);
		}

		protected override void attachConfig(Device device)
		{
			ReadSettingSIUS(device);

			GetMeasCapabilities(device, MVOrigin.Measured);
		}

		protected override string getDeviceName(Device device)
		{
			DeviceEE31 dev = device as DeviceEE31;
			if (null == dev)
				return null;
			base.EnsureConnection(device.Port);

			byte commandId = 50;
			byte[] dataIn = null, dataOut = null;

			// Temporarily one attempt with a 1000 ms timeout; finally restores both values even if
			// SendCmd throws.
			uint orgTOMSec = base.CmdTimeoutMSec;
			uint orgAutoRetries = base.CmdTimeoutAutoRetries;

			base.CmdTimeoutMSec = 1000;
			base.CmdTimeoutAutoRetries = 1;
			EE31Result result = EE31Result.Invalid;

			try
			{
				result = SendCmd(commandId, dataIn, device.BusAddr, out dataOut);
			}
			catch (Exception ex)
			{
				if (0 < base.DiagnosticOutputsLevel)
					base.DiagnosticMsg("getDeviceName", "Exception: " + ex.Message);
			}
			finally
			{
				base.CmdTimeoutMSec = orgTOMSec;
				base.CmdTimeoutAutoRetries = orgAutoRetries;
			}


			// Any failure, including an exception, marks command 50 unsupported for this device.
			if (EE31Result.ACK != result)	//	alternatively one could check error code if nak, but this way we only do one tx instead of three
			{
				dev.SetCmdUnsupported(commandId, SettingSource.AppDecision);
				return null;
			}

			if (dataOut.Length < 1)
				throw new CommProtException(this, "exception.invalid.data.received", commandId, dataOut);

			// Byte 0 is the name length. If it exceeds the payload, DeviceName keeps its previous
			// value, and that value is returned.
			int length = dataOut[0];
			if (length <= dataOut.Length - 1)
				device.DeviceName = StringHelper.ExtractStringContent(dataOut, 1, length);

			return device.DeviceName;
		}

		protected override void setDeviceName(Device device, string name)
		{
			// A null or empty name is sent as a single space.
			if (string.IsNullOrEmpty(name))
				name = " ";

			base.EnsureConnection(device.Port);
			byte[] response;
			byte[] payload = null;
			EE31Result result = EE31Result.Invalid;
			try
			{
				// Name bytes plus a terminating 0. Array.Copy throws if StringToByteArray yields
				// fewer than name.Length bytes.
				payload = new byte[name.Length + 1];
				Array.Copy(StringHelper.StringToByteArray(name), payload, name.Length);
				payload[name.Length] = 0;

				result = SendCmd(59, payload, device.BusAddr, out response);
			}
			catch (Exception ex)
			{
				if (0 < base.DiagnosticOutputsLevel)
					base.DiagnosticMsg("setDeviceName", "Exception: " + ex.Message);
				throw;
			}

			// On a non-ACK, the name stays unchanged, but a device info update is still requested.
			if (EE31Result.ACK == result)
				device.DeviceName = name;
			OnRequestUpdateDeviceInfo(device);
		}

		protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin)
		{
			// The check looks at MVCodesMeasured whatever the origin, and the result is a single
			// probe with id 1.
			if (null != device.MVCodesMeasured && 0 < device.MVCodesMeasured.Count())
			{
				Probe dummyProbeOut = null;
				switch (mvOrigin)
				{
				case MVOrigin.Measured:
					dummyProbeOut = new Probe(1, device.MVCodesMeasured);
					break;
				case MVOrigin.Calculated:
					dummyProbeOut = new Probe(1, device.MVCodesCalculated);
					break;
				default:
					dummyProbeOut = new Probe(1, device.MVCodesTotal);
					break;
				}

				return new List<Probe> { dummyProbeOut };
			}

			DeviceEE31 dev = device as DeviceEE31;
			if (null == dev)
				return null;
			base.EnsureConnection(device.Port);

			IList<MVCode> mvCodes = new List<MVCode>();
			EE31Result result = EE31Result.Invalid;

			byte getCmd = 0x33;		//	get version types / supported MVs/AIs/DIs/CimVars
			byte[] recvBuffer = null;
			byte[] dataOut = null;

			//	Load backup reply (from earlier - used later on for faster reconnect)
			GetCmdEmulationData(device, getCmd, out recvBuffer);

			if (dev.IsCmdSupported(getCmd))
			{
				try
				{
					result = SendCmd(getCmd, null, device.BusAddr, out dataOut);
				}
				catch (Exception ex)
				{
					if (0 < base.DiagnosticOutputsLevel)
						base.DiagnosticMsg("getMeasCapabilities", "Exception: " + ex.Message);
				}
				finally
				{
					// Falls back to the stored emulation reply on exception or non-ACK.
					if (EE31Result.ACK != result && null != recvBuffer)
						dataOut = recvBuffer;
				}
			}
			else if (null != recvBuffer)
				dataOut = recvBuffer;

			// A valid 0x33 reply has odd length above 1: byte 0 is skipped, then (index,
			// availability) pairs follow. Five bytes yield two pairs. Only availability 0x01 with
			// a non-zero mapped code counts.
			if (null != dataOut && 1 < dataOut.Count() && 0 != (dataOut.Count() % 2))
			{
				//	If 0x33 procides a generic list of meas vals
				//
				//	send get with no databytes using EE31
				//	responses are a batch of measurement ids with availability bytes, like:
				//	M2 present				return -, 0x01, 0x01, 0x01
				//	M1 present				return -, 0x01, 0x01
				//	M3 present				return -, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01

				for (int i = 1; i < dataOut.Count(); )
				{
					//	For all Ids reported (non reported things are not supported 
					byte idx = dataOut[i++];
					byte avail = dataOut[i++];

					MVCode mvCode = EE31MVIndexToMVCode(device, idx);

					if (0 != mvCode && 0x01 == avail)
					{
						if (dev.UseMVCodeInsteadOfEE31Index)
							mvCodes.Add(mvCode);
						else
						{
							MeasValue newMeasVal = conv.ApplyUnitConversionStrategy(device, new MeasValue(mvCode, MVOrigin.Any, 0.0));
							mvCodes.Add(newMeasVal.Code);
						}
					}
				}
			}
			else
			{
				//	If 0x33 doesn't give a generic list (or fails <e.g. RcomMCnfg5CtreNC, see statsys #2340>, e.g. older BL-FP HW raises ex. no_data_valid_error... <SVN 15329, StatSys2340 RcomMCNfg5CtreNC.xmlm>)

				IDictionary<byte, IList<MVCodeTranslationData>> mvTranslationData;
				GetMVCodeTranslationData(device, out mvTranslationData);
				byte getCmd2 = 0x67;
				// Without a 0x33 list, support is taken from the translation data for 0x67; with
				// none, there is no source left, so this throws.
				if (null == mvTranslationData || !mvTranslationData.ContainsKey(getCmd2) || 0 == mvTranslationData[getCmd2].Count())
					throw new CommProtException(this, "EE31 protocol: No way to get supported measurement values!");

				foreach (MVCodeTranslationData tr in mvTranslationData[getCmd2])
				{
					if (0 != tr.MVCode)
					{
						if (dev.UseMVCodeInsteadOfEE31Index)
							mvCodes.Add(tr.MVCode);
						else
						{
							MeasValue newMeasVal = conv.ApplyUnitConversionStrategy(device, new MeasValue(tr.MVCode, MVOrigin.Any, 0.0));
							mvCodes.Add(newMeasVal.Code);
						}
					}
				}
			}

			IList<MeasValue> dummyMVs = GetPlausibleDummyMeasVals(device, mvCodes);
			IList<MVCode> mvCalcs = FindPossibleCalculatedValues(device, dummyMVs, mvCodes);

			IList<MVCode> allmvCodes = new List<MVCode>();
			// Union drops codes that are both measured and calculated.
			allmvCodes = mvCodes.Union(mvCalcs).ToList<MVCode>();

			device.MVCodesMeasured = mvCodes;
			device.MVCodesCalculated = mvCalcs;
			device.MVCodesTotal = allmvCodes;

			// The empty lists are cached, but because the cached branch needs a non-empty list,
			// the next call queries the device again.
			if (1 > mvCodes.Count())
			{
				Probe dummyProbeOut = new Probe(1, new List<MVCode>());

				//	Error: Device did not report that it supports measurement values!

				//	Return empty list would cause us to during setup to not use any MV, which is wrong
				//	but in order to be valid for offline manipulation, we need some (artificial) lists here
				//	but also not use that list afterwards...
				return new List<Probe> { dummyProbeOut };
			}


			// Initialize with default configured MV codes and ranges
			base.UpdateDefaultMVCodeRanges(device);

			// The recursion ends after one step: MVCodesMeasured now holds at least one code, so
			// the cached branch at the top builds and returns the probe for the requested origin.
			return getMeasCapabilities(device, mvOrigin);
		}

		protected override void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)
		{
			IList<int> enableIdxList = new List<int>();

			foreach (MVCode mvCode in mvCodesToEnable)
			{
				// Duplicates are dropped so each index is enabled once.
				int idxCode = MVCodeToEE31MVIndex(device, mvCode);
				//	that should be safe since mvCodesToEnable is a subset of the measurable codes
				if (!enableIdxList.Contains(idxCode))
					enableIdxList.Add(idxCode);
			}

			//	first disable all
			{
				byte commandId = 0xE4;
				byte[] reply;
				try
				{
					// Disabling must come first, so that only the listed indices end up enabled.
					byte[] cmd = new byte[2] { 0, 0xFF };
					SendCmd(commandId, cmd, device.BusAddr, out reply);
				}
				catch (Exception ex)
				{
					if (0 < base.DiagnosticOutputsLevel)
						base.DiagnosticMsg("setMeasCapabilities", "Exception: " + ex.Message);
					throw;
				}
			}

			//	then transmit the enabling bytes
			{
				byte commandId = 0xE4;
				byte[] reply;
				try
				{
					byte[] cmd = new byte[enableIdxList.Count + 1];
					cmd[0] = 1;
					int i = 1;
					foreach (int idxToActivate in enableIdxList)
					{
						cmd[i] = (byte)idxToActivate;
						i++;
					}

					// The reply is not checked; only exceptions abort.
					SendCmd(commandId, cmd, device.BusAddr, out reply);
				}
				catch (Exception ex)
				{
					if (0 < base.DiagnosticOutputsLevel)
						base.DiagnosticMsg("setMeasCapabilities", "Exception: " + ex.Message);
					throw;
				}
			}

			//	and update the values
			device.MVCodesMeasured = null;
			device.MVCodesCalculated = null;
			device.MVCodesTotal = null;

			getMeasCapabilities(device, MVOrigin.Any);
		}

		protected override bool isMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin)
		{
			// Loads the lists on first use; an unknown origin returns false.
			if(null == device.MVCodesMeasured)
				getMeasCapabilities(device, MVOrigin.Any);

			if (MVOrigin.Any == mvOrigin)
				return device.MVCodesTotal.Contains(mvCode);

			if (MVOrigin.Measured == mvOrigin)
				return device.MVCodesMeasured.Contains(mvCode);

			if (MVOrigin.Calculated == mvOrigin)
				return device.MVCodesCalculated.Contains(mvCode);

			return false;
		}
	}
}
