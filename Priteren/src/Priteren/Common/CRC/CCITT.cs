namespace Priteren.Common.CRC
{
    /// <summary>
    /// CRC-16 CCITT, reflected (0x8408), start value 0xFFFF, no final complement: the callers
    /// complement the result themselves (X-25 frame check).
    /// </summary>
    public class CCITT
    {
        public const ushort ResetValue = 0xFFFF;

        public static ushort Calc(ushort crc, byte data)
        {
            crc ^= data;
            for (int i = 0; i < 8; i++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            return crc;
        }

        public static ushort Calc(ushort crc, byte[] buffer, int len)
        {
            return Calc(crc, buffer, 0, len);
        }

        /// <summary>len bytes from offset.</summary>
        public static ushort Calc(ushort crc, byte[] buffer, int offset, int len)
        {
            for (int i = offset; i < offset + len; i++)
                crc = Calc(crc, buffer[i]);
            return crc;
        }
    }
}
