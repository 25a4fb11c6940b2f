/*
 * Describes an external data-transmitting device by its source signal type and range, the target
 * measurand and range, and capability lists of allowed sources and targets. All three types set
 * their properties only in their constructors, so no property can be reassigned after creation.
 * ExternalTransmitterSource compares by value on Type and Limit, so equal sources match in list
 * searches and as dictionary keys.
 */
namespace CommProt {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Related data transmitting external device.
    /// </summary>
    public class ExternalTransmitter
    {
        #region public properties
        public uint Id { get; private set; }
        public ExternalTransmitterCapabilities Capabilities { get; private set; }

        public MVCode TargetMVCode { get; private set; }
        public double TargetLowerValue { get; private set; }
        public double TargetUpperValue { get; private set; }

        public ExternalTransmitterType SourceType { get; private set; }
        public double SourceLowerValue { get; private set; }
        public double SourceUpperValue { get; private set; }
        #endregion

        #region ctor(s)
        /// <summary>
        /// Values are stored as given: nothing checks that lower is below upper or that the source
        /// fits Capabilities.
        /// </summary>
        public ExternalTransmitter(
            uint id,
            MVCode targetCode,
            double targetLower,
            double targetUpper,
            ExternalTransmitterType sourceType,
            double sourceLower,
            double sourceUpper,
            ExternalTransmitterCapabilities capabilities)
        {
            Id = id;

            TargetMVCode = targetCode;
            TargetLowerValue = targetLower;
            TargetUpperValue = targetUpper;

            SourceType = sourceType;
            SourceLowerValue = sourceLower;
            SourceUpperValue = sourceUpper;

            Capabilities = capabilities;
        }
        #endregion
    }

    /// <summary>
    /// Describes the capabilities/plausible range for different transmitter types.
    /// </summary>
    public class ExternalTransmitterCapabilities
    {
        #region public properties
        public IList<ExternalTransmitterSource> Sources { get; private set; }
        public IList<ExternalTransmitterTarget> Targets { get; private set; }
        #endregion

        #region ctor(s)
        /// <summary>
        /// Keeps the given list references, so later changes to those lists show through these
        /// capabilities.
        /// </summary>
        public ExternalTransmitterCapabilities(IList<ExternalTransmitterSource> sources, IList<ExternalTransmitterTarget> targets)
        {
            Sources = sources;
            Targets = targets;
        }
        #endregion
    }

    public class ExternalTransmitterSource
    {
        #region public properties
        public ExternalTransmitterType Type { get; private set; }
        public Limit<double> Limit { get; private set; }
        #endregion

        #region ctor(s)
        public ExternalTransmitterSource(ExternalTransmitterType type, double lowerLimit, double upperLimit)
        {
            Type = type;
            Limit = new Limit<double>(lowerLimit, upperLimit);
        }
        #endregion

        #region hash functions
        /// <summary>
        /// Seeded hash: (13*7 + hash(Type))*7 + hash(Limit), wrapping on overflow in the default
        /// unchecked context. It uses the same two fields as Equals and must stay in step with it.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + Type.GetHashCode();
            hash = (hash * 7) + Limit.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Equal when both Type and Limit are equal by Object.Equals; null or any other type gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ExternalTransmitterSource) {
                ExternalTransmitterSource other = (ExternalTransmitterSource)obj;
                return Object.Equals(other.Type, this.Type) && Object.Equals(other.Limit, this.Limit);
            }
            return false;
        }
        #endregion
    }
}
