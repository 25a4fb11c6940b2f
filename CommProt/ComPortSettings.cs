using System;
using System.IO.Ports;

namespace CommProt
{
    /// <summary>
    /// Serial line settings used to open the port. The defaults are 9600 baud, 8 data bits, no
    /// parity, one stop bit and no handshake.
    /// </summary>
    public class ComPortSettings
    {
        #region public properties
        public Int32 Baudrate { get; set; }
        public Parity Parity { get; set; }
        public Int32 Databits { get; set; }
        public StopBits Stopbits { get; set; }
        public Handshake Handshake { get; set; }
        /// <summary>
        /// Write timeout in milliseconds; 0 keeps the SerialPort default.
        /// </summary>
        public Int32 TxTimeoutMSec { get; set; }
        /// <summary>
        /// Read timeout in milliseconds; 0 keeps the SerialPort default.
        /// </summary>
        public Int32 RxTimeoutMSec { get; set; }
        #endregion

        #region ctor(s)
        public ComPortSettings()
        {
            Baudrate = 9600;
            Parity = Parity.None;
            Databits = 8;
            Stopbits = StopBits.One;
            Handshake = Handshake.None;
            TxTimeoutMSec = 0;
            RxTimeoutMSec = 0;
        }

        public ComPortSettings(ComPortSettings other)
        {
            Baudrate = other.Baudrate;
            Parity = other.Parity;
            Databits = other.Databits;
            Stopbits = other.Stopbits;
            Handshake = other.Handshake;
            TxTimeoutMSec = other.TxTimeoutMSec;
            RxTimeoutMSec = other.RxTimeoutMSec;
        }
        #endregion

        #region hash functions
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + Baudrate.GetHashCode();
            hash = (hash * 7) + Parity.GetHashCode();
            hash = (hash * 7) + Databits.GetHashCode();
            hash = (hash * 7) + Stopbits.GetHashCode();
            hash = (hash * 7) + Handshake.GetHashCode();
            hash = (hash * 7) + TxTimeoutMSec.GetHashCode();
            hash = (hash * 7) + RxTimeoutMSec.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Compares the serial values only. A ComPortSettingsWithPort is accepted too and its port
        /// is ignored, because the current settings may be such an object (the needed settings are
        /// taken over by reference when the port is opened).
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ComPortSettings)
            {
                ComPortSettings other = (ComPortSettings)obj;
                return other.Baudrate == Baudrate
                    && other.Parity == Parity
                    && other.Databits == Databits
                    && other.Stopbits == Stopbits
                    && other.Handshake == Handshake
                    && other.TxTimeoutMSec == TxTimeoutMSec
                    && other.RxTimeoutMSec == RxTimeoutMSec;
            }
            return false;
        }
        #endregion
    }
}
