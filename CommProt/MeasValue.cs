using System;

namespace CommProt
{
    /// <summary>
    /// A measurement value with code and origin, such as a concentration or flow value.
    /// Whilst assuming basic units are used, this can be converted to others by setting its
    /// MVCode.
    /// </summary>
    public class MeasValue
    {
        /// <summary>
        /// Measurement code that defines the units of measure for this value.
        /// To change, use method EnsureMVCode.
        /// </summary>
        public MVCode Code { get; internal set; }

        /// <summary>
        /// The origin of a measurement value, tells whether it came from an instrument or some
        /// other asset.
        /// </summary>
        public MVOrigin Origin { get; internal set; }

        /// <summary>
        /// The value with associated code and origin. In other words, this is a measured quantity.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// The time when the value was taken, in UTC.
        /// </summary>
        public DateTime TimestampUtc { get; internal set; }

        /// <summary>
        /// Copy constructor for a MeasValue.
        /// </summary>
        /// <param name="source">Source object to copy.</param>
        public MeasValue(MeasValue source)
        {
            // Throws NullReferenceException when source is null. The timestamp is copied too, so
            // the copy reports the same Age as the source.
            Code = source.Code;
            Origin = source.Origin;
            Value = source.Value;
            TimestampUtc = source.TimestampUtc;
        }

        /// <summary>
        /// Constructor sets the timestamp at the instant of creation, and the rest of fields
        /// from the passed values.
        /// </summary>
        /// <param name="code">Value code.</param>
        /// <param name="origin">Value origin.</param>
        /// <param name="value">Value proper.</param>
        public MeasValue(MVCode code, MVOrigin origin, double value)
        {
            Code = code;
            Origin = origin;
            Value = value;
            // The timestamp is the moment of construction, not the moment the device took the
            // reading.
            TimestampUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Constructor sets the timestamp at the instant of creation, and the rest of fields
        /// from the passed values. If the origin system is different than the target system,
        /// the value is converted before wrapping it into the object.
        /// </summary>
        /// <param name="code">Value code.</param>
        /// <param name="origin">Value origin.</param>
        /// <param name="value">Value proper.</param>
        /// <param name="convertTo">Code to convert to if they are different.</param>
        public MeasValue(MVCode code, MVOrigin origin, double value, MVCode convertTo)
        {
            Code = code;
            Origin = origin;
            Value = value;
            TimestampUtc = DateTime.UtcNow;
            // Throws ArgumentException when no conversion to convertTo exists, so no object is
            // created.
            EnsureMVCode(convertTo);
        }

        /// <summary>
        /// The difference in milliseconds between the current time and the timestamp of
        /// encoding of the value. Subtracts TimestampUtc from the result of DateTime.UtcNow and
        /// returns the difference in milliseconds.
        /// </summary>
        /// <returns>The age in milliseconds.</returns>
        public long Age()
        {
            // The cast truncates toward zero, so 1.9 ms reads as 1. The result is negative if
            // TimestampUtc lies in the future.
            return (long)DateTime.UtcNow.Subtract(TimestampUtc).TotalMilliseconds;
        }

        /// <summary>
        /// A central method for converting the code to another, if possible.
        /// If an exception is raised, the class is left in its original state.
        /// </summary>
        /// <param name="code">Code to ensure.</param>
        public void EnsureMVCode(MVCode code)
        {
            // Returns early for the same code, so this case never throws, even for codes that have
            // no conversions.
            if (Code == code)
                return;
            MeasValue other;
            Conversions conversions = new Conversions();
            // Fields are assigned only after a successful conversion, so a failed conversion
            // leaves the object unchanged.
            if (conversions.ConvertMeasValueIfNeeded(code, this, out other))
            {
                // TimestampUtc is deliberately kept, so a converted value keeps its original
                // capture time.
                Code = other.Code;
                Origin = other.Origin;
                Value = other.Value;
                return;
            }
            else
                throw new ArgumentException("Can't convert to requested MVCode!");
        }

        /// <summary>
        /// Ensures the measurement is represented in the SI system of units.
        /// </summary>
        public void EnsureUnitSystemSI()
        {
            // The target code comes from MVEnumerator. This throws like EnsureMVCode if no
            // conversion to it exists.
            MVCode code = MVEnumerator.EnsureUnitSystemSI(Code);
            EnsureMVCode(code);
        }

        /// <summary>
        /// Ensures the measurement is represented in the US Customary system of units.
        /// </summary>
        public void EnsureUnitSystemUS()
        {
            MVCode code = MVEnumerator.EnsureUnitSystemUS(Code);
            EnsureMVCode(code);
        }

        /// <summary>
        /// ToString function.
        /// </summary>
        /// <returns>String representation of the value (on current culture).</returns>
        public override string ToString()
        {
            // Uses the current culture, so 1.5 may print as "1,5".
            return Value.ToString();
        }
    }
}
