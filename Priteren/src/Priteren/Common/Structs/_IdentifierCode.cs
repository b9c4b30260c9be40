using System;
using System.Globalization;
using Priteren.Common;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// 1-Wire ROM code of a button or reader: [0] family (Type), [1..6] serial number, low byte
    /// first, [7] CRC-8 of bytes 0..6.
    /// </summary>
    [Serializable]
    public struct _IdentifierCode : IDataBufferItem, IComparable
    {
        #region Members
        private byte m_type;
        private ulong m_serialNumber;
        private byte m_crc;
        #endregion

        public _IdentifierCode(byte[] buffer, int offset, int length)
        {
            m_type = 0;
            m_serialNumber = 0;
            m_crc = 0;
            SetBytes(buffer, offset, length);
        }

        #region Accessors/Mutators
        public byte Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// The 48-bit serial number (bytes 1..6).
        /// </summary>
        public ulong SerialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value & 0xFFFFFFFFFFFFul; }
        }

        /// <summary>
        /// The serial number as its six bytes, low byte first.
        /// </summary>
        public byte[] Identifier
        {
            get
            {
                byte[] value = new byte[6];
                Array.Copy(BitConverter.GetBytes(m_serialNumber), value, 6);
                return value;
            }
            set
            {
                byte[] serial = new byte[8];
                Array.Copy(value, serial, Math.Min(6, value.Length));
                m_serialNumber = BitConverter.ToUInt64(serial, 0);
            }
        }

        public byte CRC
        {
            get { return m_crc; }
            set { m_crc = value; }
        }
        #endregion

        #region Common member functions
        /// <summary>
        /// Dallas CRC-8 of the family and the serial number.
        /// </summary>
        public byte ProcessCRC()
        {
            return Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, (byte[])this, 7);
        }

        public bool IsEmpty()
        {
            return m_type == 0 && m_serialNumber == 0 && m_crc == 0;
        }

        public bool IsValid()
        {
            return !IsEmpty() && m_crc == ProcessCRC();
        }

        public void Empty()
        {
            m_type = 0;
            m_serialNumber = 0;
            m_crc = 0;
        }

        private void SetBytes(byte[] buffer, int offset, int length)
        {
            byte[] rom = new byte[8];
            Array.Copy(buffer, offset, rom, 0, Math.Min(8, length));
            m_type = rom[0];
            rom[0] = 0;
            m_serialNumber = BitConverter.ToUInt64(rom, 0) >> 8 & 0xFFFFFFFFFFFFul;
            m_crc = rom[7];
        }
        #endregion

        #region Conversions
        public static implicit operator byte[](_IdentifierCode value)
        {
            byte[] rom = BitConverter.GetBytes(value.m_serialNumber << 8);
            rom[0] = value.m_type;
            rom[7] = value.m_crc;
            return rom;
        }

        public static implicit operator _IdentifierCode(byte[] value)
        {
            return new _IdentifierCode(value, 0, value.Length);
        }

        /// <summary>
        /// Reads the text ToString writes: family, serial and CRC in hex, dashes allowed. Shorter
        /// text is taken as the serial number alone and gets a computed CRC. Text that is not hex
        /// gives an empty code.
        /// </summary>
        public static implicit operator _IdentifierCode(string value)
        {
            _IdentifierCode code = new _IdentifierCode();
            string hex = (value ?? "").Replace("-", "").Trim();
            ulong number;
            if (ulong.TryParse(hex, NumberStyles.HexNumber, null, out number))
            {
                if (hex.Length == 16)
                {
                    code.m_type = (byte)(number >> 56);
                    code.SerialNumber = number >> 8;
                    code.m_crc = (byte)number;
                }
                else
                {
                    code.SerialNumber = number;
                    code.m_crc = code.ProcessCRC();
                }
            }
            return code;
        }
        #endregion

        #region Diagnostics
        /// <summary>
        /// Family, serial (high byte first) and CRC in hex, e.g. "01000012345678AB".
        /// </summary>
        public override string ToString()
        {
            return ToString('S');
        }

        /// <summary>
        /// 'F' (either case) separates the three parts with dashes: "01-000012345678-AB".
        /// </summary>
        public string ToString(char format)
        {
            string separator = (char.ToUpper(format) == 'F') ? "-" : "";
            return m_type.ToString("X2") + separator + m_serialNumber.ToString("X12") + separator + m_crc.ToString("X2");
        }

        /// <summary>
        /// The serial number in a numeric format.
        /// </summary>
        public string ToString(string format)
        {
            return m_serialNumber.ToString(format);
        }
        #endregion

        #region Common operator overloads
        public override bool Equals(object obj)
        {
            return (obj is _IdentifierCode) && m_type == ((_IdentifierCode)obj).m_type &&
                m_serialNumber == ((_IdentifierCode)obj).m_serialNumber && m_crc == ((_IdentifierCode)obj).m_crc;
        }

        public override int GetHashCode()
        {
            return m_serialNumber.GetHashCode() ^ (m_type << 8 | m_crc);
        }

        public int CompareTo(object value)
        {
            if (!(value is _IdentifierCode))
                return -1;
            return ToString().CompareTo(value.ToString());
        }
        #endregion

        #region IDataBufferItem Members
        /// <summary>
        /// The 8 ROM bytes as a length-prefixed block.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            byte[] rom = this;
            dataBuffer.AddData(rom, 0, rom.Length);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            byte[] rom = dataBuffer.GetNextBuffer();
            SetBytes(rom, 0, rom.Length);
        }
        #endregion
    }
}
