using System;

namespace CommProt
{
    /// <summary>
    /// CRC-16/MODBUS: polynomial 0x8005 processed bit-reversed (0xA001), initial value 0xFFFF, no
    /// final XOR. The check value of "123456789" is 0x4B37.
    /// </summary>
    public static class CalcCRC16
    {
        /// <summary>
        /// CRC over the first count bytes of data.
        /// </summary>
        public static UInt16 GetCRC16(byte[] data, int count)
        {
            UInt16 crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    else
                        crc = (UInt16)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
