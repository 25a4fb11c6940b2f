/*
 * Holds the identity, port settings and configuration of one connected device, and offers helpers
 * that parse measurand names, build coded firmware versions and choose display formats from that
 * configuration. The constructor fills only identity, port and bus data and leaves every
 * configuration list and dictionary null; these are filled later through their non-public setters,
 * so most helpers handle null and fall back to defaults. Per-measurand properties and per-view
 * hide conditions live in dictionaries that the LookupOrCreate methods create lazily, while the
 * plain Lookup methods only read them and return null when nothing is there. Override sections
 * from XmlDataOverrides reach a callback only for DeviceInfo entries that match this device's
 * ProductId and ProductClassId.
 */
namespace CommProt {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Xml.XPath;

    public class Device
    {
        #region protected fields
        protected internal uint _minimumMeasInterval;
        protected internal uint _cacheMeasValsMSec;
        #endregion

        #region public properties

        public string Port { get; private set; }

        public ComPortSettings ComPortSettingsActive { get; internal set; }

        public ComPortSettings ComPortSettingsCustomer { get; internal set; }

        /// <summary>
        /// - 0 unknown (native protocol undefined)
        /// - else busAddr + 1 (native protocol known or no native protocol)
        /// </summary>
        public byte DiasNativeProtocol { get; internal set; }

        /// <summary>
        /// The address on the RS485 bus 1 .. 16, where 0 is invalid (Used for RS485).
        /// </summary>
        public int BusAddr { get; internal set; }

        /// <summary>
        /// The private setter means only the constructor assigns this, so it is fixed for the
        /// lifetime of the instance, like Port.
        /// </summary>
        public int ProtocolId { get; private set; }

        /// <summary>
        /// The external device model identifier. ("x700.200.000.060")
        /// </summary>
        public string ProductId { get; protected set; }

        /// <summary>
        /// The first two octets ("x700").
        /// </summary>
        public string ProductClassId { get; protected internal set; }

        /// <summary>
        /// All but the first two octets (".200.000.060").
        /// </summary>
        public string ProductVariationId { get; protected internal set; }

        /// <summary>
        /// The name of the device.
        /// </summary>
        public string DeviceName { get; protected internal set; }

        /// <summary>
        /// The device serialnumber ("01920026").
        /// </summary>
        public string SerialNumber { get; protected internal set; }

        /// <summary>
        /// The firmware version of the device ("07.03.0005").
        /// </summary>
        public string FirmwareVersion { get; protected internal set; }

        public uint FirmwareVersionCoded { get; protected internal set; }

        /// <summary>
        /// The hardware code of the device, if omissible eg.: "ST_2.0"
        /// </summary>
        public string HWCode { get; protected internal set; }

        /// <summary>
        /// ("9.99.999","9.99.910")
        /// </summary>
        public IList<FirmwareUpdateDefinition> FirmwareUpdatePossibleTo { get; protected internal set; }

        public SIUSUnit SIUS { get; protected internal set; }

        public UnitConversionStrategy UnitConversion { get; protected internal set; }

        /// <summary>
        /// Public and settable from outside, and null after construction until something assigns
        /// it.
        /// </summary>
        public IList<MeasurementIntervalData> CfgMeasIntervals { get; set; }

        /// <summary>
        /// Custom extension.
        /// </summary>
        public bool HasDisplayModule { get; internal set; }

        /// <summary>
        /// Indicates that a reset operation is allowed and has effect for all related device settings (No adjustment reset, no parameter reset restoration).
        /// </summary>
        public bool SupportsFactoryReset { get; internal set; }

        /// <summary>
        /// Indicates that a reboot operation has effect.
        /// </summary>
        public bool SupportsReboot { get; internal set; }

        /// <summary>
        /// Custom extension.
        /// </summary>
        public ResetCustomerAdjustmentsLimitation ResetCustomerAdjustmentsLimitation { get; internal set; }
        #endregion

        #region protected properties
        /// <summary>
        /// Configuration state filled after construction; every list and dictionary here starts
        /// null, so each reader must handle null.
        /// </summary>
        protected internal XPathNavigator XmlDataDeviceCfg { get; set; }
        protected internal XPathNavigator XmlDataOverrides { get; set; }
        protected internal IList<MVCode> MVCodesMeasured { get; set; }
        protected internal IList<MVCode> MVCodesCalculated { get; set; }
        protected internal IList<MVCode> MVCodesTotal { get; set; }
        protected internal IList<MeasValue> LastMeasVals { get; set; }
        protected internal bool LimitDefaultMVCodeRangesByPhysOutputSettings { get; set; }
        protected internal IDictionary<MVCode, Limit<double>> DefaultMVCodeRanges { get; set; }
        protected internal IDictionary<MVCode, Limit<double>> DeviceMVCodeRanges { get; set; }
        protected internal IList<PhysOutput> PhysicalOutputs { get; set; }
        internal IDictionary<MVCode, MVCodeProps> MVCodeProperties { get; set; }
        protected internal IDictionary<MVCode, bool> ShowDeviceMVCodeRanges { get; set; }
        protected internal bool ShowDeviceAnalogOutputs { get; set; }
        internal IDictionary<string, HideViewConds> HideViewConditions { get; set; }
        #endregion

        #region ctor(s)
        /// <summary>
        /// Only identity, port and bus data come from the arguments; both ComPortSettings start as
        /// fresh default instances, and all configuration collections stay null until filled.
        /// </summary>
        public Device(string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId)
        {
            Port = port;
            ComPortSettingsActive = new ComPortSettings();
            ComPortSettingsCustomer = new ComPortSettings();
            DiasNativeProtocol = 0;
            BusAddr = busAddr;
            ProtocolId = protocolId;

            ProductId = productId;
            ProductClassId = productClassId;
            ProductVariationId = productVariationId;
            SIUS = SIUSUnit.Undefined;
            UnitConversion = UnitConversionStrategy.DeviceOverLanguageSetting;
            CfgMeasIntervals = null;

            HasDisplayModule = false;
            SupportsFactoryReset = false;
            SupportsReboot = false;
            ResetCustomerAdjustmentsLimitation = ResetCustomerAdjustmentsLimitation.NoLimitation; 

            XmlDataDeviceCfg = null;
            MVCodesMeasured = null;
            MVCodesCalculated = null;
            MVCodesTotal = null;
            LastMeasVals = null;
            LimitDefaultMVCodeRangesByPhysOutputSettings = false;
            DefaultMVCodeRanges = null;
            DeviceMVCodeRanges = null;
            PhysicalOutputs = null;
            MVCodeProperties = null;
            ShowDeviceMVCodeRanges = null;
            ShowDeviceAnalogOutputs = false;
            HideViewConditions = null;

            _minimumMeasInterval = UInt32.MaxValue;
            _cacheMeasValsMSec = UInt32.MaxValue;
        }
        #endregion

        #region public functions
        /// <summary>
        /// The base implementation always returns false; it is virtual so a derived device type can
        /// override it.
        /// </summary>
        public virtual bool UseAlternativeProductId()
        {
            return false;
        }
        #endregion

        #region  public object overrides
        /// <summary>
        /// A null SerialNumber or FirmwareVersion is concatenated as an empty string, so missing
        /// identity data does not make this throw.
        /// </summary>
        public override string ToString()
        {
            return ProductId + " - Serial: " + SerialNumber + ", FW: " + FirmwareVersion;
        }
        #endregion

        #region code helpers (utils)
        public MVCode ParseMVCode(string value)
        {
            MVCode code = MVCode.INVALID;
            if (value != null) {
                try {
                    // [@...] stuff indicates other common sensor variables, which the device does support. 
                    value = StringHelper.TruncateAt("[", value).Trim();
                    if(value.Length > 0 && '@' == value[0]) {
                        int i = 0;
                        value = value.Substring(1);
                        if(value.Length > 0 && char.IsDigit(value[value.Length-1])) {
                            // Only the last character is read, so '@PhysOut12' gives index 2 and
                            // the name 'PhysOut1', which then matches no case.
                            i = int.Parse(value.Substring(value.Length-1));
                            value = value.Substring(0, value.Length - 1);
                        }

                        switch(value) {
                            case "PhysOut":
                                // At the moment only physOutputs are supported
                                if (PhysicalOutputs != null && PhysicalOutputs.Count >= i) {
                                    // The trailing digit is a 1-based position in PhysicalOutputs.
                                    code = PhysicalOutputs[i - 1].Code;
                                    return code;
                                }
                                return MVCode.INVALID;
                        }
                    }
                    // Reached for plain names and for '@' names other than PhysOut, with the '@'
                    // and trailing digit already stripped.
                    code = MVCodeHelper.ParseSafe(value, true);
                } catch {}
            }
            return code;
        }

        /// <summary>
        /// Convenience overload that discards the resolved MVCode.
        /// </summary>
        public MVClass ParseMVClass(string value)
        {
            MVCode? mvCode;
            return ParseMVClass(value, out mvCode);
        }

        public MVClass ParseMVClass(string value, out MVCode? mvCode)
        {
            mvCode = null;
            MVClass mvClass = MVClass.INVALID;
            if (value != null)
            {
                try
                {
                    // [@...] stuff indicates other common sensor variables, which the device does support. 
                    var name = StringHelper.TruncateAt("[", value).Trim();
                    if(name.Length > 0 && '@' == name[0]) {
                        int i = 0;
                        name = name.Substring(1);
                        if (name.Length > 0 && char.IsDigit(name[name.Length - 1])) {
                            i = int.Parse(name.Substring(name.Length - 1));
                            name = name.Substring(0, name.Length - 1);
                        }

                        switch(name) {
                            case "PhysOut":
                                // At the moment only physOutputs are supported
                                if (PhysicalOutputs != null && PhysicalOutputs.Count >= i) {
                                    mvCode = PhysicalOutputs[i - 1].Code;
                                    mvClass = MVEnumerator.GetClass((MVCode)mvCode);
                                    return mvClass;
                                }
                                // Returns directly, so a missing physical output does not fall
                                // back to parsing the value as an MVCode.
                                return MVClass.INVALID;
                        }
                    }
                    mvClass = MVClassHelper.ParseSafe(name);
                }
                catch{}

                // A class name wins; the value is tried as an MVCode only when class parsing
                // failed or threw.
                if (mvClass == MVClass.INVALID) {
                    mvCode = ParseMVCode(value);
                    // INVALID is turned into null so callers need only test mvCode for null.
                    if (mvCode == null || mvCode == MVCode.INVALID) {
                        mvCode = null;
                    }
                    else {
                        mvClass = MVEnumerator.GetClass((MVCode)mvCode);
                    }
                }
            }
            return mvClass;
        }

        /// <summary>
        /// Packs a version into one decimal-coded uint: 7.3.5 becomes 7*1000000 + 3*1000 + 5 =
        /// 7003005. Minor and revision must stay below 1000, or they spill into the next field.
        /// </summary>
        public static uint BuildFirmwareVersionCoded(uint major, uint minor, uint revision = 0)
        {
            return (major * 1000000) + (minor * 1000) + (revision);
        }

        /// <summary>
        /// Splits on '.' and takes the first three parts as major, minor and revision. Missing or
        /// non-numeric parts count as 0 because TryParse yields 0 on failure, and parts after the
        /// third are ignored. '07.03.0005' gives 7003005. value must not be null.
        /// </summary>
        public static uint BuildFirmwareVersionCoded(string value)
        {
            uint major = 0;
            uint minor = 0;
            uint revision = 0;
            int i = 0;
            string[] parts = value.Split('.');
            foreach (string p in parts) {
                i++;
                switch (i) {
                    case 1: uint.TryParse(p, out major); break;
                    case 2: uint.TryParse(p, out minor); break;
                    case 3: uint.TryParse(p, out revision); break;
                }
            }
            return Device.BuildFirmwareVersionCoded(major, minor, revision);
        }

        public string GetDefaultStringFormat(MVCode mvCode)
        {
            return GetDefaultStringFormat(mvCode, 0, false);
        }

        /// <summary>
        /// Marks every decimal as optional, e.g. '{1:0.##}' for idxPos 1 and 2 decimals.
        /// </summary>
        public string GetDefaultStringFormatNoFixedDecimals(MVCode mvCode, int idxPos = 0)
        {
            return GetDefaultStringFormat(mvCode, idxPos, true);
        }

        /// <summary>
        /// Builds a composite format item for string.Format. The number of digits comes from
        /// GetDefaultDecimals, clamped to 0..9. The first FormatFixedDecimals of them are '0',
        /// which is always shown, and the rest are '#', shown only when non-zero. With 3 decimals
        /// and 1 fixed at index 0 the mask is '{0:0.0##}'. noFixedDecimals turns every digit into
        /// '#'.
        /// </summary>
        public string GetDefaultStringFormat(MVCode mvCode, int idxPos, bool noFixedDecimals = false)
        {
            var fixedDecimals = 0;
            var mvCodeProps = LookupMVCodeProps(mvCode);
            if (!noFixedDecimals && mvCodeProps != null && mvCodeProps.FormatFixedDecimals != null) {
                fixedDecimals = (int)mvCodeProps.FormatFixedDecimals;
            }
            var mask = "{" + idxPos + ":0.";
            var decimals = this.GetDefaultDecimals(mvCode);
            if (decimals < 0) {
                decimals = 0;
            }
            if (decimals > 9) {
                decimals = 9;
            }
            for (var i = 0; i < decimals; i++) {
                if (i < fixedDecimals) {
                    mask += "0";
                } else {
                    mask += "#";
                }
            }
            mask += "}";
            return mask;
        }

        /// <summary>
        /// Per-device MVCodeProps take priority: the larger of optional and fixed decimals is used,
        /// with a missing one counted as 0, so optional 1 and fixed 3 give 3. Without props the
        /// table below applies, and any code it does not list gets 2.
        /// </summary>
        public int GetDefaultDecimals(MVCode mvCode)
        {
            var props = LookupMVCodeProps(mvCode);
            if (props != null && (props.FormatOptionalDecimals != null || props.FormatFixedDecimals != null)) {
                var opt = 0;
                var fix = 0;
                if(props.FormatOptionalDecimals != null) {
                    opt = (int)props.FormatOptionalDecimals;
                }
                if (props.FormatFixedDecimals != null) {
                    fix = (int)props.FormatFixedDecimals;
                }

                return Math.Max(opt, fix);
            }

            switch (mvCode) {
                case MVCode.TEMP__DEG_C: return 2;
                case MVCode.TEMP__DEG_F: return 2;
                case MVCode.TEMP__DEG_K: return 2;

                case MVCode.RH__PCT: return 1;
                case MVCode.V__M_PER_SEC: return 2;
                case MVCode.V__FT_PER_MIN: return 1;
                case MVCode.CO2_MEAN__PPM: return 0;
                case MVCode.CO2_RAW__PPM: return 0;
                case MVCode.O2_MEAN__PCT: return 1;


                case MVCode.e__MBAR: return 1;
                case MVCode.e__PSI: return 1;
                
                case MVCode.Td__DEG_C: return 2;
                case MVCode.Td__DEG_F: return 2;
                case MVCode.Td__DEG_K: return 2;
                
                case MVCode.Tw__DEG_C: return 2;
                case MVCode.Tw__DEG_F: return 2;
                case MVCode.Tw__DEG_K: return 2;
                
                case MVCode.dv__G_M3: return 1;
                case MVCode.dv__G_FT3: return 1;

                case MVCode.TdTf__DEG_C: return 2;
                case MVCode.TdTf__DEG_F: return 2;
                case MVCode.TdTf__DEG_K: return 2;

                case MVCode.Wv__PPM: return 0;                

                case MVCode.Aw__1: return 1;
                case MVCode.PctS__PCT: return 1;
                
                case MVCode.AirPres__MBAR: return 1;
                case MVCode.AirPres__PSI: return 1;

                case MVCode.Resistance__OHM: return 2;
                
                case MVCode.Current__MA: return 2;
                case MVCode.Voltage__V: return 2;
                case MVCode.Frequency__KHZ: return 2;

                case MVCode.r__G_KG: return 2;
                case MVCode.r__G_LB: return 2;
                
                case MVCode.h__KJ_KG: return 2;
                case MVCode.h__FT_LBF_LB: return 2;
                case MVCode.h__BTU_LB: return 2;

                case MVCode.X__PPM: return 2;
            }
            return 2;
        }

        /// <summary>
        /// measValue must not be null; only its Code is used.
        /// </summary>
        public double GetEpsilonForTendency(MeasValue measValue)
        {
            return GetEpsilonForTendency(measValue.Code);
        }

        /// <summary>
        /// Picks the threshold by measurand class: 0.01 for temperature and velocity, 1 for both
        /// CO2 classes, and 0.1 for all others. Only the class is checked, so codes of one class in
        /// different units get the same value.
        /// </summary>
        public double GetEpsilonForTendency(MVCode mvCode)
        {
            var eps = 0.1;
            switch (MVEnumerator.GetClass(mvCode)) {
            	case MVClass.Temperature:
            	case MVClass.Velocity: {
                    eps = 0.01;
                    break;
                }
            	case MVClass.CO2:
            	case MVClass.CO2Raw: {
                    eps = 1;
                    break;
                }
            }
            return eps;
        }

        /// <summary>
        /// Takes the first code of the class in MVEnumerator's order and passes it on, so the
        /// preset depends on that order.
        /// </summary>
        public MVCode GetPresetMVCode(MVClass mvClass)
        {
            // Get a MVCode
            var mvCode = MVEnumerator.GetFirstCodeOfClass(mvClass);
            return GetPresetMVCode(mvCode);
        }

        /// <summary>
        /// Runs a throwaway MeasValue with value 0 and origin Any through this device's unit
        /// conversion strategy and keeps only the code that comes back.
        /// </summary>
        public MVCode GetPresetMVCode(MVCode mvCode)
        {
            // Get potentially other MVCode according unit conversion strategy and features
            var conv = new Conversions();
            var measVal = conv.ApplyUnitConversionStrategy(this, new MeasValue(mvCode, MVOrigin.Any, 0));
            return measVal.Code;
        }
        #endregion

        #region Device configuration information
        /// <summary>
        /// Measured and Calculated read their own lists, and any other origin uses MVCodesTotal.
        /// The chosen list must already be filled, because a null list makes the foreach throw.
        /// </summary>
        public IList<MVClass> GetSupportedMVClasses(MVOrigin origin)
        {
            switch (origin) {
                case MVOrigin.Measured: 
                    return GetSupportedMVClasses(this.MVCodesMeasured);
                case MVOrigin.Calculated: 
                    return GetSupportedMVClasses(this.MVCodesCalculated);
                default: 
                    return GetSupportedMVClasses(this.MVCodesTotal);
            }
        }
        #endregion

        #region private functions
        /// <summary>
        /// Keeps each class once, in order of first appearance; an empty code list gives an empty
        /// result.
        /// </summary>
        private IList<MVClass> GetSupportedMVClasses(IList<MVCode> mvCodes)
        {
            var mvClasses = new List<MVClass>();
            foreach (var mvCode in mvCodes) {
                var mvClass = MVEnumerator.GetClass(mvCode);
                if (!mvClasses.Contains(mvClass)) {
                    mvClasses.Add(mvClass);
                }
            }
            return mvClasses;
        }

        /// <summary>
        /// Creates the dictionary on first use and an empty HideViewConds for an unknown viewId,
        /// then returns that same instance to later calls so it can be filled in place.
        /// </summary>
        internal HideViewConds LookupOrCreateHideViewConditions(string viewId)
        {
            if (HideViewConditions == null) {
                HideViewConditions = new Dictionary<string, HideViewConds>();
            }
            if(!HideViewConditions.ContainsKey(viewId)) {
                var conds = new HideViewConds();
                HideViewConditions.Add(viewId, conds);
                return conds;
            }
            return HideViewConditions[viewId];
        }

        /// <summary>
        /// Read-only counterpart of the method above: returns null instead of creating anything.
        /// </summary>
        internal HideViewConds LookupHideViewConditions(string viewId)
        {
            if (HideViewConditions == null || !HideViewConditions.ContainsKey(viewId)) {
                return null;
            }
            return HideViewConditions[viewId];
        }

        /// <summary>
        /// Same lazy pattern as LookupOrCreateHideViewConditions: one MVCodeProps per code, created
        /// empty and then filled in place.
        /// </summary>
        internal MVCodeProps LookupOrCreateMVCodeProps(MVCode mvCode)
        {
            if (MVCodeProperties == null) {
                MVCodeProperties = new Dictionary<MVCode, MVCodeProps>();
            }
            if (!MVCodeProperties.ContainsKey(mvCode)) {
                var mvc = new MVCodeProps();
                MVCodeProperties.Add(mvCode, mvc);
                return mvc;
            }
            return MVCodeProperties[mvCode];
        }

        /// <summary>
        /// Returning null lets the formatting helpers fall back to the built-in decimal table.
        /// </summary>
        internal MVCodeProps LookupMVCodeProps(MVCode mvCode)
        {
            if(MVCodeProperties == null || !MVCodeProperties.ContainsKey(mvCode)) {
                return null;
            }
            return MVCodeProperties[mvCode];
        }

        /// <summary>
        /// Callback invoked once per matching override section, with this device and the navigator
        /// selected by selectPath.
        /// </summary>
        internal delegate void DoLoadOverrides(Device device, XPathNavigator naviOverride);

        /// <summary>
        /// Walks the DeviceInfo children of the Overrides node in document order. An entry applies
        /// when its comma-separated Names list contains ProductId and its ClassIds list contains
        /// ProductClassId. A missing or empty attribute sets no limit, so an entry with neither
        /// attribute applies to every device. Matching is exact, so in 'a, b' the entry ' b' does
        /// not match 'b'. Nothing happens when XmlDataOverrides is null.
        /// </summary>
        internal void ForAllApplicableOverrideSections(string selectPath, DoLoadOverrides doLoadOverrides)
        {
            if(this.XmlDataOverrides == null ) {
                return;
            }

            var naviOverrides = XmlHelper.AdjustNaviIfNeeded(this.XmlDataOverrides, "//Overrides");
            var naviDev = naviOverrides.SelectChildren("DeviceInfo", String.Empty);
            while (naviDev.MoveNext()) {
                var names = naviDev.Current.GetAttribute("Names", String.Empty);
                var classIds = naviDev.Current.GetAttribute("ClassIds", String.Empty);
                if (!String.IsNullOrEmpty(names)) {
                    var list = names.Split(',');
                    if (!list.Contains(this.ProductId)) {
                        continue;
                    }
                }
                if (!String.IsNullOrEmpty(classIds)) {
                    var list = classIds.Split(',');
                    if (!list.Contains(this.ProductClassId)) {
                        continue;
                    }
                }
                doLoadOverrides(this, XmlHelper.AdjustNaviIfNeeded(naviDev.Current, selectPath));
            }
        }
        #endregion
    }
}
