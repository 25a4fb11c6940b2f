using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;



namespace CommProt
{
    
    /// <summary>
    /// The new portable EE31 Communication Protocol library for .NET.
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {

        #region (Protected) Overridden Methods

        /// <summary>
        /// Returns null for a device that is not DeviceEE31, or when the measurand read is
        /// supported but not acknowledged. If 0xBA is not supported, the settings start from
        /// defaults, and a failed panel read leaves those fields as they are.
        /// </summary>
        protected override DisplaySettings getDisplaySettings(Device device)
        {
            DeviceEE31 eedevice = device as DeviceEE31;
            if (eedevice == null)
            {
                return null;
            }

            byte curCmd;
            byte[] param = null;
            byte[] response = null;
            EE31Result result = EE31Result.Invalid;
            DisplaySettings devDispSettings = new DisplaySettings();

            #region Read AssignedMeasurands

            curCmd = 0xBA;
            if (eedevice.IsCmdSupported(curCmd))
            {
                try
                {
                    // A timeout is caught here, which leaves result as Invalid, or with its value
                    // from before, and the ACK check below handles it.
                    result = SendCmd(curCmd, null, device.BusAddr, out response);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getDisplaySetting", "Exception: " + ex.Message);
                    }
                }

                if (EE31Result.ACK != result)
                {
                    if (null != response)
                        System.Diagnostics.Debug.WriteLine($"Assigned Measurands failed with result: {result} and first response byte: 0x{response[0]:X2}");
                    else
                        System.Diagnostics.Debug.WriteLine($"Assigned Measurands failed with result: {result} and response == null");
                    return null;
                }

                // An ACK needs byte 0 plus at least one measurand byte; less is treated as invalid
                // data and throws instead of returning null.
                if (response.Length < 2)
                {
                    throw new CommProtException(this, "exception.invalid.data.received", curCmd, response);
                }

                // parse byte #0
                byte devDispSettingsCode0 = response[0];

                // Bit 7 set means the bytes that follow are MVCode values already. When it is
                // clear, each byte is an index that EE31MVIndexToMVCode maps.
                devDispSettings.MVCodesNumberTranslationNeeded = (0x80 == (devDispSettingsCode0 & 0x80)) ? false : true;
                devDispSettings.BacklightActive = (0x20 == (devDispSettingsCode0 & 0x20)) ? true : false;
                // Codes 0x05..0x1F keep the default DisplayMode.
                switch (devDispSettingsCode0 & 0x1F) // only the bits 4..0
                {
                    case 0x00: devDispSettings.DisplayMode = DisplayMode.SINGLE_VALUE; break;
                    case 0x01: devDispSettings.DisplayMode = DisplayMode.TWO_VALUES_TOP; break;
                    case 0x02: devDispSettings.DisplayMode = DisplayMode.THREE_VALUES_TOP; break;
                    case 0x03: devDispSettings.DisplayMode = DisplayMode.FOUR_VALUES; break;
                    case 0x04: devDispSettings.DisplayMode = DisplayMode.FIVE_VALUES; break;
                    default: break;
                }

                // parse bytes #1..16
                devDispSettings.AssignedMeasurands = new List<MVCode>();
                // Every byte after byte 0 becomes one measurand, so the list length follows the
                // reply length.
                for (int i = 1; i < response.Count(); i++)
                {
                    MVCode meas;
                    if (devDispSettings.MVCodesNumberTranslationNeeded)
                    {
                        meas = EE31MVIndexToMVCode(device, response[i]); // With translation
                    }
                    else
                    {
                        // Without translation 0xFF marks an empty slot rather than a code.
                        if (0xFF == response[i])
                            meas = MVCode.None; // without translation
                        else
                            meas = (MVCode)response[i]; // without translation
                    }
                    devDispSettings.AssignedMeasurands.Add(meas);
                }
            }

            #endregion Read AssignedMeasurands


            #region Read Main Panel

            curCmd = 0xDF;
            if (eedevice.IsCmdSupported(curCmd))
            {
                param = new byte[1] {
                    0x00,                           // Selection
                };

                // a failed panel read must not pass as the measurand read's ACK
                result = EE31Result.Invalid;
                try
                {
                    result = SendCmd(curCmd, param, device.BusAddr, out response);
                }
                catch (Exception ex)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("getDisplaySetting", "Exception: " + ex.Message);
                    }
                }

                // On this reply 0xFF in any field means the value is not set. The field is then
                // left unchanged, which lets shorter replies from older devices still be read.
                if (EE31Result.ACK == result)
                {
                    if ((response.Length > 1) && (0xFF != response[1]))
                    {
                        // parse byte #1
                        devDispSettings.SwitchInterval = response[1] * 100;
                    }
                    if ((response.Length > 2) && (0xFF != response[2]))
                    {
                        // parse byte #2
                        devDispSettings.BacklightBrightness = response[2];
                    }
                    if ((response.Length > 3) && (0xFF != response[3]))
                    {
                        // parse byte #3
                        devDispSettings.Contrast = response[3];
                    }
                    if ((response.Length > 4) && (0xFF != response[4]))
                    {
                        // parse byte #4
                        devDispSettings.DisplayOrientation = (1==response[4])?DisplayOrientation.UpsideDown:DisplayOrientation.Normal;
                    }
                }
            }
            #endregion Read Main Panel

            return devDispSettings;
        }

        /// <summary>
        /// Gets the cross section of the connected device.
        /// This method should not throw exceptions.
        /// </summary>
        /// <param name="device">The connected device.</param>
        /// <returns>The cross section of the connected device (with the unit mm²).</returns>
        protected override double getCrossSection(Device device)
        {
            return base.getCrossSection(device);
        }

        /// <summary>
        /// Sets the cross section of the connected device.
        /// </summary>
        /// <param name="device">The connected device.</param>
        /// <param name="crossSection">The cross section in mm.</param>
        protected override void setCrossSection(Device device, double crossSection)
        {
            base.setCrossSection(device, crossSection);
        }

        #endregion (Protected) Overridden Methods



        #region (Protected) Helper Methods

        protected void Float2ByteArray(float value, byte[] param, int paramIdx)
        {
            byte[] buffer = BitConverter.GetBytes(value);
            // The bytes come out in host byte order, with no swap toward the "MSB LSB" order noted
            // below.
            if (4 != buffer.Length)
            {
                throw new ArgumentException("float must have 4 bytes!");
            }

            Array.Copy(buffer, 0, param, paramIdx, buffer.Length);
        }

        protected int CodedDataTypeSize(int dataType)
        {
            switch (dataType)
            {
                case 1: // single prec. float   32bit  MSB LSB
                case 2: // singed integer       32bit  MSB LSB
                case 3: // unsigned integer     32bit  MSB LSB
                    return 4;
                case 4: // signed short         16bit
                case 5: // unsigned short       16bit  
                    return 2;
                case 6: // Status: BitMask      8bit  OrderList
                case 7: // enum                 8bit  OrderList
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Codes 6 and 7 are one byte on the wire, but this writes 2 bytes because it casts to
        /// short; callers take the low byte. Code 0 and codes above 7 return false with a null
        /// buffer.
        /// </summary>
        protected bool CodedDataType2ByteArray(int dataType, double value, out byte[] buffer)
        {
            buffer = null;
            switch (dataType)
            {
                case 1: // single prec. float   32bit  MSB LSB
                    // The casts truncate toward zero and do not saturate; for example, 70000 cast
                    // to short wraps to 4464.
                    buffer = BitConverter.GetBytes((float)value);
                    return true;
                case 2: // singed integer       32bit  MSB LSB
                    buffer = BitConverter.GetBytes((int)value);
                    return true;
                case 3: // unsigned integer     32bit  MSB LSB
                    buffer = BitConverter.GetBytes((uint)value);
                    return true;
                case 4: // signed short         16bit
                    buffer = BitConverter.GetBytes((short)value);
                    return true;
                case 5: // unsigned short       16bit  
                    buffer = BitConverter.GetBytes((ushort)value);
                    return true;
                case 6: // Status: BitMask      8bit  OrderList
                case 7: // enum                 8bit  OrderList
                    buffer = BitConverter.GetBytes((short)(byte)value);
                    return true;
                default:
                    return false;
            }
        }

        protected bool ByteArray2CodedDataType(int dataType, byte[] buffer, int startIdx, out double value)
        {
            value = Double.NaN;

            if (null == buffer)
            {
                return false;
            }
            // An unknown code has size 0 here, gets past this check and returns false in the
            // switch.
            if (buffer.Length < startIdx + CodedDataTypeSize(dataType))
            {
                return false;
            }

            switch (dataType)
            {
                case 1: // single prec. float   32bit  MSB LSB
                    value = BitConverter.ToSingle(buffer, startIdx);
                    return true;
                case 2: // singed integer       32bit  MSB LSB
                    value = BitConverter.ToInt32(buffer, startIdx);
                    return true;
                case 3: // unsigned integer     32bit  MSB LSB
                    value = BitConverter.ToUInt32(buffer, startIdx);
                    return true;
                case 4: // signed short         16bit
                    value = BitConverter.ToInt16(buffer, startIdx);
                    return true;
                case 5: // unsigned short       16bit  
                    value = BitConverter.ToUInt16(buffer, startIdx);
                    return true;
                case 6: // Status: BitMask      8bit  OrderList
                case 7: // enum                 8bit  OrderList
                    value = buffer[startIdx];
                    return true;
                default:
                    return false;
            }
        }

        protected bool DecodePhysOutputOrderCode(byte physOutOrderCode, out PhysOutputType physType, out float physRangeMin, out float physRangeMax)
        {
            physType = PhysOutputType.U;
            // Unknown codes leave both limits at Single.MaxValue and the type at Voltage, yet the
            // method still returns true. Callers spot an unknown code by those limits.
            physRangeMin = Single.MaxValue;
            physRangeMax = Single.MaxValue;

            switch (physOutOrderCode)
            {
                case 0x01: physRangeMin = 0; physRangeMax = 1; break;
                case 0x02: physRangeMin = 0; physRangeMax = 5; break;
                case 0x03: physRangeMin = 0; physRangeMax = 10; break;
                case 0x05: physRangeMin = 0; physRangeMax = 20; physType = PhysOutputType.I; break;
                case 0x06: physRangeMin = 4; physRangeMax = 20; physType = PhysOutputType.I; break;
                default: break;
            }
            return true;
        }

        #endregion (Protected) Helper Methods



        #region (Protected) Serial Port Specific Communication Methods

        /// <summary>
        /// Tells whether a connection was already established or not.
        /// </summary>
        /// <returns>true if still connected; otherwise false.</returns>
        protected override bool isConnected()
        {
            // Still connected only if the port exists and the settings it was opened with match
            // the ones needed now. A change of settings forces initializeCommunication to reopen
            // it.
            return ((null != serPort) && (CurrentComPortSettings.Equals(NeededComPortSettings)));
        }

        /// <summary>
        /// Initializes the communication with the specified device over a serial port.
        /// </summary>
        /// <returns>true if succeeded; otherwise false.</returns>
        protected override bool initializeCommunication()
        {
            if (DiagnosticOutputsLevel > 1)
            {
                DiagnosticMsg("initializeCommunication", "Enter");
            }

            // if already connected, disconnect first
            terminateCommunication();

            try
            {
                lock (__lock_serPort)
                {
                    CurrentComPortSettings = NeededComPortSettings;

                    serPort = new SerialPort(
                        RegisteredPort,
                        CurrentComPortSettings.Baudrate,
                        CurrentComPortSettings.Parity,
                        CurrentComPortSettings.Databits,
                        CurrentComPortSettings.Stopbits);

                    serPort.Handshake = CurrentComPortSettings.Handshake;
                    // A value of 0 keeps the SerialPort default timeout instead of setting a zero
                    // timeout.
                    if (0 != CurrentComPortSettings.TxTimeoutMSec)
                    {
                        serPort.WriteTimeout = CurrentComPortSettings.TxTimeoutMSec;
                    }
                    if (0 != CurrentComPortSettings.RxTimeoutMSec)
                    {
                        serPort.ReadTimeout = CurrentComPortSettings.RxTimeoutMSec;
                    }

                    serPort.DtrEnable = true;
                    serPort.RtsEnable = true;

                    // DTR and RTS are set before the 200 ms pause and before Open, and DTR/RTS may
                    // power the line interface; the pause gives it time to settle.
                    System.Threading.Thread.Sleep(200);

                    serPort.Open();
                    // The 50 ms gap before the first command counts from the opening of the port.
                    timestampLastTx = DateTime.Now;
                }

                if (DiagnosticOutputsLevel > 1)
                {
                    DiagnosticMsg("initializeCommunication", "Leave (success)");
                }

                return true;
            }
            catch (Exception)
            {
                #region In error case, dispose the serial port

                lock (__lock_serPort)
                {
                    if (serPort != null)
                    {
                        try
                        {
                            serPort.Close();
                        }
                        catch (Exception ex2)
                        {
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("initializeCommunication", "Exception @ Close: " + ex2.Message);
                            }
                        }

                        try
                        {
                            serPort.Dispose();
                        }
                        catch (Exception ex3)
                        {
                            if (DiagnosticOutputsLevel > 0)
                            {
                                DiagnosticMsg("initializeCommunication", "Exception @ Dispose: " + ex3.Message);
                            }
                        }
                        serPort = null;
                    }
                }

                #endregion In error case, dispose the serial port

                if (DiagnosticOutputsLevel > 1)
                {
                    DiagnosticMsg("initializeCommunication", "Leave (failed)");
                }
            }

            return false;
        }

        /// <summary>
        /// Terminates the communication with the device which was intialized before over a serial port.
        /// </summary>
        protected override void terminateCommunication()
        {
            lock (__lock_serPort)
            {
                if (false == (serPort != null))
                {
                    return;
                }

                if (DiagnosticOutputsLevel > 1)
                {
                    DiagnosticMsg("terminateCommunication", "Enter");
                }

                try
                {
                    // Finalization of the port and its stream is turned off before Close, so the
                    // finalizer cannot run Close a second time on a torn-down port.
                    GC.SuppressFinalize(serPort.BaseStream);
                    GC.SuppressFinalize(serPort);

                    serPort.Close();
                }
                catch (Exception ex2) 
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("terminateCommunication", "Exception @ Close: " + ex2.Message);
                    }
                }

                try
                {
                    serPort.Dispose();
                }
                catch (Exception ex3)
                {
                    if (DiagnosticOutputsLevel > 0)
                    {
                        DiagnosticMsg("terminateCommunication", "Exception @ Dispose: " + ex3.Message);
                    }
                }
                serPort = null;

                if (DiagnosticOutputsLevel > 1)
                {
                    DiagnosticMsg("terminateCommunication", "Leave (disposed)");
                }
            }
        }

        /// <summary>
        /// Checks whether a result or response tells that the command is not supported by the device.
        /// If so, the command is marked as unsupported at the device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="curCmd">The command which was sent.</param>
        /// <param name="result">The received EE31 result.</param>
        /// <param name="response">The response from the device.</param>
        /// <param name="ignoreInvalidParamsResponse">Whether an 'invalid parameters' response should be ignored or not.</param>
        /// <returns>true if the command was marked as unsupported; otherwise false.</returns>
        public bool CheckForUnsupportedCmdResponse(Device device, byte curCmd, EE31Result result, byte[] response, bool ignoreInvalidParamsResponse = false)
        {
            DeviceEE31 eedevice = device as DeviceEE31;
            if (eedevice == null)
            {
                return false;
            }

            // Invalid comes back from SendCmd when no frame was decoded at all, and that also
            // marks the command as unsupported.
            if (EE31Result.Invalid == result)
            {
                eedevice.SetCmdUnsupported(curCmd, SettingSource.ReportedByDevice);
                return true;
            }

            // 0xFE always marks the command as unsupported. 0xFC does so only when
            // invalid-parameter rejects are not ignored, so callers that send bad parameters on
            // purpose can keep the command.
            if ((EE31Result.NAK == result) && (response.Length >= 1))
            {
                if (0xFE == response[0])
                {
                    eedevice.SetCmdUnsupported(curCmd, SettingSource.ReportedByDevice);
                    return true;
                }
                if (!ignoreInvalidParamsResponse && (0xFC == response[0]))
                {
                    eedevice.SetCmdUnsupported(curCmd, SettingSource.ReportedByDevice);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a command to the bus address 0 without checking the validity of the response packets.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parameters.</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param)
        {
            byte[] response;
            return SendCmd(cmd, param, out response);
        }

        /// <summary>
        /// Sends a command without checking the validity of the response packets.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parapmeters.</param>
        /// <param name="busAddr">The bus address (I2C address 0x00...0xFF).</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param, int busAddr)
        {
            byte[] response;
            return SendCmd(cmd, param, busAddr, out response);
        }

        /// <summary>
        /// Sends a command without checking the validity of the response packets.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parapmeters.</param>
        /// <param name="response">The output response from the device.</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param, out byte[] response)
        {
            return SendCmd(cmd, param, 0, out response);
        }

        /// <summary>
        /// Sends a command without checking the validity of the response packets.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parameters.</param>
        /// <param name="busAddr">The bus address (I2C address 0x00...0xFF).</param>
        /// <param name="response">The output response from the device.</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param, int busAddr, out byte[] response)
        {
            int rxBusAddrDummy;
            return SendCmd(cmd, param, busAddr, out response, out rxBusAddrDummy);
        }

        /// <summary>
        /// Sends a command without checking the validity of the response packets.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parapmeters.</param>
        /// <param name="busAddr">The bus address (I2C address 0x00...0xFF).</param>
        /// <param name="response">The output response from the device.</param>
        /// <param name="rawDataToTx">Raw data to be sent (optional).</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param, int busAddr, out byte[] response, byte[] rawDataToTx)
        {
            int rxBusAddrDummy;
            return SendCmd(cmd, param, busAddr, out response, out rxBusAddrDummy, rawDataToTx);
        }

        /// <summary>
        /// Sends a command without checking the validity of the response packets.
        /// This is what you usually want to use because it gives access to the RxBusAdr
        /// which is required in multi-responses-scenarios (e.g. instrument discovery).
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parapmeters.</param>
        /// <param name="busAddr">The bus address (I2C address 0x00...0xFF).</param>
        /// <param name="response">The output response from the device.</param>
        /// <param name="rxBusAddr">The rewceived bus address which is required for multi-responses.</param>
        /// <param name="rawDataToTx">Raw data to be sent (optional).</param>
        /// <returns>The received EE31 result.</returns>
        public EE31Result SendCmd(byte cmd, byte[] param, int busAddr, out byte[] response, out int rxBusAddr, byte[] rawDataToTx = null)
        {
            // The single-response overloads all end here. Only the first decoded reply is passed
            // on, and Invalid means nothing was decoded.
            response = null;
            rxBusAddr = 0;

            IList<EE31CmdResponseData> responses;
            // CRC is off and only one reply is taken. A timeout still throws from
            // SendCmdMultiResponse, so callers must catch it.
            SendCmdMultiResponse(cmd, param, busAddr, false, false, out responses, rawDataToTx);
            if (responses.Count > 0)
            {
                response = responses[0].Response;
                rxBusAddr = responses[0].RxBusAddr;
                return responses[0].Result;
            }
            else
            {
                return EE31Result.Invalid;
            }
        }

        /// <summary>
        /// Sending Transmitter Discovery Cmd
        /// </summary>
        /// <param name="txBusAddr">The destination bus address to which the Discovery packet should be sent.</param>
        /// <param name="numberOfTimeslices">The number of time slices in which devices are allowed to respond back</param>
        /// <param name="switchToProtocol">The protocol to which the device should be switched.</param>
        private void SendTransmitterDiscoveryPacket(int txBusAddr, byte numberOfTimeslices, byte switchToProtocol, out IList<EE31CmdResponseData> responses)
        {
            // The two discovery ID bytes go low byte first. An ID of 0x1234 is sent as 34 12.
            byte[] param = new byte[]{
                0x00,                       // device replies with own IDENT packet
                0x00,                       // always 0 but unused currently
                0xAC,                       // fixed value
                0xEB,                       // fixed value
                (byte)(CurrentDiscoveryId & 0xFF),      // discovery ID LSB
                (byte)(CurrentDiscoveryId >> 8 & 0xFF), // discovery ID MSB
                numberOfTimeslices, 
                switchToProtocol, 
                0xBE, // fixed value
                0xCA, // fixed value
            };

            // Create EE31 packet: <0 0 82 0B> + EE31 Frame + <20>
            SendCmdMultiResponse(
                0x52,
                param,
                txBusAddr, // response will be an IDENT packet: <DeviceBusAddr 0 C2 0B IdentifiedDataBlock 20>
                true, // IMPORTANT!! Must be use the old EE31 CRC16 mechanism!
                true, // We are expecting multiple responses!
                out responses
                );
        }

        /// <summary>
        /// Sending Transmitter Discovery ACK
        /// </summary>
        private void SendTransmitterDiscoveryACK(Device device)
        {
            if (null == device)
            {
                return;
            }


            byte[] param = new byte[]{
                0x00,                       // always 0 but unused currently
                0x00,                       // always 0 but unused currently
                0xAC,                       // fixed value
                0xEB,                       // fixed value
                (byte)(CurrentDiscoveryId & 0xFF),      // discovery ID LSB
                (byte)(CurrentDiscoveryId >> 8 & 0xFF), // discovery ID MSB
                0xAB, // fixed value
                0xCD, // fixed value
                0xBE, // fixed value
                0xCA, // fixed value
            };

            // Create EE1 packet: <0 0 3F 0B> + EE31 Frame + <20>
            IList<EE31CmdResponseData> responses = null;

            // Change timeout to zero msec used for 'no response necessary'
            uint txTimeoutOld = CmdTimeoutMSec;
            uint autoTriesOld = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 0;
            CmdTimeoutAutoRetries = 0;

            try
            {
                SendCmdMultiResponse(
                    0x3F,
                    param,
                    device.BusAddr,
                    true, // IMPORTANT!! Must be use the old EE31 CRC16 mechanism!
                    false, // We are expecting only a single response, off course we are timing out...
                    out responses
                    );
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("SendTransmitterDiscoveryACK", "Exception: " + ex.Message);
                }
            }
            finally
            {
                // Restore timeouts ...
                CmdTimeoutMSec = txTimeoutOld;
                CmdTimeoutAutoRetries = autoTriesOld;
            }
        }

        /// <summary>
        /// The worker method which actually sends the packet and waits for the response to arrive.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="param">The parameters.</param>
        /// <param name="busAddr">The device bus address (I2C address 0x00...0xFF).</param>
        /// <param name="addCrc16ToParams">Whether a CRC-16 should be used and appended to the parameters.</param>
        /// <param name="multiResponsesExpected">Whether multiple responses can occur or not.</param>
        /// <param name="responses">The parameter for the responses.</param>
        /// <param name="rawDataToTx">Optional raw data to be sent in the same packet after the header.</param>
        public void SendCmdMultiResponse(
            byte cmd, byte[] param, int busAddr,
            bool addCrc16ToParams, bool multiResponsesExpected,
            out IList<EE31CmdResponseData> responses, byte[] rawDataToTx = null
            )
        {
            // One exchange at a time: the frame is built, sent and its replies collected under
            // this lock, so replies from two callers cannot be mixed in one receive buffer.
            lock (__lock_SendCmdMultiResponse)
            {
                responses = new List<EE31CmdResponseData>();

                // Ensure that the connection still exists
                EnsureConnection(RegisteredPort);

                // Start with an empty list which gets filled with bytes
                IList<byte> buffer = new List<byte>();

                // Header
                if (IncludeNetworkAddress || (0 != busAddr))
                {
                    // The address is cast to 16 bits and written in the byte order of
                    // BitConverter, which is little-endian on the usual x86/x64 hosts; values
                    // above 0xFFFF are cut to their low 16 bits.
                    UInt16 addr = (UInt16)busAddr;
                    byte[] addrAsByteArray = BitConverter.GetBytes(addr);
                    if (2 != addrAsByteArray.Length)
                    {
                        throw new ArgumentException("UInt16 must have 2 bytes!");
                    }
                    buffer.Add(addrAsByteArray[0]);
                    buffer.Add(addrAsByteArray[1]);
                }
                buffer.Add(cmd);

                // Add length of the payload packet
                if (null != param)
                {
                    if (true == addCrc16ToParams)
                    {
                        // The length byte counts the parameters plus the two CRC bytes but not the
                        // header or the checksum; with 10 parameter bytes and a CRC it is 12.
                        // Parameter arrays longer than 255 bytes overflow this byte.
                        buffer.Add((byte)(param.Length + 2)); // crc needs 2 bytes
                    }
                    else
                    {
                        buffer.Add((byte)param.Length);
                    }
                }
                else
                {
                    if (true == addCrc16ToParams)
                    {
                        buffer.Add(2); // crc needs 2 bytes
                    }
                    else
                    {
                        buffer.Add(0);
                    }

                }

                // Append data packet
                if (null != param)
                {
                    foreach (byte b in param)
                    {
                        buffer.Add(b);
                    }
                }

                // Calculate CRC and add it to the data packet
                if (true == addCrc16ToParams)
                {
                    // The CRC covers everything built so far (address, command, length and
                    // parameters) and is computed before the checksum byte exists, so the checksum
                    // also sums the CRC bytes.
                    UInt16 crc16 = CalcCRC16.GetCRC16(buffer.ToArray(), buffer.Count);

                    byte[] crcAsByteArray = BitConverter.GetBytes(crc16);
                    if (2 != crcAsByteArray.Length)
                    {
                        throw new ArgumentException("UInt16 must have 2 bytes!");
                    }

                    buffer.Add(crcAsByteArray[0]);
                    buffer.Add(crcAsByteArray[1]);
                }

                // And calculate the checksom byte
                byte checksum = 0;
                // The checksum is the byte sum modulo 256 of every frame byte before it; for bytes
                // 01 00 64 00 it is 0x65. The decoder checks replies the same way.
                foreach (byte b in buffer)
                {
                    checksum += b;
                }

                // Write the checksum byte
                buffer.Add(checksum);

                lock (__lock_serPort)
                {
                    // If the port is missing the method returns with an empty list and no
                    // exception; SendCmd then reports Invalid.
                    if (null == serPort)
                    {
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendCmdMultiResponse", "FATAL: serPort is null!!!");
                        }
                        return;
                    }

                    // Configure the timeouts
                    uint autoTriesLeft = CmdTimeoutAutoRetries;

                    #region Open-Ended do-while loop which is only left by timeout or success

                    do
                    {
                        #region Ensure miminum silent time between two tx commands!

                        // Look for the number of milliseconds since the last tx action.
                        // If the passed time is too small, a timeout exception 
                        // will be thrown soon due to line noise.

                        while (true)
                        {
                            DateTime now = DateTime.Now;
                            if (now.Subtract(timestampLastTx).TotalMilliseconds >= 50)
                            {
                                break;
                            }
                            else
                            {
                                if (DiagnosticOutputsLevel > 1)
                                {
                                    DiagnosticMsg("SendCmdMultiResponse", "Forcing silence before sending cmd...");
                                }
                                Thread.Sleep(20);
                            }
                        }

                        #endregion


                        // Write the packet over the serial port
                        serPort.Write(buffer.ToArray(), 0, buffer.Count);

                        // Also sent raw data when defined
                        if (rawDataToTx != null && rawDataToTx.Length > 0)
                        {
                            serPort.Write(rawDataToTx, 0, rawDataToTx.Length);
                        }

                        // Wait for the transmit buffer to empty because serialport.Write() returns earlier.

                        DateTime timeout = DateTime.Now
                            .AddMilliseconds(1000);
                        while ((DateTime.Now <= timeout)
                            && (serPort != null)
                            && (serPort.BytesToWrite > 0))
                        {
                            Thread.Sleep(5);
                        }
                        timestampLastTx = DateTime.Now;

                        // Log the tx data
                        if (DiagnosticOutputsLevel > 2)
                        {
                            string debugBufferOut = "";
                            foreach (byte b in buffer)
                            {
                                debugBufferOut += string.Format("{0:X2} ", b);
                            }
                            DiagnosticMsg("SendCmdMultiResponse", "Cmd " + string.Format("{0:X2}", cmd) + " frame sent: " + debugBufferOut);
                        }

                        #region Wait for RX response

                        // Wait for the response
                        Queue<byte> inFifo = new Queue<byte>();

                        // With CmdTimeoutMSec = 0 this loop runs at most once, so almost nothing
                        // is read. The timeout check below then returns without an exception,
                        // which is how "no response expected" works.
                        timeout = DateTime.Now.AddMilliseconds(CmdTimeoutMSec);
                        while (DateTime.Now <= timeout)
                        {
                            try
                            {
                                if ((null != serPort) && (serPort.BytesToRead > 0))
                                {
                                    byte inByte = (byte)serPort.ReadByte();
                                    inFifo.Enqueue(inByte);

                                    // Log every received byte
                                    if (DiagnosticOutputsLevel > 7)
                                    {
                                        string debugFifoBytes = "";
                                        foreach (byte b in inFifo)
                                        {
                                            debugFifoBytes += string.Format("{0:X2} ", b);
                                        }
                                        DiagnosticMsg("SendCmdMultiResponse", "RxByte: " + string.Format("{0:X2}", inByte) + " => " + debugFifoBytes);
                                    }

                                    // Test for every received byte if a response is valid
                                    byte[] response;
                                    int rxBusAddr;
                                    byte[] foundFrame;
                                    // The whole collected buffer is decoded again after every
                                    // byte, so a frame is seen as soon as its last byte arrives.
                                    // Bytes in front of it are skipped by the decoder.
                                    EE31Result result = TryDecodeEE31Frame(inFifo.ToArray(), cmd, out response, out rxBusAddr, out foundFrame);
                                    if (EE31Result.Invalid != result)
                                    {
                                        EE31CmdResponseData curResponseData = new EE31CmdResponseData()
                                        {
                                            Result = result,
                                            Response = response,
                                            RxBusAddr = rxBusAddr,
                                            FoundFrame = foundFrame
                                        };
                                        responses.Add(curResponseData);
                                        // The FIFO is cleared after each decoded frame, so in
                                        // multi-response mode the next device's reply is decoded
                                        // from a fresh buffer.
                                        inFifo.Clear();
                                        if (false == multiResponsesExpected)
                                        {
                                            if (DiagnosticOutputsLevel > 1)
                                            {
                                                DiagnosticMsg("SendCmdMultiResponse", "TryDecodeEE31Frame was successful, finished!");
                                            }
                                            return;
                                        }
                                        else
                                        {
                                            if (DiagnosticOutputsLevel > 1)
                                            {
                                                DiagnosticMsg("SendCmdMultiResponse", "TryDecodeEE31Frame was successful, waiting for more frames...");
                                            }
                                        }
                                    }

                                    // Continue with while loop
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("SendCmdMultiResponse", "Exception: " + ex.Message);
                                }
                            }

                            // Don't stress the CPU to much
                            Thread.Sleep(5);
                        }

                        #endregion RX response

                        // With multiple responses expected, the loop always runs the full receive
                        // window; no retry happens once any reply has been collected.
                        if ((responses.Count > 0) // can be a valid result with multiple responses. In single response mode we will not reach this line.
                            || (0 == autoTriesLeft)) // max. retries are reached
                        {
                            // We will never return if multiResponsesExpected == true.
                            // Only timeout or found response.
                            break;
                        }

                        autoTriesLeft--;
                    }
                    while (true); // open-ended loop which is only left by timeout or success

                    #endregion Open-Ended loop which is only left by timeout or success


                    // Device did not respond? Throw timeout exception!
                    if (0 == responses.Count)
                    {
                        // Zero replies after all tries raise TimeoutException unless the timeout
                        // is 0. Callers that expect no answer set it to 0 beforehand.
                        if (0 == CmdTimeoutMSec)
                        {
                            // User expects no response
                            if (DiagnosticOutputsLevel > 1)
                            {
                                DiagnosticMsg("SendCmdMultiResponse", "No responses expected, leaving immediately...");
                            }
                            return;
                        }
                        else
                        {
                            // User expects a response but he won't receive one...
                            if (DiagnosticOutputsLevel > 1)
                            {
                                DiagnosticMsg("SendCmdMultiResponse", string.Format("No responses for cmd 0x{0:X2} received, throwing TimeoutException!", cmd));
                            }
                            throw new System.TimeoutException(string.Format("EE31 protocol timeout: No response for cmd 0x{0:X2} received!", cmd));
                        }
                    }
                    else
                    {
                        // Response(s) received.
                        if (DiagnosticOutputsLevel > 1)
                        {
                            DiagnosticMsg("SendCmdMultiResponse", string.Format("{1} responses for cmd 0x{0:X2} successfully received.", cmd, responses.Count));
                        }
                    }

                } // lock (serPort)

            } // lock (__lock_SendCmdMultiResponse)
        }

        /// <summary>
        /// Tries to decode EE31 repsonses.
        /// </summary>
        /// <param name="buffer">The incoming bytes which need to be parsed.</param>
        /// <param name="cmd">The original command which was sent with SendCmd(...).</param>
        /// <param name="response">The response.</param>
        /// <param name="rxBusAddr">The received bus address.</param>
        /// <param name="foundFrame">The raw data which was found.</param>
        /// <returns></returns>
        private EE31Result TryDecodeEE31Frame(byte[] buffer, byte cmd, out byte[] response, out int rxBusAddr, out byte[] foundFrame)
        {
            response = null;
            rxBusAddr = 0;
            foundFrame = null;

            int decodeIdx = 0;

            int readIdx;
            byte responseLength;
            byte typeOfResponse;
            // The loop only ends by returning Invalid when too few bytes remain, or by break on a
            // full valid frame. Every failed test moves the start by one byte, so a bad start byte
            // cannot stall the search.
            while (true) // Endless loop is allowed because of "if (Exception) throw;" and because of "break;" with valid data.
            {
                // A minimal reply is address (when used), command, length, type and checksum: 6
                // bytes with the address, 4 without.
                if ((IncludeNetworkAddress && buffer.Length - decodeIdx < 6) ||
                    (!IncludeNetworkAddress && buffer.Length - decodeIdx < 4))
                {
                    return EE31Result.Invalid;
                }

                // Start decoding at the current index
                readIdx = decodeIdx;

                if (IncludeNetworkAddress)
                {
                    // The reply address is read with the same ByteConverter flag used elsewhere
                    // for 16-bit values; it is taken from the candidate start before the command
                    // byte is checked.
                    rxBusAddr = ByteConverter.ToUInt16(buffer, readIdx, false);
                    readIdx += 2;
                }


                // Command found?
                if (cmd != buffer[readIdx])
                {
                    decodeIdx++;
                    continue;
                }
                readIdx++;


                // Data length valid? (1..128)
                responseLength = buffer[readIdx];
                // The length must be 1..128. It counts the type byte and the payload but not the
                // checksum, so an ACK with 3 payload bytes has length 4.
                if ((0 == responseLength) || (responseLength > 128))
                {
                    decodeIdx++;
                    continue;
                }
                readIdx++;

                // The frame must fit completely in the buffer, including the checksum at the end;
                // until it does, this start is skipped and the next received byte triggers a new
                // attempt.
                if (readIdx + responseLength + 1 > buffer.Length)
                {
                    decodeIdx++;
                    continue;
                }


                // Type response valid?
                typeOfResponse = buffer[readIdx];
                // Only 0x06 (ACK) and 0x15 (NAK) are accepted as response types; any other value
                // means this position is not the start of a frame.
                if ((byte)EE31Result.ACK != typeOfResponse &&
                    (byte)EE31Result.NAK != typeOfResponse)
                {
                    decodeIdx++;
                    continue;
                }
                readIdx++;


                // Check sum correct?
                byte checksum = 0x00;
                // After the type byte, readIdx + responseLength - 1 is the checksum
                // position. The sum runs from the frame start, including any address, up to the
                // byte just before it.
                for (int i = decodeIdx; i < (readIdx + responseLength - 1); i++)
                {
                    checksum += buffer[i];
                }

                if (buffer[readIdx + responseLength - 1] != checksum)
                {
                    decodeIdx++;
                    continue;
                }


                // Found!
                break;

            } // while (true)


            // Different responses need to be returned differently ...
            if ((byte)EE31Result.ACK == typeOfResponse)
            {
                // For an ACK the payload is everything between the type byte and the checksum.
                // Example: length 4 gives a 3-byte response.
                response = new byte[responseLength - 1];
                Array.Copy(buffer, readIdx, response, 0, response.Count());

                // foundFrame runs from the frame start up to the checksum position, so the
                // checksum byte itself is not included.
                foundFrame = new byte[readIdx + responseLength - decodeIdx];
                Array.Copy(buffer, decodeIdx, foundFrame, 0, foundFrame.Count());

                return EE31Result.ACK;
            }
            else
            {
                // For a NAK only the first byte after the type is returned. Its value is the
                // reject code, and CheckForUnsupportedCmdResponse reads 0xFE and 0xFC from it.
                response = new byte[] { buffer[readIdx] };
                return EE31Result.NAK;
            }
        }

        #endregion (Protected) Serial Port Specific Communication Methods



        #region Private Methods

        private string ReadSerialNumber(DeviceEE31 devEE31, bool fromFactory = false)
        {
            // Ensure that the connection still exists
            EnsureConnection(devEE31.Port);

            byte curCmd = 0x61;
            byte[] param = null;
            if (fromFactory)
            {
                param = new byte[] { 0x80 };
            }
            byte[] response;
            // param 0x80 selects the factory serial number, and a null param reads the current
            // one. A reply that is not an ACK, including a missing reply, throws.
            if (EE31Result.ACK != SendCmd(curCmd, param, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", curCmd, response);
            }

            // zero padded?
            return StringHelper.ExtractStringContent(response);
        }

        private void WriteSerialNumber(DeviceEE31 devEE31, bool fromFactory, byte[] newSerial)
        {
            // Ensure that the connection still exists
            EnsureConnection(devEE31.Port);

            byte[] param16Bytes = new byte[16];
            // The serial is cut or zero-padded to exactly 16 bytes. Example: "ABC" is sent as 41
            // 42 43 followed by 13 zero bytes.
            Array.Copy(newSerial, param16Bytes, Math.Min(16, newSerial.Length));

            byte curCmd = 0x00;
            byte[] param = null;
            if (fromFactory)
            {
                curCmd = 0x60;
                param = param16Bytes;
            }
            else
            {
                curCmd = 0xF0;
                // The non-factory path sends 0xF0 with the three leading bytes 00 00 60 in front
                // of the 16 serial bytes, 19 bytes in all.
                param = new byte[3 + param16Bytes.Length];
                param[0] = 0x00; // write succesful or not? 0 is successful
                param[1] = 0x00; // write succesful or not? 0 is successful
                param[2] = 0x60;  // write back serial number
                Array.Copy(param16Bytes, 0, param, 3, param16Bytes.Length);
            }

            byte[] response;
            if (EE31Result.ACK != SendCmd(curCmd, param, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", curCmd, response);
            }
        }

        private bool ReadFirmwareVersion(DeviceEE31 devEE31)
        {
            // Ensure that the connection still exists
            EnsureConnection(devEE31.Port);

            byte curCmd = 0x64;
            byte[] response;
            if (EE31Result.ACK != SendCmd(curCmd, null, devEE31.BusAddr, out response))
            {
                throw new CommProtException(this, "exception.NAK.received", curCmd, response);
            }

            // Only 2- or 3-byte replies are accepted: major and minor, plus an optional patch.
            if ((2 != response.Length) && (3 != response.Length))
            {
                throw new CommProtException(this, "exception.invalid.data.received", curCmd, response);
            }

            UInt32 Major = response[0];
            UInt32 Minor = response[1];
            UInt32 Patch = 0;
            if (response.Length >= 3)
            {
                Patch = response[2];
            }

            devEE31.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded(Major, Minor, Patch);

            // The 'official' way to find the version ...
            if (0 != Patch)
                devEE31.FirmwareVersion = String.Format("{0,2}.{1,2:00} Rev. {2,2}", response[0], response[1], response[2]);
            else
                devEE31.FirmwareVersion = String.Format("{0,2}.{1,2:00}", response[0], response[1]);


            // ... and the 'unofficial' way of determining the hardware code
            curCmd = 0x37; // Error/Alarm/Status
            uint defaultTxTimeoutOld = CmdTimeoutMSec;
            uint defaultAutoRetriesOld = CmdTimeoutAutoRetries;
            // A short timeout with one retry keeps the optional HW-code read from stalling on
            // devices that do not answer 0x37. A failure only logs, and the method still returns
            // true.
            CmdTimeoutMSec = 500;
            CmdTimeoutAutoRetries = 1;

            try
            {
                if ((EE31Result.ACK == SendCmd(curCmd, null, devEE31.BusAddr, out response)) && (null != response) && response.Count() >= 2)
                {
                    UInt16 devHWCode = ByteConverter.ToUInt16(response, 0, false);

                    devEE31.HWCode = devHWCode.ToString();
                }
            }
            catch (Exception ex)
            {
                if (DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("ReadFirmwareVersion", "Exception: " + ex.Message);
                }
            }
            finally
            {
                CmdTimeoutMSec = defaultTxTimeoutOld;
                CmdTimeoutAutoRetries = defaultAutoRetriesOld;
            }

            return true;
        }

        protected virtual bool ReadSettingSIUS(Device device)
        {
            // Ensure that the connection still exists
            EnsureConnection(device.Port);
            // The extra 50 ms wait happens before the first request, on top of the normal gap
            // between commands.
            Thread.Sleep(50);

            byte curCmd = 0x6A;
            byte[] response;
            try
            {
                if (EE31Result.ACK != SendCmd(curCmd, null, device.BusAddr, out response))
                {
                    // Luckyly some electricity counters do not 
                    // support reading mmmm...
                    device.SIUS = SIUSUnit.Undefined;
                    return true;
                }
            }
            catch (System.TimeoutException tex)
            {
                if (DiagnosticOutputsLevel > 0)
                {
                    DiagnosticMsg("ReadSettingSIUS", "Exception: " + tex.Message);
                }

                // A timeout gets one more try by hand. A second timeout is not caught and goes to
                // the caller.
                if (EE31Result.ACK != SendCmd(curCmd, null, device.BusAddr, out response))
                {
                    // Luckyly some electricity counters do not 
                    // support reading mmmm...
                    device.SIUS = SIUSUnit.Undefined;
                    return true;
                }
            }

            if (response.Length < 1)
            {
                throw new CommProtException(this, "exception.invalid.data.received", curCmd, response);
            }

            switch (response[0])
            {
                // 0 means SI and 1 means US; any other value, like a reply without ACK, is
                // stored as Undefined.
                case 0: device.SIUS = SIUSUnit.SI; break;
                case 1: device.SIUS = SIUSUnit.US; break;
                default: device.SIUS = SIUSUnit.Undefined; break;
            }

            return true;
        }

        protected virtual bool WriteSettingSIUS(Device device, SIUSUnit siusUnit)
        {
            // Ensure that the connection still exists
            EnsureConnection(device.Port);

            byte curCmd = 0x53;
            byte[] response = null;
            byte[] param = new byte[1]
            {
                Equals(SIUSUnit.SI, siusUnit)? (byte)0x00 : (byte)0x01
            };

            if (EE31Result.ACK != SendCmd(curCmd, param, device.BusAddr, out response))
            {
                return false;
            }

            device.SIUS = siusUnit;
            return true;
        }

        #endregion Private Methods

    }
}
