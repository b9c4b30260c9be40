namespace Priteren.Common.uns
{
    /// <summary>
    /// One bit. A byte casts to 1 when it is not zero.
    /// </summary>
    public struct bit
    {
        private bool m_value;

        public static explicit operator bit(byte value)
        {
            bit b;
            // Any non-zero byte becomes 1, so casting 2 to bit and back to byte gives 1.
            b.m_value = value != 0;
            return b;
        }

        public static explicit operator byte(bit value)
        {
            return (byte)(value.m_value ? 1 : 0);
        }
    }

    /// <summary>
    /// Four-bit unsigned value: only the low nibble is kept, so ++ wraps from 15 to 0.
    /// </summary>
    public struct uns4
    {
        private byte m_value;

        public static implicit operator uns4(byte value)
        {
            uns4 u;
            // Every byte converted to uns4 is masked, so 0xAB becomes 0x0B.
            u.m_value = (byte)(value & 0x0F);
            return u;
        }

        public static implicit operator byte(uns4 value)
        {
            return value.m_value;
        }

        public static uns4 operator ++(uns4 value)
        {
            // The wrap comes from the masking conversion: 15 + 1 is 16, which converts back to 0.
            return (byte)(value.m_value + 1);
        }
    }

    public struct uns8
    {
        private byte m_value;

        public static implicit operator uns8(byte value)
        {
            uns8 u;
            u.m_value = value;
            return u;
        }

        public static implicit operator byte(uns8 value)
        {
            return value.m_value;
        }

        public uns4 lowNible
        {
            get { return (byte)(m_value & 0x0F); }
            // Bits 4-7 are kept, and value is already 0..15, so the OR touches only the low
            // nibble: 0xA7 with 3 gives 0xA3.
            set { m_value = (byte)((m_value & 0xF0) | (byte)value); }
        }

        public bit b0 { get { return GetBit(0); } set { SetBit(0, value); } }
        public bit b1 { get { return GetBit(1); } set { SetBit(1, value); } }
        public bit b2 { get { return GetBit(2); } set { SetBit(2, value); } }
        public bit b4 { get { return GetBit(4); } set { SetBit(4, value); } }
        public bit b5 { get { return GetBit(5); } set { SetBit(5, value); } }
        public bit b6 { get { return GetBit(6); } set { SetBit(6, value); } }
        public bit b7 { get { return GetBit(7); } set { SetBit(7, value); } }

        private bit GetBit(int n)
        {
            return (bit)(byte)((m_value >> n) & 1);
        }

        private void SetBit(int n, bit value)
        {
            // Clears bit n, then ORs in 0 or 1 at n; setting bit 4 on 0x00 gives 0x10.
            m_value = (byte)((m_value & ~(1 << n)) | ((byte)value << n));
        }
    }

    /// <summary>
    /// 16-bit unsigned value with its two bytes as uns8 parts.
    /// </summary>
    public struct uns16
    {
        private ushort m_value;

        public static implicit operator uns16(ushort value)
        {
            uns16 u;
            u.m_value = value;
            return u;
        }

        public static implicit operator ushort(uns16 value)
        {
            return value.m_value;
        }

        public uns8 low8
        {
            get { return (byte)m_value; }
            // Keeps the high byte: 0x1234 with low8 0xAB gives 0x12AB.
            set { m_value = (ushort)((m_value & 0xFF00) | (byte)value); }
        }

        public uns8 high8
        {
            get { return (byte)(m_value >> 8); }
            // Keeps the low byte: 0x1234 with high8 0xAB gives 0xAB34.
            set { m_value = (ushort)((m_value & 0x00FF) | ((byte)value << 8)); }
        }
    }

    /// <summary>
    /// 32-bit unsigned value with its four bytes, most significant first: high8, midH8, midL8, low8.
    /// </summary>
    public struct uns32
    {
        private uint m_value;

        public static implicit operator uns32(uint value)
        {
            uns32 u;
            u.m_value = value;
            return u;
        }

        public static implicit operator uint(uns32 value)
        {
            return value.m_value;
        }

        public uns8 high8 { get { return GetByte(24); } set { SetByte(24, value); } }
        public uns8 midH8 { get { return GetByte(16); } set { SetByte(16, value); } }
        public uns8 midL8 { get { return GetByte(8); } set { SetByte(8, value); } }
        public uns8 low8 { get { return GetByte(0); } set { SetByte(0, value); } }

        private uns8 GetByte(int shift)
        {
            // The cast keeps only the byte at shift: 0x12345678 at shift 16 gives 0x34.
            return (byte)(m_value >> shift);
        }

        private void SetByte(int shift, uns8 value)
        {
            // 0xFFu is unsigned, so the mask at shift 24 is 0xFF000000; midH8 0xAB on 0x12345678
            // gives 0x12AB5678.
            m_value = (m_value & ~(0xFFu << shift)) | ((uint)(byte)value << shift);
        }
    }
}
