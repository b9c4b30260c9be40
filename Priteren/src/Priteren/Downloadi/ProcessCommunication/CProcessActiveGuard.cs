namespace Priteren.Downloadi.ProcessCommunication
{
    using Priteren.Communication.TCPIP;

    /// <summary>
    /// A connection of an Active Guard device. Its protocol is not in this code base, so the
    /// connection is closed without reading anything.
    /// </summary>
    internal class CProcessActiveGuard
    {
        private CTCPClient m_communication;

        public CProcessActiveGuard(CTCPClient communication)
        {
            m_communication = communication;
        }

        public void Execute()
        {
            m_communication.Close();
        }
    }
}
