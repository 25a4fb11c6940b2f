/*
 * Reads and writes EE31 sensor settings. It scans for probes, detects a display, runs factory
 * reset and reboot, handles air pressure, adjustment and freeze times, humidity and temperature
 * sensor calibration, and auto-recovery parameters. Each command-sending method first needs the
 * device to be a DeviceEE31 and its command code to be accepted by IsCmdSupported, then exchanges
 * one or two frames through SendCmd at device.BusAddr. Numeric replies are decoded with
 * ByteConverter in the byte order that IsReverseByteOrder gives for each command. Getters log
 * exceptions when diagnostics are on and report failure as null or false; setters log and rethrow,
 * then pass the reply to CheckForUnsupportedCmdResponse. Auto-recovery accessors pair a value
 * command with a separate 0xD5 enable-flag command.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Polls probe positions 1 through probesToScan, one command each. It returns a list with a
        /// Probe, numbered by its position, for every position that answered ACK. Positions that
        /// fail, time out or throw are left out, so the list can be empty or have gaps. It returns
        /// null when the device is not a DeviceEE31 or the command is not supported, and an empty
        /// list when probesToScan is zero or negative.
        /// </summary>
        protected override IList<Probe> scanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false)
        {
            // IsCmdSupported is asked about this code before any frame is sent.
            byte cmd = 0xF0;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                IList<Probe> prbLst = new List<Probe>();
                byte[] ackResponse;

                // The three-byte request is the position byte, a zero byte and the character 'a'.
                // Only the first byte changes between probes.
                byte[] txData = new byte[3];
                txData[0] = 1;
                txData[1] = 0;
                txData[2] = (byte)'a';

                for (int n = 1; n <= probesToScan; n++)
                {
                    // Setting the position byte on every pass also undoes the bit-7 clearing of an
                    // earlier fallback. With factorySerialNumber set, probe 3 is sent as 0x83 (3 |
                    // 0x80).
                    txData[0] = (byte)n;
                    if (factorySerialNumber)
                    {
                        txData[0] |= 0x80;
                    }

                    // Timeout and retry count are instance settings shared with every other
                    // command. They are raised to 1000 ms and 2 retries for this one probe and put
                    // back in the finally block, so an exception cannot leave the scan values in
                    // place for later commands.
                    uint prevCmdTimeoutMSec = CmdTimeoutMSec;
                    uint prevCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                    CmdTimeoutMSec = 1000;
                    CmdTimeoutAutoRetries = 2;
                    try
                    {
                        if (EE31Result.ACK == SendCmd(cmd, txData, device.BusAddr, out ackResponse))
                        {
                            Probe p = new Probe(n, null);
                            p.SerialNumber = StringHelper.ExtractStringContent(ackResponse);
                            // An ACK with no readable serial, while the factory flag is set,
                            // triggers one resend with bit 7 cleared (0x83 becomes 0x03). If that
                            // resend is not acknowledged, the serial keeps its first, null or
                            // empty value.
                            if (string.IsNullOrEmpty(p.SerialNumber))
                            {
                                // ok, second try with flipped "get factory serial number flag" ...
                                if (factorySerialNumber)
                                {
                                    txData[0] &= 0x7F;

                                    if (EE31Result.ACK == SendCmd(cmd, txData, device.BusAddr, out ackResponse))
                                    {
                                        p.SerialNumber = StringHelper.ExtractStringContent(ackResponse);
                                    }
                                }
                            }
                            // Added after any ACK, whatever the serial outcome, so listed probes
                            // can carry an empty or null serial.
                            prbLst.Add(p);
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are handled per position, so one failing probe does not stop
                        // the scan of the next one.
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("scanForIntelligentProbes", "Exception: " + e.Message);
                        }
                    }
                    finally
                    {
                        CmdTimeoutMSec = prevCmdTimeoutMSec;
                        CmdTimeoutAutoRetries = prevCmdTimeoutAutoRetries;
                    }
                }
                return prbLst;
            }

            return null;
        }

        /// <summary>
        /// Returns true only on an ACK within a short 750 ms window with one retry. A NACK,
        /// timeout, exception, unsupported command or non-EE31 device all count as no display.
        /// </summary>
        protected override bool hasDisplay(Device device)
        {
            byte cmd = 0xBA;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                uint prevCmdTimeoutMSec = CmdTimeoutMSec;
                uint prevCmdTimeoutAutoRetries = CmdTimeoutAutoRetries;
                CmdTimeoutMSec = 750;
                CmdTimeoutAutoRetries = 1;
                try
                {
                    // The early return still runs the finally block, so the saved timeout and
                    // retry count are restored on the true path as well.
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr)) // use NACK as definite default answer here
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("hasDisplay", "Exception: " + e.Message);
                    }
                }
                finally
                {
                    CmdTimeoutMSec = prevCmdTimeoutMSec;
                    CmdTimeoutAutoRetries = prevCmdTimeoutAutoRetries;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the command with payload bytes 0x00 and 0xFF and returns normally only on ACK. A
        /// non-EE31 device returns silently. An unsupported command, a non-ACK reply or an
        /// exception from SendCmd all end in the same CommProtException key.
        /// </summary>
        protected override void factoryReset(Device device)
        {
            byte cmd = 0x63;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] txData = new byte[2];
                    txData[0] = 0;
                    txData[1] = 0xFF;
                    byte[] ackResponse;
                    // Uses the current timeout settings unchanged, unlike the probe scan and
                    // display check.
                    EE31Result result = SendCmd(cmd, txData, device.BusAddr, out ackResponse);
                    if (EE31Result.ACK == result)
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("factoryreset", "Exception: " + e.Message);
                    }
                }
            }

            // Reached on every path that did not return on ACK. A caught exception is only logged
            // before this throw takes its place.
            throw new CommProtException(this, "exception.factoryreset.unsupported");
        }

        protected override bool canFactoryReset(Device device)
        {
            // when testing for this by sending a factory reset command, received reset status will show actual reset to-be-done state ...
            return false;
        }

        /// <summary>
        /// Same shape as factoryReset but with no payload. ACK returns; an unsupported command, a
        /// non-ACK reply or a caught exception ends in a CommProtException; a non-EE31 device is
        /// ignored silently.
        /// </summary>
        protected override void reboot(Device device) // do reboot if supported by DUT hardware
        {
            byte cmd = 0x62;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr))
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("reboot", "Exception: " + e.Message);
                    }
                }
            }

            throw new CommProtException(this, "exception.reboot.unsupported");
        }

        protected override bool canReboot(Device device) // can DUT do a reboot?
        {
            // when testing for this by sending a reboot command, DUT will actually do a reboot -> we must not test for this ...
            return false;
        }

        /// <summary>
        /// Reads four bytes as a float in the byte order set for this command and wraps it as
        /// absolute air pressure in kPa with Nominal origin. Any failure, including a reply shorter
        /// than four bytes, gives null rather than an exception.
        /// </summary>
        protected override MeasValue getAirPressure(Device device)
        {
            byte cmd = 0x5E;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    // The ACK test comes first, so a non-ACK reply is rejected without looking at
                    // rxData. The length check keeps ToFloat away from short replies.
                    if (EE31Result.ACK == result && rxData.Length >= 4)
                    {
                        float v = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        return new MeasValue(MVCode.AirPressureAbs_kPa, MVOrigin.Nominal, v);
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getAirPressure", "Exception: " + e.Message);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the pressure as one float. Nothing happens for a non-EE31 device or an
        /// unsupported command. Exceptions from SendCmd are logged and rethrown, and any returned
        /// result goes to CheckForUnsupportedCmdResponse, which is the only handling of the reply
        /// here.
        /// </summary>
        protected override void setAirPressure(Device device, MeasValue value)
        {
            byte cmd = 0x5D;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                // Called before value.Value is read, so the number sent is whatever the MeasValue
                // holds after this call with the kPa code.
                value.EnsureMVCode(MVCode.AirPressureAbs_kPa);

                byte[] rxData;
                IList<byte> txData = new List<byte>();
                // Narrowed from double to float, so precision beyond float is lost on the wire.
                ByteConverter.AppendToList((float)value.Value, txData);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setAirPressure", "Exception: " + e.Message);
                    }
                    // Rethrowing also lets rxData count as definitely assigned below. If this
                    // catch swallowed the exception, the compiler would reject the use of rxData
                    // in the following call.
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Reads an unsigned 16-bit word and passes it as the third TimeSpanObj constructor
        /// argument. The matching setter sends TotalMinutes for this setting. Short replies,
        /// non-ACK, exceptions, an unsupported command or a wrong device type give null.
        /// </summary>
        protected override TimeSpanObj getAutoAdjustmentCycleTime(Device device)
        {
            byte cmd = 0x8B;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 2)
                    {
                        UInt16 v = ByteConverter.ToUInt16(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        return new TimeSpanObj(0, 0, v, 0);
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getAutoAdjustmentCycleTime", "Exception: " + e.Message);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A null TimeSpanObj, or one without a value, is ignored before the device is even
        /// checked.
        /// </summary>
        protected override void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            if (value == null || value.Value == null)
            {
                return;
            }
            TimeSpan val = value.Value.Value;

            byte cmd = 0x8A;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                // The cast drops fractional minutes: 1 h 30 min 45 s gives TotalMinutes 90.75,
                // which is sent as 90.
                ByteConverter.AppendToList((UInt16)val.TotalMinutes, txData);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setAutoAdjustmentCycleTime", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Same as the cycle-time read, but the word is passed as the fourth constructor argument,
        /// matching setOutputFreezeTime, which sends TotalSeconds.
        /// </summary>
        protected override TimeSpanObj getOutputFreezeTime(Device device)
        {
            byte cmd = 0x8F;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return null;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 2)
                    {
                        UInt16 v = ByteConverter.ToUInt16(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        return new TimeSpanObj(0, 0, 0, v);
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getOutputFreezeTime", "Exception: " + e.Message);
                    }
                }
            }

            return null;
        }

        protected override void setOutputFreezeTime(Device device, TimeSpanObj value)
        {
            if (value == null || value.Value == null)
            {
                return;
            }
            TimeSpan val = value.Value.Value;

            byte cmd = 0x8E;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                // The cast drops fractional seconds: 2.75 s is sent as 2, and 2 min 30 s as 150.
                ByteConverter.AppendToList((UInt16)val.TotalSeconds, txData);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setOutputFreezeTime", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Needs a reply of at least six bytes: a float at offset 0 into capacity76 and an unsigned
        /// 16-bit word at offset 4 into coefficient, both in the byte order set for this command.
        /// Both outputs stay 0 whenever false is returned.
        /// </summary>
        protected override bool getHumiditySensorProperties(Device device, out double capacity76, out double coefficient)
        {
            capacity76 = 0f;
            coefficient = 0f;

            byte cmd = 0x5A;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 6)
                    {
                        float v1 = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        UInt16 v2 = ByteConverter.ToUInt16(rxData, 4, devEE31.IsReverseByteOrder(cmd));
                        // Outputs are assigned only after both conversions have run, so a
                        // conversion that throws leaves both at 0.
                        capacity76 = v1;
                        coefficient = v2;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getHumiditySensorProperties", "Exception: " + e.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mirror of the read: the float capacity followed by the coefficient as an unsigned 16-bit
        /// word. The cast drops the coefficient's fractional part, so 12.9 is written as 12.
        /// </summary>
        protected override void setHumiditySensorProperties(Device device, double capacity76, double coefficient)
        {
            byte cmd = 0x59;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                ByteConverter.AppendToList((float)capacity76, txData);
                ByteConverter.AppendToList((UInt16)coefficient, txData);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setHumiditySensorProperties", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Callers see the defaults offset 0 and gain 1.0 on every false return. A reply needs at
        /// least eight bytes: the offset float at 0 and the gain float at 4.
        /// </summary>
        protected override bool getHumiditySensorOffsetGain(Device device, out double offset, out double gain)
        {
            offset = 0;
            gain = 1.0;

            byte cmd = 0x7E;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 8)
                    {
                        float v1 = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        float v2 = ByteConverter.ToFloat(rxData, 4, devEE31.IsReverseByteOrder(cmd));
                        offset = v1;
                        gain = v2;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getHumiditySensorOffsetGain", "Exception: " + e.Message);
                    }
                }
            }

            return false;
        }

        protected override void setHumiditySensorOffsetGain(Device device, double offset, double gain)
        {
            byte cmd = 0x79;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                // Payload order is offset float, gain float, then the single trailing byte.
                ByteConverter.AppendToList((float)offset, txData);
                ByteConverter.AppendToList((float)gain, txData);
                txData.Add(1); // trigger internal calibration check
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setHumiditySensorOffsetGain", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Index 1 selects command 0x5C with no payload; index 2 selects 0x83 and sends the single
        /// byte 2; any other index returns false before anything is sent. The reply layout matches
        /// getHumiditySensorProperties: float r0 at offset 0, unsigned 16-bit coefficient at offset
        /// 4. Outputs stay 0 on false.
        /// </summary>
        protected override bool getTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient)
        {
            r0 = 0;
            coefficient = 0;

            byte cmd;
            byte[] txDataAdditional = null;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            switch (index)
            {
                case 1:
                    cmd = 0x5C;
                    break;
                case 2:
                    cmd = 0x83;
                    txDataAdditional = new byte[] { 2 };
                    break;
                default:
                    return false;
            }

            // Support and byte order are both looked up for the command chosen by the index, so
            // the two sensors can differ in either.
            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, txDataAdditional, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 6)
                    {
                        float v1 = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        UInt16 v2 = ByteConverter.ToUInt16(rxData, 4, devEE31.IsReverseByteOrder(cmd));
                        r0 = v1;
                        coefficient = v2;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getTemperatureSensorProperties", "Exception: " + e.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same index mapping as the read, with commands 0x5B and 0x82. Any other index, and a
        /// non-EE31 device, return silently.
        /// </summary>
        protected override void setTemperatureSensorProperties(Device device, byte index, double r0, double coefficient)
        {
            byte cmd;
            byte[] txDataAdditional = null;

            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }
            
            switch (index)
            {
                case 1:
                    cmd = 0x5B;
                    break;
                case 2:
                    cmd = 0x82;
                    txDataAdditional = new byte[] { 2 };
                    break;
                default:
                    return;
            }
            
            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                ByteConverter.AppendToList((float)r0, txData);
                ByteConverter.AppendToList((UInt16)coefficient, txData);
                // For index 2 the index byte comes after the float and the word, giving r0,
                // coefficient, 2; in the read it is the only payload byte.
                if (txDataAdditional != null)
                {
                    foreach (byte b in txDataAdditional)
                        txData.Add(b);
                }

                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setTemperatureSensorProperties", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Reads one float from the first four bytes into offset. offset stays 0 whenever false is
        /// returned.
        /// </summary>
        protected override bool getTemperatureSensorResistanceOffset(Device device, out double offset)
        {
            offset = 0;

            byte cmd = 0x7F;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    if (EE31Result.ACK == result && rxData.Length >= 4)
                    {
                        float v = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                        offset = v;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getTemperatureSensorResistanceOffset", "Exception: " + e.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the offset as one float, with the same error handling as the other setters.
        /// </summary>
        protected override void setTemperatureSensorResistanceOffset(Device device, double offset)
        {
            byte cmd = 0x7A;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            if (devEE31.IsCmdSupported(cmd))
            {
                byte[] rxData;
                IList<byte> txData = new List<byte>();
                ByteConverter.AppendToList((float)offset, txData);
                EE31Result result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setTemperatureSensorResistanceOffset", "Exception: " + e.Message);
                    }
                    throw;
                }
                CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
            }
        }

        /// <summary>
        /// Reads one auto-recovery duration through command 0xD6 and, for AutoRecovery_Max only,
        /// its enable flag through 0xD5. Exceptions raised inside the try, including the
        /// CommProtExceptions thrown here for short replies, are caught by the outer handler and
        /// turned into false.
        /// </summary>
        protected override bool getAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled)
        {
            value = null;
            enabled = false;

            // 0xFF marks "not selected". The switch sets quantity to 1, 2 or 3, and only the Max
            // case sets an enable quantity, so the other two types skip the flag read.
            byte quantity = 0xFF;
            byte enableQuantity = 0xFF;
            switch (type)
            {
                case DurationType.AutoRecovery_Initial:
                    quantity = 0x01;
                    break;
                case DurationType.AutoRecovery_CheckInterval:
                    quantity = 0x02;
                    break;
                case DurationType.AutoRecovery_Max:
                    quantity = 0x03;
                    enableQuantity = 0x03; // actually this value selects the enable-quantity for the "detect-max" state
                    break;
                default:
                    return false;
            }

            byte cmd;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            cmd = 0xD6;
            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    // The request is a leading 0x00 followed by the quantity.
                    // setAutoRecoveryDuration puts 0x01 in the same place.
                    IList<byte> txData = new List<byte>();
                    txData.Add(0);
                    txData.Add(quantity);
                    byte[] rxData;
                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                    }
                    catch (Exception e)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + e.Message);
                        }
                        // Rethrown to the outer catch, which logs it again and returns false, so
                        // with diagnostics on one bus exception yields two messages.
                        throw;
                    }
                    // Runs before the ACK test, so any exception it raises also ends in the outer
                    // catch as false.
                    CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
                    if (EE31Result.ACK != result)
                    {
                        return false;
                    }
                    // Reply layout: byte 0 must be 0x00, byte 1 must repeat the requested
                    // quantity, and byte 2 is the type code ByteArray2CodedDataType uses to decode
                    // the value from offset 3. Fewer than three bytes throw here, and that
                    // exception becomes false below.
                    if (rxData.Length < 3)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, rxData);
                    }
                    // check result args ...
                    if (0x00 != rxData[0])
                    {
                        return false;
                    }
                    if (quantity != rxData[1])
                    {
                        return false;
                    }
                    double seconds;
                    // A type code the decoder rejects also gives false with value still null. The
                    // (int) cast below cuts the decoded seconds to whole seconds, so 90.6 becomes
                    // 90.
                    if (!ByteArray2CodedDataType(rxData[2], rxData, 3, out seconds))
                    {
                        return false;
                    }
                    // everything ok, export result ...
                    value = new TimeSpanObj(0, 0, (int)seconds);

                    // From here value is already set, so a false from the flag checks below still
                    // leaves value filled in. enabled stays false unless the flag read fully
                    // succeeds.
                    if (0xFF != enableQuantity)
                    {
                        cmd = 0xD5;
                        // If 0xD5 is unsupported or its reply is not ACK, the flag is skipped and
                        // the method still returns true with enabled false.
                        if (devEE31.IsCmdSupported(cmd))
                        {
                            // The request buffer is reused: cleared, then refilled with 0x00 and
                            // the enable quantity, the same layout as the duration read.
                            txData.Clear();
                            txData.Add(0x00);
                            txData.Add(enableQuantity);
                            result = EE31Result.Invalid;
                            try
                            {
                                result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                            }
                            catch (Exception e)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + e.Message);
                                }
                                throw;
                            }
                            CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
                            if (EE31Result.ACK == result)
                            {
                                if (rxData.Length < 3)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, rxData);
                                }
                                // check result args ...
                                if (0x00 != rxData[0])
                                {
                                    return false;
                                }
                                if (enableQuantity != rxData[1])
                                {
                                    return false;
                                }
                                double d;
                                if (!ByteArray2CodedDataType(rxData[2], rxData, 3, out d))
                                {
                                    return false;
                                }
                                // Any nonzero decoded value counts as enabled: 1.0 and 2.0 both
                                // give true, 0.0 gives false.
                                enabled = (0x00 != d);
                            }
                        }
                    }

                    return true; // returning 'true' anyways even in case of enable-quantity not being supported ...
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getAutoRecoveryDuration", "Exception: " + e.Message);
                    }
                    // This return turns every exception inside the try into false after logging.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes one auto-recovery duration through 0xD6 and, for AutoRecovery_Max, also the
        /// enable flag through 0xD5. A non-EE31 device, an unknown type or an unsupported 0xD6
        /// returns silently. Exceptions are logged and rethrown to the caller.
        /// </summary>
        protected override void setAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled)
        {
            byte quantity = 0xFF;
            byte enableQuantity = 0xFF;
            // octetLength is sent as the third request byte and also passed to
            // CodedDataType2ByteArray as the encoding code, so the declared type and the encoded
            // bytes always agree. It is 5 for the initial and check-interval durations and 3 for
            // the maximum.
            int octetLength = 0;

            switch (type)
            {
                case DurationType.AutoRecovery_Initial:
                    quantity = 0x01;
                    octetLength = 5;
                    break;
                case DurationType.AutoRecovery_CheckInterval:
                    quantity = 0x02;
                    octetLength = 5;
                    break;
                case DurationType.AutoRecovery_Max:
                    quantity = 0x03;
                    enableQuantity = 0x03;
                    octetLength = 3; // there it is a special one-octet time-max quantity
                    break;
                default:
                    return;
            }

            byte cmd;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return;
            }

            cmd = 0xD6;
            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    IList<byte> txData = new List<byte>();
                    // Request layout: 0x01, the quantity, the type code, then the encoded
                    // TotalSeconds.
                    txData.Add(0x01);
                    txData.Add(quantity);
                    txData.Add((byte)octetLength);
                    byte[] tmpData = null;
                    // value and value.Value are dereferenced here without a null check. A null
                    // throws, and the outer catch logs it and hands it on.
                    if (!CodedDataType2ByteArray((byte)octetLength, value.Value.Value.TotalSeconds, out tmpData))
                    {
                        // Thrown when CodedDataType2ByteArray returns false; the outer catch logs
                        // it and rethrows it.
                        throw new CommProtException(this, "Unsupported EE31 data type!");
                    }
                    foreach (byte b in tmpData)
                        txData.Add(b);

                    byte[] rxData;
                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                    }
                    catch (Exception e)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + e.Message);
                        }
                        throw;
                    }
                    // This is the only check on the duration write's result. The enable write
                    // below follows whenever this call returns, whatever result holds.
                    CheckForUnsupportedCmdResponse(device, cmd, result, rxData);

                    // Only AutoRecovery_Max gets past this test. Its flag payload is 0x01, the
                    // enable quantity, 0x07 in the type-code position, and 1 or 0 for enabled.
                    if (0xFF != enableQuantity)
                    {
                        cmd = 0xD5;
                        // If 0xD5 is unsupported, the flag is silently not written, although the
                        // duration already was.
                        if (devEE31.IsCmdSupported(cmd))
                        {
                            txData.Clear();
                            txData.Add(0x01);
                            txData.Add(enableQuantity);
                            txData.Add(0x07);
                            txData.Add(enabled ? (byte)0x01 : (byte)0x00);
                            result = EE31Result.Invalid;
                            try
                            {
                                result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                            }
                            catch (Exception e)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + e.Message);
                                }
                                throw;
                            }
                            CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("setAutoRecoveryDuration", "Exception: " + e.Message);
                    }
                    // An exception from either SendCmd passes through both catch blocks, so with
                    // diagnostics on it is logged twice before it reaches the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the humidity trigger through 0xD4 as one float at offset 0 and wraps it as
        /// relative humidity in percent with Nominal origin. It then reads the enable flag through
        /// 0xD5 with enable quantity 2. Failures are logged and become false, and value keeps
        /// whatever was set before the failure.
        /// </summary>
        protected override bool getAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled)
        {
            value = null;
            enabled = false;

            // Fixed at 2, so the 0xFF test further down always passes and the flag read is tried
            // whenever 0xD5 is supported.
            byte enableQuantity = 0x02;

            byte cmd;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
            {
                return false;
            }

            cmd = 0xD4;
            if (devEE31.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxData;
                    EE31Result result = EE31Result.Invalid;
                    try
                    {
                        result = SendCmd(cmd, null, device.BusAddr, out rxData);
                    }
                    catch (Exception e)
                    {
                        if (DiagnosticOutputsLevel > 0)
                        {
                            DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + e.Message);
                        }
                        throw;
                    }
                    CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
                    if (EE31Result.ACK != result)
                    {
                        return false;
                    }
                    // Only four bytes are needed for the float; this reply has no echo header to
                    // check, unlike the duration read.
                    if (rxData.Length < 4)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmd, rxData);
                    }

                    float v = ByteConverter.ToFloat(rxData, 0, devEE31.IsReverseByteOrder(cmd));
                    value = new MeasValue(MVCode.RH__PCT, MVOrigin.Nominal, v);

                    // value is already set here, so a false from the flag checks below still
                    // returns a filled value. If 0xD5 is unsupported or not acknowledged, true is
                    // returned with enabled false.
                    if (0xFF != enableQuantity)
                    {
                        cmd = 0xD5;
                        if (devEE31.IsCmdSupported(cmd))
                        {
                            IList<byte> txData = new List<byte>();
                            txData.Add(0);
                            txData.Add(enableQuantity);
                            result = EE31Result.Invalid;
                            try
                            {
                                result = SendCmd(cmd, txData.ToArray(), device.BusAddr, out rxData);
                            }
                            catch (Exception e)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + e.Message);
                                }
                                throw;
                            }
                            CheckForUnsupportedCmdResponse(device, cmd, result, rxData);
                            if (EE31Result.ACK == result)
                            {
                                // The reply must echo 0x00 and the enable quantity in bytes 0 and
                                // 1. Byte 2 is the type code for decoding the flag from offset 3,
                                // and any nonzero decoded value means enabled.
                                if (rxData.Length < 3)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmd, rxData);
                                }
                                // check result args ...
                                if (0x00 != rxData[0])
                                {
                                    return false;
                                }
                                if (enableQuantity != rxData[1])
                                {
                                    return false;
                                }
                                double d;
                                if (!ByteArray2CodedDataType(rxData[2], rxData, 3, out d))
                                {
                                    return false;
                                }
                                enabled = (0x00 != d);
                            }
                        }
                    }

                    return true; // returning 'true' anyways even in case of enable-quantity not being supported ...
                }
                catch (Exception e)
                {
                    // Unlike getAutoRecoveryDuration, this catch does not return. Control falls
                    // through to the final return false, with the same outcome.
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getAutoRecoveryHumidityTriggerValue", "Exception: " + e.Message);
                    }
                }
            }

            return false;
        }
    }
}
