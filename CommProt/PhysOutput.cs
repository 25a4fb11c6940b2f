/*
 * Abstract base for a device's physical outputs, tying an output port to its device, MVCode and
 * probe. Capabilities are created lazily on first read from the concrete subtype, unless
 * AttachCapabilities supplied an instance first. Reading HWPortId while it is still -1 triggers
 * that creation. ConvertTo is an empty virtual hook for subclasses.
 */
namespace CommProt {
    using System;
    using CommProt;

    public abstract class PhysOutput
    {
        #region full properties
        PhysOutputCapabilities _capabilities = null;
        /// <summary>
        /// The type tests are separate ifs, not else-if. For an instance of none of the three
        /// subclasses the field stays null, and the tests run again on every read.
        /// </summary>
        public PhysOutputCapabilities Capabilities
        {
            get
            {
                // No explicit attach required IF at this time!
                if (this._capabilities == null) {
                    if (this is AnalogOutput) {
                        this._capabilities = new AnalogOutputCapabilities(this);
                    }
                    if (this is RelaisOutput) {
                        this._capabilities = new RelaisOutputCapabilities(this);
                    }
                    if (this is PulseOutput) {
                        this._capabilities = new PulseOutputCapabilities(this);
                    }
                }
                return this._capabilities;
            }
            
            private set
            {
                this._capabilities = value;
            }
        }
        #endregion

        #region private/protected fields
        /// <summary>
        /// -1 means the hardware port id is not known yet; the HWPortId getter checks for it.
        /// </summary>
        private int _hWPortId = -1; // Using HWPortId allows mapping on differenet hw layouts
        #endregion

        #region public properties
        public Device Device { get; internal set; }
        public PhysOutputType Type { get; internal set; }
        public int PortId { get; internal set; }
        public int HWPortId
        {
            get
            {
                // GetHashCode is called only so that the Capabilities getter runs; if the id is
                // still -1 afterwards, -1 is returned.
                if(_hWPortId == -1) {
                    // Lazy: Retrieve port id using this.Capabilities
                    this.Capabilities.GetHashCode();
                }
                return _hWPortId;
            }
            internal set { _hWPortId = value; }
        }
        public MVCode Code { get; internal set; }
        public int ProbeId { get; internal set; }
        public bool ShareSIUSSetting { get; internal set; }
        #endregion

        #region ctor(s) & factory helper
        public PhysOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId)
        {
            this.Device = device;
            this.Type = type;
            this.PortId = portId;
            this.Code = mvCode;
            this.ProbeId = probeId;
            // Goes through the private setter and leaves the field null, so the first Capabilities
            // read creates the default instance.
            this.Capabilities = null;
            this.ShareSIUSSetting = true; // Default
        }
        #endregion

        #region public functions
        /// <summary>
        /// Once a non-null instance is attached, the getter returns it and no longer builds a
        /// default one.
        /// </summary>
        public virtual void AttachCapabilities(PhysOutputCapabilities capabilities)
        {
            // No validation here, assigned values there may grow out of range etc.
            this.Capabilities = capabilities;
        }

        public virtual void ConvertTo(SIUSUnit siusUnit)
        {
            // No further functional or unit conversion of values, which are assigned to this output at this time.
        }
        #endregion

        #region object overrides
        /// <summary>
        /// Reading HWPortId here can create Capabilities as a side effect.
        /// </summary>
        public override string ToString()
        {
            return "PhysOutput: Type=" + this.Type +
                ", PortId=" + this.PortId +
                ", HWPortId=" + this.HWPortId +
                ", Code: " + this.Code +
                ", ProbeId=" + this.ProbeId;
        }
        #endregion
    }
}
