namespace Priteren.Communication
{
    /// <summary>
    /// Base of the transports (serial, TCP/IP, USB, 1-Wire). The protocols only see these calls.
    /// </summary>
    public abstract class CBaseCommunication : IDownloadiCommunication
    {
        /// <summary>
        /// Reply length the next send announces to an adapter that collects the reply itself.
        /// </summary>
        protected int m_bytesToReceive;

        public virtual void SetBytesToReceive(int bytesToReceive)
        {
            m_bytesToReceive = bytesToReceive;
        }

        public virtual int GetMaxBufferSizeToSend()
        {
            return 255;
        }

        public virtual int GetMaxBufferSizeToReceive()
        {
            return 255;
        }

        public abstract bool SetConfig(CConfigCommunication config);
        public abstract CConfigCommunication GetConfig();
        public abstract void Purge();
        public abstract bool Open();
        public abstract bool IsOpen();
        public abstract bool Close();
        public abstract bool Send(byte[] data, int offset, int dataLen);
        public abstract bool Send(byte data);
        public abstract int Receive(byte[] data, int offset, int dataLen);
        public abstract bool ReceiveByte(ref byte data);
        public abstract bool SetTimeout(int timeout);
        public abstract string GetCommPort();
        public abstract void SetSpeed(int value);
    }
}
