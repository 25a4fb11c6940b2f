using System;

namespace CommProt
{
    /// <summary>
    /// Container class that holds a target value and target type. A measurement value code is
    /// used to indicate the targeting type.
    /// </summary>
    public class ExternalTransmitterTarget
    {
        /// <summary>
        /// Measurement code that defines the kind of measured proportion this target specifies.
        /// </summary>
        public MVCode Type { get; private set; }
        /// <summary>
        /// The lower and upper limits of the target.
        /// </summary>
        public Limit<double> Limit { get; private set; }
        /// <summary>
        /// Creates a targeting object for a given measurement type.
        /// </summary>
        /// <param name="type">The type of measurement, MVCode.</param>
        public ExternalTransmitterTarget(MVCode type)
        {
            // Limit stays null with this constructor. GetHashCode and Equals allow for that.
            Type = type;
        }
        /// <summary>
        /// Creates a full targeting object.
        /// </summary>
        /// <param name="type">The type of measurement, MVCode.</param>
        /// <param name="lowerLimit">The lower limit.</param>
        /// <param name="upperLimit">The upper limit.</param>
        public ExternalTransmitterTarget(MVCode type, double lowerLimit, double upperLimit)
        {
            Type = type;
            Limit = new Limit<double>(lowerLimit, upperLimit);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal targets give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = hash * 7 + Type.GetHashCode();
            // A null Limit contributes 0 instead of throwing.
            hash = hash * 7 + (Object.ReferenceEquals(Limit, null) ? 0 : Limit.GetHashCode());
            return hash;
        }

        public override bool Equals(object obj)
        {
            // The is check also accepts derived types and returns false for null.
            if (obj is ExternalTransmitterTarget)
            {
                var x = (ExternalTransmitterTarget)obj;
                // Object.Equals treats two null Limits as equal, and a null Limit and a set Limit
                // as unequal.
                return Object.Equals(x.Type, Type) && Object.Equals(x.Limit, Limit);
            }
            return false;
        }
    }
}
