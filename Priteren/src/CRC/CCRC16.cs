/*
 * Computes a 16-bit CRC one byte at a time, keeping the running value in the CRC field. Reset sets
 * that value, Process folds bytes into it and returns it, and Result reads it, so data may arrive
 * over several Process calls. The static Calc overloads run Reset then Process on a fresh
 * instance, so they share no state between calls.
 */
using System;
using Priteren.Common.Log;

namespace CRC
{
    public class CCRC16
    {
        private ushort CRC;

        /// <summary>
        /// Seed of the 1-Wire CRC16.
        /// </summary>
        public const ushort ResetValue = 0;

        public static ushort Calc(ushort seed, byte data)
        {
            return Calc(seed, new byte[] { data }, 1);
        }

        /// <summary>
        /// CRC of the first len bytes of buffer, going on from seed.
        /// </summary>
        public static ushort Calc(ushort seed, byte[] buffer, int len)
        {
            CCRC16 crc16 = new CCRC16();
            crc16.Reset(seed);
            return crc16.Process(buffer, (ulong)len);
        }

        public void Reset (ushort CRC16)
        {
            CRC = CRC16;
        }

        public ushort Process(byte[] Buffer, ulong Len)
        {
            // Len must not exceed Buffer.Length, or the index throws.
            for (ulong i = 0; i < Len; i++)
            {
                crc(Buffer[i]);
            }

            return CRC;
        }

        private ushort crc(ushort Data)
        {
            // The & binds tighter than ^, so CRC is masked to its low byte before the XOR with the
            // input byte.
            Data = (ushort)((Data ^ CRC & 0xFF) & 0xFF);
            CRC >>= 8;
            // XORs the OddParity entries for the low and high nibble of Data; a nonzero result
            // XORs the constant into the shifted value.
            if ((OddParity[Data & 0xF] ^ OddParity[Data >> 4]) > 0)
                CRC ^= 49153;
            // Data is at most 0xFF, so even after the total shift of 7 it is at most 0x7F80 and
            // still fits in a ushort.
            Data <<= 6;
            CRC ^= Data;
            Data <<= 1;
            CRC ^= Data;
            return CRC;
        }

        public ushort Result()
        {
            return CRC;
        }

        readonly byte[] OddParity = new byte[] { 0, 1, 1, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 1, 1, 0 };
    }
}
