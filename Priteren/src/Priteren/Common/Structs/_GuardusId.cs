using System;
using Priteren.Common;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Hardware identification of a reader: model, versions, region and serial number.
    /// </summary>
    [Serializable]
    public struct _GuardusId : IDataBufferItem, IComparable
    {
        #region Members
        private _GuardusType m_model;
        private byte m_hardwareVersion;
        private _Version m_monitorFirmwareVersion;
        private _Version m_applicationFirmwareVersion;
        private ushort m_regionCode;
        private _IdentifierCode m_serialNumber;
        private byte m_crc8;
        #endregion

        #region Accessors/Mutators
        public _GuardusType Model { get { return m_model; } set { m_model = value; } }
        public byte HardwareVersion { get { return m_hardwareVersion; } set { m_hardwareVersion = value; } }
        public _Version MonitorFirmwareVersion { get { return m_monitorFirmwareVersion; } set { m_monitorFirmwareVersion = value; } }
        public _Version ApplicationFirmwareVersion { get { return m_applicationFirmwareVersion; } set { m_applicationFirmwareVersion = value; } }
        public ushort RegionCode { get { return m_regionCode; } set { m_regionCode = value; } }
        public _IdentifierCode SerialNumber { get { return m_serialNumber; } set { m_serialNumber = value; } }
        public byte CRC8 { get { return m_crc8; } set { m_crc8 = value; } }
        #endregion

        #region Common member functions
        public void Empty()
        {
            m_model = _GuardusType.Unknown;
            m_hardwareVersion = 0;
            m_monitorFirmwareVersion = new _Version();
            m_applicationFirmwareVersion = new _Version();
            m_regionCode = 0;
            m_serialNumber.Empty();
            m_crc8 = 0;
        }

        public bool IsValid()
        {
            return m_serialNumber.IsValid();
        }

        /// <summary>
        /// CRC-8 of model, hardware version and the serial ROM code.
        /// </summary>
        public byte ProcessCRC()
        {
            byte crc = Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, new byte[] { (byte)m_model, m_hardwareVersion }, 2);
            return Priteren.Common.CRC.CCRC8.Calc(crc, (byte[])m_serialNumber, 8);
        }

        /// <summary>
        /// Check byte of the old 6-byte id block in the device memory: model, hardware version,
        /// monitor version (major in the high nibble), region (low byte first) and the inverted
        /// CRC-8 of these five bytes.
        /// </summary>
        public byte ProcessOldCRC()
        {
            byte[] data = new byte[] { (byte)m_model, m_hardwareVersion,
                (byte)(m_monitorFirmwareVersion.Major << 4 | m_monitorFirmwareVersion.Minor & 0x0F),
                (byte)m_regionCode, (byte)(m_regionCode >> 8) };
            return (byte)~Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, data, (uint)data.Length);
        }

        public override string ToString()
        {
            return string.Format("Model: {0} Hw Ver.: {1} Sn: {2}", m_model, m_hardwareVersion.ToString("X2"), m_serialNumber.ToString('F'));
        }

        public int CompareTo(object value)
        {
            return (value is _GuardusId) ? m_serialNumber.CompareTo(((_GuardusId)value).m_serialNumber) : -1;
        }
        #endregion

        #region IDataBufferItem Members
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((byte)m_model);
            dataBuffer.AddData(m_hardwareVersion);
            dataBuffer.AddData(m_monitorFirmwareVersion);
            dataBuffer.AddData(m_applicationFirmwareVersion);
            dataBuffer.AddData(m_regionCode);
            m_serialNumber.AddToBuffer(dataBuffer);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            m_model = (_GuardusType)dataBuffer.GetNextByte();
            m_hardwareVersion = dataBuffer.GetNextByte();
            m_monitorFirmwareVersion = dataBuffer.GetNextVersion();
            m_applicationFirmwareVersion = dataBuffer.GetNextVersion();
            m_regionCode = dataBuffer.GetNextWord();
            m_serialNumber.GetFromBuffer(dataBuffer);
        }
        #endregion
    }

    /// <summary>
    /// The old 6-byte id block of a Guardus G (EEPROM 0x28): model, hardware version, firmware
    /// version (major in the high nibble), region (low byte first) and check byte.
    /// </summary>
    [Serializable]
    public struct _GUARDUSID_OLD
    {
        public _GuardusType Model;
        public byte HardwareVersion;
        public byte FirmwareVersion;
        public ushort Region;
        public byte CRC;

        /// <summary>
        /// Inverted CRC-8 of the five data bytes.
        /// </summary>
        public byte ProcessCRC()
        {
            byte[] data = new byte[] { (byte)Model, HardwareVersion, FirmwareVersion, (byte)Region, (byte)(Region >> 8) };
            return (byte)~Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, data, (uint)data.Length);
        }

        public bool IsValid()
        {
            return CRC == ProcessCRC();
        }
    }
}
