/*
 * Computes a table-driven 32-bit CRC. The static Calc rebuilds a 256-entry lookup table on every
 * call, then folds each byte into the running value by indexing the table with that byte XOR the
 * value's low byte.
 */
using System;

namespace CRC
{
    public class CCRC32
    {
        private long CRC;
        public void Reset(uint CRC32)
        {
            CRC = CRC32;
        }

        public uint Process(byte[] Buffer, ulong Len)
        {
            return Calc(0xFFFFFFFF, Buffer, Buffer.Length);
        }

        /// <summary>
        /// Runs from seed over the first Len bytes, with no final XOR either.
        /// </summary>
        public static uint Calc(uint seed, byte[] Buffer, int Len)
        {
            uint uCrc32;
            uint ch;
            uint[] crc_table = new uint[256];

            for (ch = 0; ch < 256; ch++)
            {
                uCrc32 = ch;
                // Eight shift steps per entry, one per bit of ch; the constant is XORed in
                // whenever the bit shifted out is 1.
                for (uint i = 1; i < 9; i++)
                {
                    if ((uCrc32 & 1) > 0)
                    {
                        uCrc32 = ((uCrc32 >> 1) ^ 0xEDB88320);
                    }
                    else
                    {
                        uCrc32 >>= 1;
                    }
                }

                crc_table[ch] = uCrc32;
            }

            uint uiCRC = seed;

            // ch is uint and Len is int, so the comparison is done in long and a zero or negative
            // Len returns the seed unchanged.
            for (ch = 0; ch < Len; ch++)
            {
                // Example: a running value of 0xFFFFFFFF and the byte 0x00 give index 0xFF, so the
                // result is 0x00FFFFFF XOR crc_table[255].
                uiCRC = (((uiCRC) >> 8) ^ crc_table[(Convert.ToInt16(Buffer[ch]) ^ ((uiCRC) & 0x000000FF))]);
            }

            return uiCRC;
        }
    }
}
