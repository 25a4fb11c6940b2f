using System;
using System.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using CommProt;
using System.Runtime.CompilerServices;


namespace CommProt
{ 
    /// <summary>
    /// Represents the physical output capabilities, e.g. supported physical output ranges and units
    /// </summary>
    public class PhysOutputCapabilities 
    {
		#region Public properties

		/// <summary>
		/// Gets physical output
		/// </summary>
		/// <value>
		/// PhysOutput
		/// </value>
		public PhysOutput PhysOutput {
			get;
				private set;
		}

		/// <summary>
		/// Gets types
		/// </summary>
		/// <value>
		/// IList&lt;PhysOutputType&gt;
		/// </value>
		public IList<PhysOutputType> Types {
			get;
				private set;
		}

		/// <summary>
		/// Gets codes
		/// </summary>
		/// <value>
		/// IList&lt;MVCode&gt;
		/// </value>
		public IList<MVCode> Codes {
			get;
				private set;
		}

		/// <summary>
		/// Gets probe ids
		/// </summary>
		/// <value>
		/// IList&lt;int&gt;
		/// </value>
		public IList<int> ProbeIds {
			get;
				private set;
		}
		#endregion

        #region Constructors

		/// <summary>
		/// Creates a new instance of PhysOutputCapabilities
		/// </summary>
		/// <param name="physOutput">
		/// A physical output
		/// </param>
		public PhysOutputCapabilities(PhysOutput physOutput) {
			this.PhysOutput = physOutput;

			// LoadCapabilities is virtual and runs from this constructor, before any derived
			// constructor body. The overrides therefore create their own collections inside the
			// override rather than in a constructor.
			this.LoadCapabilities();

			// Attach must come after loading. The AnalogOutput override adds the output's current
			// Type and Code into Types and Codes, which are only assigned during loading.
			this.PhysOutput.AttachCapabilities(this);
		}

        /// <summary>
        /// Creates a new instance of <see cref="PhysOutputCapabilities"/>
        /// </summary>
        /// <param name="source">The source <see cref="PhysOutputCapabilities"/> to copy from</param>
        public PhysOutputCapabilities(PhysOutputCapabilities source)
        {
            this.PhysOutput = source.PhysOutput;

            // Only the PhysOutput reference is taken from the source. Every list and limit is read
            // again from the configuration, and the copy is attached to that same output.
            this.LoadCapabilities();

            this.PhysOutput.AttachCapabilities(this);
        }

        #endregion

        #region Methods

		/// <summary>
		/// Adds the type only if it is missing, so calling this repeatedly never creates
		/// duplicates.
		/// </summary>
		public void EnsureSupportedPhysOutputType(PhysOutputType type) {
			if (!this.Types.Contains(type)) {
				this.Types.Add(type);
			}
		}

		public void EnsureSupportedMVCode(MVCode mvCode) {
			// if there are no (real) capabilities, we can't be sure what is actually supported,
			// so we take the measured MVCodes as a best guess
			if ((this.Codes.Count == 0) && (PhysOutput.Device.MVCodesMeasured != null)) {
				foreach (var code in PhysOutput.Device.MVCodesMeasured) {
					this.Codes.Add(code);
				}
			}

			// After seeding, the requested code is added only if it is missing. This keeps the
			// current code of an output selectable even when the configuration did not list it.
			if (!this.Codes.Contains(mvCode)) {
				this.Codes.Add(mvCode);
			}
		}

		/// <summary>
		/// Load capabilities
		/// </summary>
		protected virtual void LoadCapabilities() {
			// Every lookup in this method uses this output's section of the device configuration,
			// selected by device and PortId; HWPortId falls back to PortId when the attribute is
			// absent.
			XPathNavigator navi = ACommProtBase.getPhysicalOutputSectionNavi(PhysOutput.Device, PhysOutput.PortId);
			this.PhysOutput.HWPortId = XmlHelper.GetAttributeAsInt(navi, "HWPortId", this.PhysOutput.PortId);

			/*
			 * Types
			 */
			string strPhysOutputTypes = navi.GetAttribute("SupportedPhysOutputTypes", String.Empty);
			IList<PhysOutputType> types = new List<PhysOutputType>();
			string[] splittedTypes = strPhysOutputTypes.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			Array.ForEach(splittedTypes, type => {
					if (!string.IsNullOrEmpty(type)) {
					try
					{
						// For an entry like "U[0..10]", the text inside the brackets is "0..10".
						// For "I" it is empty.
						string typeRange = StringHelper.GetSubstringInsideOf("[", "]", type);
						// Only the part before "[" is parsed as the enum name. An unknown name
						// throws, and the catch below drops the entry.
						PhysOutputType t = (PhysOutputType)Enum.Parse(typeof(PhysOutputType), StringHelper.TruncateAt("[", type));
						types.Add(t);

						// Range limits are collected only for analog capabilities. Relay and pulse
						// capabilities keep the plain type list.
						if (this is AnalogOutputCapabilities) {
							double min = 0.0;
							double max = 0.0;
							if (typeRange.Length > 0) {
								string[] splittedRange = typeRange.Split(new string[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
								// Only a range with exactly two parts is used. Any other bracket
								// content leaves the range at 0..0.
								if (splittedRange.Count() == 2) {
									// Bounds are parsed with the invariant culture, so the
									// configuration must use "." as the decimal separator in every
									// locale.
									min = DoubleConverter.ParseInvariantCulture(splittedRange[0]);
									max = DoubleConverter.ParseInvariantCulture(splittedRange[1]);
								}
							}
							else {
									switch (t) {
									case PhysOutputType.U:
									min = 0.0;
									max = 10.0;
									break;
									case PhysOutputType.I:
									min = 0.0;
									max = 20.0;
									break;
								}
							}
							((AnalogOutputCapabilities)this).PhysRangeLimit.Add(t, new Limit<double>(min, max));
						}
					}
					catch {}  // ignore type if not an enum constant
					}
				}
				);
			// These override sections are applied after the inline ranges, so their values win.
			// They update existing limits in place and add new ones only when both bounds are
			// given.
			if (this is AnalogOutputCapabilities) {
				//Enhanced settings, independent of PhysOutputType, but overriden by the settings of the device implementation
				PhysOutput.Device.ForAllApplicableOverrideSections("./PhysOutputTypeRanges"
					, (dev, naviOverride) => LoadPhysOutputTypeRanges(dev, naviOverride, ((AnalogOutputCapabilities)this).PhysRangeLimit));
			}
			// Types is replaced only once parsing is complete, so the property never shows a
			// half-built list.
			this.Types = types;

			/*
			 * Codes
			 */
			string strPhysOutputCodes = navi.GetAttribute("SupportedMVCodes", String.Empty) ?? String.Empty;
			strPhysOutputCodes = strPhysOutputCodes.Trim();
			// A value such as "@MVCodesMeasured_SIUS_DeviceMVCodeRanges" stands for the device's
			// measured codes and is expanded below into an ordinary code list. If neither range
			// suffix matches, codeRanges stays null and no codes result.
			if (strPhysOutputCodes.StartsWith("@MVCodesMeasured_")) { //Support for abstract codes, which are related to the respective device
				IDictionary<MVCode, Limit<double>> codeRanges = null;
				bool siUSExpanding = false;
				if (strPhysOutputCodes.EndsWith("_DefaultMVCodeRanges")) {
					codeRanges = PhysOutput.Device.DefaultMVCodeRanges;
				}
				if (strPhysOutputCodes.EndsWith("_DeviceMVCodeRanges")) {
					codeRanges = PhysOutput.Device.DeviceMVCodeRanges;
				}
				// "_SIUS_" anywhere in the value also adds the SI and US variant of each measured
				// code.
				if (-1 != strPhysOutputCodes.IndexOf("_SIUS_")) {
					siUSExpanding = true;
				}

				var deviceCodes = PhysOutput.Device.MVCodesMeasured;
				strPhysOutputCodes = String.Empty;
				// When the device has no measured codes, the string stays empty and no codes are
				// loaded.
				if (deviceCodes != null && codeRanges != null) {
					var additionalCodes = new List<MVCode>();
					// The order is kept as found: the SI variant, then the US variant, then the
					// code itself. Each code appears only once, no matter how many measured codes
					// map to it.
					foreach (var deviceCode in deviceCodes) {
						if (siUSExpanding) {
							MVCode codeSI = MVEnumerator.EnsureUnitSystemSI(deviceCode);
							if ((codeSI != MVCode.INVALID) && !(additionalCodes.Contains(codeSI))) {
								additionalCodes.Add(codeSI);
							}
							MVCode codeUS = MVEnumerator.EnsureUnitSystemUS(deviceCode);
							if ((codeUS != MVCode.INVALID) && !(additionalCodes.Contains(codeUS))) {
								additionalCodes.Add(codeUS);
							}
						}
						if (!(additionalCodes.Contains(deviceCode))) {
							additionalCodes.Add(deviceCode);
						}
					}
					// The expansion is rendered back into the same text form as an explicit list,
					// so it can share the parser below.
					foreach (var deviceCode in additionalCodes) {
						if (!codeRanges.ContainsKey(deviceCode)) {
							// A code with no known range is written bare and receives its range
							// during parsing.
							strPhysOutputCodes += deviceCode + ", ";
						}
						else {
							var mvRange = codeRanges[deviceCode];
							// The invariant culture keeps "." as the separator, so the parser
							// reads the bounds back unchanged. For example, a range of 0 to 2.5 is
							// written as "[0..2.5], ".
							strPhysOutputCodes += deviceCode + " [" + mvRange.Lower.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".." + mvRange.Upper.ToString(System.Globalization.CultureInfo.InvariantCulture) + "], ";
						}
					}
				}
			}
			IList<MVCode> codes = new List<MVCode>();
			// The list is split at commas, so a bracketed range must not contain a comma.
			splittedTypes = strPhysOutputCodes.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			Array.ForEach(splittedTypes, type => {
					if (!string.IsNullOrEmpty(type)) {
					try
					{
						string codeRange = StringHelper.GetSubstringInsideOf("[", "]", type);
						// Codes that cannot be parsed come back as INVALID and are skipped without
						// an exception.
						MVCode c = MVCodeHelper.ParseSafe(type, true);
						if (c == MVCode.INVALID)
							return;

						codes.Add(c);

						if (this is AnalogOutputCapabilities) {
							double min = 0.0;
							double max = 0.0;
							// An explicit bracket range takes precedence over any device-supplied
							// range.
							if (codeRange.Length > 0) {
								string[] splittedRange = codeRange.Split(new string[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
								if (splittedRange.Count() == 2) {
									min = DoubleConverter.ParseInvariantCulture(splittedRange[0]);
									max = DoubleConverter.ParseInvariantCulture(splittedRange[1]);
								}
							}
							else {
								IDictionary<MVCode, Limit<double>> codeRanges = this.PhysOutput.Device.DeviceMVCodeRanges;
								// The device setting decides whether the default ranges or the
								// device ranges are used as the fallback table.
								if (this.PhysOutput.Device.LimitDefaultMVCodeRangesByPhysOutputSettings) {
									codeRanges = this.PhysOutput.Device.DefaultMVCodeRanges;
								}
								Limit<double> range;
								// Returning here skips the final Add, so a code found in the table
								// is given its table range and never 0..0.
								if ((codeRanges != null) && codeRanges.TryGetValue(c, out range)) {
									((AnalogOutputCapabilities)this).MVRangeLimit.Add(c, range);
									return;
								}
							}
							((AnalogOutputCapabilities)this).MVRangeLimit.Add(c, new Limit<double>(min, max));
						}
					}
					catch {}  // ignore code if not an enum constant
					}
				}
				);
			this.Codes = codes;

			/*
			 * ProbeIds
			 */
			string strProbeIds = XmlHelper.GetAttributeAsString(this.PhysOutput.Device.XmlDataDeviceCfg, "ProbeIds", "//CommProt/Measurement", String.Empty);
			// With no ProbeIds attribute, the output has exactly one probe, with id 1.
			if (String.IsNullOrEmpty(strProbeIds)) {
				strProbeIds = "1";
			}
			IList<int> probeIds = new List<int>();
			splittedTypes = strProbeIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			Array.ForEach(splittedTypes, type => {
					if (!string.IsNullOrEmpty(type)) {
					try
					{
						// Entries that are not numbers are dropped. For example, "1,x,3" gives the
						// ids 1 and 3.
						probeIds.Add(int.Parse(type));
					}
					catch {}  // ignore id if not a number
				}
			});
			this.ProbeIds = probeIds;
		}

		/// <summary>
		/// Loads the list of provided PhysOutputType ranges from the given navigation path.
		/// This method may be called multiple times with different prior content of physRangeLimit,
		/// e.g. to merge setting which are the default, per electronic type and per device
		/// </summary>
		/// <param name="device">Device containing the given navigation path</param>
		/// <param name="navi">Navigation path with child elements of type PhysOutputTypeRange</param>
		/// <param name="physRangeLimit">
		/// Dictionary to fill with PhysOutputType/Limit&lt;double&gt; pairs.<br />
		/// If a limit for a given PhysOutputType is already present, it is updated.<br />
		/// Else a new key/item pair is created, but only if no property is left NaN.<br />
		/// </param>
		protected void LoadPhysOutputTypeRanges(Device device, XPathNavigator navi, IDictionary<PhysOutputType, Limit<double>> physRangeLimit) {
			// Only direct PhysOutputTypeRange children are read. Nested elements are ignored.
			var range = navi.SelectChildren("PhysOutputTypeRange", String.Empty);
			foreach (XPathNavigator rangeNavi in range) {
				string ptype = rangeNavi.GetAttribute("Type", String.Empty);
				string pmin = rangeNavi.GetAttribute("Min", String.Empty);
				string pmax = rangeNavi.GetAttribute("Max", String.Empty);
				if (!string.IsNullOrEmpty(ptype)) {
					double min = Double.NaN;
					double max = Double.NaN;
					// An unknown Type name throws here, because this method has no catch.
					PhysOutputType type = (PhysOutputType)Enum.Parse(typeof(PhysOutputType), ptype);
					if (!string.IsNullOrEmpty(pmin)) {
						min = DoubleConverter.ParseInvariantCulture(pmin);
					}
					if (!string.IsNullOrEmpty(pmax)) {
						max = DoubleConverter.ParseInvariantCulture(pmax);
					}
					// An existing Limit object is changed in place, so anyone holding a reference
					// to it sees the new bounds. A bound that is missing keeps its earlier value.
					if (physRangeLimit.ContainsKey(type)) {
						var lastLimit = physRangeLimit[type];
						if (!Double.IsNaN(min)) {
							lastLimit.Lower = min;
						}
						if (!Double.IsNaN(max)) {
							lastLimit.Upper = max;
						}
					}
					else if (!Double.IsNaN(min) && !Double.IsNaN(max)) {
						physRangeLimit.Add(type, new Limit<double>(min, max));
					}
				}
			}
		}
		#endregion
    }
    
	#region Analog outputs

    /// <summary>
    /// Represents an analog output
    /// </summary>
    public class AnalogOutput : PhysOutput {

		#region Public properties

		/// <summary>
		/// Gets phys range
		/// </summary>
		/// <value>
		/// MinMax&lt;double&gt;
		/// </value>
		public MinMax<double> PhysRange {
			get;
				internal set;
		}

		/// <summary>
		/// Gets mV range
		/// </summary>
		/// <value>
		/// MinMax&lt;double&gt;
		/// </value>
		public MinMax<double> MVRange {
			get;
				internal set;
		}

		/// <summary>
		/// Gets has constant physical output
		/// </summary>
		/// <value>
		/// Boolean
		/// </value>
		public bool HasConstantPhysOutput {
			get;
				internal set;
		}

		/// <summary>
		/// Gets is constant physical output active
		/// </summary>
		/// <value>
		/// Boolean
		/// </value>
		public bool IsConstantPhysOutputActive {
			get;
				internal set;
		}

		/// <summary>
		/// Gets constant physical output value
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double ConstantPhysOutputValue {
			get;
				internal set;
		}

		/// <summary>
		/// Gets has constant measured value output
		/// </summary>
		/// <value>
		/// Boolean
		/// </value>
		public bool HasConstantMeasValOutput {
			get;
				internal set;
		}

		/// <summary>
		/// Gets is constant measured value output active
		/// </summary>
		/// <value>
		/// Boolean
		/// </value>
		public bool IsConstantMeasValOutputActive {
			get;
				internal set;
		}

		/// <summary>
		/// Gets constant measured value output value
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double ConstantMeasValOutputValue {
			get;
				internal set;
		}
		#endregion

        #region Public convenience properties

        /// <summary>
        /// Gets the MayChangeMVCode flag
        /// </summary>
        public bool MayChangeMVCode {
			// The cast requires the attached capabilities to be AnalogOutputCapabilities. Any
			// other type throws InvalidCastException.
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVCode; }
		}

        /// <summary>
        /// Gets the MayChangePhysOutputType flag
        /// </summary>
        public bool MayChangePhysOutputType {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysOutputType; }
		}

        /// <summary>
        /// Gets the MayChangePhysRangeMin flag
        /// </summary>
        public bool MayChangePhysRangeMin {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysRangeMin; }
		}

        /// <summary>
        /// Gets the MayChangePhysRangeMax flag
        /// </summary>
        public bool MayChangePhysRangeMax {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysRangeMax; }
		}

        /// <summary>
        /// Gets the MayChangeMVRangeMin flag
        /// </summary>
        public bool MayChangeMVRangeMin {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeMin; }
		}

        /// <summary>
        /// Gets the MayChangeMVRangeMax flag
        /// </summary>
        public bool MayChangeMVRangeMax {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeMax; }
		}

		/// <summary>
		/// Gets the MayChangeMVRangeUnit flag
		/// </summary>
		public bool MayChangeMVRangeUnit {
			get { return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeUnit; }
		}
		#endregion

        #region Constructors

		/// <summary>
		/// Creates a new instance of AnalogOutput
		/// </summary>
		public AnalogOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, MinMax<double> physRange, MinMax<double> mvRange) 
            : base(device, type, portId, mvCode, probeId) {
			this.PhysRange = physRange;
			this.MVRange = mvRange;
			// New outputs start with both constant outputs unavailable, inactive and at value 0.
			this.SetConstantOutputProperties(false, false, 0.0, false, false, 0.0);
		}

		/// <summary>
		/// Set constant output properties
		/// </summary>
		/// <param name="otherAout">
		/// Variable for other aout
		/// </param>
		public void SetConstantOutputProperties(AnalogOutput otherAout) {
			// All six constant-output values are taken over together, so the two outputs end up
			// identical in this respect.
			this.SetConstantOutputProperties(
				otherAout.HasConstantPhysOutput, 
				otherAout.IsConstantPhysOutputActive, 
				otherAout.ConstantPhysOutputValue, 
				otherAout.HasConstantMeasValOutput, 
				otherAout.IsConstantMeasValOutputActive, 
				otherAout.ConstantMeasValOutputValue
			);
		}

		/// <summary>
		/// Set constant output properties
		/// </summary>
		/// <param name="hasConstantPhysOutput">
		/// Variable for has constant phys output
		/// </param>
		/// <param name="isConstantPhysOutputActive">
		/// Variable for is constant phys output active
		/// </param>
		/// <param name="constantPhysOutputValue">
		/// Variable for constant phys output value
		/// </param>
		/// <param name="hasConstantMeasValOutput">
		/// Variable for has constant measured value output
		/// </param>
		/// <param name="isConstantMeasValOutputActive">
		/// Variable for is constant measured value output active
		/// </param>
		/// <param name="constantMeasValOutputValue">
		/// Variable for constant measured value output value
		/// </param>
		public void SetConstantOutputProperties(bool hasConstantPhysOutput, bool isConstantPhysOutputActive, double constantPhysOutputValue, bool hasConstantMeasValOutput, bool isConstantMeasValOutputActive, double constantMeasValOutputValue) {
			this.HasConstantPhysOutput = hasConstantPhysOutput;
			this.IsConstantPhysOutputActive = isConstantPhysOutputActive;
			this.ConstantPhysOutputValue = constantPhysOutputValue;
			this.HasConstantMeasValOutput = hasConstantMeasValOutput;
			this.IsConstantMeasValOutputActive = isConstantMeasValOutputActive;
			this.ConstantMeasValOutputValue = constantMeasValOutputValue;
		}
		#endregion

		#region Methods

		public override void AttachCapabilities(PhysOutputCapabilities capabilities) {
			// After the base attach, the output's own type and code are made selectable, even when
			// the configuration did not list them.
			base.AttachCapabilities(capabilities);

			capabilities.EnsureSupportedPhysOutputType(this.Type);
			capabilities.EnsureSupportedMVCode(this.Code);
		}

		public override void ConvertTo(SIUSUnit siusUnit)
		{
			Conversions conversions = new Conversions();
			MVCode oldCode = this.Code;

			// Both bounds are converted with the old code. The code of the converted lower bound
			// is used as the new code for the whole range.
			MeasValue lower = conversions.ConvertMeasValueToUnitSystem(new MeasValue(oldCode, MVOrigin.Any, this.MVRange.Min), siusUnit);
			MeasValue upper = conversions.ConvertMeasValueToUnitSystem(new MeasValue(oldCode, MVOrigin.Any, this.MVRange.Max), siusUnit);
			// Nothing is changed when the conversion keeps the code, so the values are rewritten
			// only on an actual change of unit.
			if (oldCode != lower.Code)
			{
				// unit Changed
				this.Code = lower.Code;
				this.MVRange = new MinMax<double>(lower.Value, upper.Value);
				// The constant measured value is converted only if the output has one. The
				// constant physical value is not a measured value and stays as it is.
				if (this.HasConstantMeasValOutput)
				{
					MeasValue constantValue = conversions.ConvertMeasValueToUnitSystem(new MeasValue(oldCode, MVOrigin.Any, this.ConstantMeasValOutputValue), siusUnit);
					this.ConstantMeasValOutputValue = constantValue.Value;
				}
			}
		}

		/// <summary>
		/// String representation as required by debugger
		/// </summary>
		/// <returns>A string representation of this AnalogOutput</returns>
		public override string ToString() {
			return "AnalogOutput: Type=" + this.Type 
				+ ", PortId=" + this.PortId 
				+ ", Code: " + this.Code 
				+ ", ProbeId=" + this.ProbeId 
				+ ", PhysRangeMin=" + this.PhysRange.Min 
				+ ", PhysRangeMax=" + this.PhysRange.Max 
				+ ", MVRangeMin=" + this.MVRange.Min 
				+ ", MVRangeMax=" + this.MVRange.Max;

		}
		#endregion
    }

    /// <summary>
    /// Represents the capabilities of an analog output.
    /// </summary>
    public class AnalogOutputCapabilities : PhysOutputCapabilities
    {
        #region Private fields

        private bool _mayChangeMVCode;
        private bool _mayChangePhysOutputType;
        private bool _mayChangePhysRangeMin;
        private bool _mayChangePhysRangeMax;
        private bool _mayChangeMVRangeMin;
        private bool _mayChangeMVRangeMax;
        private bool _mayChangeMVRangeUnit;
		#endregion
		#region Public properties

		public IDictionary<PhysOutputType, Limit<double>> PhysRangeLimit {
			get;
				private set;
		}

		public IDictionary<MVCode, Limit<double>> MVRangeLimit {
			get;
				private set;
		}
		#endregion

        #region Constructors

		public AnalogOutputCapabilities(PhysOutput physOutput) : base(physOutput) {}

        /// <summary>
        /// Creates a new instance of <see cref="AnalogOutputCapabilities"/>
        /// </summary>
        /// <param name="source">The source <see cref="AnalogOutputCapabilities"/> to copy from</param>
        public AnalogOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }

        #endregion

        #region Methods

		protected override void LoadCapabilities() {
			// The dictionaries must exist before base.LoadCapabilities runs, because the base
			// fills them when this is an analog capabilities object.
			this.PhysRangeLimit = new Dictionary<PhysOutputType, Limit<double>>();
			this.MVRangeLimit = new Dictionary<MVCode, Limit<double>>();

			base.LoadCapabilities();

			XPathNavigator navi = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);
			// Each permission flag defaults to false when its attribute is absent.
			this._mayChangeMVCode = XmlHelper.GetAttributeAsBoolean(navi, "MayChangeMVCode", false);
			this._mayChangePhysOutputType = XmlHelper.GetAttributeAsBoolean(navi, "MayChangePhysOutputType", false);
			this._mayChangePhysRangeMin = XmlHelper.GetAttributeAsBoolean(navi, "MayChangePhysRangeMin", false);
			this._mayChangePhysRangeMax = XmlHelper.GetAttributeAsBoolean(navi, "MayChangePhysRangeMax", false);
			this._mayChangeMVRangeMin = XmlHelper.GetAttributeAsBoolean(navi, "MayChangeMVRangeMin", false);
			this._mayChangeMVRangeMax = XmlHelper.GetAttributeAsBoolean(navi, "MayChangeMVRangeMax", false);
			this._mayChangeMVRangeUnit = XmlHelper.GetAttributeAsBoolean(navi, "MayChangeMVRangeUnit", false);
		}
        #endregion

        #region Public convenience properties

        /// <summary>
        /// Gets the MayChangeMVCode flag
        /// </summary>
        public bool MayChangeMVCode
        {
            get { return _mayChangeMVCode; }
        }

        /// <summary>
        /// Gets the MayChangePhysOutputType flag
        /// </summary>
        public bool MayChangePhysOutputType
        {
            get { return this._mayChangePhysOutputType; }
        }

        /// <summary>
        /// Gets the MayChangePhysRangeMin flag
        /// </summary>
        public bool MayChangePhysRangeMin
        {
            get { return this._mayChangePhysRangeMin; }
        }

        /// <summary>
        /// Gets the MayChangePhysRangeMax flag
        /// </summary>
        public bool MayChangePhysRangeMax
        {
            get { return this._mayChangePhysRangeMax; }
        }

        /// <summary>
        /// Gets the MayChangeMVRangeMin flag
        /// </summary>
        public bool MayChangeMVRangeMin
        {
            get { return this._mayChangeMVRangeMin; }
        }

        /// <summary>
        /// Gets the MayChangeMVRangeMax flag
        /// </summary>
        public bool MayChangeMVRangeMax
        {
            get { return this._mayChangeMVRangeMax; }
        }

		/// <summary>
		/// Gets the MayChangeMVRangeUnit flag
		/// </summary>
		public bool MayChangeMVRangeUnit
		{
			get { return this._mayChangeMVRangeUnit; }
		}
		#endregion
    }
	#endregion

	#region Relais outputs

    /// <summary>
    /// Represents a relais output
    /// </summary>
    public class RelaisOutput : PhysOutput {
		#region Enums

        /// <summary>
        /// Enumeration for relais state
        /// </summary>
        public enum RelaisState {

			/// <summary>
			/// NormallyClosed
			/// </summary>
			NormallyClosed,

			/// <summary>
			/// NormallyOpen
			/// </summary>
			NormallyOpen
		}

        /// <summary>
        /// Enumeration for relais mode
        /// </summary>
        public enum RelaisMode {

			/// <summary>
			/// Hysteresis
			/// </summary>
			Hysteresis,

			/// <summary>
			/// Window
			/// </summary>
			Window
		}
		#endregion

		#region Public properties

		/// <summary>
		/// Gets normal state
		/// </summary>
		/// <value>
		/// RelaisState
		/// </value>
		public RelaisState NormalState {
			get;
				internal set;
		}

		/// <summary>
		/// Gets mode
		/// </summary>
		/// <value>
		/// RelaisMode
		/// </value>
		public RelaisMode Mode {
			get;
				internal set;
		}

		/// <summary>
		/// Gets lower point
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double LowerPoint {
			get;
				private set;
		}

		/// <summary>
		/// Gets upper point
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double UpperPoint {
			get;
				private set;
		}
		#endregion

		#region Constructors	

		/// <summary>
		/// Creates a new instance of RelaisOutput
		/// </summary>
		public RelaisOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, RelaisState? normalState, RelaisMode? mode, double lowerPoint, double upperPoint) 
            : base(device, type, portId, mvCode, probeId) {
			
			XPathNavigator navi = ACommProtBase.getPhysicalOutputSectionNavi(device, portId);

			// A null argument means the configured default is used. If the attribute is missing or
			// not a valid name, Enum.Parse throws and the output is not created.
			if (!normalState.HasValue) {
				String defaultState = navi.GetAttribute("DefaultRelaisNormalState", String.Empty);
				normalState = (RelaisState)Enum.Parse(typeof(RelaisState), defaultState);
			}
			if (!mode.HasValue) {
				String defaultMode = navi.GetAttribute("DefaultRelaisMode", String.Empty);
				mode = (RelaisMode)Enum.Parse(typeof(RelaisMode), defaultMode);
			}

			this.NormalState = normalState.Value;
			this.Mode = mode.Value;
			this.LowerPoint = lowerPoint;
			this.UpperPoint = upperPoint;
		}
		#endregion

		#region Methods

		public override void ConvertTo(SIUSUnit siusUnit)
		{
			Conversions conversions = new Conversions();
			MVCode oldCode = this.Code;

			// This follows the same rule as AnalogOutput.ConvertTo: both points are converted with
			// the old code, and they are stored only when the code changes.
			MeasValue lower = conversions.ConvertMeasValueToUnitSystem(new MeasValue(oldCode, MVOrigin.Any, this.LowerPoint), siusUnit);
			MeasValue upper = conversions.ConvertMeasValueToUnitSystem(new MeasValue(oldCode, MVOrigin.Any, this.UpperPoint), siusUnit);
			if (oldCode != lower.Code)
			{
				// unit Changed
				this.Code = lower.Code;
				this.LowerPoint = lower.Value;
				this.UpperPoint = upper.Value;
			}
		}
		#endregion
	}

    /// <summary>
    /// Represents the capabilities of an relais output
    /// </summary>
    public class RelaisOutputCapabilities : PhysOutputCapabilities
    {
        #region Public properties

		/// <summary>
		/// Gets normal states
		/// </summary>
		/// <value>
		/// IList&lt;RelaisState&gt;
		/// </value>
		public IList<RelaisOutput.RelaisState> NormalStates {
			get;
				private set;
		}

		/// <summary>
		/// Gets modes
		/// </summary>
		/// <value>
		/// IList&lt;RelaisMode&gt;
		/// </value>
		public IList<RelaisOutput.RelaisMode> Modes {
			get;
				private set;
		}

		/// <summary>
		/// Gets lower point lower limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double LowerPointLowerLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets lower point upper limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double LowerPointUpperLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets upper point lower limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double UpperPointLowerLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets upper point upper limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double UpperPointUpperLimit {
			get;
				private set;
		}
		#endregion

        #region Constructors

		public RelaisOutputCapabilities(PhysOutput physOutput) : base(physOutput) {}

        /// <summary>
        /// Creates a new instance of <see cref="RelaisOutputCapabilities"/>
        /// </summary>
        /// <param name="source">The source <see cref="RelaisOutputCapabilities"/> to copy from</param>
        public RelaisOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }
        #endregion

        #region Methods

		protected override void LoadCapabilities() {
			// The lists are created before base.LoadCapabilities runs and are replaced again
			// below.
			this.NormalStates = new List<RelaisOutput.RelaisState>();
			this.Modes = new List<RelaisOutput.RelaisMode>();

			base.LoadCapabilities();

			XPathNavigator navi = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);

			string strNormalStates = navi.GetAttribute("SupportedRelaisNormalStates", String.Empty);
			IList<RelaisOutput.RelaisState> states = new List<RelaisOutput.RelaisState>();
			string[] splittedTypes = strNormalStates.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			Array.ForEach(splittedTypes, type => {
				if (!String.IsNullOrEmpty(type)) {
					try {
						// Names that do not parse are dropped from the list rather than failing
						// the load.
						RelaisOutput.RelaisState s = (RelaisOutput.RelaisState)Enum.Parse(typeof(RelaisOutput.RelaisState), type);
						states.Add(s);
					}
					catch {}  // ignore type if not an enum constant
				}
			}
			);
			this.NormalStates = states;

			string strModes = navi.GetAttribute("SupportedRelaisModes", String.Empty);
			IList<RelaisOutput.RelaisMode> modes = new List<RelaisOutput.RelaisMode>();
			splittedTypes = strModes.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			Array.ForEach(splittedTypes, type => {
				if (!String.IsNullOrEmpty(type)) {
					try {
						RelaisOutput.RelaisMode m = (RelaisOutput.RelaisMode)Enum.Parse(typeof(RelaisOutput.RelaisMode), type);
						modes.Add(m);
					}
					catch {}  // ignore type if not an enum constant
				}
			}
			);
			this.Modes = modes;

			// Every relay point limit defaults to 0 and is overwritten only by an attribute that
			// is present and not empty.
			this.LowerPointLowerLimit = 0.0;
			this.LowerPointUpperLimit = 0.0;
			this.UpperPointLowerLimit = 0.0;
			this.UpperPointUpperLimit = 0.0;
			string strLowerPointLowerLimit = navi.GetAttribute("RelaisLowerPointLowerLimit", String.Empty);
			if (!String.IsNullOrEmpty(strLowerPointLowerLimit)) {
				this.LowerPointLowerLimit = DoubleConverter.ParseInvariantCulture(strLowerPointLowerLimit);
			}
			strLowerPointLowerLimit = navi.GetAttribute("RelaisLowerPointUpperLimit", String.Empty);
			if (!String.IsNullOrEmpty(strLowerPointLowerLimit)) {
				this.LowerPointUpperLimit = DoubleConverter.ParseInvariantCulture(strLowerPointLowerLimit);
			}
			strLowerPointLowerLimit = navi.GetAttribute("RelaisUpperPointLowerLimit", String.Empty);
			if (!String.IsNullOrEmpty(strLowerPointLowerLimit)) {
				this.UpperPointLowerLimit = DoubleConverter.ParseInvariantCulture(strLowerPointLowerLimit);
			}
			strLowerPointLowerLimit = navi.GetAttribute("RelaisUpperPointUpperLimit", String.Empty);
			if (!String.IsNullOrEmpty(strLowerPointLowerLimit)) {
				this.UpperPointUpperLimit = DoubleConverter.ParseInvariantCulture(strLowerPointLowerLimit);
			}
		}
        #endregion 
    }
	#endregion

	#region Pulse outputs

    /// <summary>
    /// Represents a pulse output
    /// </summary>
    public class PulseOutput : PhysOutput {
		#region Public properties

		/// <summary>
		/// Gets pulse duration
		/// </summary>
		/// <value>
		/// Int64
		/// </value>
		public long PulseDuration {
			get;
				private set;
		}

		/// <summary>
		/// Gets pulse value
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double PulseValue {
			get;
				private set;
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of Pulse Output
		/// </summary>
		public PulseOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, long pulseDuration, double pulseValue) 
            : base(device, type, portId, mvCode, probeId) {
			
			this.PulseDuration = pulseDuration;
			this.PulseValue = pulseValue;
		}
		#endregion
	}

    /// <summary>
    /// Represents the capabilities of a pulse output
    /// </summary>
    public class PulseOutputCapabilities : PhysOutputCapabilities
    {
        #region Public properties

		/// <summary>
		/// Gets pulse duration lower limit
		/// </summary>
		/// <value>
		/// Int64
		/// </value>
		public long PulseDurationLowerLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets pulse duration upper limit
		/// </summary>
		/// <value>
		/// Int64
		/// </value>
		public long PulseDurationUpperLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets pulse value lower limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double PulseValueLowerLimit {
			get;
				private set;
		}

		/// <summary>
		/// Gets pulse value upper limit
		/// </summary>
		/// <value>
		/// Double
		/// </value>
		public double PulseValueUpperLimit {
			get;
				private set;
		}
		#endregion

        #region Constructors

		public PulseOutputCapabilities(PhysOutput physOutput) : base(physOutput) {}

        /// <summary>
        /// Creates a new instance of <see cref="PulseOutputCapabilities"/>
        /// </summary>
        /// <param name="source">The source <see cref="PulseOutputCapabilities"/> to copy from</param>
        public PulseOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }
        #endregion

        #region Methods
		
		protected override void LoadCapabilities() {
			// Pulse limits that are absent from the configuration keep their default value of 0.
			base.LoadCapabilities();

			XPathNavigator navi = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);
			string strPulseLowerLimit = navi.GetAttribute("PulseDurationLowerLimit", String.Empty);
			if (!String.IsNullOrEmpty(strPulseLowerLimit)) {
				// The pulse duration is parsed as a whole number with the invariant culture.
				this.PulseDurationLowerLimit = LongConverter.ParseInvariantCulture(strPulseLowerLimit);
			}
			strPulseLowerLimit = navi.GetAttribute("PulseDurationUpperLimit", String.Empty);
			if (!String.IsNullOrEmpty(strPulseLowerLimit)) {
				this.PulseDurationUpperLimit = LongConverter.ParseInvariantCulture(strPulseLowerLimit);
			}
			strPulseLowerLimit = navi.GetAttribute("PulseValueLowerLimit", String.Empty);
			if (!String.IsNullOrEmpty(strPulseLowerLimit)) {
				this.PulseValueLowerLimit = DoubleConverter.ParseInvariantCulture(strPulseLowerLimit);
			}
			strPulseLowerLimit = navi.GetAttribute("PulseValueUpperLimit", String.Empty);
			if (!String.IsNullOrEmpty(strPulseLowerLimit)) {
				this.PulseValueUpperLimit = DoubleConverter.ParseInvariantCulture(strPulseLowerLimit);
			}
		}
        #endregion
    }

	#endregion

    #region MediaCorrection

    /// <summary>
    /// Special combination of media, media version and calculation type
    /// </summary>
    public class MediaCorrection
    {
        private readonly int _mediaKZ;
        private readonly int _mediaVersion;
        private readonly int _calculation;
		private readonly int hash;
        /// <summary>
        /// The additional parameters are not part of equality or the hash, so two corrections with
        /// different humidity or pressure still compare equal.
        /// </summary>
        private readonly double[] _extendedParams;

        public enum ADDTLPARAM
        {
			HUMIDITY,
			PRESSURE
        };

        #region construction, destruction

        public MediaCorrection(int mediaKz, int mediaVersion, int calculation)
            : this()
        {
            _mediaKZ = mediaKz;
            _mediaVersion = mediaVersion;
            _calculation = calculation;
			// The hash is computed once from the three key values, which are readonly. For
			// example, with 1, 2 and 3 the steps give 13, then 92, then 646, then 4525.
			hash = 13;
			hash = (hash * 7) + this.MediaKZ.GetHashCode();
			hash = (hash * 7) + this.MediaVersion.GetHashCode();
			hash = (hash * 7) + this.Calculation.GetHashCode();
        }

        private MediaCorrection()
        {
            // The array has one slot per ADDTLPARAM value, so the enum value can be used directly
            // as its index. Each slot starts at 0.
            _extendedParams = new double[Enum.GetValues(typeof (ADDTLPARAM)).Length];
        }

        #endregion

        #region properties

        public int MediaKZ
        {
            get { return _mediaKZ; }
        }

        public int MediaVersion
        {
            get { return _mediaVersion; }
        }

        public int Calculation
        {
            get { return _calculation; }
        }

        #endregion

        #region comparison

        public override int GetHashCode()
        {
            return hash;
        }

        /// <summary>
        /// Equality compares only the media key, the media version and the calculation type.
        /// </summary>
        public override bool Equals(object obj)
        {
            MediaCorrection other = obj as MediaCorrection;
			if (other == null) {
				return false;
			}
            return ( (other.MediaKZ == MediaKZ) && (other.MediaVersion == MediaVersion) && (other.Calculation == Calculation) );
        }

        public static bool operator ==(MediaCorrection a, MediaCorrection b)
        {
            // object.Equals returns true when both are null and false when only one is null,
            // before calling the override. This avoids endless recursion through this operator.
            return object.Equals(b, a);
        }

        public static bool operator !=(MediaCorrection a, MediaCorrection b)
        {
            return !object.Equals(b, a);
        }

        #endregion

        #region Indexer and related methods

        /// <summary>
        /// Gets or sets one of the predefined MediaCorrection related additional values
        /// </summary>
        /// <value>The requested value</value>
        public double this[ADDTLPARAM key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        /// <summary>
        /// The enum value is used as the array index. A value outside the defined enum members
        /// throws IndexOutOfRangeException.
        /// </summary>
        public void Set(ADDTLPARAM param, double value)
        {
            _extendedParams[(int) param] = value;
        }

        public double Get(ADDTLPARAM param)
        {
            return _extendedParams[(int) param];
        }

        #endregion
    }

    #endregion

    #region CalData

    public class CalData
    {
        #region construction, destruction

        public CalData()
        {
        }

        #endregion
    }

    #region CalData00

    public class CalData00 : CalData
    {
        public System.DateTime? timestamp;
        #region variables declarations

        public double gain;
        public double offset;
        public double ptHi;
        public double ptLo;

        #endregion

        #region construction, destruction

        /// <summary>
        /// The defaults are a gain of 1 and an offset of 0, so the calibration leaves values
        /// unchanged until it is set. A null timestamp marks data that has not been calibrated.
        /// </summary>
        public CalData00() : base()
        {
			this.gain = 1.0;
			this.offset = 0.0;
			this.ptLo = 0.0;
			this.ptHi = 0.0;
          this.timestamp = null;
        }

        #endregion
    }

    #endregion

    #endregion

    #region MultiPtCalData

    public class MultiPtCalData
    {
        internal MVCode codeInternal;

        #region Internal properties

		internal Device Device {
			get;
             private set;
		}

        public MVClass MVClass
        {
            get;
            private set;
        }

		internal int CalibrationType {
			get;
                private set;
		}

		internal int NumberOfPoints {
			get;
                private set;
		}

		internal int LastCompletedPoint {
			get;
                set;
		}

		internal object CalTypeData {
			get;
                set;
		}

		internal BackupRestoreData BackupData {
			get;
                set;
		}
        #endregion

        #region Creations

        public MultiPtCalData(Device device, MVClass mvClass, int calibrationType, int numberOfPoints)
        {
			this.Device = device;
			this.MVClass = mvClass;
            this.CalibrationType = calibrationType;
			this.NumberOfPoints = numberOfPoints;
			this.LastCompletedPoint = 0;
			// The code starts as INVALID until a calibration assigns one.
			this.codeInternal = MVCode.INVALID;
			this.CalTypeData = null;
			// Only calibration types 0 and 1 get type-specific data. For any other type,
			// CalTypeData stays null.
			switch(calibrationType)
			{
				case 0:
				case 1:
					this.CalTypeData = new CalType00();
					break;
			}
			this.BackupData = null;
        }

        #endregion

       public class CalType00
        {

            public CalData00 lastCalData;
        }
    }

    #endregion

    #region BackupRestoreData

    public class BackupRestoreData
    {
        #region Internal properties

        /// <summary>Gets or sets the device.</summary>
        /// <value>The device.</value>
        public Device Device 
        { get; set; }

        public IDictionary<MVClass, CalData> CalDatas
        { get; set; }

        #endregion

        public BackupRestoreData(Device device)
        {
            this.Device = device;
        }
    }

    #endregion

    #region SerialConnector

    /// <summary>
    /// Singleton class.
    /// This class stores the protocol objects (device implementations) attached to the serial ports.
    /// </summary>
    public class SerialConnector
    {
        private static readonly object _lock_instance = new object();
        private static SerialConnector _instance;
		private readonly Dictionary<string, ACommProtBase> _ports;

        /// <summary>
        /// private contructor
        /// </summary>
        private SerialConnector()
        {
            _ports = new Dictionary<string, ACommProtBase>();
        }

        /// <summary>
        /// singleton pattern instance
        /// </summary>
        public static SerialConnector Instance
        {
            get
            {
                // The lock makes sure only one instance is ever created when several threads reach
                // this getter at the same time.
                lock (SerialConnector._lock_instance)
                {
                    if (SerialConnector._instance == null)
                        SerialConnector._instance = new SerialConnector();

                    return SerialConnector._instance;
                }
            }
        }

        /// <summary>
        /// list of the attached ports and protocol objects
        /// </summary>
        public Dictionary<string, ACommProtBase> Ports
        {
            // The live dictionary is returned without locking. Changes made through it are not
            // synchronised with Attach or Detach.
            get
            {
                return this._ports;
            }
        }

        /// <summary>
        /// Attach a protocol (device implementation) to a specific serial port
        /// </summary>
        /// <param name="protocol">device implementation</param>
        /// <param name="port">port name (see System.IO.Ports.SerialPort)</param>
        public void Attach(ACommProtBase protocol, string port)
        {
            // A key can exist with a null value after Detach, so the entry is removed and added
            // again instead of failing on a duplicate key.
            if (this._ports.ContainsKey(port))
            {
                if (this._ports[port] != null)
                {
                    // Attaching the same protocol object again does nothing. A different protocol
                    // already on the port is disconnected first, so two protocols never share one
                    // port.
                    if (!object.ReferenceEquals(this._ports[port], protocol))
                    {
                        this._ports[port].Disconnect();
                        this._ports[port] = null;
                    }
                    else
                    {
                        return;
                    }
                }

                this._ports.Remove(port);
            }
            
            this._ports.Add(port, protocol);             
        }

        /// <summary>
        /// Detach a protocol (device implementation) from a certain port.
        /// Port connection is closed in that case.
        /// </summary>
        /// <param name="port">port name (see System.IO.Ports.SerialPort)</param>
        public void Detach(string port)
        {
            // Detach keeps the key but sets its value to null. Code that reads Ports must
            // therefore allow for null values.
            if (this._ports.ContainsKey(port) && this._ports[port] != null)
			{
				this._ports[port].Disconnect();			//Close the port!
				this._ports[port] = null;
			}
        }
    }
#endregion

    /// <summary>
    /// Enumeration to define different mode for the <see cref="BackupRestoreData"/> procedure
    /// </summary>
	public enum BackupRestoreMode {

		/// <summary>
		/// Full, i.e. customer calibrations and all other device configuration options
		/// </summary>
		Full,

		/// <summary>
		/// Customer calibration only
		/// </summary>
		CustomerCalibrations
	}
}
