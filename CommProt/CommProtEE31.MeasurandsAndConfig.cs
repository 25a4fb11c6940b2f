namespace CommProt
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;

    /// <summary>
    ///     Implementation of the CommProtEE31 communication protocol.
    /// </summary>
    public partial class CommProtEE31 : ACommProtBase
    {
        /// <summary>
        /// Gets dummy measurement values for all given MVCodes.
        /// </summary>
        /// <param name="device">EE31 device.</param>
        /// <param name="mvCodesMeasured">List of MVCode values for which to provide valid dummy measurement values.</param>
        /// <returns>List of all MeasValues measured or calculated by the device.</returns>
        protected IList<MeasValue> GetPlausibleDummyMeasVals(Device device, IList<MVCode> mvCodesMeasured)
        {
            // Codes that have no case are silently skipped, so the result can be shorter than
            // mvCodesMeasured and never contains None entries. A duplicated input code produces a
            // duplicated value.
            IList<MeasValue> measVals = new List<MeasValue>();

            foreach (MVCode mvc in mvCodesMeasured)
            {
                switch (mvc)
                {
                    case MVCode.TADT:
                    case MVCode.TEMP__DEG_C:
                    {
                        // Metric and US variants carry values in their own units: TADT 20.0 pairs
                        // with TADT_US 68.0 (20 °C = 68 °F), and TADT2 293.15 is the same 20
                        // degrees in kelvin.
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 20.0));
                        break;
                    }
                    case MVCode.TADT_US:
                    case MVCode.TEMP__DEG_F:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 68.0));
                        break;
                    }
                    case MVCode.TADT2:
                    case MVCode.TEMP__DEG_K:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 293.15));
                        break;
                    }
                    case MVCode.T2DT:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 50.0));
                        break;
                    }
                    case MVCode.RH__PCT:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 50.0));
                        break;
                    }
                    case MVCode.HADT:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 1.0));
                        break;
                    }
                    case MVCode.HADT_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 197.0));
                        break;
                    }
                    case MVCode.PADV:
                    case MVCode.PADT:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 1000.0));
                        break;
                    }
                    case MVCode.KGES:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 25.0));
                        break;
                    }
                    case MVCode.VDADJ:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 16.0));
                        break;
                    }
                    case MVCode.VDADJ_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 0.23));
                        break;
                    }
                    case MVCode.VDNADJ:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 8.0));
                        break;
                    }
                    case MVCode.VDNADJ_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 46.4));
                        break;
                    }
                    case MVCode.BZADJ:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 17.95));
                        break;
                    }
                    case MVCode.BZADJ_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 64.31));
                        break;
                    }
                    case MVCode.WOBBE:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 11.57));
                        break;
                    }
                    case MVCode.WOBBE_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 5.05));
                        break;
                    }
                    case MVCode.P:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 9.0));
                        break;
                    }
                    case MVCode.P_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 63.0));
                        break;
                    }
                    case MVCode.RE:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 43.0));
                        break;
                    }
                    case MVCode.RE_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 100000.0));
                        break;
                    }
                    case MVCode.RE2:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 300.0));
                        break;
                    }
                    case MVCode.XCO2:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, -4.0));
                        break;
                    }
                    case MVCode.XCO2_US:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 24.8));
                        break;
                    }
                    case MVCode.AV:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 0.5));
                        break;
                    }
                    case MVCode.TADV4:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 50.0));
                        break;
                    }
                    case MVCode.PARTADT:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 1000.0));
                        break;
                    }
                    case MVCode.AVO:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 25.0));
                        break;
                    }
                    case MVCode.PADT2:
                    {
                        measVals.Add(new MeasValue(mvc, MVOrigin.Measured, 1013.25));
                        break;
                    }
                    default:
                    {
                        break;
                    }
                }
            }

            return measVals;
        }

        /// <summary>
        /// Finds MVCodes of MeasValues which can be calculated by the device but which are not given in <paramref name="measVals" />.
        /// </summary>
        /// <param name="device">EE31 device.</param>
        /// <param name="measVals">List containing MeasValues which can be used as input for calculation.</param>
        /// <param name="mvCodesMeasured">List containing MVCodes which are actually measured by device.</param>
        /// <returns>
        /// List of all MeasValues calculated by the device which are not given in <paramref name="measVals" />.
        /// </returns>
        protected IList<MVCode> FindPossibleCalculatedValues(Device device, IList<MeasValue> measVals,
            IList<MVCode> mvCodesMeasured)
        {
            IList<MVCode> calcMVs = new List<MVCode>();

            // Tries every MVCode against the converter, so the result lists every code derivable
            // from the given inputs, including the inputs themselves, until the measured ones are
            // removed below.
            foreach (MVCode mvCode in Enum.GetValues(typeof(MVCode)))
            {
                MeasValue dummyVal;
                // measVals is copied to an array on each iteration; the copy only feeds the
                // converter and dummyVal is discarded, since only success matters here.
                if (this.conv.TryGetMeasValue(mvCode, measVals.ToArray(), out dummyVal))
                {
                    calcMVs.Add(mvCode);
                }
            }

            // Codes the device measures are removed so that only derived values remain;
            // List.Remove drops only the first occurrence, but each code is added at most once
            // above.
            foreach (MVCode mvc in mvCodesMeasured)
            {
                calcMVs.Remove(mvc);
            }

            return calcMVs;
        }

        /// <summary>
        /// Translate the given value according to active UnitSystem.
        /// </summary>
        /// <param name="device">The device where the value belongs to.</param>
        /// <param name="ee31MVIdx">Index of type of measurement or source of a physical output as defined in CommProtEE31-Description 
        /// "Data units of samples sent to target COM", "Channel type", "Physical output source type".</param>
        /// <seealso cref="CommProt.CommProtEE31"/>
        /// <returns>Returns the proper value according to active UnitSystem.</returns>
        /// <seealso cref="CommProt.CommProtEE31"/>
        public MVCode EE31MVIndexToMVCode(Device device, int ee31MVIdx)
        {
            bool isUnitSystemUS = device.SIUS == SIUSUnit.US;
            return this.EE31MVIndexToMVCode(device, ee31MVIdx, isUnitSystemUS);
        }

        /// <summary>
        /// Translate the given value according to the given UnitSystem.
        /// </summary>
        /// <param name="device">The device where the value belongs to.</param>
        /// <param name="ee31MVIdx">Index of type of measurement or source of a physical output as defined in CommProtEE31-Description 
        /// "Data units of samples sent to target COM", "Channel type", "Physical output source type".</param>
        /// <param name="bIsUnitSystemUS">if set to <c>true</c> [b is unit system us].</param>
        /// <seealso cref="CommProt.CommProtEE31"/>
        /// <returns>Returns the proper value according to given UnitSystem.</returns>
        /// <seealso cref="CommProt.CommProtEE31"/>
        public MVCode EE31MVIndexToMVCode(Device device, int ee31MVIdx, bool bIsUnitSystemUS)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if ((deviceEE31 != null) && deviceEE31.UseMVCodeInsteadOfEE31Index)
            {
                try
                {
                    // With this flag set the index is the MVCode value itself; the cast goes
                    // through byte, so only the low 8 bits of the index are used (for example
                    // 0x133 becomes 0x33). An unchecked enum cast never throws, so an index with
                    // no named MVCode comes back as an unnamed value, not None.
                    return (MVCode)(byte)ee31MVIdx;
                }
                catch (Exception e)
                {
                    if (this.DiagnosticOutputsLevel > 0)
                    {
                        this.DiagnosticMsg("EE31MVIndexToMVCode", "Exception: " + e.Message);
                    }
                }

                // Reached only when the cast above throws and diagnostics have been written;
                // callers get None, the same result as an unknown index on the table path.
                return MVCode.None;
            }
        
            IDictionary<byte, IList<MVCodeTranslationData>> measValsMappings;
            GetMVCodeTranslationData(device, out measValsMappings);
            // Command 0x33 is the table this translation uses; a table read for 0x67 is loaded
            // together with it but never looked up here.
            byte cmd51 = 0x33;
            // A configured table takes precedence over the built-in switch, but only for indices
            // it lists; any index it does not list still falls through to the switch below.
            if ((measValsMappings != null) && measValsMappings.ContainsKey(cmd51) && (measValsMappings[cmd51].Count > 0))
            {
                IList<MVCodeTranslationData> measValsMappings51 = measValsMappings[cmd51];
                // If the configuration lists the same index twice, the first entry in document
                // order wins.
                MVCodeTranslationData mapping = measValsMappings51.FirstOrDefault(a => a.EE31Index == ee31MVIdx);
                if (mapping != null)
                {
                    // MVCodeUS falls back to MVCode when the configuration leaves it out, so a
                    // metric-only entry returns the same code for both unit systems.
                    return bIsUnitSystemUS ? mapping.MVCodeUS : mapping.MVCode;
                }
            }

            // Built-in defaults; 9 and every index not listed here map to None. Indices 1, 10, 11,
            // 13, 14, 27, 28 and 40 return one code regardless of the unit system.
            switch (ee31MVIdx)
            {
                case 0:                     // = 0x00: Analog value 1 (for example external measurement like % for choke valve)
                    return bIsUnitSystemUS ? MVCode.TADT_US : MVCode.TADT;
                case 1:                     // = 0x01: Temperature (PT1000)
                    return MVCode.T2DT;
                case 2:                     // = 0x02: Volume speed
                    return bIsUnitSystemUS ? MVCode.VDADJ_US : MVCode.VDADJ;
                case 3:                     // = 0x03: Shrinkage factor
                    return bIsUnitSystemUS ? MVCode.VDNADJ_US : MVCode.VDNADJ;
                case 4:                     // = 0x04: Density
                    return bIsUnitSystemUS ? MVCode.BZADJ_US : MVCode.BZADJ;
                case 5:                     // = 0x05: Wobbe index
                    return bIsUnitSystemUS ? MVCode.WOBBE_US : MVCode.WOBBE;
                case 6:                     // = 0x06: Power
                    return bIsUnitSystemUS ? MVCode.P_US : MVCode.P;
                case 7:                     // = 0x07: Reynolds number
                    return bIsUnitSystemUS ? MVCode.RE_US : MVCode.RE;
                case 8:                     // = 0x08: Carbon dioxide content (CO2)
                    return bIsUnitSystemUS ? MVCode.XCO2_US : MVCode.XCO2;
                case 10:                    // = 0x0a: Pressure
                    return MVCode.PADT;
                case 11:                    // = 0x0b: Atmospheric Pressure
                    return MVCode.PADV;
                case 12:                    // = 0x0c: Humidity
                    return bIsUnitSystemUS ? MVCode.HADT_US : MVCode.HADT;
                case 13:                    // = 0x0d: Air velocity (rotation anemometer or ultrasound sensor EE31LIGA only)
                    return MVCode.AV;
                case 14:                    // = 0x0e: Stack air velocity (in SI unit) 
                    return MVCode.AVO;
                case 27:                    // = 0x1b: Particle values
                    return MVCode.PARTADT;
                case 28:                    // = 0x1c: Temperature loss
                    return MVCode.TADV4;
                case 40:                    // = 0x28: Total measurement
                    return MVCode.KGES;
                default:
                    return MVCode.None;
            }
        }

        /// <summary>
        /// Translates a MVCode to EE31 MV index.
        /// </summary>
        /// <param name="device">Device which is used for translation.</param>
        /// <param name="mvCode">MVCode to translate.</param>
        /// <returns>Equivalent EE31 MV index.</returns>
        public byte MVCodeToEE31MVIndex(Device device, MVCode mvCode)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if ((deviceEE31 != null) && deviceEE31.UseMVCodeInsteadOfEE31Index)
            {
                // Inverse of the byte cast in EE31MVIndexToMVCode for the same flag; an MVCode
                // whose value exceeds 255 keeps only its low 8 bits.
                return (byte)mvCode;
            }

            IDictionary<byte, IList<MVCodeTranslationData>> mappings;
            GetMVCodeTranslationData(device, out mappings);
            byte cmd51 = 0x33;
            if ((mappings != null) && mappings.ContainsKey(cmd51) && (mappings[cmd51].Count > 0))
            {
                IList<MVCodeTranslationData> mappings51 = mappings[cmd51];
                // Matches either the metric or the US code, so both unit systems map back to the
                // same index. If several entries name the code, the first in document order wins.
                MVCodeTranslationData mapping = mappings51.
                    FirstOrDefault(a => (a.MVCode == mvCode || a.MVCodeUS == mvCode));
                if (mapping != null)
                {
                    return (byte)mapping.EE31Index;
                }
            }

            // This direction accepts more codes than EE31MVIndexToMVCode returns: TADT2, ABSBR,
            // ZWRO, RE2 and CO2 map to an index that translates back to a different code, so a
            // round trip is not guaranteed to return the starting code.
            switch (mvCode)
            {
                case MVCode.TADT:
                case MVCode.TADT_US:
                case MVCode.TADT2:
                {
                    return 0;
                }
                case MVCode.T2DT:
                {
                    return 1;
                }
                case MVCode.VDADJ:
                case MVCode.VDADJ_US:
                {
                    return 2;
                }
                case MVCode.VDNADJ:
                case MVCode.VDNADJ_US:
                case MVCode.ABSBR:
                {
                    return 3;
                }
                case MVCode.BZADJ:
                case MVCode.BZADJ_US:
                case MVCode.ZWRO:
                {
                    return 4;
                }
                case MVCode.WOBBE:
                case MVCode.WOBBE_US:
                {
                    return 5;
                }
                case MVCode.P:
                case MVCode.P_US:
                {
                    return 6;
                }
                case MVCode.RE:
                case MVCode.RE_US:
                case MVCode.RE2:
                {
                    return 7;
                }
                case MVCode.XCO2:
                case MVCode.XCO2_US:
                case MVCode.CO2:
                {
                    return 8;
                }
                case MVCode.PADT:
                {
                    return 10;
                }
                case MVCode.PADV:
                {
                    return 11;
                }
                case MVCode.HADT:
                case MVCode.HADT_US:
                {
                    return 12;
                }
                case MVCode.AV:
                {
                    return 13;
                }
                case MVCode.AVO:
                {
                    return 14;
                }
                case MVCode.PARTADT:
                {
                    return 27;
                }
                case MVCode.TADV4:
                {
                    return 28;
                }
                case MVCode.KGES:
                {
                    return 40;
                }
                default:
                {
                    // 0xFF marks a code with no index; callers have to test for it, because it is
                    // a valid byte and is not rejected here.
                    return 0xFF;
                }
            }
        }

        /// <summary>
        /// Translates EE31 PhysType to PhysOutputType.
        /// </summary>
        /// <param name="ee31PhysType">EE31 PhysType.</param>
        /// <returns>PhysOutputType.</returns>
        public PhysOutputType EE31PhysTypeToPhysType(byte ee31PhysType)
        {
            switch (ee31PhysType)
            {
                // Only 0 means current; every other byte is read as voltage, so unknown values
                // never produce an error. The reverse direction writes 1 for anything except
                // Current.
                case 0:
                    {
                        return PhysOutputType.I;
                    }
                default:
                    {
                        return PhysOutputType.U;
                    }
            }
        }

        /// <summary>
        /// Translates PhysOutputType to EE31 PhysType.
        /// </summary>
        /// <param name="physType">PhysOutputType.</param>
        /// <returns>EE31 PhysType.</returns>
        public byte PhysTypeToEE31PhysType(PhysOutputType physType)
        {
            switch (physType)
            {
                case PhysOutputType.I:
                    {
                        return 0;
                    }
                default:
                    {
                        return 1;
                    }
            }
        }

        /// <summary>
        /// Loads all values relevant for communication, which are hardcoded in the device configuration.
        /// Sets up corresponding members (e.g. XyzNumbers).
        /// </summary>
        /// <param name="device">The device for which to configure CommProt.</param>
        protected void LoadCmdSpecialTreatments(Device device)
        {
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            // Defaults to false when the attribute is absent or empty. The value is written to the
            // device on every call, so a reload resets a flag set earlier.
            bool useMVCodeInsteadOfEE31Index = false;
            string cfgUseMVCodeInsteadOfEE31IndexStr = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg,
                "UseMVCodeInsteadOfEE31Index", "//CommProt/EE31Protocol/CmdSpecialTreatments", string.Empty);
            if (!string.IsNullOrEmpty(cfgUseMVCodeInsteadOfEE31IndexStr))
            {
                useMVCodeInsteadOfEE31Index = BoolConverter.Parse(cfgUseMVCodeInsteadOfEE31IndexStr);
            }

            deviceEE31.UseMVCodeInsteadOfEE31Index = useMVCodeInsteadOfEE31Index;

            // Read parameters correction data
            string cfgCorrectionPath = @"//CommProt/EE31Protocol/CmdSpecialTreatments";
            // The loop below assumes a navigator comes back even when the path is absent from the
            // configuration.
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgCorrectionPath);
            XPathNodeIterator subList = node.SelectChildren("CmdSpecialTreatment", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string cmdStr = sub.GetAttribute("Cmd", string.Empty);
                string unsupStr = sub.GetAttribute("Unsupported", string.Empty);
                string revByteStr = sub.GetAttribute("ReverseByteOrder", string.Empty);
                string maxParamCntStr = sub.GetAttribute("MaxParams", string.Empty);
                if (!string.IsNullOrEmpty(cmdStr))
                {
                    // Entries without a Cmd attribute are skipped entirely, even if they carry
                    // other attributes.
                    byte cmd = ByteConverter.Parse(cmdStr);

                    // Unsupported and ReverseByteOrder can only be switched on from the
                    // configuration; false or an absent attribute leaves any earlier setting
                    // unchanged.
                    if (!string.IsNullOrEmpty(unsupStr) && BoolConverter.Parse(unsupStr))
                    {
                        deviceEE31.SetCmdUnsupported(cmd, SettingSource.DeviceConfigFile);
                    }

                    if (!string.IsNullOrEmpty(revByteStr) && BoolConverter.Parse(revByteStr))
                    {
                        deviceEE31.SetReverseByteOrder(cmd, SettingSource.DeviceConfigFile);
                    }

                    if (!string.IsNullOrEmpty(maxParamCntStr))
                    {
                        CmdSpecialTreatment cst = deviceEE31.LookupOrCreateCmdSpecialTreatment(cmd);
                        // MaxParams is parsed with int.Parse under the current culture, so a
                        // non-numeric value throws and aborts the remaining entries.
                        cst.MaxParams = int.Parse(maxParamCntStr);
                    }
                }
            }
        }

        /// <summary>
        /// Fills an emulated (simulated) response array corresponding to the given command with data given in
        /// device config data.
        /// </summary>
        /// <param name="device">The device for which to get command emulation data.</param>
        /// <param name="cmdByte">The command byte of the queried command.</param>
        /// <param name="emulatedResponse">The emulated (simulated) response that needs to be provided.</param>
        protected void GetCmdEmulationData(Device device, byte cmdByte, out byte[] emulatedResponse)
        {
            emulatedResponse = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            // The attribute lookup is a literal string match on the two-digit lower-case hex form
            // (for example 0x1a), so the configuration has to spell Cmd exactly that way; 0x1A
            // would not match.
            string cmdStr = string.Format("0x{0:x2}", cmdByte);
            string cfgPath = string.Format(@"//CommProt/EE31Protocol/Emulate[@Cmd='{0}']", cmdStr);
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            IList<byte> responseList = new List<byte>();
            string rspDataString = node.GetAttribute("Response", string.Empty);
            // A missing Response attribute leaves emulatedResponse null, which means no emulation.
            // A present attribute that contains only commas gives an empty array, not null.
            if (rspDataString.Length > 0)
            {
                // Empty items are dropped, so "0x01,,0x02" gives two bytes.
                string[] rspData = rspDataString.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rspDataItem in rspData)
                {
                    responseList.Add(ByteConverter.Parse(rspDataItem));
                }

                emulatedResponse = responseList.ToArray();
            }
        }

        /// <summary>
        /// Gets adjustment commandos to access customer adjustment data.
        /// </summary>
        /// <param name="device">The device for which to get customer adjustment commands data.</param>
        /// <param name="adjustmentAccessData">The customer adjustment access data.</param>
        protected void GetCustomerAdjustmentAccessData(Device device,
            out IList<CustomerAdjustmentAccessData> adjustmentAccessData)
        {
            adjustmentAccessData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            // The parsed list is cached on the device and reused from then on; later changes to
            // the configuration XML are not picked up. An empty list is cached too, so a
            // configuration without entries is read only once.
            if (deviceEE31.CfgCustomerAdjustmentAccessDatas != null)
            {
                adjustmentAccessData = deviceEE31.CfgCustomerAdjustmentAccessDatas;
                return;
            }

            adjustmentAccessData = new List<CustomerAdjustmentAccessData>();
            // The data set for the multi-command access is selected by the literal Cmd="Multiple",
            // not by a command byte.
            string cmdStr = "Multiple";
            string cfgPath = string.Format(@"//CommProt/EE31Protocol/CustomerAdjustmentDatas[@Cmd='{0}']", cmdStr);
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            XPathNodeIterator subList = node.SelectChildren("CustomerAdjustmentData", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string mvClassStr = sub.GetAttribute("MVClass", string.Empty);
                string cmdOffsetGainStr = sub.GetAttribute("CmdOffsetGain", string.Empty);
                string cmdDateStr = sub.GetAttribute("CmdDate", string.Empty);
                // Entries need both MVClass and CmdOffsetGain. CmdDate is optional and defaults to
                // 0.
                if (!string.IsNullOrEmpty(mvClassStr) && !string.IsNullOrEmpty(cmdOffsetGainStr))
                {
                    if (string.IsNullOrEmpty(cmdDateStr))
                    {
                        cmdDateStr = "0";
                    }

                    CustomerAdjustmentAccessData cad = new CustomerAdjustmentAccessData();
                    cad.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                    cad.CmdOffsetGain = ByteConverter.ParseInvariantCulture(cmdOffsetGainStr);
                    cad.CmdDate = ByteConverter.ParseInvariantCulture(cmdDateStr);
                    adjustmentAccessData.Add(cad);
                }
            }

            deviceEE31.CfgCustomerAdjustmentAccessDatas = adjustmentAccessData;
        }

        /// <summary>
        /// Gets adjustment commandos to access customer adjustment data.
        /// </summary>
        /// <param name="device">The device for which to get customer adjustment commands data.</param>
        /// <param name="adjustmentAccessData">The customer adjustment access data for command 0x6b.</param>
        protected void GetCustomerAdjustmentAccessData0x6b(Device device,
            out IList<CustomerAdjustmentAccessData0x6b> adjustmentAccessData)
        {
            adjustmentAccessData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            if (deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b != null)
            {
                adjustmentAccessData = deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b;
                return;
            }

            adjustmentAccessData = new List<CustomerAdjustmentAccessData0x6b>();
            // Builds the selector "0x6b"; the configuration must use this exact lower-case form.
            string cmdStr = string.Format("0x{0:x2}", 0x6b);
            string cfgPath = string.Format(@"//CommProt/EE31Protocol/CustomerAdjustmentDatas[@Cmd='{0}']", cmdStr);
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            XPathNodeIterator subList = node.SelectChildren("CustomerAdjustmentData", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string mvClassStr = sub.GetAttribute("MVClass", string.Empty);
                string addrOffsetStr = sub.GetAttribute("AddrOffset", string.Empty);
                string addrGainStr = sub.GetAttribute("AddrGain", string.Empty);
                string addrDateStr = sub.GetAttribute("AddrDate", string.Empty);
                // AddrDate is optional and defaults to address 0; offset and gain addresses are
                // required.
                if (!string.IsNullOrEmpty(mvClassStr) && !string.IsNullOrEmpty(addrOffsetStr) &&
                    !string.IsNullOrEmpty(addrGainStr))
                {
                    if (string.IsNullOrEmpty(addrDateStr))
                    {
                        addrDateStr = "0";
                    }

                    CustomerAdjustmentAccessData0x6b cad = new CustomerAdjustmentAccessData0x6b();
                    cad.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                    cad.AddrOffset = UInt16Converter.ParseInvariantCulture(addrOffsetStr);
                    cad.AddrGain = UInt16Converter.ParseInvariantCulture(addrGainStr);
                    cad.AddrDate = UInt16Converter.ParseInvariantCulture(addrDateStr);
                    adjustmentAccessData.Add(cad);
                }
            }

            deviceEE31.CfgCustomerAdjustmentAccessDatasCmd0x6b = adjustmentAccessData;
        }

        /// <summary>
        /// Gets settings of customer adjustment data for use in multiPointCalibrationSetPoint.
        /// </summary>
        /// <param name="device">The device for which to get customer adjustment settings.</param>
        /// <param name="adjustmentSetData">The customer adjustment access data for use in multiPointCalibrationSetPoint.</param>
        protected void GetCustomerAdjustmentSetData(Device device,
            out IList<CustomerAdjustmentSetData> adjustmentSetData)
        {
            adjustmentSetData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            if (deviceEE31.CfgCustomerAdjustmentSetDatas != null)
            {
                adjustmentSetData = deviceEE31.CfgCustomerAdjustmentSetDatas;
                return;
            }

            adjustmentSetData = new List<CustomerAdjustmentSetData>();
            string cfgPath = @"//CommProt/EE31Protocol/SetCustomerAdjustments";
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            XPathNodeIterator subList = node.SelectChildren("SetCustomerAdjustment", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string mvClassStr = sub.GetAttribute("MVClass", string.Empty);
                string cmdStr = sub.GetAttribute("Cmd", string.Empty);
                string mvCodeMetricStr = sub.GetAttribute("MVCode", string.Empty);
                string mvCodeUsCustomaryStr = sub.GetAttribute("MVCodeUS", string.Empty);
                if (!string.IsNullOrEmpty(mvClassStr) && !string.IsNullOrEmpty(cmdStr) &&
                    !string.IsNullOrEmpty(mvCodeMetricStr))
                {
                    // A missing US code falls back to the metric code, so entries for classes
                    // without unit variants need only MVCode.
                    if (string.IsNullOrEmpty(mvCodeUsCustomaryStr))
                    {
                        mvCodeUsCustomaryStr = mvCodeMetricStr;
                    }

                    CustomerAdjustmentSetData cad = new CustomerAdjustmentSetData();
                    cad.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                    cad.Cmd = ByteConverter.ParseInvariantCulture(cmdStr);
                    cad.MVCode = MVCodeHelper.ParseSafe(mvCodeMetricStr, true);
                    cad.MVCodeUS = MVCodeHelper.ParseSafe(mvCodeUsCustomaryStr, true);
                    adjustmentSetData.Add(cad);
                }
            }

            deviceEE31.CfgCustomerAdjustmentSetDatas = adjustmentSetData;
        }

        /// <summary>
        /// Gets translation data for use in EE31MVIndexToMVCode.
        /// </summary>
        /// <param name="device">The device for which to get translation settings.</param>
        /// <param name="translationData">Dictionary of EE31/EE311 commands and their translation data 
        /// (for use in EE31MVIndexToMVCode function).</param>
        protected void GetMVCodeTranslationData(Device device,
            out IDictionary<byte, IList<MVCodeTranslationData>> translationData)
        {
            translationData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            // Cached after the first load, including the firmware-range filtering below. A device
            // whose FirmwareVersionCoded changes after the first call keeps the tables chosen for
            // the old version.
            if (deviceEE31.CfgMVCodeTranslations != null)
            {
                translationData = deviceEE31.CfgMVCodeTranslations;
                return;
            }

            translationData = new Dictionary<byte, IList<MVCodeTranslationData>>();
            // Each command gets its own list, even when empty, so a looked-up key is always
            // present after loading.
            byte[] cmds = new byte[] { 0x67, 0x33 };
            foreach (byte cmd in cmds)
            {
                translationData[cmd] = new List<MVCodeTranslationData>();
                // Read translation settings.
                string cfgPath = @"//CommProt/EE31Protocol";
                XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
                // The whole MVCodeTranslations set is rescanned for each command, and only the
                // blocks whose Cmd parses to the current byte are used.
                XPathNodeIterator subList = node.SelectChildren("MVCodeTranslations", string.Empty);
                foreach (XPathNavigator sub in subList)
                {
                    string cmdStr = sub.GetAttribute("Cmd", string.Empty);
                    string fromFW = sub.GetAttribute("FromFW", string.Empty);
                    string toFW = sub.GetAttribute("ToFW", string.Empty);
                    if (!string.IsNullOrEmpty(cmdStr))
                    {
                        byte cmdByte;
                        if (ByteConverter.TryParse(cmdStr, out cmdByte) && (cmdByte == cmd))
                        {
                            uint? fromFWCoded = null;
                            uint? toFWCoded = null;
                            if (!string.IsNullOrEmpty(fromFW))
                            {
                                fromFWCoded = Device.BuildFirmwareVersionCoded(fromFW);
                            }

                            if (!string.IsNullOrEmpty(toFW))
                            {
                                toFWCoded = Device.BuildFirmwareVersionCoded(toFW);
                            }

                            // FromFW and ToFW are both inclusive bounds; a missing bound is open.
                            // Several blocks in range are concatenated in document order, so an
                            // earlier block's entry for an index shadows a later one.
                            if (fromFWCoded.HasValue && (device.FirmwareVersionCoded < fromFWCoded.Value))
                            {
                                continue;
                            }

                            if (toFWCoded.HasValue && (device.FirmwareVersionCoded > toFWCoded.Value))
                            {
                                continue;
                            }

                            XPathNodeIterator mappingList =
                                sub.SelectChildren("MVCodeTranslation", string.Empty);
                            foreach (XPathNavigator mapping in mappingList)
                            {
                                string ee31IndexStr = mapping.GetAttribute("EE31Index", string.Empty);
                                string mvCodeMetricStr = mapping.GetAttribute("MVCode", string.Empty);
                                string mvCodeUsCustomaryStr = mapping.GetAttribute("MVCodeUS", string.Empty);
                                if (!string.IsNullOrEmpty(ee31IndexStr) && !string.IsNullOrEmpty(mvCodeMetricStr))
                                {
                                    if (string.IsNullOrEmpty(mvCodeUsCustomaryStr))
                                    {
                                        mvCodeUsCustomaryStr = mvCodeMetricStr;
                                    }

                                    MVCodeTranslationData mtd = new MVCodeTranslationData();
                                    mtd.EE31Index = IntConverter.ParseInvariantCulture(ee31IndexStr);
                                    mtd.MVCode = MVCodeHelper.ParseSafe(mvCodeMetricStr, true);
                                    mtd.MVCodeUS = MVCodeHelper.ParseSafe(mvCodeUsCustomaryStr, true);
                                    translationData[cmd].Add(mtd);
                                }
                            }
                        }
                    }
                }
            }

            deviceEE31.CfgMVCodeTranslations = translationData;
        }

        /// <summary>
        /// Gets settings of measurement intervals.
        /// </summary>
        /// <param name="device">The device for which to get measurement interval settings.</param>
        /// <param name="measIntervalData">A list of measurement intervals - later to be used to create a dictionary for easier access.</param>
        protected virtual void GetMeasurementIntervalsData(Device device,
                out IList<MeasurementIntervalData> measIntervalData)
        {
            measIntervalData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            if (deviceEE31.CfgMeasIntervals != null)
            {
                measIntervalData = deviceEE31.CfgMeasIntervals;
                return;
            }

            measIntervalData = new List<MeasurementIntervalData>();

            // Read measurement intervals.
            string cfgPath = @"//CommProt/EE31Protocol/MeasurementIntervals";
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            XPathNodeIterator subList = node.SelectChildren("MeasurementInterval", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string ee31IndexStr = sub.GetAttribute("EE31Index", string.Empty);
                string mvClassStr = sub.GetAttribute("MVClass", string.Empty);
                string minValueStr = sub.GetAttribute("MinValue", string.Empty);
                string maxValueStr = sub.GetAttribute("MaxValue", string.Empty);
                string dataTypeStr = sub.GetAttribute("DataType", string.Empty);
                string fromEE31FactorStr = sub.GetAttribute("FromEE31Factor", string.Empty);
                if (!string.IsNullOrEmpty(ee31IndexStr) && !string.IsNullOrEmpty(mvClassStr))
                {
                    // Missing MinValue and MaxValue both default to 0.0, so an entry without
                    // bounds has an empty interval; FromEE31Factor defaults to 1.0, meaning no
                    // scaling.
                    if (string.IsNullOrEmpty(minValueStr))
                    {
                        minValueStr = "0.0";
                    }

                    if (string.IsNullOrEmpty(maxValueStr))
                    {
                        maxValueStr = "0.0";
                    }

                    if (string.IsNullOrEmpty(fromEE31FactorStr))
                    {
                        fromEE31FactorStr = "1.0";
                    }

                    EE31MeasurementIntervalData mid = new EE31MeasurementIntervalData();
                    mid.EE31Index = IntConverter.ParseInvariantCulture(ee31IndexStr);
                    mid.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                    mid.MinValue = DoubleConverter.ParseInvariantCulture(minValueStr);
                    mid.MaxValue = DoubleConverter.ParseInvariantCulture(maxValueStr);
                    // DataType has no default; an empty or missing attribute goes to the parser as
                    // is.
                    mid.DataType = IntConverter.ParseInvariantCulture(dataTypeStr);
                    mid.FromEE31Factor = DoubleConverter.ParseInvariantCulture(fromEE31FactorStr);
                    measIntervalData.Add(mid);
                }
            }

            deviceEE31.CfgMeasIntervals = measIntervalData;
        }

        /// <summary>
        /// Gets the "AutoAdjustment" information for the adjustment routine.
        /// </summary>
        /// <param name="device">The device for which to get the "AutoAdjustment" information.</param>
        /// <param name="autoAdjustmentData">The "AutoAdjustment" information of MVClass'es.</param>
        protected void GetAutoAdjustmentsData(Device device, out IList<AutoAdjustmentData> autoAdjustmentData)
        {
            autoAdjustmentData = null;
            DeviceEE31 deviceEE31 = device as DeviceEE31;
            if (deviceEE31 == null)
            {
                return;
            }

            if (deviceEE31.CfgAutoAdjustments != null)
            {
                autoAdjustmentData = deviceEE31.CfgAutoAdjustments;
                return;
            }

            autoAdjustmentData = new List<AutoAdjustmentData>();

            string cfgPath = @"//CommProt/EE31Protocol/AutoAdjustments";
            XPathNavigator node = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, cfgPath);
            XPathNodeIterator subList = node.SelectChildren("AutoAdjustment", string.Empty);
            foreach (XPathNavigator sub in subList)
            {
                string mvClassStr = sub.GetAttribute("MVClass", string.Empty);
                // Only MVClass is read; an entry being present marks that class for
                // auto-adjustment.
                if (!string.IsNullOrEmpty(mvClassStr))
                {
                    AutoAdjustmentData aad = new AutoAdjustmentData();
                    aad.MVClass = MVClassHelper.ParseSafe(mvClassStr);
                    autoAdjustmentData.Add(aad);
                }
            }

            deviceEE31.CfgAutoAdjustments = autoAdjustmentData;
        }

        /// <summary>
        /// Device for CommProtEE31.
        /// </summary>
        public partial class DeviceEE31 : Device
        {
            #region Properties

            public IDictionary<byte, CmdSpecialTreatment> CmdSpecialTreatments { get; internal set; }

            public bool UseMVCodeInsteadOfEE31Index { get; internal set; }

            public IList<CustomerAdjustmentAccessData> CfgCustomerAdjustmentAccessDatas { get; internal set; }

            public IList<CustomerAdjustmentAccessData0x6b> CfgCustomerAdjustmentAccessDatasCmd0x6b { get; internal set; }

            public IList<CustomerAdjustmentSetData> CfgCustomerAdjustmentSetDatas { get; internal set; }

            #endregion
        }
    }
}
