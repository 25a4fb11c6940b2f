using System;

namespace CommProt
{
    /// <summary>
    /// A time span as an object, so that it can be passed as null.
    /// </summary>
    public class TimeSpanObj
    {
        #region public properties
        public TimeSpan? Value { get; private set; }
        #endregion

        #region ctor(s)
        public TimeSpanObj(Int32 days, Int32 hours, Int32 minutes, Int32 seconds)
        {
            Value = new TimeSpan(days, hours, minutes, seconds);
        }

        public TimeSpanObj(Int32 hours, Int32 minutes, Int32 seconds)
        {
            Value = new TimeSpan(hours, minutes, seconds);
        }
        #endregion
    }
}
