/*
 * Implements the EE31 protocol's auto adjustment, measurement intervals, backup and restore of
 * customer calibration, multi-point calibration and display settings. Each operation builds a byte
 * request, sends it through SendCmd to the device's bus address, and reads the result flag and
 * response bytes. Exceptions from SendCmd are logged through DiagnosticMsg when
 * DiagnosticOutputsLevel is above 0; most operations rethrow them, while the display setting code
 * logs them and then throws a NAK exception. Multi-point calibration runs in this order: Init
 * stores a Full backup, SetPoint is called once per point and records LastCompletedPoint, and
 * Finalize uses both to decide whether to write the backup back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        #region Auto Adjustment

        /// <summary>
        /// Queries the adjustment state with command 0x89 and sub-byte 0x00, and reports true when
        /// the first response byte is nonzero.
        /// </summary>
        protected override bool isAutoAdjusting( Device device, MVClass mvClass )
        {
            // The connection is ensured before SendCmd is called, because the request goes out
            // over device.Port.
            EnsureConnection(device.Port);

            byte cmd = 0x89;
            byte[] response;
            byte[] data = null;
            // Starts as Invalid; because the catch block rethrows, resultFlag is only read after
            // SendCmd has assigned it.
            EE31Result resultFlag = EE31Result.Invalid;

            try
            {
                data = new byte[1];
                data[0] = 0x00; // get state

                resultFlag = this.SendCmd(cmd, data, device.BusAddr, out response);
            }
            catch (Exception ex)
            {
                if ((this.DiagnosticOutputsLevel > 0))
                {
                    this.DiagnosticMsg("isAutoAdjusting", ("Exception: " + ex.Message));
                }
                // The exception is always rethrown; only the logging depends on the diagnostic
                // level.
                throw;
            }

            if ((EE31Result.ACK == resultFlag))
            {
                // An ACK with no payload byte is a protocol error and throws, instead of being
                // read as "not adjusting".
                if ((response.Length < 1))
                {
                    throw new CommProtException(this, ("exception.invalid.data.received"), cmd, response);
                }
                else if ((0 == response[0]))
                {
                    // A response of {0x00} gives false; {0x01} or any other nonzero first byte
                    // gives true.
                    return false;
                }
                return true;
            }

            // A NAK or any other non-ACK result also gives false, so the caller cannot tell an
            // idle device from a refused query.
            return false;
        }

        /// <summary>
        /// Uses the same command 0x89 as isAutoAdjusting, with sub-byte 0x01; returns true only for
        /// an ACK whose first response byte is nonzero.
        /// </summary>
        protected override bool startAutoAdjustment( Device device, MVClass mvClass )
        {
            EnsureConnection(device.Port);

            byte cmd = 0x89;
            byte[] response;
            byte[] data = null;
            EE31Result resultFlag = EE31Result.Invalid;

            try
            {
                data = new byte[1];
                data[0] = 0x01; // initialize auto adjustment

                resultFlag = this.SendCmd(cmd, data, device.BusAddr, out response);
            }
            catch (Exception ex)
            {
                if ((this.DiagnosticOutputsLevel > 0))
                {
                    this.DiagnosticMsg("startAutoAdjustment", ("Exception: " + ex.Message));
                }
                throw;
            }

            if ((EE31Result.ACK == resultFlag))
            {
                if ((response.Length < 1))
                {
                    throw new CommProtException(this, ("exception.invalid.data.received"), cmd, response);
                }
                else if ((0 == response[0]))
                {
                    // A zero first byte is reported as false, the same value a non-ACK result
                    // produces.
                    return false;
                }
                return true;
            }

            return false;
        }

        #endregion Auto Adjustment

        #region Measurement intervals

        /// <summary>
        /// Works only from the descriptors returned by GetMeasurementIntervalsData and sends
        /// nothing to the device. It returns null when no descriptor matches mvClass or when the
        /// descriptor has no range.
        /// </summary>
        protected override MinMax<double> getMeasurementIntervalRange( Device device, MVClass mvClass )
        {
            IList<MeasurementIntervalData> availMeasIntvs;
            GetMeasurementIntervalsData(device, out availMeasIntvs);

            // The null-conditional operator lets a null descriptor list fall through to the final
            // return null.
            var intvData = availMeasIntvs?.FirstOrDefault(e => e.MVClass.Equals(mvClass));
            if (null != intvData)
            {
                // Both bounds equal to 0.0 mean no range is defined; a range such as 0.0 to 10.0
                // is still returned.
                if ((0.0 == intvData.MinValue) && (0.0 == intvData.MaxValue))
                {
                    return null;
                }

                return new MinMax<double>(intvData.MinValue, intvData.MaxValue);
            }
            return null;
        }

        /// <summary>
        /// For each EE31 descriptor, reads the stored value at EE31Index with command 0xD6, decodes
        /// it by DataType and scales it by FromEE31Factor. Entries that fail any check are left out
        /// without an exception.
        /// </summary>
        protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals( Device device )
        {
            IList<KeyValuePair<MVClass, double>> retVal = new List<KeyValuePair<MVClass, double>>();

            IList<MeasurementIntervalData> availMeasIntvs;
            GetMeasurementIntervalsData(device, out availMeasIntvs);

            // no available measurement intervals?
            if ((null == availMeasIntvs) || (0 == availMeasIntvs.Count))
            {
                // With no descriptors, an empty list is returned rather than null, and the port is
                // never touched.
                return retVal;
            }

            this.EnsureConnection(device.Port);

            foreach (MeasurementIntervalData measIntvData in availMeasIntvs)
            {
                // Descriptors whose MVClass has the byte value 0 are skipped.
                if (0x00 == (byte)measIntvData.MVClass)
                {
                    continue;
                }

                // Only EE31 descriptors carry the index, data type and factor that the request
                // needs.
                if (!(measIntvData is EE31MeasurementIntervalData))
                {
                    continue;
                }

                EE31MeasurementIntervalData ee31MeasIntvData = measIntvData as EE31MeasurementIntervalData;

                double? measIntv = null;
                EE31Result resultFlag;
                byte[] response;
                byte[] request = null;
                byte cmd = 0xD6;    // EEDataRead (eprom)
                try
                {
                    request = new byte[2];
                    // Request layout: [flags, index]. A flags value of 0x00 reads; the write in
                    // setMeasurementIntervals sends 0x01 in the same position.
                    request[0] = 0x00;  // single transfer, selFlash = 0 for EEPROM
                    request[1] = (byte)ee31MeasIntvData.EE31Index;  // index number

                    resultFlag = this.SendCmd(cmd, request, device.BusAddr, out response);
                }
                catch (Exception ex)
                {
                    if ((0 < this.DiagnosticOutputsLevel))
                    {
                        this.DiagnosticMsg("getMeasurementIntervals", ("Exception: " + ex.Message));
                    }
                    throw;
                }

                if ((EE31Result.ACK == resultFlag))
                {
                    // The response must hold at least a status byte, a second byte that is not
                    // examined here, and the data type byte; the value itself is decoded from
                    // offset 3.
                    if ((3 > response.Length))
                    {
                        throw new CommProtException(this, ("exception.invalid.data.received"), cmd, response);
                    }
                    else if ((0x00 != response[0]) || (ee31MeasIntvData.DataType != response[2]))
                    {
                        continue;
                    }

                    double value;
                    // If ByteArray2CodedDataType returns false, measIntv stays null and the entry
                    // is omitted.
                    if (ByteArray2CodedDataType(ee31MeasIntvData.DataType, response, 3, out value))
                    {
                        measIntv = value;
                    }
                }

                if (measIntv.HasValue)
                {
                    // Scaling to caller units: a stored value of 600 with FromEE31Factor 0.1 gives
                    // 60.0. setMeasurementIntervals divides by the same factor, so a write
                    // followed by a read returns the same value.
                    measIntv = measIntv * ee31MeasIntvData.FromEE31Factor;

                    // The key comes from the descriptor, so two descriptors of the same class
                    // produce two entries.
                    retVal.Add(new KeyValuePair<MVClass, double>(measIntvData.MVClass, (double)measIntv));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes each requested interval to the first descriptor that matches its class, using
        /// command 0xD6 with the write flag. Returns false when no descriptors exist or when any
        /// write is not ACKed. Requested classes with no descriptor are skipped and do not affect
        /// the result.
        /// </summary>
        protected override bool setMeasurementIntervals( Device device, IList<KeyValuePair<MVClass, double>> measIntv )
        {
            IList<MeasurementIntervalData> availMeasIntvs;
            GetMeasurementIntervalsData(device, out availMeasIntvs);

            // no available measurement intervals?
            if ((null == availMeasIntvs) || (0 == availMeasIntvs.Count))
            {
                return false;
            }

            this.EnsureConnection(device.Port);

            bool retVal = true;
            foreach (KeyValuePair<MVClass, double> kvp in measIntv)
            {
                // Only the first descriptor for a class is written, even if more exist.
                var measIntvData = availMeasIntvs.FirstOrDefault(e => e.MVClass.Equals(kvp.Key));
                if (null != measIntvData)
                {
                    if (!(measIntvData is EE31MeasurementIntervalData))
                    {
                        continue;
                    }

                    EE31MeasurementIntervalData ee31MeasIntvData = measIntvData as EE31MeasurementIntervalData;

                    double value = kvp.Value;
                    // This is the inverse of the read scaling: 60.0 / 0.1 = 600 in device units.
                    value = value / ee31MeasIntvData.FromEE31Factor;

                    // The 16-bit types 0x04 and 0x05 use 2 value bytes; every other type uses 4.
                    byte dataLength = 4;
                    if (0x04 == ee31MeasIntvData.DataType || 0x05 == ee31MeasIntvData.DataType)
                    {
                        dataLength = 2;
                    }

                    EE31Result resultFlag;
                    byte[] response;
                    byte[] request = null;
                    byte cmd = 0xD6;    // EEDataWrite
                    try
                    {
                        // Request layout: [flags, index, data type, value bytes]. BitConverter
                        // fills the value bytes in the machine's byte order.
                        request = new byte[3 + dataLength];
                        request[0] = 0x01;  // single transfer + request
                        request[1] = (byte)ee31MeasIntvData.EE31Index;  // index number
                        request[2] = (byte)ee31MeasIntvData.DataType;
                        // A DataType outside 0x01 to 0x05 matches no case, so the 4 value bytes
                        // stay zero.
                        switch (ee31MeasIntvData.DataType)
                        {
                            case 0x01: // float
                                {
                                    var arr = BitConverter.GetBytes((float)value);
                                    Array.Copy(arr, 0, request, 3, 4);
                                }
                                break;
                            case 0x02: // 32 bit signed
                                {
                                    // Adding 0.5 before the truncating cast rounds to nearest for
                                    // positive values: 599.6 + 0.5 = 600.1 gives 600. For negative
                                    // values the cast truncates toward zero, so -2.7 + 0.5 = -2.2
                                    // gives -2.
                                    var arr = BitConverter.GetBytes((Int32)(value + 0.5));
                                    Array.Copy(arr, 0, request, 3, 4); 
                                }
                                break;
                            case 0x03: // 32 bit unsigned
                                {
                                    var arr = BitConverter.GetBytes((UInt32)(value + 0.5));
                                    Array.Copy(arr, 0, request, 3, 4); 
                                }
                                break;
                            case 0x04: // 16 bit signed
                                {
                                    var arr = BitConverter.GetBytes((Int16)(value + 0.5));
                                    Array.Copy(arr, 0, request, 3, 2);
                                }
                                break;
                            case 0x05: // 16 bit unsigned
                                {
                                    var arr = BitConverter.GetBytes((UInt16)(value + 0.5));
                                    Array.Copy(arr, 0, request, 3, 2); 
                                }
                                break;
                        }

                        resultFlag = this.SendCmd(cmd, request, device.BusAddr, out response);
                    }
                    catch (Exception ex)
                    {
                        if ((this.DiagnosticOutputsLevel > 0))
                        {
                            this.DiagnosticMsg("setMeasurementIntervals", ("Exception: " + ex.Message));
                        }
                        throw;
                    }

                    // A failed write only clears retVal; the loop continues with the remaining
                    // pairs, and the response bytes are not examined.
                    if ((EE31Result.ACK != resultFlag))
                    {
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        #endregion Measurement intervals

        #region Backup/ Restore

        /// <summary>
        /// In CustomerCalibrations or Full mode, reads customer calibration data for five fixed
        /// classes. Classes that return null are left out of the dictionary. In any other mode the
        /// result is returned without CalDatas being assigned here.
        /// </summary>
        protected override BackupRestoreData backup( Device device, BackupRestoreMode mode )
        {
            BackupRestoreData retVal = new BackupRestoreData(device);

            if ((BackupRestoreMode.CustomerCalibrations == mode) || (BackupRestoreMode.Full == mode))
            {
                IDictionary<MVClass, CalData> measCalData = new Dictionary<MVClass, CalData>();
                var measCalClasses = new MVClass[]{ MVClass.Pressure, MVClass.Temperature, MVClass.Humidity, MVClass.FlowMeasurand, MVClass.VolumeMeasurand };
                foreach (MVClass mvCl in measCalClasses)
                {
                    // There is no try block here, so an exception from readCustomerCalData00 ends
                    // the whole backup.
                    CalData cal = this.readCustomerCalData00(device, mvCl);
                    if (null != cal)
                    {
                        measCalData.Add(mvCl, cal);
                    }
                }
                retVal.CalDatas = measCalData;
            }

            return retVal;
        }

        /// <summary>
        /// Writes each stored calibration back in the dictionary's enumeration order, for the same
        /// two modes that backup handles. In those modes data.CalDatas must be non-null.
        /// </summary>
        protected override void restore( Device device, BackupRestoreData data, BackupRestoreMode mode )
        {
            if ((BackupRestoreMode.CustomerCalibrations == mode) || (BackupRestoreMode.Full == mode))
            {
                foreach (KeyValuePair<MVClass,CalData> kvp in data.CalDatas)
                {
                    MVClass mvClass = kvp.Key;
                    CalData calData = kvp.Value;
                    this.writeCustomerCalData(device, mvClass, calData);
                }
            }
        }

        #endregion Backup/ Restore

        #region Multi-Point Calibration

        /// <summary>
        /// Creates the EE31 calibration state and stores a Full backup in it, so that Finalize can
        /// write the earlier calibration back if the run stops part-way.
        /// </summary>
        protected override MultiPtCalData multiPointCalibrationInit( Device device, MVClass mvClass, int calibrationType, int numberOfPoints )
        {
            MultiPtCalData retVal = new MultiPtCalDataEE31(device, mvClass, calibrationType, numberOfPoints);

            if (null!=retVal)
            {
                // store actual device settings/ setup
                try
                {
                    // A backup failure is logged and swallowed. BackupData is then not assigned
                    // here, and Finalize only restores when BackupData is non-null.
                    retVal.BackupData = this.backup(device, BackupRestoreMode.Full);
                }
                catch (Exception ex)
                {
                    if (0 < this.DiagnosticOutputsLevel)
                    {
                        this.DiagnosticMsg("multiPointCalibrationInit", "Exception: " + ex.Message);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Handles one calibration point on one of two paths. If the device lists customer
        /// adjustment set data, the reference value and the current date are sent directly with
        /// that entry's command, and only calibration type 0 is allowed. Otherwise the new offset
        /// and gain are computed here from the previous calibration and written back.
        /// </summary>
        protected override void multiPointCalibrationSetPoint( MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured )
        {
            DeviceEE31 deviceEE31 = (DeviceEE31)(mpcd.Device);
            MultiPtCalDataEE31 mpcdEE31 = (MultiPtCalDataEE31)mpcd;

            IList<CustomerAdjustmentSetData> customAdjSetData;
            // Whether this list is non-empty decides which of the two paths is taken.
            GetCustomerAdjustmentSetData(deviceEE31, out customAdjSetData);

            if ((null != customAdjSetData) && (0 < customAdjSetData.Count))
            {
                // The calibration type is checked before the class lookup, so any type other than
                // 0 throws on this path even when no entry matches the class.
                if (mpcd.CalibrationType != 0)
                {
                    throw new ArgumentException("Unsupported type of calibration!");
                }

                var customerAdjSetData = customAdjSetData.FirstOrDefault(x => x.MVClass == mpcd.MVClass);
                // When no entry matches the class, nothing is sent, but the point is still
                // recorded as completed.
                if (null != customerAdjSetData)
                {
                    byte[] request = null;
                    byte[] response;
                    EE31Result resultFlag = EE31Result.Invalid;
                    try
                    {
                        // The reference is converted to the unit code that matches the device's US
                        // or SI setting before it is encoded.
                        MVCode reqMVCode = (SIUSUnit.US == deviceEE31.SIUS) ? customerAdjSetData.MVCodeUS : customerAdjSetData.MVCode;
                        reference.EnsureMVCode(reqMVCode);

                        DateTime currDateTime = DateTime.Now;
                        // Request layout: a 4-byte float at offsets 0 to 3, then the day, the
                        // month and the year minus 2000.
                        request = new byte[7];
                        Float2ByteArray((float)reference.Value, request, 0);
                        request[4] = (byte)currDateTime.Day;
                        request[5] = (byte)currDateTime.Month;
                        request[6] = (byte)(currDateTime.Year - 2000);

                        resultFlag = this.SendCmd(customerAdjSetData.Cmd, request, deviceEE31.BusAddr, out response);
                    }
                    catch (Exception ex)
                    {
                        if ((this.DiagnosticOutputsLevel > 0))
                        {
                            this.DiagnosticMsg("multiPointCalibrationSetPoint", ("Exception: " + ex.Message));
                        }
                        throw;
                    }

                    // Only a NAK with at least one response byte throws. A first byte of 0xFC
                    // raises the out-of-range exception; any other byte raises the generic NAK
                    // exception. Every other result falls through and the point is marked
                    // completed.
                    if ((EE31Result.NAK == resultFlag) && (1 <= response.Length))
                    {
                        if (0xFC == response[0])
                        {
                            throw new CommProtException(this, ("exception.customer.adjustment.values.out.of.range"));
                        }
                        else
                        {
                            throw new CommProtException(this, ("exception.NAK.received"), customerAdjSetData.Cmd, response);
                        }
                    }
                }
                mpcd.LastCompletedPoint = pointNumber;
                return;
            }

            // On the computed path, each supported class is mapped to a fixed internal code. That
            // code is then used for the measurement, the channel index and the calibration data
            // below.
            switch (mpcd.MVClass)
            {
                case MVClass.Pressure:
                    mpcd.codeInternal = MVCode.PressurePaAbs;
                    break;
                case MVClass.Temperature:
                    mpcd.codeInternal = MVCode.TEMP__DEG_C;
                    break;
                case MVClass.Humidity:
                    mpcd.codeInternal = MVCode.RH__PCT;
                    break;
                case MVClass.FlowMeasurand:
                    mpcd.codeInternal = MVCode.FlowMeterCubicMeterPerSecond;
                    break;
                case MVClass.VolumeMeasurand:
                    mpcd.codeInternal = MVCode.SampledVolumeCubicMeters;
                    break;
                default:
                    throw new ArgumentException("Unknown measurand for calibration!");
            }

            // customer calibration supported?
            if(!this.isCustomerCalibrationSupported(deviceEE31, mpcd.MVClass, true))
            {
                throw new NotSupportedException("Unsupported measurand for calibration!");
            }

            // get channel index for this measurand
            mpcdEE31.EE31Index = MVCodeToEE31MVIndex(deviceEE31, mpcd.codeInternal);

            // When the caller passes no measured value, one current value is read in the internal
            // code.
            if (null == measured)
            {
                measured = this.GetMeasValue(deviceEE31, MVType.Any, 1, mpcd.codeInternal, MVOrigin.Any);
            }

            // Types 0 and 1 both load the previous calibration. Other types skip the loading and
            // the write below but still record the point as completed.
            if ((mpcd.CalibrationType == 0) || (1 == mpcd.CalibrationType))
            {
                MultiPtCalData.CalType00 calTypeData = (MultiPtCalData.CalType00)(mpcd.CalTypeData);
                // Cleared first, so data loaded for an earlier point is never reused.
                calTypeData.lastCalData = null;

                // first point: check first for backup measurand data
                if ((1 == pointNumber) && (null != mpcd.BackupData) && (null != mpcd.BackupData.CalDatas))
                {
                    // When the class is absent, FirstOrDefault returns a default pair whose Value
                    // is null, and the type check fails.
                    var measData = mpcd.BackupData.CalDatas.FirstOrDefault(x => x.Key == mpcd.MVClass);
                    if (measData.Value is CalData00)
                    {
                        calTypeData.lastCalData = measData.Value as CalData00;
                    }
                }

                // (still) no measurand data?
                if (null == calTypeData.lastCalData)
                {
                    calTypeData.lastCalData = this.readCustomerCalData00(deviceEE31, mpcd.codeInternal);
                }

                if (null == calTypeData.lastCalData)
                {
                    throw new CommProtException(this, ("exception.readcustomercaldata.failed"));
                }
            }

            if ((mpcd.CalibrationType == 0) || (1 == mpcd.CalibrationType))
            {
                double newOffset;
                double newGain;
                double newPtLo;
                double newPtHi;
                // The helper returns the new coefficients and points; they are written with a
                // fresh timestamp.
                this.multiPointCalibrationSetPoint__CalType00_01(mpcd, pointNumber, reference, measured, out newOffset, out newGain, out newPtLo, out newPtHi);

                CalData00 calData = new CalData00();
                calData.offset = newOffset;
                calData.gain = newGain;
                calData.ptLo = newPtLo;
                calData.ptHi = newPtHi;
                calData.timestamp = DateTime.Now;
                writeCustomerCalData(deviceEE31, mpcd.codeInternal, calData);

            }

            // Finalize compares this value with NumberOfPoints to decide whether to restore.
            mpcd.LastCompletedPoint = pointNumber;
        }

        /// <summary>
        /// Uses the linear model corrected = gain * uncalibrated + offset, where ptLo and ptHi are
        /// the uncalibrated positions of the two adjustment points. A reference below the middle of
        /// the factory range moves the low point; any other reference moves the high point. The
        /// opposite point keeps its previously corrected value.
        /// </summary>
        protected virtual void multiPointCalibrationSetPoint__CalType00_01( MultiPtCalData mpcd, int pointNumber, MeasValue reference,
                                                                            MeasValue measured, out double offset, out double gain, out double newPtLo, out double newPtHi )
        {
            int diagnosticOutputsLevel = this.DiagnosticOutputsLevel;

            if (2 < diagnosticOutputsLevel)
            {
                this.DiagnosticMsg("MPCSetPoint", "--------------------------------------------------");
            }

            Device device = mpcd.Device;
            MultiPtCalData.CalType00 mpc_calTypeData = (MultiPtCalData.CalType00)(mpcd.CalTypeData);

            // newPtLo and newPtHi start at the previous points, so only the point on the chosen
            // side changes; both branches overwrite offset and gain.
            offset = 0.0;
            gain = 1.0;
            newPtLo = mpc_calTypeData.lastCalData.ptLo;
            newPtHi = mpc_calTypeData.lastCalData.ptHi;

            // The class of the reference is checked before any unit conversion.
            if (!reference.Code.IsMemberOf(mpcd.MVClass))
            {
                throw new ArgumentException("Reference value does not match expected measurand class!");
            }

            if (null == measured)
            {
                measured = this.GetMeasValue(device, MVType.Any, 1, mpcd.codeInternal, MVOrigin.Any);
            }
            // Both values are converted to the internal code, so the arithmetic below uses one
            // consistent unit.
            measured.EnsureMVCode(mpcd.codeInternal);
            reference.EnsureMVCode(mpcd.codeInternal);

            // get factory calibration
            IList<PhysOutput> physOutputs = this.GetPhysicalOutputs(device);
            // The first output whose code belongs to the class is cast to AnalogOutput. If none
            // matches, the result is null and the device's factory range is used instead.
            var pOutput = (AnalogOutput)(physOutputs.FirstOrDefault(o => MVEnumerator.GetClass(o.Code).Equals(mpcd.MVClass)));
            MeasValue factoryRangeMin = null;
            MeasValue factoryRangeMax = null;
            MeasValue factoryRangeHalf = null;
            if (pOutput != null)
            {
                factoryRangeMin = new MeasValue(pOutput.Code, MVOrigin.Any, pOutput.MVRange.Min, mpcd.codeInternal);
                factoryRangeMax = new MeasValue(pOutput.Code, MVOrigin.Any, pOutput.MVRange.Max, mpcd.codeInternal);
                // The midpoint of the range decides which point moves: a minimum of 233.15 and a
                // maximum of 453.15 give a half of 343.15.
                factoryRangeHalf = new MeasValue(pOutput.Code, MVOrigin.Any, pOutput.MVRange.Min + ((pOutput.MVRange.Max - pOutput.MVRange.Min) / 2.0), mpcd.codeInternal);
            }
            else
            {
                double min = 0.0;
                double max = 0.0;
                this.GetMeasValueRange(device, 0x0, mpcd.codeInternal, RangeType.Factory, out min, out max);
                factoryRangeMin = new MeasValue(mpcd.codeInternal, MVOrigin.Any, min);
                factoryRangeMax = new MeasValue(mpcd.codeInternal, MVOrigin.Any, max);
                factoryRangeHalf = new MeasValue(mpcd.codeInternal, MVOrigin.Any, min + ((max - min) / 2.0));
            }

            // These are the corrected values at the old points under the old calibration; they
            // stay fixed while the opposite point moves.
            double lastCorrLo = (mpc_calTypeData.lastCalData.gain * mpc_calTypeData.lastCalData.ptLo) + mpc_calTypeData.lastCalData.offset;
            double lastCorrHi = (mpc_calTypeData.lastCalData.gain * mpc_calTypeData.lastCalData.ptHi) + mpc_calTypeData.lastCalData.offset;
            // Inverts the old calibration to recover the raw reading: a measured value of 101 with
            // offset 1 and gain 1 gives 100.
            double measVal_uncal = ((measured.Value - mpc_calTypeData.lastCalData.offset) / mpc_calTypeData.lastCalData.gain);

            // At diagnostic levels above 2, each value is also logged with 273.15 subtracted.
            if (2 < diagnosticOutputsLevel)
            {
                this.DiagnosticMsg("MPCSetPoint", "Factory Min: " + factoryRangeMin + " (" + (factoryRangeMin.Value - 273.15) + "), Max: " + factoryRangeMax + " (" + (factoryRangeMax.Value - 273.15) + "), Half: " + factoryRangeHalf + " (" + (factoryRangeHalf.Value - 273.15) + ")");
                this.DiagnosticMsg("MPCSetPoint", "Last Offset: " + mpc_calTypeData.lastCalData.offset + " (" + (mpc_calTypeData.lastCalData.offset - 273.15) + "), Gain: " + mpc_calTypeData.lastCalData.gain + ", PtLo: " + mpc_calTypeData.lastCalData.ptLo + " (" + (mpc_calTypeData.lastCalData.ptLo - 273.15) + "), PtHi: " + mpc_calTypeData.lastCalData.ptHi + " (" + (mpc_calTypeData.lastCalData.ptHi - 273.15) + ")");
                this.DiagnosticMsg("MPCSetPoint", "LastCorrLo: " + lastCorrLo + " (" + (lastCorrLo - 273.15) + "), LastCorrHi: " + lastCorrHi + " (" + (lastCorrHi - 273.15) + ")");
                this.DiagnosticMsg("MPCSetPoint", "Reference: " + reference + " (" + (reference.Value - 273.15) + "), MeasVal: " + measured + " (" + (measured.Value - 273.15) + "), MeasVal uncal: " + measVal_uncal + " (" + (measVal_uncal - 273.15) + ")");
            }

            if (reference.Value < factoryRangeHalf.Value)
            {
                // update LO point of calibration

                if (mpcd.CalibrationType == 0)
                {
                    // Fits a line through (measVal_uncal, reference) and (ptHi, lastCorrHi).
                    // Example with old gain 1, offset 0, ptLo 273 and ptHi 373: lastCorrHi is 373.
                    // A measured value of 274 gives uncal 274, and a reference of 273 gives gain =
                    // 100/99 ≈ 1.0101 and offset ≈ -3.77. Check: 1.0101 * 274 - 3.77 ≈ 273.
                    gain = (lastCorrHi - reference.Value) / (mpc_calTypeData.lastCalData.ptHi - measVal_uncal);
                    offset = lastCorrHi - (mpc_calTypeData.lastCalData.ptHi * gain);
                }
                else
                {
                    gain = mpc_calTypeData.lastCalData.gain;
                    // Type 1 only shifts the offset and keeps the gain: a measured value of 274
                    // against a reference of 273 with an old offset of 0 gives -1.
                    offset = reference.Value - measured.Value + mpc_calTypeData.lastCalData.offset;
                }
                // The new low point is stored as the raw reading, not the reference.
                newPtLo = measVal_uncal;

                if (2 < diagnosticOutputsLevel)
                {
                    this.DiagnosticMsg("MPCSetPoint", "-> LOWER Pt Offset: " + offset + " (" + (offset - 273.15) + "), Gain: " + gain + ", PtLo: " + newPtLo + " (" + (newPtLo - 273.15) + ")");
                }
            }
            else
            {
                // update HI point of calibration

                if (mpcd.CalibrationType == 0)
                {
                    // Fits a line through (ptLo, lastCorrLo) and (measVal_uncal, reference). A
                    // reference exactly equal to the midpoint takes this branch.
                    gain = (reference.Value - lastCorrLo) / (measVal_uncal - mpc_calTypeData.lastCalData.ptLo);
                    offset = reference.Value - (measVal_uncal * gain);
                }
                else
                {
                    gain = mpc_calTypeData.lastCalData.gain;
                    offset = reference.Value - measured.Value + mpc_calTypeData.lastCalData.offset;
                }
                newPtHi = measVal_uncal;

                if (2 < diagnosticOutputsLevel)
                {
                    this.DiagnosticMsg("MPCSetPoint", "-> UPPER Pt Offset: " + offset + " (" + (offset - 273.15) + "), Gain: " + gain + ", PtHi: " + newPtHi + " (" + (newPtHi - 273.15) + ")");
                }
            }

            if (2 < diagnosticOutputsLevel)
            {
                this.DiagnosticMsg("MPCSetPoint", "--------------------------------------------------");
            }
        }

        /// <summary>
        /// Writes the Full backup back only when the run started (at least one point completed) but
        /// did not reach NumberOfPoints. Restore errors are logged and not thrown. A null mpcd, a
        /// finished run or a run with no completed points does nothing.
        /// </summary>
        protected override void multiPointCalibrationFinalize( MultiPtCalData mpcd )
        {
            bool allCompleted = false;
            if ((null != mpcd) && (mpcd.LastCompletedPoint == mpcd.NumberOfPoints))
            {
                allCompleted = true;
            }

            // write back retrieved setup only, if not completed successfully (just to restore identical operating conditions from before)
            if (!allCompleted && (null != mpcd) && (null != mpcd.BackupData) && (0 < mpcd.LastCompletedPoint))
            {
                try
                {
                    this.restore(mpcd.Device, mpcd.BackupData, BackupRestoreMode.Full);
                }
                catch (Exception ex)
                {
                    if (0 < this.DiagnosticOutputsLevel)
                    {
                        this.DiagnosticMsg("multiPointCalibrationFinalize", "Exception: " + ex.Message);
                    }
                }
            }
        }

        #endregion Multi-Point Calibration

        #region Hardware Jumper

        /// <summary>
        /// Returns an empty list, so no response-time jumpers are reported for this protocol.
        /// </summary>
        protected override IList<Jumper> getResponseTimeJumper( Device device )
        {
            List<Jumper> retVal = new List<Jumper>();
            return retVal;
        }

        #endregion Hardware Jumper

        #region Display Setting

        /// <summary>
        /// Sends two independent commands. Command 0xDF carries the switch interval, brightness,
        /// contrast and orientation. Command 0xB9 changes the display flags byte read back with
        /// 0xBA and sets the assigned measurands. Devices that are not DeviceEE31 are ignored.
        /// </summary>
        protected override void setDisplaySetting( Device device, DisplaySettings settings )
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if( null == deviceEE31 )
            {
                return;
            }

            byte[] request = null;
            byte[] response = null;
            EE31Result resultFlag = EE31Result.Invalid;
            byte cmd;

            // brightness/ contrast settings supported?
            cmd = 0xDF; // display settings
            if( deviceEE31.IsCmdSupported( cmd ) )
            {
                // at least one relevant setting defined?
                if( settings.SwitchInterval.HasValue || settings.BacklightBrightness.HasValue || settings.Contrast.HasValue || settings.DisplayOrientation.HasValue )
                {
                    // Request layout: [write flag, interval, brightness, contrast, orientation].
                    // 0xFF is sent in each slot whose value is not set.
                    request = new byte[5];
                    request[0] = 0x01; // write flash

                    // switch interval
                    if( !settings.SwitchInterval.HasValue )
                    {
                        request[1] = 0xFF;
                    }
                    else
                    {
                        // The interval is sent in units of 100: a value of 2500 gives 25.
                        request[1] = (byte)(settings.SwitchInterval.Value / 100);
                    }

                    // backlight brightness
                    if( !settings.BacklightBrightness.HasValue )
                    {
                        request[2] = 0xFF;
                    }
                    else
                    {
                        request[2] = (byte)settings.BacklightBrightness.Value;
                    }

                    // contrast
                    if( !settings.Contrast.HasValue )
                    {
                        request[3] = 0xFF;
                    }
                    else
                    {
                        request[3] = (byte)settings.Contrast.Value;
                    }

                    // display orientation
                    if( !settings.DisplayOrientation.HasValue )
                    {
                        request[4] = 0xFF;
                    }
                    else
                    {
                        // An orientation other than the two handled cases leaves the byte at 0x00,
                        // the array's default value.
                        switch( settings.DisplayOrientation.Value )
                        {
                            case DisplayOrientation.Normal:
                                request[4] = 0x00; // normal
                                break;
                            case DisplayOrientation.UpsideDown:
                                request[4] = 0x01; // upside down
                                break;
                        }
                    }

                    try
                    {
                        // The exception is logged and not rethrown; resultFlag stays Invalid, so
                        // the check below throws the NAK exception instead.
                        resultFlag = this.SendCmd( cmd, request, device.BusAddr, out response );
                    }
                    catch( Exception ex )
                    {
                        if( this.DiagnosticOutputsLevel > 0 )
                        {
                            this.DiagnosticMsg( "setDisplaySetting", ( "Exception: " + ex.Message ) );
                        }
                    }

                    if( EE31Result.ACK != resultFlag )
                    {
                        throw new CommProtException( this, ( "exception.NAK.received" ), cmd, response );
                    }
                }
            }
            // standard display setting
            cmd = 0xB9;
            // Both 0xB9 and 0xBA must be supported, because the current flags byte is read with
            // 0xBA before being changed.
            if( deviceEE31.IsCmdSupported( cmd ) && deviceEE31.IsCmdSupported( 0xBA ) )
            {
                if (null == settings.AssignedMeasurands)
                {
                    throw new CommProtException(this, "Command 0xB9 needs assigned measurands!");
                }

                // One flags byte, followed by one index byte for each assigned measurand.
                request = new byte[1 + settings.AssignedMeasurands.Count];
                byte displayValue = 0x00;

                // get assigned MV list than is assigned to the display (to get a valid/ enough data buffer)
                resultFlag = EE31Result.Invalid;
                try
                {
                    // Reading the current flags first keeps the bits that are not changed below.
                    resultFlag = this.SendCmd( 0xBA, null, device.BusAddr, out response );
                }
                catch( Exception ex )
                {
                    if( this.DiagnosticOutputsLevel > 0 )
                    {
                        this.DiagnosticMsg( "setDisplaySetting/0xBA", ( "Exception: " + ex.Message ) );
                    }
                }

                if ( ( EE31Result.ACK != resultFlag ) )
                {
                    throw new CommProtException( this, ( "exception.NAK.received" ), 0xBA, response );
                }
                else if ( ( 2 > response.Length ) )
                {
                    throw new CommProtException( this, ( "exception.invalid.data.received" ), 0xBA, response );
                }
                displayValue = response[0];

                // measurand number translation
                if( !settings.MVCodesNumberTranslationNeeded )
                {
                    // Bit 7 is set when no translation is needed and cleared when translation is
                    // needed.
                    displayValue |= 0x80;
                }
                else
                {
                    displayValue &= 0x7F;
                }

                // backlight
                if( settings.BacklightActive.HasValue && settings.BacklightActive.Value )
                {
                    // Bit 5 is set only when BacklightActive is explicitly true; a null or false
                    // value clears it.
                    displayValue |= 0x20;
                }
                else
                {
                    displayValue &= 0xDF;
                }

                // number of measurands
                if( settings.DisplayMode.HasValue )
                {
                    // Bits 0 to 2 are replaced only when DisplayMode is given. Example: a read
                    // value of 0x21 with no translation needed, BacklightActive null and
                    // FOUR_VALUES becomes 0xA1, then 0x81, then 0x80, then 0x83.
                    displayValue &= 0xF8;
                    switch( settings.DisplayMode.Value )
                    {
                        case DisplayMode.SINGLE_VALUE:
                            break;
                        case DisplayMode.TWO_VALUES_TOP:
                            displayValue |= 0x01;
                            break;
                        case DisplayMode.THREE_VALUES_TOP:
                            displayValue |= 0x02;
                            break;
                        case DisplayMode.FOUR_VALUES:
                            displayValue |= 0x03;
                            break;
                        case DisplayMode.FIVE_VALUES:
                            displayValue |= 0x04;
                            break;
                    }
                }

                request[0] = displayValue;

                // measurands
                if( null != settings.AssignedMeasurands )
                {
                    int idx = 1;
                    foreach( MVCode mvCode in settings.AssignedMeasurands )
                    {
                        byte mvIndex;
                        if (settings.MVCodesNumberTranslationNeeded)
                        {
                            // With translation, the index comes from MVCodeToEE31MVIndex. Without
                            // it, the code's own byte value is sent, and MVCode.None is sent as
                            // 0xFF.
                            mvIndex = MVCodeToEE31MVIndex(deviceEE31, mvCode);
                        }
                        else
                        {
                            if (mvCode.Equals(MVCode.None))
                            {
                                mvIndex = 0xFF;
                            }
                            else
                            {
                                mvIndex = (byte)mvCode;
                            }
                        }
                        request[idx++] = mvIndex;
                    }
                }

                resultFlag = EE31Result.Invalid;
                try
                {
                    // The same pattern as above: an exception is logged, and the Invalid flag then
                    // leads to the NAK exception.
                    resultFlag = this.SendCmd(cmd, request, device.BusAddr, out response);
                }
                catch( Exception ex )
                {
                    if( this.DiagnosticOutputsLevel > 0 )
                    {
                        this.DiagnosticMsg( "setDisplaySetting", ( "Exception: " + ex.Message ) );
                    }
                }

                if( EE31Result.ACK != resultFlag )
                {
                    throw new CommProtException( this, ( "exception.NAK.received" ), cmd, response );
                }
            }
        }

        #endregion Display Setting
    }
}
