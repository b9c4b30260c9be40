using System;
using System.IO;
using Priteren.Common.Constants;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    /// <summary>
    /// Network (Remote-i ISP) programming kept after the compressed PROGuard1 block, next to the
    /// modem programming: u16 id, then, only when the id is ISPProg, version, interface code,
    /// host, port and description. A missing id counts as success, as in CModemProg.
    /// </summary>
    public class CRiISPProg
    {
        public static byte CurrentVersion { get { return 0x01; } }

        /// <summary>
        /// True only when the id read or set equals ISPProg; an id of 0, as left by Empty, means no
        /// network programming.
        /// </summary>
        public bool Specified { get { return ISPProgId == STRUCTS_ID.ISPProg; } }

        private ushort m_ispProgId;
        private byte m_version;
        private byte m_interfaceCode;
        private string m_host;
        private ushort m_port;
        private string m_description;

        public STRUCTS_ID ISPProgId { get { return (STRUCTS_ID)m_ispProgId; } set { m_ispProgId = (ushort)value; } }
        public byte Version { get { return m_version; } set { m_version = value; } }
        public _RemoteTypes InterfaceCode { get { return (_RemoteTypes)m_interfaceCode; } set { m_interfaceCode = (byte)value; } }
        public string Host { get { return m_host; } set { m_host = value; } }
        public ushort Port { get { return m_port; } set { m_port = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }

        public CRiISPProg()
        {
            Empty();
        }

        public void Empty()
        {
            m_ispProgId = 0;
            // Empty keeps the current version and RemoteiISP as interface, so only the id tells an
            // unused block from a filled one.
            m_version = CurrentVersion;
            m_interfaceCode = (byte)_RemoteTypes.RemoteiISP;
            m_host = null;
            m_port = 0;
            m_description = null;
        }

        public bool Serialize(Stream dataStream, bool isLoading)
        {
            try
            {
                if (!CSerialize.Serialize(ref m_ispProgId, dataStream, isLoading))
                    return false;
                // Any other id ends the block. On save only the id is written; on load nothing
                // more is read and the fields are reset so values from an earlier load do not
                // remain.
                if (m_ispProgId != (ushort)STRUCTS_ID.ISPProg)
                {
                    if (isLoading)
                        Empty();
                    return true;
                }
                // This order is the stored layout. The chain stops at the first field that fails,
                // leaving later fields as they were.
                return CSerialize.Serialize(ref m_version, dataStream, isLoading)
                    && CSerialize.Serialize(ref m_interfaceCode, dataStream, isLoading)
                    && CSerialize.Serialize(ref m_host, dataStream, isLoading)
                    && CSerialize.Serialize(ref m_port, dataStream, isLoading)
                    && CSerialize.Serialize(ref m_description, dataStream, isLoading);
            }
            catch (Exception)
            {
                // Any exception, such as a short stream, is reported as false.
                return false;
            }
        }
    }
}
