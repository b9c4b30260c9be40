using System;
using System.IO;
using System.Text;
using Priteren.Common;
using Priteren.Common.CRC;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    /// <summary>
    /// A block of the PROGuard1 data: a 16-byte header (u16 0xFDDD, u16 struct id, u16 version,
    /// u16 count, u32 data length, u16 data CRC, u16 header CRC), then the data of the subclass.
    /// On load, StructVersion and StructsCount come from the header before SerializeData runs.
    /// </summary>
    public abstract class CBaseDataPack : CSerialize
    {
        protected STRUCTS_ID m_structId;
        protected ushort m_structVersion;
        protected ushort m_structsCount;
        protected ushort m_dataCRC;
        protected ushort m_headerCRC;

        protected CBaseDataPack(STRUCTS_ID structId)
        {
            m_structId = structId;
            // The version is the STRUCTS_VERSIONS member with the same name as the id, or 1 when
            // there is none.
            m_structVersion = DefaultVersion(structId);
        }

        private static ushort DefaultVersion(STRUCTS_ID structId)
        {
            object version;
            // Enum.Parse throws when no member has that name.
            try { version = Enum.Parse(typeof(STRUCTS_VERSIONS), structId.ToString()); }
            catch (Exception) { return 1; }
            return (ushort)(int)version;
        }

        public ushort StructsCount
        {
            get { return m_structsCount; }
            set { m_structsCount = value; }
        }

        public ushort StructVersion
        {
            get { return m_structVersion; }
        }

        protected abstract bool SerializeData(Stream dataStream, bool isLoading);
        protected abstract ushort CalculateDataCRC(ushort accumulated);

        public ushort CalculateDataCRC()
        {
            return CalculateDataCRC(0);
        }

        public ushort CalculateCRC(ushort accumulated)
        {
            // The same as CalculateDataCRC(accumulated); it lets an enclosing block chain this
            // block's data into its own CRC.
            return CalculateDataCRC(accumulated);
        }

        /// <summary>
        /// CRC of a string as it is stored: its ushort length, then its bytes.
        /// </summary>
        public static ushort CalculateCRC(string value, ushort accumulated)
        {
            // Null and empty strings give the same CRC.
            ushort length = (value != null) ? (ushort)value.Length : (ushort)0;
            ushort crc = CCRC16.Calc(accumulated, BitConverter.GetBytes(length), 2);
            if (length > 0)
                crc = CCRC16.Calc(crc, Encoding.Default.GetBytes(value), length);
            return crc;
        }

        protected ushort CalculateHeaderCRC()
        {
            // The fields go in stored order. The marker and the data length are not part of the
            // header CRC.
            ushort crc = CCRC16.Calc(0, BitConverter.GetBytes((ushort)m_structId), 2);
            crc = CCRC16.Calc(crc, BitConverter.GetBytes(m_structVersion), 2);
            crc = CCRC16.Calc(crc, BitConverter.GetBytes(m_structsCount), 2);
            return CCRC16.Calc(crc, BitConverter.GetBytes(m_dataCRC), 2);
        }

        public override bool Serialize(Stream dataStream, bool isLoading)
        {
            try
            {
                ushort id = (ushort)STRUCTS_ID.Header;
                ushort structId = (ushort)m_structId;
                uint dataLength = 0;
                if (isLoading)
                {
                    bool ok = CSerialize.Serialize(ref id, dataStream, true)
                        && CSerialize.Serialize(ref structId, dataStream, true)
                        && CSerialize.Serialize(ref m_structVersion, dataStream, true)
                        && CSerialize.Serialize(ref m_structsCount, dataStream, true)
                        && CSerialize.Serialize(ref dataLength, dataStream, true)
                        && CSerialize.Serialize(ref m_dataCRC, dataStream, true)
                        && CSerialize.Serialize(ref m_headerCRC, dataStream, true);
                    // Loading checks only the marker and the id, not the CRCs; IsValid does that.
                    // With Unknown, any id is accepted and taken over.
                    if (!ok || id != (ushort)STRUCTS_ID.Header || (m_structId != STRUCTS_ID.Unknown && structId != (ushort)m_structId))
                        return false;
                    m_structId = (STRUCTS_ID)structId;
                    long dataStart = dataStream.Position;
                    if (!SerializeData(dataStream, true))
                        return false;
                    // Jumps to the declared end of the data, so bytes SerializeData did not read
                    // are skipped and the next block starts in the right place.
                    dataStream.Position = dataStart + dataLength;
                    return true;
                }
                // Saving always writes the default version, not the one loaded.
                m_structVersion = DefaultVersion(m_structId);
                // The data is built in memory first, so its length is known for the header.
                MemoryStream data = new MemoryStream();
                if (!SerializeData(data, false))
                    return false;
                dataLength = (uint)data.Length;
                // The CRC comes from the object's fields, not from the bytes just serialized.
                m_dataCRC = CalculateDataCRC(0);
                m_headerCRC = CalculateHeaderCRC();
                // The write results are not checked; only a SerializeData failure returns false.
                CSerialize.Serialize(ref id, dataStream, false);
                CSerialize.Serialize(ref structId, dataStream, false);
                CSerialize.Serialize(ref m_structVersion, dataStream, false);
                CSerialize.Serialize(ref m_structsCount, dataStream, false);
                CSerialize.Serialize(ref dataLength, dataStream, false);
                CSerialize.Serialize(ref m_dataCRC, dataStream, false);
                CSerialize.Serialize(ref m_headerCRC, dataStream, false);
                data.WriteTo(dataStream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual void Empty()
        {
            // The id and the version are kept.
            m_structsCount = 0;
            m_dataCRC = 0;
            m_headerCRC = 0;
        }

        /// <summary>
        /// Brings the CRCs up to date with the data.
        /// </summary>
        public virtual void Validate()
        {
            // Also resets the version to the default, which enters the header CRC.
            m_structVersion = DefaultVersion(m_structId);
            m_dataCRC = CalculateDataCRC(0);
            m_headerCRC = CalculateHeaderCRC();
        }

        public virtual bool IsValid()
        {
            // After a load, the header CRC is checked against the loaded version.
            return m_headerCRC == CalculateHeaderCRC() && m_dataCRC == CalculateDataCRC(0);
        }
    }

    /// <summary>
    /// Map entry of the event table and of the button descriptions: a key and its text.
    /// </summary>
    public struct _DWORD_STRING_PAIR : IPROG1DataGenericItem
    {
        public uint key;
        public string Value;

        public bool SerializeData(Stream dataStream, bool isLoading)
        {
            // The key comes first, then the string.
            return CSerialize.Serialize(ref key, dataStream, isLoading) && CSerialize.Serialize(ref Value, dataStream, isLoading);
        }

        public ushort CalculateDataCRC(ushort accumulated)
        {
            // CRC over the 4 key bytes, then the string as it is stored.
            return CBaseDataPack.CalculateCRC(Value, CCRC16.Calc(accumulated, BitConverter.GetBytes(key), 4));
        }

        public void Empty()
        {
            key = 0;
            Value = null;
        }

        public void Validate() { }

        public bool Compare(uint key)
        {
            // Only the key is compared; Value is ignored.
            return this.key == key;
        }
    }
}
