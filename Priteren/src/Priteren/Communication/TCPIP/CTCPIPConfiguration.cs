/*
 * Holds the TCP/IP target as one IPEndPoint plus a blocking flag, on top of the shared timeout
 * settings; TCPPort and Address read and write straight through to that endpoint, so it must exist
 * before either is used.
 */
using System.Net.Sockets;
using System.Net;

namespace Priteren.Communication.TCPIP
{
    public class CTCPIPConfiguration : CConfigCommunication
    {
        private IPEndPoint m_endPoint;
        private bool m_Blocking;
        public IPEndPoint EndPoint
        {
            get { return m_endPoint; }
            set
            {
                m_endPoint = value;
            }
        }

        public int TCPPort
        {
            get { return m_endPoint.Port; }
            set
            {
                m_endPoint.Port = value;
            }
        }

        public IPAddress Address
        {
            get { return m_endPoint.Address; }
            set
            {
                m_endPoint.Address = value;
            }
        }

        public bool Blocking
        {
            get { return m_Blocking; }
            set
            {
                m_Blocking = value;
            }
        }

        public CTCPIPConfiguration(IPAddress ipAddress, int tcpPort): base()
        {
            // Defaults: both timeouts 1000 and blocking mode on; the endpoint is built from the
            // given address and port.
            ReadTimeout = 1000;
            WriteTimeout = 1000;
            Blocking = true;
            m_endPoint = new IPEndPoint(ipAddress, tcpPort);
        }

        ~CTCPIPConfiguration() { }


    }
}
