using System;
using System.Net;
using System.Net.Sockets;

namespace Priteren.Communication.TCPIP
{
    /// <summary>
    /// Socket transport. The socket may come connected from CTCPServer, which hands it over
    /// non-blocking, so Send and Receive wait with Poll instead of relying on blocking calls. The
    /// configuration's timeouts bound each whole Send or Receive.
    /// </summary>
    public abstract class CTCPIPCommunication : CBaseCommunication
    {
        protected Socket m_Socket;
        protected CTCPIPConfiguration m_configuration = new CTCPIPConfiguration(IPAddress.Loopback, 0);

        public Socket Socket
        {
            get { return m_Socket; }
            set { m_Socket = value; }
        }

        /// <summary>
        /// Copies the timeouts and the blocking mode onto the socket; false without a socket.
        /// </summary>
        protected bool AplyConfig()
        {
            try
            {
                m_Socket.ReceiveTimeout = m_configuration.ReadTimeout;
                m_Socket.SendTimeout = m_configuration.WriteTimeout;
                m_Socket.Blocking = m_configuration.Blocking;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool SetConfig(CConfigCommunication config)
        {
            try
            {
                m_configuration = (CTCPIPConfiguration)config;
                return (m_Socket == null) || AplyConfig();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override CConfigCommunication GetConfig()
        {
            return m_configuration;
        }

        public override bool SetTimeout(int timeout)
        {
            m_configuration.ReadTimeout = timeout;
            m_configuration.WriteTimeout = timeout;
            return (m_Socket == null) || AplyConfig();
        }

        /// <summary>
        /// Microseconds left until end, for Poll; 0 once it has passed.
        /// </summary>
        private static int Remaining(DateTime end)
        {
            return (int)Math.Max(0, Math.Min(int.MaxValue, (end - DateTime.Now).TotalMilliseconds * 1000));
        }

        public override bool Send(byte[] data, int offset, int dataLen)
        {
            int sent = 0;
            DateTime end = DateTime.Now.AddMilliseconds(m_configuration.WriteTimeout);
            try
            {
                // Poll can end early under Mono, so only the deadline ends the wait; one attempt is
                // made even when it has already passed (timeout 0).
                do
                {
                    if (!m_Socket.Poll(Remaining(end), SelectMode.SelectWrite))
                        continue;
                    sent += m_Socket.Send(data, offset + sent, dataLen - sent, SocketFlags.None);
                } while ((sent < dataLen) && Remaining(end) > 0);
            }
            catch (Exception)
            {
            }
            return sent == dataLen;
        }

        public override bool Send(byte data)
        {
            return Send(new byte[] { data }, 0, 1);
        }

        /// <summary>
        /// Returns the count received, less than dataLen when the read timeout passes or the peer
        /// closes the connection first.
        /// </summary>
        public override int Receive(byte[] data, int offset, int dataLen)
        {
            int count = 0;
            DateTime end = DateTime.Now.AddMilliseconds(m_configuration.ReadTimeout);
            try
            {
                // Poll can end early under Mono, so only the deadline ends the wait; one attempt is
                // made even when it has already passed (timeout 0).
                do
                {
                    if (!m_Socket.Poll(Remaining(end), SelectMode.SelectRead))
                        continue;
                    int n = m_Socket.Receive(data, offset + count, dataLen - count, SocketFlags.None);
                    // Readable with nothing to read: the peer has closed.
                    if (n == 0)
                        break;
                    count += n;
                } while ((count < dataLen) && Remaining(end) > 0);
            }
            catch (Exception)
            {
            }
            return count;
        }

        public override bool ReceiveByte(ref byte data)
        {
            byte[] buffer = new byte[1];
            if (Receive(buffer, 0, 1) != 1)
                return false;
            data = buffer[0];
            return true;
        }

        /// <summary>
        /// Drops what has arrived and not been read.
        /// </summary>
        public override void Purge()
        {
            try
            {
                byte[] buffer = new byte[256];
                while (m_Socket.Available > 0)
                    m_Socket.Receive(buffer, Math.Min(buffer.Length, m_Socket.Available), SocketFlags.None);
            }
            catch (Exception)
            {
            }
        }

        public override bool Close()
        {
            try
            {
                m_Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            try
            {
                m_Socket.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The remote end point, or the configured one while not connected.
        /// </summary>
        public override string GetCommPort()
        {
            try
            {
                return m_Socket.RemoteEndPoint.ToString();
            }
            catch (Exception)
            {
                return m_configuration.EndPoint.ToString();
            }
        }
    }
}
