/*
 * Holds the parameter block that CPROGuard1Data writes first into its compressed stream and reads
 * back first from the inflated bytes. SerializeData moves each field through CSerialize in one
 * fixed order, adding the programming date and time at the end only when StructVersion is 2 or
 * more. CalculateDataCRC hashes the same fields in the same order straight from memory with
 * CCRC16, without touching a stream, so any field that is added, removed or reordered must change
 * both methods together. Empty zeroes every scalar, sets the three strings to "" and calls
 * Validate, and the owner stamps Version afterwards.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Priteren.Common;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    /// <summary>
    /// Parameter block of fixed scalar fields and three strings. The field order in SerializeData
    /// is the stored layout, and CalculateDataCRC must walk the same order.
    /// </summary>
    public class CPROGuard1DataParams : CBaseDataPack
    {
        #region Members
        protected byte m_compressed;
        protected ushort m_version;
        protected string m_guardusDescription;
        protected byte m_summarizeWeeks;
        protected byte m_valid;
        protected ushort m_battery;
        protected uint m_receptionTime;
        protected ushort m_interfaceCode;
        protected uint m_downloadTime;
        protected byte m_ignoreData;
        protected byte m_enable;
        protected byte m_configExtraButtons;
        protected string m_dwlFileName;
        protected ushort m_versionSoftUseOCX;
        protected string m_nameSoftUseOCX;
        private uint m_progDateTime;
        #endregion
        #region Properties
        public byte Compressed { get { return m_compressed; } set { m_compressed = value; } }
        /// <summary>
        /// CPROGuard1Data's Empty writes PROG1DATA_CURRENT_VERSION, 0x881 (2177), through this
        /// setter right after resetting this block.
        /// </summary>
        public ushort Version { get { return m_version; } set { m_version = value; } }
        public string GuardusDescription { get { return m_guardusDescription; } set { m_guardusDescription = value; } }
        public byte SummarizeWeeks { get { return m_summarizeWeeks; } set { m_summarizeWeeks = value; } }
        public byte Valid { get { return m_valid; } set { m_valid = value; } }
        public ushort Battery { get { return m_battery; } set { m_battery = value; } }
        public uint ReceptionTime { get { return m_receptionTime; } set { m_receptionTime = value; } }
        public ushort InterfaceCode { get { return m_interfaceCode; } set { m_interfaceCode = value; } }
        public uint DownloadTime { get { return m_downloadTime; } set { m_downloadTime = value; } }
        public byte IgnoreData { get { return m_ignoreData; } set { m_ignoreData = value; } }
        public byte Enable { get { return m_enable; } set { m_enable = value; } }
        public byte ConfigExtraButtons { get { return m_configExtraButtons; } set { m_configExtraButtons = value; } }
        public string DwlFileName { get { return m_dwlFileName; } set { m_dwlFileName = value; } }
        public ushort VersionSoftUseOCX { get { return m_versionSoftUseOCX; } set { m_versionSoftUseOCX = value; } }
        public string NameSoftUseOCX { get { return m_nameSoftUseOCX; } set { m_nameSoftUseOCX = value; } }
        /// <summary>
        /// A value set here is saved and counted in the CRC only when StructVersion is 2 or more.
        /// Otherwise it is left out on save, and a load keeps whatever the field held before.
        /// </summary>
        public uint ProgDateTime { get { return m_progDateTime; } set { m_progDateTime = value; } }
        #endregion
        #region Methods
        /// <summary>
        /// No field is set here, so strings stay null until Empty runs. CPROGuard1Data reaches that
        /// through its own Empty, which its constructor calls.
        /// </summary>
        public CPROGuard1DataParams()
            : base(STRUCTS_ID.PROGuard1Params)
        {
        }

        ~CPROGuard1DataParams()
        {
        }

        /// <summary>
        /// With &amp;=, every field is still attempted after an earlier failure, so the result only
        /// says whether all of them succeeded.
        /// </summary>
        protected override bool SerializeData(System.IO.Stream dataStream, bool isLoading)
        {
            // Starts true so that a block whose every field call succeeds returns true. Each &=
            // can only turn it false.
            bool ret = true;
            try
            {
                // Each call advances the same stream, so the offset of every later field depends
                // on the sizes of all earlier ones, including the variable-length strings.
                ret &= CSerialize.Serialize(ref m_compressed, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_version, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_guardusDescription, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_summarizeWeeks, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_valid, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_battery, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_receptionTime, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_interfaceCode, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_downloadTime, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_ignoreData, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_enable, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_configExtraButtons, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_dwlFileName, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_versionSoftUseOCX, dataStream, isLoading);
                ret &= CSerialize.Serialize(ref m_nameSoftUseOCX, dataStream, isLoading);
                // m_progDateTime exists only from structure version 2, so data without it still
                // loads and keeps the zero set by Empty().
                if (StructVersion >= 2)
                {
                    // Because this field is last, it can be added or left out without moving any
                    // earlier field's offset.
                    ret &= CSerialize.Serialize(ref m_progDateTime, dataStream, isLoading);
                }
            }
            catch (Exception)
            {
                // An exception from any call ends the sequence with false. On load, fields read
                // before the throw keep their new values.
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Mirrors the stored layout. Scalars are hashed at their native size. Each string is
        /// hashed as its ushort length, then its bytes in the system default code page. Null and ""
        /// both hash as length 0 with no bytes.
        /// </summary>
        protected override ushort CalculateDataCRC(ushort accumulated)
        {
            // The incoming value seeds the CRC, so this block's hash continues a running CRC that
            // the caller has already started.
            UInt16 crc = accumulated;
            // No GetBytes(byte) overload exists, so a byte widens to a 2-byte array.
            // Marshal.SizeOf limits the CRC to its first byte, which is the value on little-endian
            // machines.
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_compressed), Marshal.SizeOf(m_compressed.GetType()));
            // A ushort gives two bytes in machine byte order and Marshal.SizeOf returns 2, so both
            // bytes are hashed. The uint fields below hash all four of their bytes the same way.
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_version), Marshal.SizeOf(m_version.GetType()));
            
            // The length is the character count cast to ushort, so a 65536-character string wraps
            // to 0 and is hashed as if it were empty.
            ushort strLength = (m_guardusDescription != null)? (ushort)m_guardusDescription.Length : (UInt16)0;
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(strLength), Marshal.SizeOf(strLength.GetType()));
            if (strLength > 0) 
            {
                // The count passed is the character count, not the encoded length, so only that
                // many leading bytes of the encoded array enter the CRC.
                crc = Priteren.Common.CRC.CCRC16.Calc(crc, Encoding.Default.GetBytes(m_guardusDescription), strLength); 
            }
            
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_summarizeWeeks), Marshal.SizeOf(m_summarizeWeeks.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_valid), Marshal.SizeOf(m_valid.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_battery), Marshal.SizeOf(m_battery.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_receptionTime), Marshal.SizeOf(m_receptionTime.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_interfaceCode), Marshal.SizeOf(m_interfaceCode.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_downloadTime), Marshal.SizeOf(m_downloadTime.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_ignoreData), Marshal.SizeOf(m_ignoreData.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_enable), Marshal.SizeOf(m_enable.GetType()));
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_configExtraButtons), Marshal.SizeOf(m_configExtraButtons.GetType()));

            // Same length-then-bytes pattern as the description, with the same null, empty and
            // wrap rules.
            strLength = (m_dwlFileName != null)? (ushort)(m_dwlFileName.Length) : (ushort)0;
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(strLength), Marshal.SizeOf(strLength.GetType()));
            if (strLength > 0)
            {
                crc = Priteren.Common.CRC.CCRC16.Calc(crc, Encoding.Default.GetBytes(m_dwlFileName), strLength);
            }
            
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_versionSoftUseOCX), Marshal.SizeOf(m_versionSoftUseOCX.GetType()));

            strLength = (m_nameSoftUseOCX != null) ? (ushort)(m_nameSoftUseOCX.Length) : (ushort)0;
            crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(strLength), Marshal.SizeOf(strLength.GetType()));
            if (strLength > 0)
            {
                crc = Priteren.Common.CRC.CCRC16.Calc(crc, Encoding.Default.GetBytes(m_nameSoftUseOCX), strLength);
            }
            // Must stay in step with the version check in SerializeData, or stored CRCs will not
            // match.
            if (StructVersion >= 2)
            {
                // Hashed last, matching its place as the final field written by SerializeData.
                crc = Priteren.Common.CRC.CCRC16.Calc(crc, BitConverter.GetBytes(m_progDateTime), Marshal.SizeOf(m_progDateTime.GetType()));
            }
            return crc;
        }

        public override void Empty()
        {
            base.Empty();
            m_compressed = 0;
            // The owning CPROGuard1Data sets Version again after calling this.
            m_version = 0;
            // Strings reset to "" rather than null. The CRC treats both as length 0.
            m_guardusDescription = "";
            m_summarizeWeeks = 0;
            m_valid = 0;
            m_battery = 0;
            m_receptionTime = 0;
            m_interfaceCode = 0;
            m_downloadTime = 0;
            m_ignoreData = 0;
            m_enable = 0;
            m_configExtraButtons = 0;
            m_dwlFileName = "";
            m_versionSoftUseOCX = 0;
            m_nameSoftUseOCX = "";
            m_progDateTime = 0;
            // Runs only after every field has been reset, so it sees the complete empty block.
            Validate();
        }
        #endregion
    }
}
