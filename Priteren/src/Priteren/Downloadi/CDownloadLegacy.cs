using System;
using Priteren.Communication;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;

namespace Priteren.Downloadi
{
    /// <summary>
    /// A link that carries the G (legacy) protocol inside Gx Legacy commands: a G request is kept
    /// when sent and goes out, with its reply, as one TPLegacy exchange when the reply is read.
    /// </summary>
    public class CDownloadLegacy : IDownloadiCommunication
    {
        private CGxFwAppProtocol m_gx;
        private CGuardusGProtocol m_guardusG;
        private byte[] m_command = new byte[0];
        private int m_timeout = 1000;

        public CDownloadLegacy(CGxFwAppProtocol gx)
        {
            m_gx = gx;
            m_guardusG = new CGuardusGProtocol(this);
        }

        public IGuardusAppProtocol GetGuardusAppProtocol()
        {
            return m_guardusG;
        }

        public void SetBytesToReceive(int bytesToReceive) { }
        public bool SetConfig(CConfigCommunication config) { return m_gx.Communication.SetConfig(config); }
        public CConfigCommunication GetConfig() { return m_gx.Communication.GetConfig(); }
        public void Purge() { m_command = new byte[0]; }
        public bool Open() { return m_gx.Communication.IsOpen(); }
        public bool IsOpen() { return m_gx.Communication.IsOpen(); }
        public bool Close() { return true; }
        public bool SetTimeout(int timeout) { m_timeout = timeout; return true; }
        public String GetCommPort() { return m_gx.Communication.GetCommPort(); }
        public int GetMaxBufferSizeToSend() { return m_gx.MaxDataLenToSend; }
        public int GetMaxBufferSizeToReceive() { return m_gx.MaxDataLenToReceive; }

        public bool Send(byte[] data, int offset, int dataLen)
        {
            m_command = new byte[dataLen];
            Array.Copy(data, offset, m_command, 0, dataLen);
            return true;
        }

        public bool Send(byte data)
        {
            return Send(new byte[] { data }, 0, 1);
        }

        public int Receive(byte[] data, int offset, int dataLen)
        {
            return m_gx.TPLegacy(m_command, 0, m_command.Length, ref data, offset, dataLen, m_timeout) ? dataLen : 0;
        }

        /// <summary>
        /// Replies come whole from Receive; there is no byte stream to read from.
        /// </summary>
        public bool ReceiveByte(ref byte data)
        {
            return false;
        }
    }
}
