/*
 * Validates a Gx firmware image whose bytes are stored scrambled, each one rotated left by two to
 * five bits according to its target address; the Descrambler helpers undo this. CheckFirmware
 * first has PKGReadHeader descramble the first 18 bytes into a packed header and check its CCITT
 * CRC. It then descrambles every image byte from LowAddress to HighAddress and compares the
 * running CRC with PkgCRC. Device type and both versions are read from that header, so they
 * reflect the file only after CheckFirmware has run.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.IO;

using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Common.CRC;
using Priteren.Common.Constants;


namespace Priteren.Firmware
{
    /// <summary>
    /// This class implements a firmware property after openning and checking a Guardus Gx application firmware file.
    /// </summary>
    public class CGuardusGxAppFirmware : CGuardusAppFirmware
    {
        #region Guardus File Header
        /// <summary>
        /// Packed to 18 bytes (2+2+4+2+2+2+2+2) in the same order and at the same offsets
        /// PKGReadHeader reads; the explicit byte[] conversion rebuilds these bytes for the header
        /// CRC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _GuardusGxAppFirmwareHeader
        {
            private ushort m_headerCRC;             //!< firmware header CRC.
            private ushort m_pkgCRC;                //!< firmware CRC.
            private UInt32 m_pkgTimestamp;          //!< firmware timestamp.
            private ushort m_pkgVersion;            //!< Firmware version.
            private ushort m_boardVersion;          //!< Hardware version and Device Type.
            private ushort m_lowAddress;            //!< firmware low address
            private ushort m_highAddress;           //!< firmware high address
            private ushort m_hdrAddress;            //!< frimware header address

            /// <summary>
            /// BoardVersion holds two 8-bit fields: device type in the low byte and hardware
            /// version in the high byte, so 0x0305 gives device type 5 and hardware version 3.
            /// </summary>
            private static readonly BitVector32.Section fDeviceType = BitVector32.CreateSection(0x0ff);
            private static readonly BitVector32.Section fHardwareVersion = BitVector32.CreateSection(0x0ff, fDeviceType);

            /// <summary>
            /// Set the next value into the firmware structure.
            /// </summary>
            /// <param name="value">Next value to set in the structure</param>
            public static implicit operator _GuardusGxAppFirmwareHeader(byte[] value)
            {
                // Get the structure from the value...
                int aSize = Marshal.SizeOf(typeof(_GuardusGxAppFirmwareHeader));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle;

                Array.Copy(value, 0, aBuffer, 0, aSize);

                aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                _GuardusGxAppFirmwareHeader aResult = (_GuardusGxAppFirmwareHeader)Marshal.PtrToStructure(aHandle.AddrOfPinnedObject(), typeof(_GuardusGxAppFirmwareHeader));
                aHandle.Free();

                return aResult;
            }
            /// <summary>
            /// Returns the firmware header in a byte buffer.
            /// </summary>
            /// <param name="value">firmware header.</param>
            public static explicit operator byte[](_GuardusGxAppFirmwareHeader value)
            {
                int aSize = Marshal.SizeOf(typeof(_GuardusGxAppFirmwareHeader));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(value, aHandle.AddrOfPinnedObject(), false);
                aHandle.Free();

                return aBuffer;
            }

            public ushort HeaderCRC { get { return m_headerCRC; } set { m_headerCRC = value; } }                                       //!< Header CRC
            public ushort PkgCRC { get { return m_pkgCRC; } set { m_pkgCRC = value; } }						//!< Firmware CRC
            public UInt32 PkgTimestamp { get { return m_pkgTimestamp; } set { m_pkgTimestamp = value; } }
            public ushort PkgVersion { get { return m_pkgVersion; } set { m_pkgVersion = value; } }				//!< Firmware version
            public ushort BoardVersion { get { return m_boardVersion; } set { m_boardVersion = value; } }
            /// <summary>
            /// The setters change only their own byte of BoardVersion and truncate the BitVector32
            /// data back to ushort.
            /// </summary>
            public _GuardusType DeviceType { get { return (_GuardusType)(ushort)new BitVector32(BoardVersion)[fDeviceType]; } set { BitVector32 aValue = new BitVector32(BoardVersion); aValue[fDeviceType] = (byte)value; BoardVersion = (ushort)aValue.Data; } }
            public byte HardwareVersion { get { return (byte)new BitVector32(BoardVersion)[fHardwareVersion]; } set { BitVector32 aValue = new BitVector32(BoardVersion); aValue[fHardwareVersion] = value; BoardVersion = (ushort)aValue.Data; } }
            public ushort LowAddress { get { return m_lowAddress; } set { m_lowAddress = value; } }
            public ushort HighAddress { get { return m_highAddress; } set { m_highAddress = value; } }
            public ushort HdrAddress { get { return m_hdrAddress; } set { m_hdrAddress = value; } }

            public int Lenght { get { return Marshal.SizeOf(this); } }
        }
        #endregion

        private _GuardusGxAppFirmwareHeader m_pkgHeader;

        #region Overrides for firmware data handling
        /// <summary>
        /// Rotates the stored byte left by 2 + (address &amp; 3) bits: it shifts into a 16-bit
        /// value and ORs the overflow back into the low byte. For example, 0x81 at address 0 shifts
        /// by 2 to 0x204, giving 0x04 | 0x02 = 0x06. The shift is chosen by the address, not the
        /// buffer offset.
        /// </summary>
        private byte DescramblerByte(ushort address, byte[] databuffer, ushort dataOffset)
        {
            ushort aByte = (ushort)databuffer[dataOffset];
            aByte = (ushort)(aByte << (2 + (ushort)(address & 0x3)));
            return (byte)((aByte & 0x0ff) | (aByte >> 8));
        }
        /// <summary>
        /// Builds a little-endian word: the byte at dataOffset is the low byte and the next one the
        /// high byte, each descrambled with its own address.
        /// </summary>
        private ushort DescramblerWord(ushort address, byte[] databuffer, ushort dataOffset)
        {
            return (ushort)((ushort)DescramblerByte((ushort)(address + 1), databuffer, (ushort)(dataOffset + 1)) << 8 | DescramblerByte(address, databuffer, dataOffset));
        }
        private UInt32 DescramblerDWord(ushort address, byte[] databuffer, ushort dataOffset)
        {
            return (UInt32)(DescramblerWord((ushort)(address + 2), databuffer, (ushort)(dataOffset + 2)) << 16 | DescramblerWord(address, databuffer, dataOffset));
        }

        private bool PKGReadHeader()
        {
            bool result = true;

            try
            {
                // The header sits at the start of the file, so offset equals address and each
                // field passes the same number twice; a buffer shorter than 18 bytes throws and
                // yields false.
                m_pkgHeader.HeaderCRC = DescramblerWord(0, m_mainDataBuffer, 0);
                m_pkgHeader.PkgCRC = DescramblerWord(2, m_mainDataBuffer, 2);
                m_pkgHeader.PkgTimestamp = DescramblerDWord(4, m_mainDataBuffer, 4);
                m_pkgHeader.PkgVersion = DescramblerWord(8, m_mainDataBuffer, 8);
                m_pkgHeader.BoardVersion = DescramblerWord(10, m_mainDataBuffer, 10);
                m_pkgHeader.LowAddress = DescramblerWord(12, m_mainDataBuffer, 12);
                m_pkgHeader.HighAddress = DescramblerWord(14, m_mainDataBuffer, 14);
                m_pkgHeader.HdrAddress = DescramblerWord(16, m_mainDataBuffer, 16);
                // The CRC, seeded with 0xFFFF, covers the re-serialized header from byte 2 for 16
                // bytes, which leaves out HeaderCRC itself.
                result = m_pkgHeader.HeaderCRC == CCITT.Calc((ushort)0xFFFF, (byte[])m_pkgHeader, 2, m_pkgHeader.Lenght - 2);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        public override bool CheckFirmware()
        {
            bool result = true;

            try
            {
                if (!PKGReadHeader()) throw new Exception("Erro lendo lendo cabeçalho do firmware.");
                else
                {
                    ushort aCRC = 0xFFFF;
                    // Convert the firmware image inside...
                    for (int i = PkgHeader.LowAddress; i <= PkgHeader.HighAddress; i++)
                    {
                        // Image bytes are found in the file at offset i - HdrAddress; for example,
                        // with HdrAddress 0x1000 and LowAddress 0x1012 reading starts at offset
                        // 18, right after the header. An address below HdrAddress wraps in the
                        // ushort cast and throws if that lands past the buffer. If HighAddress is
                        // below LowAddress, the loop is skipped and aCRC stays 0xFFFF.
                        aCRC = CCITT.Calc(aCRC, DescramblerByte((ushort)i, m_mainDataBuffer, (ushort)(i - PkgHeader.HdrAddress)));
                    }

                    if (aCRC != PkgHeader.PkgCRC) throw new Exception("Erro checando a integridade do firmware.");
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
        #endregion

        #region Properties for access the firmware data
        public override _GuardusType DeviceType { get { return PkgHeader.DeviceType; } }
        /// <summary>
        /// PkgVersion is a decimal number: 1234 gives 1 (thousands), 2 (hundreds) and 34 (the last
        /// two digits).
        /// </summary>
        public override _Version FirmwareVersion { get { return new _Version((byte)(PkgHeader.PkgVersion / 1000), (byte)((PkgHeader.PkgVersion / 100) % 10), (byte)(PkgHeader.PkgVersion % 100)); } }
        public override byte HardwareVersion { get { return PkgHeader.HardwareVersion; } }
        /// <summary>
        /// Returns a copy of the struct, so callers cannot change the stored header through it.
        /// </summary>
        public _GuardusGxAppFirmwareHeader PkgHeader { get { return m_pkgHeader; } }
        #endregion
    }
}
