/*
 * Implements the EE31 protocol commands for humidity-fault triggers, water-content parameters, oil
 * name, sorption isotherm, customer calibration and auto-adjustment support, all built on SendCmd.
 * Most device-facing methods cast the Device to DeviceEE31 and check IsCmdSupported for their
 * command number before building a payload of single-precision floats and sending it to
 * device.BusAddr. Replies are decoded with ByteConverter.ToFloat, using the IsReverseByteOrder
 * flag of that command. The read methods for water-content, oil and isotherm data log exceptions
 * when DiagnosticOutputsLevel is above zero and report failure as false or null. The set methods
 * log and rethrow, then pass the reply to CheckForUnsupportedCmdResponse. Customer calibration is
 * probed through command 0xE1 and two access-data lists, reset through a configured command or by
 * writing offset 0 and gain 1, and read back with command 205.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Reflection;

namespace CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        #region local implemenation of interface methods & fields

        /// <summary>
        /// Sends command 211 with the trigger value, and only if that is acknowledged sends command
        /// 213 to switch the trigger on or off. The value is passed to EnsureMVCode before the
        /// device type is checked, so that call runs even when the device is not an EE31.
        /// </summary>
        protected override void setAutoRecoveryHumidityTriggerValue(
            Device device, MeasValue value, bool enabled)
        {
            // EE31 device supports this command

            // EE31 has one multi-dimenson command for setting the trigger values for recognition of a humidity fault.
            // The command defines trigger Low and High values for the measureds a humidity temperature and a humidity gauge.
            // The [DMX] admin tool's capability has one value (same for all 4 sensors)
            // and one flag - enable/disbale, which applies globaly on all sensors.
            // thus, adopt low limit of gauge sensor only:

            value.EnsureMVCode(MVCode.RH__PCT);
            // Fixed index of the one sensor whose low limit and enable flag are written; the same
            // byte goes into the command 213 payload.
            byte mvIdxEE31 = 2;   // sensor index in EE31
            byte cmd = 211; // Set humidity fault trigger limits

            // A device that is not a DeviceEE31 makes the method return without sending anything
            // or raising an error.
            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return;

            // When command 211 is not supported, nothing is sent and the enable flag is not
            // written either, because both commands sit inside this branch.
            if (devDMX.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxBuff;
                    IList<byte> txBuff = new List<byte>();

                    // The payload is four 4-byte floats, 16 bytes in all: the caller's value in
                    // the first slot and zero in the other three.
                    ByteConverter.AppendToList((float)value.Value, txBuff);
                    ByteConverter.AppendToList(0F, txBuff);
                    ByteConverter.AppendToList(0F, txBuff);
                    ByteConverter.AppendToList(0F, txBuff);

                    EE31Result cmdResult = EE31Result.Invalid;
                    // The inner catch logs and rethrows, and the outer catch logs the same
                    // exception again, so one send failure can produce two diagnostic messages.
                    try
                    {
                        cmdResult = SendCmd(cmd, txBuff.ToArray(), device.BusAddr, out rxBuff);
                    }
                    catch (Exception e1)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                        // This is rethrown to the outer catch, which logs it and hands it on.
                        throw;
                    }

                    // The reply goes to CheckForUnsupportedCmdResponse before cmdResult is tested,
                    // so a refused command 211 is still reported there even though the method then
                    // returns early.
                    CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);

                    if (EE31Result.ACK != cmdResult) // if down error, dont continue
                        return;

                    // resular global setting for sensor 2 only
                    if (byte.MaxValue != mvIdxEE31)
                    {
                        // Because mvIdxEE31 is fixed at 2, the guard above never stops this
                        // branch, and it runs every time command 211 was acknowledged.
                        cmd = 213; // Enable fault trigger

                        if (devDMX.IsCmdSupported(cmd))
                        {
                            txBuff.Clear();
                            // The command 213 payload is 4 bytes: 0x01, the sensor index 2, 0x07,
                            // then 1 for enabled or 0 for disabled.
                            txBuff.Add(0x01);
                            txBuff.Add(mvIdxEE31);
                            txBuff.Add(0x07);
                            txBuff.Add(enabled ? (byte)0x01 : (byte)0x00);

                            cmdResult = EE31Result.Invalid;
                            try
                            {
                                cmdResult = SendCmd(cmd, txBuff.ToArray(), device.BusAddr, out rxBuff);
                            }
                            catch (Exception e1)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                    DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                                throw;
                            }

                            // The result of command 213 is passed on only here; the method returns
                            // nothing, so callers learn of a refusal only through this check or an
                            // exception.
                            CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Outer handler for anything thrown inside the supported branch, including the
                    // rethrow from the inner catch blocks; it logs again and rethrows to the
                    // caller.
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads water-content parameters A and B with command 172 and returns true only when an
        /// acknowledged reply holds at least 8 bytes. Exceptions are logged and swallowed, so every
        /// failure shows up as false.
        /// </summary>
        protected override bool getWaterContentParametersAB(Device device, out double paramA, out double paramB)
        {
            // The out values are set to zero first, so a false result always leaves both at 0.0
            // and never stale data.
            paramA = 0.0;
            paramB = 0.0;
            byte cmd = 172; // Get A[float], B[float]

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return false;

            if (devDMX.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxBuff;
                    // Command 172 takes no payload, so null is passed as the transmit buffer.
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr, out rxBuff))
                    {
                        // Two floats need 8 bytes; a shorter acknowledged reply is treated as a
                        // failure rather than read past its end.
                        if (8 <= rxBuff.Length)
                        {
                            // A is read from bytes 0–3 and B from bytes 4–7, with the byte order
                            // chosen by the device's flag for command 172.
                            float a = ByteConverter.ToFloat(rxBuff, 0 + 0, devDMX.IsReverseByteOrder(cmd));
                            float b = ByteConverter.ToFloat(rxBuff, 0 + 4, devDMX.IsReverseByteOrder(cmd));
                            paramA = a;
                            paramB = b;
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is not rethrown; control falls through to the final return
                    // false.
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes A and B with command 171 as two single-precision floats, 8 bytes in all. Send
        /// exceptions are logged and rethrown, and a device that is not an EE31 or does not support
        /// the command is skipped silently.
        /// </summary>
        protected override void setWaterContentParametersAB(Device device, double paramA, double paramB)
        {
            byte cmd = 171; // Set A, B

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return;

            if (devDMX.IsCmdSupported(cmd))
            {
                byte[] rxBuff;
                IList<byte> txBuff = new List<byte>();

                // The (float) casts narrow each double to 4 bytes, so digits beyond single
                // precision are lost before sending.
                ByteConverter.AppendToList((float)paramA, txBuff);
                ByteConverter.AppendToList((float)paramB, txBuff);

                EE31Result cmdResult = EE31Result.Invalid;
                try
                {
                    cmdResult = SendCmd(cmd, txBuff.ToArray(), device.BusAddr, out rxBuff);
                }
                catch (Exception e1)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                    throw;
                }

                // Reached only when SendCmd did not throw; the result and reply go to the shared
                // unsupported-command check.
                CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);
            }
        }

        /// <summary>
        /// Reads C1 to C4 with command 178, expecting four consecutive floats. It follows the same
        /// pattern as the A/B getter: zeroed outputs, false on a short reply or an exception.
        /// </summary>
        protected override bool getWaterContentParametersC1ToC4(
            Device device, out double paramC1, out double paramC2, out double paramC3, out double paramC4)
        {
            paramC1 = 0.0;
            paramC2 = 0.0;
            paramC3 = 0.0;
            paramC4 = 0.0;
            byte cmd = 178; // Get C1..C4

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return false;

            if (devDMX.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxBuff;
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr, out rxBuff))
                    {
                        // Four floats need 16 bytes, at offsets 0, 4, 8 and 12 in the order C1,
                        // C2, C3, C4.
                        if (16 <= rxBuff.Length)
                        {
                            float p1 = ByteConverter.ToFloat(rxBuff, 0 + 0, devDMX.IsReverseByteOrder(cmd));
                            float p2 = ByteConverter.ToFloat(rxBuff, 0 + 4, devDMX.IsReverseByteOrder(cmd));
                            float p3 = ByteConverter.ToFloat(rxBuff, 0 + 8, devDMX.IsReverseByteOrder(cmd));
                            float p4 = ByteConverter.ToFloat(rxBuff, 0 + 12, devDMX.IsReverseByteOrder(cmd));
                            paramC1 = p1;
                            paramC2 = p2;
                            paramC3 = p3;
                            paramC4 = p4;
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes C1 to C4 with command 177 as a 16-byte payload of four floats in parameter order,
        /// then passes the result to the unsupported-command check.
        /// </summary>
        protected override void setWaterContentParametersC1ToC4(
            Device device, double paramC1, double paramC2, double paramC3, double paramC4)
        {
            byte cmd = 177; // Set C1..C4

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return;

            if (devDMX.IsCmdSupported(cmd))
            {
                byte[] rxBuff;
                IList<byte> txBuff = new List<byte>();

                // Each double is narrowed to float; the order here must match the read order of
                // command 178.
                ByteConverter.AppendToList((float)paramC1, txBuff);
                ByteConverter.AppendToList((float)paramC2, txBuff);
                ByteConverter.AppendToList((float)paramC3, txBuff);
                ByteConverter.AppendToList((float)paramC4, txBuff);

                EE31Result cmdResult = EE31Result.Invalid;
                try
                {
                    cmdResult = SendCmd(cmd, txBuff.ToArray(), device.BusAddr, out rxBuff);
                }
                catch (Exception e1)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                    throw;
                }

                CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);
            }
        }

        /// <summary>
        /// Reads the oil name with command 176. It returns null when the device is not an EE31, the
        /// command is not supported, the reply is not acknowledged or sending throws.
        /// </summary>
        protected override string getOilName(Device device)
        {
            byte cmd = 176; // Get name

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return null;

            if (devDMX.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxBuff;
                    // The whole reply buffer is handed to StringHelper.ExtractStringContent; no
                    // length check is made here.
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr, out rxBuff))
                        return StringHelper.ExtractStringContent(rxBuff);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the oil name with command 175 as a zero-terminated byte string. Send exceptions
        /// are logged and rethrown.
        /// </summary>
        protected override void setOilName(Device device, string name)
        {
            byte cmd = 175; // Set name

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return;

            if (devDMX.IsCmdSupported(cmd))
            {
                byte[] rxBuff;
                // The buffer is one byte longer than the name, and only name.Length bytes are
                // copied in; for example, a 3-character name gives 4 bytes with the terminator at
                // index 3.
                byte[] txBuff = new byte[name.Length + 1]; // zero terminated string
                Array.Copy(StringHelper.StringToByteArray(name), txBuff, name.Length);
                txBuff[name.Length] = 0;

                EE31Result cmdResult = EE31Result.Invalid;
                try
                {
                    cmdResult = SendCmd(cmd, txBuff, device.BusAddr, out rxBuff);
                }
                catch (Exception e1)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                    throw;
                }

                CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);
            }
        }

        /// <summary>
        /// Reads the sorption isotherm with command 174. The reply holds coefficients a0 to a4 and
        /// a temperature, 24 bytes in all. On any failure it returns false with the coefficients at
        /// zero and temp null.
        /// </summary>
        protected override bool getSorptionIsotherm(
            Device device,
            out double a0,
            out double a1,
            out double a2,
            out double a3,
            out double a4,
            out MeasValue temp)
        {
            a0 = 0.0;
            a1 = 0.0;
            a2 = 0.0;
            a3 = 0.0;
            a4 = 0.0;
            temp = null;
            byte cmd = 174; // Get sorption isotherm

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return false;

            if (devDMX.IsCmdSupported(cmd))
            {
                try
                {
                    byte[] rxBuff;
                    if (EE31Result.ACK == SendCmd(cmd, null, device.BusAddr, out rxBuff))
                    {
                        // Six floats need 24 bytes; anything shorter is a failure.
                        if (24 <= rxBuff.Length)
                        {
                            float p0 = ByteConverter.ToFloat(rxBuff, 0 + 0, devDMX.IsReverseByteOrder(cmd));
                            float p1 = ByteConverter.ToFloat(rxBuff, 0 + 4, devDMX.IsReverseByteOrder(cmd));
                            float p2 = ByteConverter.ToFloat(rxBuff, 0 + 8, devDMX.IsReverseByteOrder(cmd));
                            float p3 = ByteConverter.ToFloat(rxBuff, 0 + 12, devDMX.IsReverseByteOrder(cmd));
                            float p4 = ByteConverter.ToFloat(rxBuff, 0 + 16, devDMX.IsReverseByteOrder(cmd));
                            // The sixth float, at bytes 20–23, is the isotherm's temperature and
                            // is returned in degrees Celsius.
                            float pTemp = ByteConverter.ToFloat(rxBuff, 0 + 20, devDMX.IsReverseByteOrder(cmd));
                            a0 = p0;
                            a1 = p1;
                            a2 = p2;
                            a3 = p3;
                            a4 = p4;
                            // A new MeasValue is created only on success, so callers can rely on
                            // temp being non-null whenever true is returned.
                            temp = new MeasValue(
                                MVCode.TEMP__DEG_C, MVOrigin.AbsoluteValue, pTemp);
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a0 to a4 and the temperature with command 173. The 24-byte payload uses the same
        /// layout that command 174 returns.
        /// </summary>
        protected override void setSorptionIsotherm(
            Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp)
        {
            // Called before the device type check, so it runs even when nothing will be sent.
            temp.EnsureMVCode(MVCode.TEMP__DEG_C);
            byte cmd = 173; // Set sorption isotherm

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return;

            if (devDMX.IsCmdSupported(cmd))
            {
                byte[] rxBuff;
                IList<byte> txBuff = new List<byte>();

                ByteConverter.AppendToList((float)a0, txBuff);
                ByteConverter.AppendToList((float)a1, txBuff);
                ByteConverter.AppendToList((float)a2, txBuff);
                ByteConverter.AppendToList((float)a3, txBuff);
                ByteConverter.AppendToList((float)a4, txBuff);
                // Only temp.Value is sent, as the last float.
                ByteConverter.AppendToList((float)temp.Value, txBuff);

                EE31Result cmdResult = EE31Result.Invalid;
                try
                {
                    cmdResult = SendCmd(cmd, txBuff.ToArray(), device.BusAddr, out rxBuff);
                }
                catch (Exception e1)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(
                            MethodBase.GetCurrentMethod().Name, "Exception: " + e1.Message);
                    throw;
                }

                CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff);
            }
        }

        /// <summary>
        /// Convenience overload that discards the calibrated flag and date and returns only the
        /// support answer from the full overload.
        /// </summary>
        protected override bool isCustomerCalibrationSupported(
            Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true)
        {
            bool customerCalibrated;
            DateTime? dateOfCalibration;
            return isCustomerCalibrationSupported(
                device, mvClass, out customerCalibrated, out dateOfCalibration, hideGlobalIfAnyOtherAvailable);
        }

        /// <summary>
        /// Decides support in three stages, stopping at the first that answers. First comes command
        /// 0xE1 with the sensor index, then the address-based list read through command 0x6b, then
        /// the command-based access list. customerCalibrated and dateOfCalibration are filled in
        /// along the way. The hideGlobalIfAnyOtherAvailable parameter is not read in this body.
        /// </summary>
        protected bool isCustomerCalibrationSupported(
            Device device,
            MVClass mvClass,
            out bool customerCalibrated,
            out DateTime? dateOfCalibration,
            bool hideGlobalIfAnyOtherAvailable = true)
        {
            customerCalibrated = false;
            dateOfCalibration = null;

            DeviceEE31 devDMX = device as DeviceEE31;
            if (devDMX == null)
                return false;

            byte cmd = 0;
            byte[] rxBuff = null;
            EE31Result cmdResult = EE31Result.Invalid;

            byte[] txBuff = new byte[1];
            // 0xFF marks "no sensor index". It stays in place for Global and for any class the
            // switch does not list, which skips the 0xE1 stage for them.
            txBuff[0] = 0xFF; // default value (invalid)
            MVCode mvCode = MVCode.INVALID;

            // Each listed class maps to one MV code, and that code's EE31 index becomes the single
            // payload byte.
            switch (mvClass)
            {
                case MVClass.Humidity:
                    mvCode = MVCode.RH__PCT;
                    txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
                    break;

                case MVClass.Temperature:
                    mvCode = MVCode.TEMP__DEG_C;
                    txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
                    break;

                case MVClass.Td:
                    mvCode = MVCode.Td__DEG_C;
                    txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
                    break;

                case MVClass.Pressure:
                    mvCode = MVCode.p;
                    txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
                    break;

                case MVClass.aw:
                    mvCode = MVCode.Aw__1;
                    txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
                    break;

                case MVClass.Global:
                    break;
            }

            cmd = 0xE1; // "Get customer adjustmens active bit" / "Get calibration date for sensor" / "Get calibration information_2" / ...

            // The 0xE1 stage runs only with a real sensor index and a supported command. If
            // MVCodeToEE31MVIndex itself yields 0xFF, the stage is skipped as well.
            if ((0xFF != txBuff[0]) && devDMX.IsCmdSupported(cmd))
            {
                cmdResult = EE31Result.Invalid;
                try
                {
                    // An acknowledged reply to 0xE1 means customer adjustment is supported for
                    // this class; what follows only extracts the date.
                    cmdResult = SendCmd(cmd, txBuff, device.BusAddr, out rxBuff);
                    // this cmd seems to be specific for DMX's
                    // it's existence determines whether customer adjustment is supported
                    if (EE31Result.ACK == cmdResult)
                    {
                        // An acknowledged query for a measurement the device does not report ends
                        // the search with false, and the access lists are not consulted.
                        if (!IsMeasValueSupported(device, MVType.Invalid, 0, mvCode, MVOrigin.Any))
                            return false;

                        // dont check actual cal status in this move!

                        // date of calibration
                        if (rxBuff.Length >= 3)
                        {
                            // The date bytes are day, month, then year offset from 2000. Year
                            // bytes 0x00, 0x01 and 0xFF are rejected, so no date and no calibrated
                            // flag are reported for them.
                            byte[] dateOfCal = new byte[] { rxBuff[0], rxBuff[1], rxBuff[2] };
                            if (dateOfCal[2] != 0x00 && dateOfCal[2] != 0x01 && dateOfCal[2] != 0xFF
                                && dateOfCal[1] >= 1 && dateOfCal[1] <= 12 && dateOfCal[0] >= 1 && dateOfCal[0] <= 31)
                            {
                                customerCalibrated = true;
                                // A day-month pair the calendar does not allow, such as day 31 in
                                // month 2, makes the DateTime constructor throw. The catch below
                                // logs it and the search moves on to the access lists.
                                dateOfCalibration = new DateTime(2000 + dateOfCal[2], dateOfCal[1], dateOfCal[0]);
                            }
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }

                // Reached when 0xE1 was not acknowledged or threw. The extra true argument changes
                // how the shared check treats this probe compared with the setters.
                CheckForUnsupportedCmdResponse(device, cmd, cmdResult, rxBuff, true);
            }

            // check the device optional command for reading customer calibration info #1
            IList<CustomerAdjustmentAccessData0x6b> rlistCalAccess3;
            // Second stage: a list of per-class entries holding device addresses for offset, gain
            // and date, each read with command 0x6b.
            GetCustomerAdjustmentAccessData0x6b(device, out rlistCalAccess3);
            if (null != rlistCalAccess3 && 0 != rlistCalAccess3.Count)
            {
                // For Global, any non-empty list counts as support, without reading values or
                // setting customerCalibrated.
                if (MVClass.Global == mvClass) // we already know the list is not empty!
                    return true;

                // Only the first entry for the class is used; if there is none, the search falls
                // through to the third stage.
                var cal = rlistCalAccess3.FirstOrDefault(x => x.MVClass == mvClass);
                if (null != cal)
                {
                    float valAddrOffset = float.NaN;
                    float valAddrGain = float.NaN;

                    try
                    {
                        txBuff = new byte[2];
                        // The 16-bit address is sent low byte first; for example, AddrOffset
                        // 0x0123 becomes the bytes 0x23, 0x01.
                        txBuff[0] = (byte)(cal.AddrOffset & 0xFF);
                        txBuff[1] = (byte)((cal.AddrOffset >> 8) & 0xFF);
                        // The value is taken from the first 4 bytes only when the reply is
                        // acknowledged and at least that long; otherwise it stays NaN.
                        if (EE31Result.ACK == SendCmd(0x6b, txBuff, device.BusAddr, out rxBuff)
                            && rxBuff.Length >= 4)
                        {
                            valAddrOffset = ByteConverter.ToFloat(
                                rxBuff, 0, devDMX.IsReverseByteOrder(0x6b));
                        }

                        // The same 2-byte buffer is reused for the gain address, overwriting the
                        // offset address.
                        txBuff[0] = (byte)(cal.AddrGain & 0xFF);
                        txBuff[1] = (byte)((cal.AddrGain >> 8) & 0xFF);
                        if (EE31Result.ACK == SendCmd(0x6b, txBuff, device.BusAddr, out rxBuff)
                            && rxBuff.Length >= 4)
                        {
                            valAddrGain = ByteConverter.ToFloat(
                                rxBuff, 0, devDMX.IsReverseByteOrder(0x6b));
                        }
                    }
                    catch (Exception e)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                    }

                    // NaN marks a failed read. A device that returns a NaN float gives the same
                    // result as no reply: unsupported.
                    if (float.IsNaN(valAddrOffset) || float.IsNaN(valAddrGain))
                        return false;

                    // check utility cal values
                    if (0.0 == valAddrOffset && 1.0 == valAddrGain)
                        return true;

                    // Any pair other than offset 0 and gain 1 counts as a customer adjustment; the
                    // exact pair 0 and 1 returns above as supported but not adjusted.
                    customerCalibrated = true;

                    // date of calibration
                    if (cal.AddrDate != 0)
                    {
                        try
                        {
                            // An AddrDate of zero means no date address, so the date is read only
                            // for non-zero addresses; a failed date read still leaves the class
                            // marked calibrated.
                            txBuff = new byte[2];
                            txBuff[0] = (byte)(cal.AddrDate & 0xFF);
                            txBuff[1] = (byte)((cal.AddrDate >> 8) & 0xFF);
                            if (EE31Result.ACK == SendCmd(0x6b, txBuff, device.BusAddr, out rxBuff)
                                && rxBuff.Length >= 3)
                            {
                                // Same day, month and year-offset checks as the 0xE1 stage; an
                                // invalid calendar date throws and is logged by the catch below.
                                if (rxBuff[2] != 0x00 && rxBuff[2] != 0x01 && rxBuff[2] != 0xFF
                                    && rxBuff[1] >= 1 && rxBuff[1] <= 12 && rxBuff[0] >= 1 && rxBuff[0] <= 31)
                                {
                                    dateOfCalibration = new DateTime(
                                        2000 + rxBuff[2], rxBuff[1], rxBuff[0]);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (DiagnosticOutputsLevel > 0)
                                DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        }
                    }

                    return true;
                }
            }

            // check the device optional command for reading customer calibration info #2
            IList<CustomerAdjustmentAccessData> rlistCalAccess;
            // Third stage: entries name the commands that return offset/gain and date for a class,
            // rather than memory addresses.
            GetCustomerAdjustmentAccessData(device, out rlistCalAccess);
            if (null != rlistCalAccess && 0 != rlistCalAccess.Count)
            {
                if (MVClass.Global == mvClass) // we already know the list is not empty!
                    return true;

                // As in the second stage, only the first matching entry is used, and for Global a
                // non-empty list alone means support.
                var cal = rlistCalAccess.FirstOrDefault(x => x.MVClass == mvClass);
                if (null != cal)
                {
                    float valOffset = float.NaN;
                    float valGain = float.NaN;

                    try
                    {
                        txBuff = new byte[1];
                        // The sensor index comes from the first MV code of the entry's class, not
                        // from the mvCode chosen in the switch above.
                        txBuff[0] = MVCodeToEE31MVIndex(device, MVEnumerator.GetFirstCodeOfClass(cal.MVClass));
                        // The offset is at bytes 0–3 and the gain at bytes 4–7; a 4-byte reply
                        // yields an offset but leaves the gain NaN, which then reads as
                        // unsupported.
                        if (EE31Result.ACK == SendCmd(cal.CmdOffsetGain, txBuff, device.BusAddr, out rxBuff))
                        {
                            if (rxBuff.Length >= 4)
                                valOffset = ByteConverter.ToFloat(
                                    rxBuff, 0, devDMX.IsReverseByteOrder(cal.CmdOffsetGain));
                            if (rxBuff.Length >= 8)
                                valGain = ByteConverter.ToFloat(
                                    rxBuff, 4, devDMX.IsReverseByteOrder(cal.CmdOffsetGain));
                        }
                    }
                    catch (Exception e)
                    {
                        if (DiagnosticOutputsLevel > 0)
                            DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                    }

                    // Same rules as the second stage: any NaN means false, and offset 0 with gain
                    // 1 means supported but not adjusted.
                    if (float.IsNaN(valOffset) || float.IsNaN(valGain))
                        return false;

                    // check utility cal values
                    if (0.0 == valOffset && 1.0 == valGain)
                        return true;

                    customerCalibrated = true;

                    // date of calibration
                    if (cal.CmdDate != 0)
                    {
                        try
                        {
                            // The date command is sent with no payload; a zero CmdDate means no
                            // date command exists.
                            if (EE31Result.ACK == SendCmd(cal.CmdDate, null, device.BusAddr, out rxBuff)
                                && rxBuff.Length >= 3)
                            {
                                if (rxBuff[2] != 0x00 && rxBuff[2] != 0x01 && rxBuff[2] != 0xFF
                                    && rxBuff[1] >= 1 && rxBuff[1] <= 12 && rxBuff[0] >= 1 && rxBuff[0] <= 31)
                                {
                                    dateOfCalibration = new DateTime(
                                        2000 + rxBuff[2], rxBuff[1], rxBuff[0]);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (DiagnosticOutputsLevel > 0)
                                DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        }
                    }

                    return true;
                }
            }

            // Reached when the 0xE1 stage was skipped or failed and neither list has an entry for
            // the class.
            return false;
        }

        /// <summary>
        /// Returns true only when support was found and a non-default offset or gain was seen.
        /// dateOfCalibration is whatever the support check filled in, and it can be null even when
        /// true is returned.
        /// </summary>
        protected override bool isCustomerCalibrated(
            Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true)
        {
            dateOfCalibration = null;
            bool customerCalibrated;
            if (!isCustomerCalibrationSupported(
                device, mvClass, out customerCalibrated, out dateOfCalibration, hideGlobalIfAnyOtherAvailable))
                return false;
            if (customerCalibrated)
                return true;
            return false;
        }

        /// <summary>
        /// Resets customer calibration for one class, or for all listed classes when given Global.
        /// If the device config names reset command 0x63, that command is sent; otherwise the reset
        /// is emulated by writing offset 0, gain 1 and the measuring range as customer data.
        /// </summary>
        protected override void resetCustomerCalibration(Device device, MVClass mvClass)
        {
            MVCode mvCode = MVCode.INVALID;

            byte cmd = 0;
            // The reset command number is read from the device's XML configuration. When the
            // attribute is absent or empty, cmd stays 0, which selects the emulated path.
            string sCmd = XmlHelper.GetAttributeAsString(
                device.XmlDataDeviceCfg, "Cmd", "//CommProt/EE31Protocol/ResetCustomerAdjustments", string.Empty);
            if (!string.IsNullOrEmpty(sCmd))
                cmd = ByteConverter.Parse(sCmd);

            switch (mvClass)
            {
                case MVClass.Humidity:
                    mvCode = MVCode.RH__PCT;
                    break;

                case MVClass.Temperature:
                    mvCode = MVCode.TEMP__DEG_C;
                    break;

                case MVClass.Td:
                    mvCode = MVCode.Td__DEG_C;
                    break;

                case MVClass.Pressure:
                    mvCode = MVCode.p;
                    break;

                case MVClass.aw:
                    mvCode = MVCode.Aw__1;
                    break;

                case MVClass.Global:
                    // all sensors
                    if (0x63 == cmd)
                    {
                        try
                        {
                            byte[] rxBuff;
                            byte[] txBuff = new byte[2];
                            // For Global with command 0x63, sub-command 0x02 and sensor index 0xFF
                            // are sent in one request; the result is not checked.
                            txBuff[0] = 0x02;
                            txBuff[1] = 0xFF;
                            EE31Result cmdResult = SendCmd(0x63, txBuff, device.BusAddr, out rxBuff);
                        }
                        catch (Exception e)
                        {
                            if (DiagnosticOutputsLevel > 0)
                                DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        }
                    }
                    else
                    {
                        // Without command 0x63, Global is handled by calling this method once per
                        // class, so each class goes through the emulation on its own.
                        MVClass[] rlistCutomerAdjustSupport = new MVClass[]
                        {
                            MVClass.Humidity,
                            MVClass.Temperature,
                            MVClass.Td,
                            MVClass.Pressure,
                            MVClass.aw
                        };
                        foreach (var mclass in rlistCutomerAdjustSupport)
                            resetCustomerCalibration(device, mclass);
                    }
                    return;
            }

            // Classes not listed in the switch leave mvCode INVALID and end here with nothing
            // sent.
            if (mvCode == MVCode.INVALID)
                return;

            // default hw implmenetation, using one command
            // "Use last customer adjustments"
            if (0x63 == cmd)
            {
                try
                {
                    byte[] rxBuff;
                    byte[] txBuff = new byte[2];
                    txBuff[0] = 0x02;
                    // Per-sensor form of the 0x63 reset: sub-command 0x02 followed by the sensor's
                    // EE31 index; the result and any exception are only logged.
                    txBuff[1] = MVCodeToEE31MVIndex(device, mvCode);
                    EE31Result cmdResult = SendCmd(0x63, txBuff, device.BusAddr, out rxBuff);
                }
                catch (Exception e)
                {
                    if (DiagnosticOutputsLevel > 0)
                        DiagnosticMsg(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                }
            }
            else // emulate reset
            {
                // use min/max values
                MeasValue pointLo = null;
                MeasValue pointHi = null;
                double valLo;
                double valHi;
                // The first choice for the two points is the measuring range of the MV code.
                if (GetMeasValueRange(device, 0, mvCode, RangeType.MeasureRange, out valLo, out valHi))
                {
                    pointLo = new MeasValue(mvCode, MVOrigin.AbsoluteValue, valLo);
                    pointHi = new MeasValue(mvCode, MVOrigin.AbsoluteValue, valHi);
                }

                // use physical output setting, if no range was found for given Mv code
                if (null == pointLo || null == pointHi)
                {
                    // When no range is found, the first physical output whose code belongs to the
                    // same class supplies its range limits instead; only the resulting Value of
                    // each point is used below.
                    var rlistPhysicalOutputs = GetPhysicalOutputs(device);
                    var ao = (AnalogOutput)rlistPhysicalOutputs
                        .FirstOrDefault(o => o.Code.GetClass().Equals(mvClass));
                    if (null != ao)
                    {
                        pointLo = new MeasValue(ao.Code, MVOrigin.AbsoluteValue, ao.MVRange.Min, mvCode);
                        pointHi = new MeasValue(ao.Code, MVOrigin.AbsoluteValue, ao.MVRange.Max, mvCode);
                    }
                }

                // if full range detected then reset
                if (null != pointLo && null != pointHi)
                {
                    // this function resets the sensor to vendor calibration
                    var nCalData = new CalData00();
                    // Offset 0 and gain 1 are the values the support check treats as not customer
                    // adjusted.
                    nCalData.offset = 0.0;
                    nCalData.gain = 1.0;
                    nCalData.ptLo = pointLo.Value;
                    nCalData.ptHi = pointHi.Value;
                    // The year of this fixed timestamp minus 2000 is 1. The 0xE1 date checks
                    // reject year byte 0x01, so a reset sensor reports no calibration date there.
                    nCalData.timestamp = new DateTime(2001, 1, 1);
                    writeCustomerCalData(device, mvCode, nCalData);
                }
            }
        }

        /// <summary>
        /// Maps a class to its MV code and forwards to the code-based overload; Global fans out to
        /// five calls, one per listed class, all with the same calData.
        /// </summary>
        protected void writeCustomerCalData(Device device, MVClass mvClass, CalData calData)
        {
            MVCode mvCode = MVCode.INVALID;
            switch (mvClass)
            {
                case MVClass.Humidity:
                    mvCode = MVCode.RH__PCT;
                    break;

                case MVClass.Temperature:
                    mvCode = MVCode.TEMP__DEG_C;
                    break;

                case MVClass.Td:
                    mvCode = MVCode.Td__DEG_C;
                    break;

                case MVClass.Pressure:
                    mvCode = MVCode.p;
                    break;

                case MVClass.aw:
                    mvCode = MVCode.Aw__1;
                    break;

                case MVClass.Global:
                    writeCustomerCalData(device, MVClass.Humidity, calData);
                    writeCustomerCalData(device, MVClass.Temperature, calData);
                    writeCustomerCalData(device, MVClass.Td, calData);
                    writeCustomerCalData(device, MVClass.Pressure, calData);
                    writeCustomerCalData(device, MVClass.aw, calData);
                    return;
            }

            // Classes outside the switch arrive here with mvCode INVALID; the called overload then
            // sends nothing but still clears device.LastMeasVals.
            writeCustomerCalData(device, mvCode, calData);
        }

        /// <summary>
        /// Writes the adjustment with command 0x5F and, when a timestamp is present, the date with
        /// command 0xE0. Neither result is checked, and exceptions from SendCmd are not caught
        /// here.
        /// </summary>
        protected virtual void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
                return;

            // Only the CalData00 layout of offset, gain and two points is sent by this method.
            CalData00 cd00 = null;
            if (calData is CalData00)
                cd00 = calData as CalData00;

            if (MVCode.INVALID != mvCode)
            {
                // The 0x5F payload is the sensor index byte followed by four floats in the order
                // offset, gain, low point, high point: 17 bytes in all.
                IList<byte> txBuff = new List<byte>();
                txBuff.Add(MVCodeToEE31MVIndex(device, mvCode));
                ByteConverter.AppendToList((float)cd00.offset, txBuff);
                ByteConverter.AppendToList((float)cd00.gain, txBuff);
                ByteConverter.AppendToList((float)cd00.ptLo, txBuff);
                ByteConverter.AppendToList((float)cd00.ptHi, txBuff);
                byte[] rxBuff;
                EE31Result cmdResult = SendCmd(0x5F, txBuff.ToArray(), devEE31.BusAddr, out rxBuff); // "Set customer adjustment"

                if (cd00.timestamp != null)
                {
                    DateTime ts = cd00.timestamp.Value;
                    byte[] txBuffTS = new byte[4];
                    txBuffTS[0] = MVCodeToEE31MVIndex(device, mvCode);
                    txBuffTS[1] = (byte)ts.Day;
                    txBuffTS[2] = (byte)ts.Month;
                    // The date is sent as index, day, month, year minus 2000. The byte cast keeps
                    // only the low 8 bits, which matches the year-offset format read back through
                    // 0xE1.
                    txBuffTS[3] = (byte)(ts.Year - 2000);
                    cmdResult = SendCmd(0xE0, txBuffTS, device.BusAddr, out rxBuff); // "set calibration date for sensor"
                }
            }

            // Runs whether or not anything was sent, including when mvCode was INVALID.
            device.LastMeasVals = null;
        }

        /// <summary>
        /// Class-to-code front end for reading calibration data; Global and unlisted classes return
        /// null, because one read covers only one sensor.
        /// </summary>
        protected CalData00 readCustomerCalData00(Device device, MVClass mvClass)
        {
            MVCode mvCode = MVCode.INVALID;
            switch (mvClass)
            {
                case MVClass.Humidity:
                    mvCode = MVCode.RH__PCT;
                    break;

                case MVClass.Temperature:
                    mvCode = MVCode.TEMP__DEG_C;
                    break;

                case MVClass.Td:
                    mvCode = MVCode.Td__DEG_C;
                    break;

                case MVClass.Pressure:
                    mvCode = MVCode.p;
                    break;

                case MVClass.aw:
                    mvCode = MVCode.Aw__1;
                    break;

                case MVClass.Global:
                    // all sensors
                    return null;
            }

            if (mvCode == MVCode.INVALID)
                return null;

            return readCustomerCalData00(device, mvCode);
        }

        /// <summary>
        /// Reads offset, gain and the two points with command 205, then adds the date from 0xE1
        /// when that command is supported. Returns null when the device is not an EE31 or command
        /// 205 is not acknowledged.
        /// </summary>
        protected virtual CalData00 readCustomerCalData00(Device device, MVCode mvCode)
        {
            CalData00 rvalue = null;
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (devEE31 == null)
                return null;

            byte[] rxBuff;
            byte[] txBuff = new byte[1];
            txBuff[0] = MVCodeToEE31MVIndex(device, mvCode);
            // The four floats are read at offsets 0, 4, 8 and 12, matching the order written by
            // command 0x5F.
            if (EE31Result.ACK == SendCmd(205, txBuff, device.BusAddr, out rxBuff))
            {
                rvalue = new CalData00();

                rvalue.offset = ByteConverter.ToFloat(
                    rxBuff, 0, devEE31.IsReverseByteOrder(205));

                rvalue.gain = ByteConverter.ToFloat(
                    rxBuff, 4, devEE31.IsReverseByteOrder(205));

                rvalue.ptLo = ByteConverter.ToFloat(
                    rxBuff, 8, devEE31.IsReverseByteOrder(205));

                rvalue.ptHi = ByteConverter.ToFloat(
                    rxBuff, 12, devEE31.IsReverseByteOrder(205));
            }

            // The date is only looked up once the calibration values were read, and the same
            // one-byte index buffer is reused for 0xE1.
            if (null != rvalue)
            {
                if (devEE31.IsCmdSupported(0xE1)) // Get calibration date for sensor
                {
                    if (EE31Result.ACK == SendCmd(0xE1, txBuff, device.BusAddr, out rxBuff)
                        && rxBuff.Length >= 3)
                    {
                        // Unlike the checks in isCustomerCalibrationSupported, the year byte is
                        // not screened here, so any value from 0 to 255 maps to a year from 2000
                        // to 2255.
                        if (rxBuff[1] >= 1 && rxBuff[1] <= 12 && rxBuff[0] >= 1 && rxBuff[0] <= 31)
                        {
                            rvalue.timestamp = new DateTime(
                                2000 + rxBuff[2], rxBuff[1], rxBuff[0]);
                        }
                    }
                }
            }

            return rvalue;
        }

        /// <summary>
        /// Builds the list of classes that have auto-adjustment data. It returns an empty list,
        /// never null, when no data is available. Classes appear once per data entry, so duplicates
        /// in the data are kept.
        /// </summary>
        protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)
        {
            var rlist = new List<MVClass>();
            IList<AutoAdjustmentData> rlistAdjustData;
            GetAutoAdjustmentsData(device, out rlistAdjustData);
            if (null == rlistAdjustData || 0 == rlistAdjustData.Count)
                return rlist;

            foreach (var a in rlistAdjustData)
            {
                rlist.Add(a.MVClass);
            }

            return rlist;
        }

        protected override bool isAutoAdjustmentSupported(Device device, MVClass mvClass)
        {
            // The adjustment data is fetched again on every call; nothing is cached between calls.
            return getAutoAdjustmentSupportedMVClasses(device).Contains(mvClass);
        }

        #endregion
    }
}
