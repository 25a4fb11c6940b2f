/*
 * Reads measured values, measurement ranges and analog and relay output settings from EE31
 * devices, and writes output settings back. getMeasValue refreshes the shared device.LastMeasVals
 * cache in batches, first with command 52 and then with command 103. If both fail, it clears their
 * unsupported marks and retries once, then looks up the requested code in the cache. Output
 * discovery runs in three stages: pre-processing re-enables commands 161/163, per-port readers
 * build the outputs, and post-processing covers the older two-port design (commands 85/87) and
 * reads constant-output state (231). setPhysicalOutput writes the SI/US unit system first when a
 * code changes unit system, rewrites sibling ports that share it, then writes the target port, and
 * finally rebuilds the cached outputs through InvalidatePhysOutputCaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Returns null when the combination is unsupported, when the device is not an EE31 device
        /// and a refresh is needed, or when both retrieval commands fail twice. Otherwise it
        /// returns the cached value that conv.TryGetMeasValue picks for mvCode. Bus traffic happens
        /// only when the cache is empty or older than allowAge.
        /// </summary>
        protected override MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, uint allowAge)
        {
            // Unsupported requests are rejected before any cache check or bus traffic.
            if (!IsMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin))
            {
                return null;
            }
            // Zero means the caller gave no age limit, so the configured cache lifetime is used
            // instead. For a device without XML config, that is 600 * 1.5 = 900 ms.
            if (0 == allowAge)
            {
                allowAge = getCacheMeasValsMSec(device);
            }
            // Marks that the single retry has already been spent, so the do-loop queries the
            // device at most twice per call.
            bool wasUnsupported = false;
            MeasValue retval;
            do // repeat if wasUnsupported == true
            {
                // Only the first entry's age is checked, because every refresh replaces the whole
                // list at once.
                if (device.LastMeasVals == null ||
                    device.LastMeasVals.Count() == 0 ||
                    device.LastMeasVals.First().Age() > allowAge)
                {
                    // The device type check sits inside the refresh branch, so a non-EE31 device
                    // can still be answered from a fresh cache.
                    DeviceEE31 devEE31 = device as DeviceEE31;
                    if (null == devEE31)
                    {
                        return null;
                    }

                    // ambient (standard) MVCodes
                    int i = 0;
                    byte cmdNo = 0;
                    byte[] data = null;
                    byte[] dataParams = null;
                    bool measValsRetrieved = false;

                    // First strategy: a direct request that lists the EE31 indices of every
                    // measured code.
                    cmdNo = 52; //Command 52: Request measurement
                    if (!measValsRetrieved && devEE31.IsCmdSupported(cmdNo))
                    {
                        // get value from first response for params only
                        List<byte> mvIndices = new List<byte>();
                        // Each measured code except None is mapped to its EE31 index. The position
                        // of an index in this list is later matched to the float at the same
                        // position in the response.
                        foreach (MVCode mvc in device.MVCodesMeasured)
                        {
                            if (MVCode.None != mvc)
                            {
                                mvIndices.Add(MVCodeToEE31MVIndex(device, mvc));
                            }
                        }

                        IList<MeasValue> measures = new List<MeasValue>();
                        // Requests are split into batches of at most MaxParams indices. For
                        // example, 7 indices with MaxParams 3 are sent as batches of 3, 3 and 1.
                        while (mvIndices.Count > 0)
                        {
                            CmdSpecialTreatment cmdST = devEE31.LookupOrCreateCmdSpecialTreatment(cmdNo);
                            int maxParams = Math.Min(cmdST.MaxParams, mvIndices.Count);

                            // build array to query current MVs
                            dataParams = new byte[maxParams];
                            // Only the first maxParams pending indices go into this request. The
                            // rest stay queued for the next pass.
                            Array.Copy(mvIndices.ToArray(), dataParams, maxParams);

                            EE31Result rslt = EE31Result.Invalid;

                            // Transport exceptions are logged when diagnostics are on and then
                            // rethrown, so the caller sees the failure rather than a null result.
                            try
                            {
                                rslt = SendCmd(cmdNo, dataParams, device.BusAddr, out data);
                            }
                            catch (Exception exc)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getMeasValue", "Exception: " + exc.Message);
                                }
                                // We assume that exceptions occur if the device doesn't respond at all
                                throw;
                            }

                            // The raw result is passed to CheckForUnsupportedCmdResponse before it
                            // is checked for ACK.
                            CheckForUnsupportedCmdResponse(device, cmdNo, rslt, data);

                            // if there's a valid response, parse the data
                            if (EE31Result.ACK == rslt && null != data)
                            {
                                // The response must contain at least the leading flag byte that
                                // comes before the floats.
                                if (data.Length < 1)
                                {
                                    throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                                }

                                i = 0;

                                // parse all measurement values in the response
                                int dataIndex = 1;
                                // A leading 0x01 switches the index-to-code mapping into its
                                // reverse variant for every value in this response.
                                bool reverse = (data[0] == 0x01) ? true : false;
                                // Floats are 4 bytes each, starting at offset 1. A 9-byte response
                                // yields floats at offsets 1 and 5, and any trailing partial float
                                // is ignored.
                                while (dataIndex + 4 <= data.Length) //parse floats
                                {
                                    float fValue = ByteConverter.ToFloat(data, dataIndex, devEE31.IsReverseByteOrder(cmdNo));
                                    dataIndex += 4;
                                    // The float at position i belongs to the i-th index of the
                                    // request, so dataParams[i] identifies it.
                                    MVCode readCode = EE31MVIndexToMVCode(device, dataParams[i], reverse);
                                    if (MVCode.None != readCode) //rev<->ref
                                    {
                                        // With UseMVCodeInsteadOfEE31Index the value is stored as
                                        // read. Otherwise it passes through the unit conversion
                                        // strategy first.
                                        if (devEE31.UseMVCodeInsteadOfEE31Index)
                                        {
                                            measures.Add(new MeasValue(readCode, MVOrigin.Measured, fValue));
                                        }
                                        else
                                        {
                                            measures.Add(conv.ApplyUnitConversionStrategy(device, new MeasValue(readCode, MVOrigin.Measured, fValue)));
                                        }
                                    }
                                    ++i;
                                }

                                // remove queried params from mvIndices
                                for (int j = 0; j < maxParams; j++)
                                {
                                    // Exactly the batch that was just requested is dropped,
                                    // whatever number of floats came back.
                                    mvIndices.RemoveAt(0);
                                }

                                // if there are no more params to query, we're done getting values
                                if (0 == mvIndices.Count)
                                {
                                    // The cache is replaced only after the last batch succeeds. If
                                    // a batch fails, the values gathered so far are discarded and
                                    // the old cache stays.
                                    device.LastMeasVals = measures;
                                    measValsRetrieved = true;
                                    break;
                                }
                            }
                            else // in case of invalid response
                            {
                                // either this command is not supported or the hus is not idle
                                // in either case: quit querying this way
                                break;
                            }
                        }
                    }

                    // Fallback strategy, used only when command 52 did not fill the cache. Its
                    // indices and codes come from translation data kept per command.
                    cmdNo = 103; //Command 103: Measuring order
                    if (!measValsRetrieved && devEE31.IsCmdSupported(cmdNo))
                    {
                        // get values sequentially; use additional MV index translation data!
                        IDictionary<byte, IList<MVCodeTranslationData>> mvTranslation;
                        GetMVCodeTranslationData(device, out mvTranslation);
                        // Without translation entries for command 103, this strategy sends
                        // nothing.
                        if (null != mvTranslation && mvTranslation.ContainsKey(cmdNo) && mvTranslation[cmdNo].Count > 0)
                        {
                            List<byte> mvIndices = new List<byte>();
                            IList<KeyValuePair<MVCode, MVCode>> mvCodes = new List<KeyValuePair<MVCode, MVCode>>();

                            // Each entry supplies an EE31 index plus a pair holding its MVCode
                            // (Key) and MVCodeUS (Value). Entries whose MVCode is None are skipped
                            // in both lists, which keeps them aligned.
                            foreach (MVCodeTranslationData tData in mvTranslation[cmdNo])
                            {
                                if (MVCode.None != tData.MVCode)
                                {
                                    mvIndices.Add((byte)tData.EE31Index);
                                    mvCodes.Add(new KeyValuePair<MVCode, MVCode>(tData.MVCode, tData.MVCodeUS));
                                }
                            }

                            IList<MeasValue> measures = new List<MeasValue>();
                            while (mvIndices.Count > 0)
                            {
                                CmdSpecialTreatment cmdST = devEE31.LookupOrCreateCmdSpecialTreatment(cmdNo);
                                // Batching works as with command 52, but both parallel lists must
                                // shrink together (see below).
                                int maxParams = Math.Min(cmdST.MaxParams, mvIndices.Count);

                                // build array to query current MVs
                                dataParams = new byte[maxParams];
                                Array.Copy(mvIndices.ToArray(), dataParams, maxParams);

                                EE31Result rslt = EE31Result.Invalid;

                                try
                                {
                                    rslt = SendCmd(cmdNo, dataParams, device.BusAddr, out data);
                                }
                                catch (Exception exc)
                                {
                                    if (DiagnosticOutputsLevel > 0)
                                    {
                                        DiagnosticMsg("getMeasValue", "Exception: " + exc.Message);
                                    }
                                    // We assume that exceptions occur if the device doesn't respond at all
                                    throw;
                                }

                                CheckForUnsupportedCmdResponse(device, cmdNo, rslt, data);

                                // if there's a valid response, parse the data
                                if (EE31Result.ACK == rslt && null != data)
                                {
                                    if (data.Length < 1)
                                    {
                                        throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                                    }

                                    i = 0;

                                    // parse all measurement values in the response
                                    int dataIndex = 1;
                                    // A leading 0x01 selects the MVCodeUS half of each pair
                                    // instead of MVCode.
                                    bool reverse = (data[0] == 0x01) ? true : false;
                                    while (dataIndex < data.Length) //parse floats
                                    {
                                        float fValue = ByteConverter.ToFloat(data, dataIndex, devEE31.IsReverseByteOrder(cmdNo));
                                        dataIndex += 4;
                                        // mvCodes[i] is aligned with dataParams[i] because both
                                        // lists are trimmed in step after every batch.
                                        MVCode readCode = (reverse ? mvCodes[i].Value : mvCodes[i].Key);
                                        if (MVCode.None != readCode) //rev<->ref
                                        {
                                            if (devEE31.UseMVCodeInsteadOfEE31Index)
                                            {
                                                measures.Add(new MeasValue(readCode, MVOrigin.Measured, fValue));
                                            }
                                            else
                                            {
                                                measures.Add(conv.ApplyUnitConversionStrategy(device, new MeasValue(readCode, MVOrigin.Measured, fValue)));
                                            }
                                        }
                                        ++i;
                                    }

                                    // remove queried params from mvIndices
                                    for (int j = 0; j < maxParams; j++)
                                    {
                                        // Removing from both lists keeps mvCodes[0] paired with
                                        // the first index of the next batch.
                                        mvIndices.RemoveAt(0);
                                        mvCodes.RemoveAt(0);
                                    }

                                    // if there are no more params to query, we're done getting values
                                    if (0 == mvIndices.Count)
                                    {
                                        device.LastMeasVals = measures;
                                        measValsRetrieved = true;
                                        break;
                                    }
                                }
                                else // in case of invalid response
                                {
                                    // either this command is not supported or the hus is not idle
                                    // in either case: quit querying this way
                                    break;
                                }
                            }
                        }
                    }

                    // A filled cache ends the retry loop and goes straight to the lookup.
                    if (measValsRetrieved)
                    {
                        break; // we already exit the do...while loop here
                    }

                    // The non-short-circuit | makes sure both commands get their unsupported marks
                    // cleared. The method gives up if this is already the retry, or if neither
                    // call returned true.
                    if (wasUnsupported
                        || !(devEE31.UnsetCmdUnsupported(52, SettingSource.AppDecision) |
                             devEE31.UnsetCmdUnsupported(103, SettingSource.AppDecision)))
                    {
                        return null;
                    }
                    // Wait half a second before the second and final attempt with the re-enabled
                    // commands.
                    System.Threading.Thread.Sleep(500); // wait a little before trying again
                    wasUnsupported = true;
                }
                else
                {
                    // The cache is fresh enough, so no command is sent.
                    break;
                }
            }
            while (wasUnsupported); // repeat if wasUnsupported == true

            // The lookup works on an array snapshot of the cache, and null is returned when conv
            // finds no matching value.
            if (conv.TryGetMeasValue(mvCode, device.LastMeasVals.ToArray(), out retval))
            {
                return retval;
            }
            return null;
        }

        // returns true and fills parameters with min & max values if they can be got
        protected override bool getMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max)
        {
            min = 0.0;
            max = 0.0;
            byte cmdNo = 0;

            switch (rangeType)
            {
                case RangeType.Extreme:
                    {
                        DeviceEE31 devEE31 = device as DeviceEE31;
                        if (null == devEE31)
                        {
                            return false;
                        }

                        cmdNo = 207; //Command 207: Request measurement ranges
                        if (devEE31.IsCmdSupported(cmdNo))
                        {
                            // The device is asked for the SI-coded index. The originally requested
                            // code is passed as the last MeasValue constructor argument, and min
                            // and max are read from Value.
                            MVCode mvc = MVEnumerator.EnsureUnitSystemSI(mvCode); // EE31 requires SI units; thus convert terms
                            byte[] data = null;
                            // Two parameter bytes: byte 0 is fixed at 0x00, and byte 1 is the EE31
                            // index of the SI code.
                            byte[] dataParams = new byte[]
                            {
                                0x00, /* high rack */ 
                                MVCodeToEE31MVIndex(device, mvc)
                            };
                            try
                            {
                                // An index of 0xFF sends nothing. A valid answer needs 10 bytes:
                                // two bytes echoing the request, then two floats at offsets 2 and
                                // 6.
                                if (0xFF != dataParams[1] && EE31Result.ACK == SendCmd(cmdNo, dataParams, device.BusAddr, out data)
                                    && data.Length >= 10
                                    && dataParams[0] == data[0] && dataParams[1] == data[1])
                                {
                                    MeasValue mvMin = new MeasValue(mvc, MVOrigin.Recent, ByteConverter.ToFloat(data, 2, devEE31.IsReverseByteOrder(cmdNo)), mvCode);
                                    MeasValue mvMax = new MeasValue(mvc, MVOrigin.Recent, ByteConverter.ToFloat(data, 6, devEE31.IsReverseByteOrder(cmdNo)), mvCode);
                                    min = mvMin.Value;
                                    max = mvMax.Value;
                                    return true;
                                }
                            }
                            catch (Exception exc)
                            {
                                if (DiagnosticOutputsLevel > 0)
                                {
                                    DiagnosticMsg("getMeasValueRange", "Exception: " + exc.Message);
                                }
                                //doesn't matter
                            }
                            // Any failure path, including an exception, an unmapped index or a
                            // mismatched echo, marks command 207 unsupported, so later range
                            // requests skip the bus.
                            devEE31.SetCmdUnsupported(cmdNo, SettingSource.AppDecision);
                        }
                    }
                    break;
                case RangeType.Full:
                    break;
            }

            return false; // range couldn't be determined
        }

        /// <summary>
        /// Does nothing for EE31; getMeasValue issues its own measurement requests.
        /// </summary>
        protected override void triggerMeasurement(Device device)
        {
        }

        /// <summary>
        /// Clears the unsupported marks of 161 and 163 before every output enumeration, so the
        /// per-port readers probe them again.
        /// </summary>
        protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31)
            {
                return;
            }

            // The per-port analog reader may set these marks again when port 1 fails.
            devEE31.UnsetCmdUnsupported(161, SettingSource.AppDecision);
            devEE31.UnsetCmdUnsupported(163, SettingSource.AppDecision);
        }

        /// <summary>
        /// When command 161 is unsupported, outputs come from the older two-port commands 85 and
        /// 87. After that, every analog output in the list gets its constant-output state from
        /// command 231.
        /// </summary>
        protected override void getPhysicalOutputs_PostProcessing(Device device, int outputCnt, IList<PhysOutput> outputs)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31)
            {
                return;
            }

            if (!devEE31.IsCmdSupported(161))
            {
                // device supports old design with bitmask 0x03 -> max. 2 ports
                // hence: 1st analog port will be #1, 2nd analog port will be #2, ...
                int i = 1;
                int type = 1;
                string portType;
                for (; i <= outputCnt; ++i) //ports numbered from 1
                {
                    getPhysicalOutputTypeFromXml(device, i, out type, out portType);
                    if (portType.Equals("Analog", StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }
                }

                if (i <= outputCnt)
                {
                    byte cmdNo = 0;
                    byte[] data = null;
                    // The reply carries two type bytes, then physical min/max floats for channels
                    // 1 and 2 at offsets 2, 6, 10 and 14, which is 18 bytes in all.
                    cmdNo = 85; //Command 85 -Ask for output border values
                    if (EE31Result.ACK != SendCmd(cmdNo, null, device.BusAddr, out data))
                    {
                        throw new CommProtException(this, "exception.NAK.received", cmdNo, data);
                    }
                    if (data.Length < 18)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                    }

                    PhysOutputType pot1 = EE31PhysTypeToPhysType(data[0]);
                    PhysOutputType pot2 = EE31PhysTypeToPhysType(data[1]);
                    float phy1min = ByteConverter.ToFloat(data, 2, devEE31.IsReverseByteOrder(cmdNo));
                    float phy1max = ByteConverter.ToFloat(data, 6, devEE31.IsReverseByteOrder(cmdNo));
                    float phy2min = ByteConverter.ToFloat(data, 10, devEE31.IsReverseByteOrder(cmdNo));
                    float phy2max = ByteConverter.ToFloat(data, 14, devEE31.IsReverseByteOrder(cmdNo));

                    // Same layout as command 85: two MV index bytes, then MV min/max floats for
                    // channels 1 and 2.
                    cmdNo = 87; //Command 87: Ask for scalings of analog outputs
                    if (EE31Result.ACK != SendCmd(cmdNo, null, device.BusAddr, out data))
                    {
                        throw new CommProtException(this, "exception.NAK.received", cmdNo, data);
                    }
                    if (data.Length < 18)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                    }

                    int mv1Index = data[0];
                    int mv2Index = data[1];
                    float mv1min = ByteConverter.ToFloat(data, 2, devEE31.IsReverseByteOrder(cmdNo));
                    float mv1max = ByteConverter.ToFloat(data, 6, devEE31.IsReverseByteOrder(cmdNo));
                    float mv2min = ByteConverter.ToFloat(data, 10, devEE31.IsReverseByteOrder(cmdNo));
                    float mv2max = ByteConverter.ToFloat(data, 14, devEE31.IsReverseByteOrder(cmdNo));

                    // The first analog port takes channel 1 data unless its XML type is 2. In that
                    // case it takes channel 2 data; for example, a single output configured as
                    // type 2 reports channel 2's scaling.
                    AnalogOutput ao1 = new AnalogOutput(device, pot1, i, EE31MVIndexToMVCode(device, mv1Index), 1, new MinMax<double>(phy1min, phy1max), new MinMax<double>(mv1min, mv1max));
                    if (2 == type)
                    {
                        ao1 = new AnalogOutput(device, pot2, i, EE31MVIndexToMVCode(device, mv2Index), 1, new MinMax<double>(phy2min, phy2max), new MinMax<double>(mv2min, mv2max));
                    }
                    // Outputs whose MV index maps to None are left out of the list.
                    if (null != ao1 && MVCode.None != ao1.Code)
                    {
                        if (devEE31.UseMVCodeInsteadOfEE31Index)
                        {
                            // With UseMVCodeInsteadOfEE31Index, this output is excluded from the
                            // shared SI/US rewrite in setPhysicalOutput.
                            ao1.ShareSIUSSetting = false;
                        }
                        outputs.Add(ao1);
                    }

                    // Only the port directly after the first analog port is considered as the
                    // second one, and only if its XML type is also Analog.
                    if (i + 1 <= outputCnt)
                    {
                        getPhysicalOutputTypeFromXml(device, i + 1, out type, out portType);
                        if (portType.Equals("Analog", StringComparison.InvariantCultureIgnoreCase))
                        {
                            AnalogOutput ao2 = new AnalogOutput(device, pot2, i + 1, EE31MVIndexToMVCode(device, mv2Index), 1, new MinMax<double>(phy2min, phy2max), new MinMax<double>(mv2min, mv2max));
                            // Type 1 takes channel 1 data; any other type keeps channel 2 data.
                            // The XML type also becomes the hardware port id of this output.
                            if (1 == type)
                            {
                                ao2 = new AnalogOutput(device, pot1, i + 1, EE31MVIndexToMVCode(device, mv1Index), 1, new MinMax<double>(phy1min, phy1max), new MinMax<double>(mv1min, mv1max));
                            }
                            if (null != ao2 && MVCode.None != ao2.Code)
                            {
                                ao2.HWPortId = type;
                                if (devEE31.UseMVCodeInsteadOfEE31Index)
                                {
                                    ao2.ShareSIUSSetting = false;
                                }
                                outputs.Add(ao2);
                            }
                        }
                    }
                }
                // eof old design
            }

            // Each analog output is queried with flag 0x00, which only reads the state. The first
            // NAK marks 231 unsupported and stops the loop, so later outputs keep their defaults.
            foreach (PhysOutput po in outputs)
            {
                AnalogOutput ao = po as AnalogOutput;
                byte cmdNo;
                byte[] data;

                if (null != ao && devEE31.IsCmdSupported(231))
                {
                    cmdNo = 231; //Command 231: Ask for constant value at analog output
                    byte[] dataParams = new byte[]
                    {
                        (byte)ao.HWPortId,
                        0x00 /* don't read constant value */
                    };
                    if (EE31Result.ACK != SendCmd(cmdNo, dataParams, device.BusAddr, out data))
                    {
                        devEE31.SetCmdUnsupported(231, SettingSource.AppDecision);
                        break;
                    }
                    // The reply needs at least 6 bytes: data[1] is the active type and the float
                    // at offset 2 is the constant value.
                    if (data.Length < 6)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                    }

                    byte activeType = data[1];
                    double conOutputValue = ByteConverter.ToFloat(data, 2, devEE31.IsReverseByteOrder(cmdNo));

                    // Any valid 231 reply means both kinds of constant output are available on
                    // this port.
                    ao.HasConstantPhysOutput = true;
                    ao.HasConstantMeasValOutput = true;

                    // While no constant is active, the editable constants default to range
                    // midpoints. For example, a physical range of 4 to 20 gives 12.
                    if (0x00 == activeType) //no constant output
                    {
                        ao.IsConstantPhysOutputActive = false;
                        ao.IsConstantMeasValOutputActive = false;
                        ao.ConstantPhysOutputValue = ao.PhysRange.Min + (ao.PhysRange.Max - ao.PhysRange.Min) / 2;
                        ao.ConstantMeasValOutputValue = ao.MVRange.Min + (ao.MVRange.Max - ao.MVRange.Min) / 2;
                    }
                    else //constant output is active right now
                    {
                        MVCode mvCurrentType;
                        // 0xFF stands for the output's own MV code; any other value is taken as an
                        // MVCode directly.
                        if (0xFF == activeType)
                        {
                            mvCurrentType = ao.Code; //this is the mv currently given by the output
                        }
                        else
                        {
                            mvCurrentType = (MVCode)activeType;
                        }

                        switch (mvCurrentType)
                        {
                            // These three codes mean a constant in physical units. Every other
                            // code is treated as a constant measured value.
                            case MVCode.CouOu1Out: // phys. unit constant
                            case MVCode.CouOut2Uk: // phys. unit constant
                            case MVCode.CouOut2Ou: // phys. unit constant
                                ao.IsConstantPhysOutputActive = true;
                                ao.IsConstantMeasValOutputActive = false;
                                ao.ConstantPhysOutputValue = conOutputValue;
                                break;
                            default: // mv constant
                                ao.IsConstantPhysOutputActive = false;
                                ao.IsConstantMeasValOutputActive = true;
                                ao.ConstantMeasValOutputValue = conOutputValue;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one analog port: command 161 supplies the physical type and limits, and command
        /// 163 supplies the MV index and range. An output is added only after 163 succeeds.
        /// </summary>
        protected override void getPhysicalOutputs_AnalogOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31)
            {
                return;
            }

            #region read physout settings eventually updated by cmd161 and cmd163

            // and cmd161
            PhysOutputType pot = 0;
            // If 161 is unsupported or fails on port 1, the output is built with type 0 and
            // float.MaxValue for both physical limits.
            float pMin = float.MaxValue, pMax = float.MaxValue;

            if (devEE31.IsCmdSupported(161))
            {
                byte cmdNo = 0;
                byte[] data;
                cmdNo = 161; //Command 161: Read out hardware limits
                byte[] dataParams = new byte[]
                {
                    (byte)hwPortId /* read border values from desired port! */
                };
                if (EE31Result.ACK != SendCmd(cmdNo, dataParams, device.BusAddr, out data))
                {
                    // A failure on port 1 disables both 161 and 163, so 163 is skipped and port 1
                    // gets no output. A failure on any later port throws.
                    if (1 == portId) // stop attempting physout reads when reads are failing on port#1
                    {
                        devEE31.SetCmdUnsupported(161, SettingSource.AppDecision);
                        devEE31.SetCmdUnsupported(163, SettingSource.AppDecision);
                    }
                    else
                    {
                        throw new CommProtException(this, "exception.NAK.received", cmdNo, data);
                    }
                }
                else
                {
                    // Needs 9 bytes: the type byte, then min and max floats at offsets 1 and 5.
                    if (data.Length < 9)
                    {
                        throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                    }

                    pot = EE31PhysTypeToPhysType(data[0]);
                    pMin = ByteConverter.ToFloat(data, 1, devEE31.IsReverseByteOrder(cmdNo));
                    pMax = ByteConverter.ToFloat(data, 5, devEE31.IsReverseByteOrder(cmdNo));
                }
            }

            //and cmd163
            if (devEE31.IsCmdSupported(163))
            {
                byte cmdNo = 0;
                byte[] data;
                cmdNo = 163; //Command 163: Read scalings for analog outputs
                byte[] dataParams = new byte[]
                {
                    (byte)hwPortId /* read border values from desired port! */
                };
                if (EE31Result.ACK != SendCmd(cmdNo, dataParams, device.BusAddr, out data))
                {
                    // When 163 fails on port 1, only 163 is marked unsupported and the port is
                    // left without an output. On other ports the failure throws.
                    if (1 == portId)
                    {
                        devEE31.SetCmdUnsupported(cmdNo, SettingSource.AppDecision);
                        return;
                    }
                    throw new CommProtException(this, "exception.NAK.received", cmdNo, data);
                }
                if (data.Length < 9)
                {
                    throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
                }

                int mvIndex = data[0];
                float mvTemporaryMin = ByteConverter.ToFloat(data, 1, devEE31.IsReverseByteOrder(cmdNo));
                float mvTemporaryMax = ByteConverter.ToFloat(data, 5, devEE31.IsReverseByteOrder(cmdNo));

                // The physical range carries whatever 161 produced, or the float.MaxValue
                // defaults.
                AnalogOutput ao = new AnalogOutput(device, pot, portId, EE31MVIndexToMVCode(device, mvIndex), 1, new MinMax<double>(pMin, pMax), new MinMax<double>(mvTemporaryMin, mvTemporaryMax));
                if (null != ao && MVCode.None != ao.Code)
                {
                    if (devEE31.UseMVCodeInsteadOfEE31Index)
                    {
                        ao.ShareSIUSSetting = false;
                    }
                    outputs.Add(ao);
                }
            }

            #endregion
        }

        /// <summary>
        /// Reads one relay port with command 105, which takes a zero-based port number (hwPortId -
        /// 1). The relay output is added even when its MV index maps to None.
        /// </summary>
        protected override void getPhysicalOutputs_RelaisOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31)
            {
                return;
            }

            byte cmdNo = 0;
            byte[] data;

            cmdNo = 105; //Command 105: Read current label table

            byte[] dataParams = new byte[]
            {
                (byte)(hwPortId-1) /* read border values from desired port! */
            };
            if (EE31Result.ACK != SendCmd(cmdNo, dataParams, device.BusAddr, out data))
            {
                throw new CommProtException(this, "exception.NAK.received", cmdNo, data);
            }
            // Needs 11 bytes: data[1] is the MV index, and the floats at offsets 2 and 6 are the
            // lower and upper switching points.
            if (data.Length < 11)
            {
                throw new CommProtException(this, "exception.invalid.data.received", cmdNo, data);
            }

            int mvIndex = data[1];
            float mvTemporaryMin = ByteConverter.ToFloat(data, 2, devEE31.IsReverseByteOrder(cmdNo));
            float mvTemporaryMax = ByteConverter.ToFloat(data, 6, devEE31.IsReverseByteOrder(cmdNo));

            RelaisOutput ro = new RelaisOutput(device, PhysOutputType.Relais, portId, EE31MVIndexToMVCode(device, mvIndex), 1, null, null, mvTemporaryMin, mvTemporaryMax);
            outputs.Add(ro);
        }

        /// <summary>
        /// Pulse outputs are not read; no output is added.
        /// </summary>
        protected override void getPhysicalOutputs_PulseOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            DeviceEE31 devEE31 = device as DeviceEE31;
            if (null == devEE31)
            {
                return;
            }
        }

        /// <summary>
        /// Returns true only when the unit system was rewritten. With no cached outputs it sends
        /// nothing and returns false.
        /// </summary>
        protected override bool setPhysicalOutput(Device device, PhysOutput output)
        {
            if (null == device.PhysicalOutputs || device.PhysicalOutputs.Count() == 0)
            {
                return false;
            }
            EnsureConnection(device.Port);

            // Take care of devices & their analog ports with old EE31 design:
            // adjust the SIUS FIRST if at least one port has to be changed
            // and make adjusments for "shared ports"!

            bool adjustedUnitSystem = false;

            // Outputs are located by position: PortId 2 reads element 1 of PhysicalOutputs.
            int portIndex = output.PortId - 1;
            PhysOutput oldPhysOutput = device.PhysicalOutputs[portIndex];
            // A unit system switch happens only when the new code is in a different unit system
            // from the old one and the new code is not unit-neutral. Neutral codes therefore never
            // trigger a SIUS write.
            if (MVEnumerator.IsDifferentUnitSystem(output.Code, oldPhysOutput.Code) &&
                false == MVEnumerator.IsUnitSystemNeutral(output.Code))
            {
                // we assume that we just changed the unit system
                SIUSUnit siusUnit = MVEnumerator.IsUnitSystemSIorNeutral(output.Code) ? SIUSUnit.SI : SIUSUnit.US;
                // The unit system is written before any port, so the port settings that follow are
                // written under it.
                WriteSettingSIUS(device, siusUnit);

                adjustedUnitSystem = true;

                // Other ports that share the SIUS setting are converted to the same unit system
                // and rewritten, with null passed as their old output.
                if (output.ShareSIUSSetting)
                {
                    foreach (PhysOutput po in device.PhysicalOutputs)
                    {
                        if (po.PortId != output.PortId && po.ShareSIUSSetting)
                        {
                            po.ConvertTo(siusUnit);
                            int poIdx = po.PortId - 1;
                            setPhysicalOutput_Internal(device, po, poIdx, null);
                        }
                    }
                }
                // The setting is read back, and outputs and capabilities are rebuilt before the
                // target port is written.
                ReadSettingSIUS(device); // verify the change
                InvalidatePhysOutputCaches(device);
            }

            // oldPhysOutput still refers to the object taken before any rebuild. After the write,
            // the caches are rebuilt again and an info update is requested.
            setPhysicalOutput_Internal(device, output, portIndex, oldPhysOutput);
            InvalidatePhysOutputCaches(device);

            OnRequestUpdateDeviceInfo(device);
            return adjustedUnitSystem;
        }

        /// <summary>
        /// Tries the per-port commands first: 160 for physical type and range, 162 for MV index and
        /// range. For each one that fails, it falls back to the matching two-port command (84 or
        /// 86). If 160 fails, 162 is skipped, so both old commands run.
        /// </summary>
        protected virtual void setPhysicalOutput_Internal(Device device, PhysOutput output, int outIdx, PhysOutput oldPhysOutput)
        {
            // Take care of devices & their analog ports with old EE31 design:
            // make adjusments for "shared ports"!
            bool executeCmdPhysSIUS = true;
            bool executeMeasSIUS = true;

            bool executeCmdPhysUSUS = true;
            bool executeMeasUSUS = true;

            if (output is AnalogOutput)
            {
                AnalogOutput ao = (AnalogOutput)output;

                byte[] data;
                int i;

                if (executeCmdPhysSIUS)
                {
                    // 10 bytes: hardware port, EE31 physical type, then min and max as floats.
                    byte[] cmdParams1 = new byte[10];
                    i = 0;
                    cmdParams1[i++] = (byte)ao.HWPortId;
                    cmdParams1[i++] = PhysTypeToEE31PhysType(ao.Type);
                    Float2ByteArray((float)ao.PhysRange.Min, cmdParams1, i); i += 4;
                    Float2ByteArray((float)ao.PhysRange.Max, cmdParams1, i); i += 4;

                    if (EE31Result.ACK != SendCmd(160, cmdParams1, device.BusAddr, out data))
                    {
                        executeCmdPhysSIUS = false;  // try EE31 model#2 of unit setting
                        executeMeasSIUS = false;     // skip following command too
                    }
                    else
                    {
                        executeCmdPhysUSUS = false;
                    }
                }

                if (executeMeasSIUS)
                {
                    // Same 10-byte layout, with the EE31 MV index in place of the physical type.
                    byte[] cmdParams2 = new byte[10];
                    i = 0;
                    cmdParams2[i++] = (byte)ao.HWPortId;
                    cmdParams2[i++] = MVCodeToEE31MVIndex(device, ao.Code);
                    Float2ByteArray((float)ao.MVRange.Min, cmdParams2, i); i += 4;
                    Float2ByteArray((float)ao.MVRange.Max, cmdParams2, i); i += 4;

                    if (EE31Result.ACK != SendCmd(162, cmdParams2, device.BusAddr, out data))
                    {
                        executeMeasSIUS = false;
                    }
                    else
                    {
                        executeMeasUSUS = false;
                    }
                }

                // The old commands write both channels at once, so data for the other channel is
                // included too. Only hardware ports 1 and 2 are accepted.
                if ((executeCmdPhysUSUS || executeMeasUSUS))
                {
                    // always write all MV & phys types on BOTH analog ports #1/#2
                    // since use of ports can vary
                    // e.g. output #2 might be configured but not #1 because chars. at #1 come from a virtual MV

                    if (1 != ao.HWPortId && 2 != ao.HWPortId)
                    {
                        throw new CommProtException(this, "Can't change analog output settings: Unsupported output number!");
                    }

                    // The partner channel is taken from PhysicalOutputs by position. With a single
                    // output, the same values are written into both channel slots.
                    AnalogOutput ao1, ao2;
                    if (1 == ao.HWPortId)
                    {
                        ao1 = ao;
                        if (device.PhysicalOutputs.Count < 2)
                        {
                            ao2 = ao;
                        }
                        else
                        {
                            ao2 = (AnalogOutput)device.PhysicalOutputs[1];
                        }
                    }
                    else // 2 == ao.HWPortId
                    {
                        if (device.PhysicalOutputs.Count < 2)
                        {
                            ao1 = ao;
                        }
                        else
                        {
                            ao1 = (AnalogOutput)device.PhysicalOutputs[0];
                        }
                        ao2 = ao;
                    }

                    if (executeCmdPhysUSUS)
                    {
                        // 18 bytes: both type bytes first, then channel 1 min/max and channel 2
                        // min/max as floats.
                        byte[] cmdParams1 = new byte[18];
                        i = 0;
                        cmdParams1[i++] = PhysTypeToEE31PhysType(ao1.Type);
                        cmdParams1[i++] = PhysTypeToEE31PhysType(ao2.Type);
                        Float2ByteArray((float)ao1.PhysRange.Min, cmdParams1, i); i += 4;
                        Float2ByteArray((float)ao1.PhysRange.Max, cmdParams1, i); i += 4;
                        Float2ByteArray((float)ao2.PhysRange.Min, cmdParams1, i); i += 4;
                        Float2ByteArray((float)ao2.PhysRange.Max, cmdParams1, i); i += 4;

                        if (EE31Result.ACK != SendCmd(84, cmdParams1, device.BusAddr, out data))
                        {
                            throw new CommProtException(this, "exception.NAK.received", 84, data);
                        }
                    }

                    if (executeMeasUSUS)
                    {
                        // Same 18-byte layout for MV indices and MV ranges, sent with command 86.
                        byte[] cmdParams2 = new byte[18];
                        i = 0;
                        cmdParams2[i++] = MVCodeToEE31MVIndex(device, ao1.Code);
                        cmdParams2[i++] = MVCodeToEE31MVIndex(device, ao2.Code);
                        Float2ByteArray((float)ao1.MVRange.Min, cmdParams2, i); i += 4;
                        Float2ByteArray((float)ao1.MVRange.Max, cmdParams2, i); i += 4;
                        Float2ByteArray((float)ao2.MVRange.Min, cmdParams2, i); i += 4;
                        Float2ByteArray((float)ao2.MVRange.Max, cmdParams2, i); i += 4;

                        if (EE31Result.ACK != SendCmd(86, cmdParams2, device.BusAddr, out data))
                        {
                            throw new CommProtException(this, "exception.NAK.received", 86, data);
                        }
                    }
                }

                DeviceEE31 devEE31 = device as DeviceEE31;
                if (null == devEE31)
                {
                    return;
                }

                // Writes the constant-output state with command 231 and write flag 0x01. Byte 2
                // selects the mode, the float goes at offset 3, and the reply is not checked.
                if (ao.HasConstantPhysOutput || ao.HasConstantMeasValOutput)
                {
                    byte cmdNo = 0;
                    byte[] dataParams = new byte[7];
                    byte[] retData;

                    if (devEE31.IsCmdSupported(231))
                    {
                        cmdNo = 231;
                        dataParams[0] = (byte)ao.HWPortId;
                        dataParams[1] = 0x01;

                        if (ao.IsConstantPhysOutputActive)
                        {
                            // A CouOut2 output is coded as CouOut2Uk; every other physical type is
                            // coded as CouOu1Out.
                            switch (ao.Type) // CouOut1 == CouOu1Out, CouOut2 == CouOut2Uk
                            {
                                case PhysOutputType.CouOut2:
                                    dataParams[2] = (byte)MVCode.CouOut2Uk;
                                    break;
                                default:
                                    dataParams[2] = (byte)MVCode.CouOu1Out;
                                    break;
                            }
                            ByteConverter.CopyToArray((float)ao.ConstantPhysOutputValue, dataParams, 3);
                        }
                        else if (ao.IsConstantMeasValOutputActive)
                        {
                            // 0xFF selects a constant measured value, matching the 0xFF meaning
                            // when reading.
                            dataParams[2] = 0xFF;
                            ByteConverter.CopyToArray((float)ao.ConstantMeasValOutputValue, dataParams, 3);
                        }
                        else
                        {
                            // 0x00 with a zero float turns constant output off.
                            dataParams[2] = 0x00;
                            ByteConverter.CopyToArray(0.0f, dataParams, 3);
                        }

                        SendCmd(cmdNo, dataParams, device.BusAddr, out retData);
                    }
                }
            }
            if (output is RelaisOutput)
            {
                RelaisOutput ro = (RelaisOutput)output;

                byte cmdNo = 0;
                byte[] dataParams = new byte[10];
                byte[] retData;
                int i = 0;

                cmdNo = 104; //Command 104: Write label table

                // Command 104 uses the same zero-based port number as command 105, followed by the
                // MV index and the two switching points as floats.
                dataParams[i++] = (byte)(ro.HWPortId - 1);
                dataParams[i++] = MVCodeToEE31MVIndex(device, ro.Code);
                Float2ByteArray((float)ro.LowerPoint, dataParams, i); i += 4;
                Float2ByteArray((float)ro.UpperPoint, dataParams, i); i += 4;

                if (EE31Result.ACK != SendCmd(cmdNo, dataParams, device.BusAddr, out retData))
                {
                    throw new CommProtException(this, "exception.NAK.received", cmdNo, retData);
                }
            }
        }

        /// <summary>
        /// Clears the cached code lists and outputs, then rebuilds them at once. GetPhysicalOutputs
        /// goes back through the read stages above, so each call causes device traffic.
        /// </summary>
        protected void InvalidatePhysOutputCaches(Device device)
        {
            device.MVCodesMeasured = null;
            device.MVCodesCalculated = null;
            device.MVCodesTotal = null;
            device.PhysicalOutputs = null;

            GetMeasCapabilities(device, MVOrigin.Measured);
            GetPhysicalOutputs(device);
        }

        /// <summary>
        /// The 600 ms default is used when the device has no XML config, or when the attribute is
        /// missing.
        /// </summary>
        protected override uint getMinimumMeasInterval(Device device)
        {
            //default EE31
            uint defaultInterval = 600;
            // uint.MaxValue marks the value as not yet loaded. It is read from XML once and then
            // kept, while devices without XML get the default on every call and nothing is stored.
            if (uint.MaxValue == device._minimumMeasInterval)
            {
                if (null != device.XmlDataDeviceCfg)
                {
                    device._minimumMeasInterval = XmlHelper.GetAttributeAsUInt(
                        device.XmlDataDeviceCfg, "MinIntervalMSec", "//CommProt/Measurement", defaultInterval);
                }
                else
                {
                    return defaultInterval;
                }
            }
            return device._minimumMeasInterval;
        }

        protected override uint getCacheMeasValsMSec(Device device)
        {
            if (uint.MaxValue == device._cacheMeasValsMSec)
            {
                // Defaults to 1.5 times the minimum interval, truncated: 600 gives 900.
                uint defaultInterval = (uint)(getMinimumMeasInterval(device) * 1.5);
                if (null != device.XmlDataDeviceCfg)
                {
                    // Read once from the CacheMeasValsMSec attribute and stored, following the
                    // same uint.MaxValue scheme as the minimum interval.
                    device._cacheMeasValsMSec = XmlHelper.GetAttributeAsUInt(
                        device.XmlDataDeviceCfg, "CacheMeasValsMSec", "//CommProt/Measurement", defaultInterval);
                }
                else
                {
                    return defaultInterval;
                }
            }
            return device._cacheMeasValsMSec;
        }
    }
}
