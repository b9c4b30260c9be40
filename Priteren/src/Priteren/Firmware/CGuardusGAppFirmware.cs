/*
 * Parses a Guardus G firmware image that the base class has already read into m_mainDataBuffer.
 * CheckFirmware maps the first bytes onto a packed header and accepts the image only when the
 * header ID matches. It then finds a three-byte footer after the compressed payload and maps that
 * too. Device type, hardware version and firmware version all come from the footer, so they mean
 * something only after a successful CheckFirmware; before one, the footer holds default zero
 * fields.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Common.CRC;
using Priteren.Common.Constants;


namespace Priteren.Firmware
{
    /// <summary>
    /// This class implements a firmware property after openning and checking a Guardus G application firmware file.
    /// </summary>
    public class CGuardusGAppFirmware : CGuardusAppFirmware
    {
        #region Guardus(+) File Header
        public override _GuardusType DeviceType { get { return PkgFooter.DeviceType; } }
        /// <summary>
        /// The footer's version byte holds the major number in its high nibble and the minor in its
        /// low nibble; for example, 0x23 gives 2 and 3.
        /// </summary>
        public override _Version FirmwareVersion { get { return new _Version((byte)(PkgFooter.FirmwareVersion >> 4), (byte)(PkgFooter.FirmwareVersion & 0x0f)); } }
        public override byte HardwareVersion { get { return PkgFooter.HardwareVersion; } }
        #endregion


        /// <summary>
        /// Sequential layout with Pack = 1 makes this exactly 14 bytes (2 + 4 + 4 + 4) with no
        /// padding, matching the start of the file; Lenght returns that size and CheckFirmware uses
        /// it to find the footer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _GuardusGAppFirmwareHeader
        {
            /// <summary>
            /// IsValid compares this with the first two file bytes, which are read as a ushort in
            /// the machine's byte order.
            /// </summary>
            public static readonly ushort _HEADER_ID = 0x4c48;    // Header ID as it appears in the firmware

            private ushort m_headerId;
            private UInt32 m_compressedSize;
            private UInt32 m_uncompressedSize;
            private UInt32 m_lzwBase;

            /// <summary>
            /// Copies the first SizeOf bytes and pins the copy so Marshal can read the fields from
            /// a fixed address; a source shorter than the struct makes Array.Copy throw, and
            /// CheckFirmware turns that into false.
            /// </summary>
            public static implicit operator _GuardusGAppFirmwareHeader(byte[] value)
            {
                // Get the structure from the value...
                int aSize = Marshal.SizeOf(typeof(_GuardusGAppFirmwareHeader));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle;

                Array.Copy(value, 0, aBuffer, 0, aSize);

                aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                _GuardusGAppFirmwareHeader aResult = (_GuardusGAppFirmwareHeader)Marshal.PtrToStructure(aHandle.AddrOfPinnedObject(), typeof(_GuardusGAppFirmwareHeader));
                aHandle.Free();

                return aResult;
            }

            public static explicit operator byte[](_GuardusGAppFirmwareHeader value)
            {
                int aSize = Marshal.SizeOf(typeof(_GuardusGAppFirmwareHeader));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(value, aHandle.AddrOfPinnedObject(), false);
                aHandle.Free();

                return aBuffer;
            }

            public int Lenght { get { return Marshal.SizeOf(this); } }
            public ushort HeaderId { get { return m_headerId; } }
            public UInt32 CompressedSize { get { return m_compressedSize; } }
            public UInt32 UncompressedSize { get { return m_uncompressedSize; } }
            public UInt32 LzwBase { get { return m_lzwBase; } }

            public bool IsValid() { return m_headerId == _HEADER_ID; }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _GuardusGAppFirmwareFooter
        {
            private byte m_deviceType;
            private byte m_hardwareVersion;
            private byte m_firmwareVersion;

            public static implicit operator _GuardusGAppFirmwareFooter(byte[] value)
            {
                // Get the structure from the value...
                int aSize = Marshal.SizeOf(typeof(_GuardusGAppFirmwareFooter));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle;

                Array.Copy(value, 0, aBuffer, 0, aSize);

                aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                _GuardusGAppFirmwareFooter aResult = (_GuardusGAppFirmwareFooter)Marshal.PtrToStructure(aHandle.AddrOfPinnedObject(), typeof(_GuardusGAppFirmwareFooter));
                aHandle.Free();

                return aResult;
            }

            public static explicit operator byte[](_GuardusGAppFirmwareFooter value)
            {
                int aSize = Marshal.SizeOf(typeof(_GuardusGAppFirmwareFooter));
                byte[] aBuffer = new byte[aSize];
                GCHandle aHandle = GCHandle.Alloc(aBuffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(value, aHandle.AddrOfPinnedObject(), false);
                aHandle.Free();

                return aBuffer;
            }

            public int Lenght { get { return Marshal.SizeOf(this); } }
            public Priteren.Common.Constants._GuardusType DeviceType { get { return (_GuardusType)m_deviceType; } }
            public byte HardwareVersion { get { return m_hardwareVersion; } }
            public byte FirmwareVersion { get { return m_firmwareVersion; } }
        }

        public _GuardusGAppFirmwareFooter PkgFooter { get { return m_pkgFooter; } }
        public _GuardusGAppFirmwareHeader PkgHeader { get { return m_pkgHeader; } }

        #region Overrides for firmware data handling
        /// <summary>
        /// Verify the firmware version.
        /// </summary>
        /// <returns></returns>
        public override bool CheckFirmware()
        {
            bool result = true;

            try
            {
                // The header is stored before it is validated, so an invalid header stays in
                // m_pkgHeader.
                m_pkgHeader = m_mainDataBuffer;
                if (!m_pkgHeader.IsValid()) throw new Exception("Cabeçalho de arquivo inválido.");
                else
                {
                    // Copy the footer bytes into a buffer...
                    byte[] aBuffer = new byte[Marshal.SizeOf(typeof(_GuardusGAppFirmwareFooter))];
                    // The footer begins one byte past the end of header plus payload; with
                    // CompressedSize 100 it is read from offsets 115 to 117 (100 + 14 + 1). An
                    // offset past the end of the buffer throws and yields false, and the payload
                    // itself is never checksummed here.
                    Array.Copy(m_mainDataBuffer, m_pkgHeader.CompressedSize + m_pkgHeader.Lenght + 1, aBuffer, 0, aBuffer.Length);
                    m_pkgFooter = aBuffer;
                }
            }
            catch (Exception)
            {
                // Any failure, including the invalid-header exception, comes out only as false and
                // its message is discarded.
                result = false;
            }

            return result;
        }
        #endregion
        #region Private Variables
        // Guardus Firmware File...
        private _GuardusGAppFirmwareHeader m_pkgHeader;
        private _GuardusGAppFirmwareFooter m_pkgFooter;
        #endregion
    }
}
