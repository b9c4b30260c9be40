namespace Priteren.Common.CRC
{
    /// <summary>
    /// CRC-8 of the 1-Wire (iButton) ROM: x^8+x^5+x^4+1, reflected (0x8C), start value 0.
    /// A ROM with its CRC byte gives 0; data followed by its complemented CRC gives 0x35.
    /// </summary>
    public class CCRC8
    {
        public const byte ResetValue = 0;

        public static byte Calc(byte crc, byte data)
        {
            crc ^= data;
            for (int i = 0; i < 8; i++)
                crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
            return crc;
        }

        /// <summary>The first len bytes of buffer.</summary>
        public static byte Calc(byte crc, byte[] buffer, int len)
        {
            return Calc(crc, buffer, 0, len);
        }

        public static byte Calc(byte crc, byte[] buffer, uint len)
        {
            return Calc(crc, buffer, 0, (int)len);
        }

        /// <summary>The bytes from start up to end, end excluded.</summary>
        public static byte Calc(byte crc, byte[] buffer, int start, int end)
        {
            for (int i = start; i < end; i++)
                crc = Calc(crc, buffer[i]);
            return crc;
        }

        public static byte Calc(byte crc, byte[] buffer, uint start, uint end)
        {
            return Calc(crc, buffer, (int)start, (int)end);
        }
    }

    /// <summary>The 1-Wire CRC-16 of CRC/CCRC16.cs under this namespace.</summary>
    public class CCRC16 : global::CRC.CCRC16
    {
    }
}

namespace CRC
{
    /// <summary>Priteren.Common.CRC.CCRC8 under the name CRC.CCRC8.</summary>
    public class CCRC8 : Priteren.Common.CRC.CCRC8
    {
    }
}
