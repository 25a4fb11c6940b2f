using System;

namespace CommProt
{
    /// <summary>
    /// Serial line settings together with the port they were used on.
    /// </summary>
    public class ComPortSettingsWithPort : ComPortSettings
    {
        #region public properties
        public String Port { get; private set; }
        #endregion

        #region ctor(s)
        public ComPortSettingsWithPort(String port, ComPortSettings cps)
            : base(cps)
        {
            Port = port;
        }
        #endregion

        #region hash functions
        /// <summary>
        /// The hash of the serial values only, so that it stays equal for a plain ComPortSettings
        /// that Equals accepts.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Two objects with ports must have the same port and serial values. Against a plain
        /// ComPortSettings only the serial values count.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ComPortSettingsWithPort)
            {
                ComPortSettingsWithPort other = (ComPortSettingsWithPort)obj;
                if (!String.Equals(other.Port, Port))
                    return false;
            }
            return base.Equals(obj);
        }
        #endregion
    }
}
