/*
 * Wraps a TCP socket for the shared communication layer. A client is either built around an
 * already connected socket, whose remote address and port are copied into the configuration, or it
 * creates and connects its own socket in Open from the configured address and port. The Open
 * overloads that take an endpoint or an address first store it in the configuration and then run
 * the parameterless Open. IsOpen and Connected both test liveness by peeking one byte on a
 * temporarily non-blocking socket, which takes nothing out of the stream.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Priteren.Communication.TCPIP
{
    public class CTCPClient : CTCPIPCommunication
    {
        public CTCPClient(Socket socket)
        {
            // The socket is kept even when its remote endpoint can't be read; the empty catch
            // below then leaves the configured address and port as they were.
            m_Socket = socket;
            try
            {
                m_configuration.Address = ((IPEndPoint)socket.RemoteEndPoint).Address;
                m_configuration.TCPPort = ((IPEndPoint)socket.RemoteEndPoint).Port;
            }
            catch { }
        }

        public CTCPClient(IPAddress address, int tcpPort)
        {
            m_configuration.Address = address;
            m_configuration.TCPPort = tcpPort;
        }

        public CTCPClient()
        {
        }

        ~CTCPClient() { }

        public override bool Open()
        {
            bool returnValue;
            
            try
            {
                // A new socket is created on each call with the address family of the configured
                // address, so IPv4 and IPv6 targets both work.
                IPEndPoint serverEndPoint = new IPEndPoint(m_configuration.Address, m_configuration.TCPPort);

                m_Socket = new Socket(serverEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                m_Socket.Connect(serverEndPoint);

                // AplyConfig runs only after Connect succeeded; any exception from socket
                // creation, Connect or AplyConfig makes Open return false.
                AplyConfig();

                returnValue = true;
            }
            catch (Exception ex)
            {
                returnValue = false;
            }

            if (!returnValue)
                return false;

            // A successful connect is not reported by itself; the result is the liveness probe of
            // IsOpen.
            returnValue = IsOpen();

            return returnValue;
        }

        public bool Open(IPEndPoint serverEndPoint)
        {
            m_configuration.Address = serverEndPoint.Address;
            m_configuration.TCPPort = serverEndPoint.Port;
            return Open();
        }

        public bool Open(IPAddress address, int tcpPort)
        {
            m_configuration.Address = address;
            m_configuration.TCPPort = tcpPort;
            return Open();
        }

        public bool Connected()
        {
            bool part1 = false;

            int bytesToRead = 1;
            byte[] dataReceived = new byte[bytesToRead];

            if (m_Socket != null)
            {
                bool blockingState = m_Socket.Blocking;
                try
                {
                    m_Socket.Blocking = false;
                    part1 = (m_Socket.Receive(dataReceived, 0, bytesToRead, SocketFlags.Peek) > 0);
                }
                catch (SocketException e)
                {
                    if (e.NativeErrorCode.Equals(10060) || e.NativeErrorCode.Equals(10035))
                        part1 = true;
                }
                catch (Exception e1)
                {
                    part1 = false;
                }
                finally
                {
                    try
                    {
                        if (part1)
                            m_Socket.Blocking = blockingState;
                    }
                    catch (Exception ex) { }
                }
            }

            return part1;
        }

        public override bool IsOpen()
        {
            bool returnValue = false;
            // This is how you can determine whether a socket is still connected.
            int bytesToRead = 1;
            byte[] dataReceived = new byte[bytesToRead];

            if (m_Socket != null)
            {
                bool blockingState = m_Socket.Blocking;

                try
                {
                    m_Socket.Blocking = false;

                    // Peek leaves the byte in the receive buffer, so the probe consumes no data; a
                    // return of 0 gives false.
                    returnValue = (m_Socket.Receive(dataReceived, 0, bytesToRead, SocketFlags.Peek) > 0);
                }
                catch (SocketException e)
                {
                    // These two native error codes are taken as still connected; any other socket
                    // error leaves the result false.
                    if (e.NativeErrorCode.Equals(10060) || e.NativeErrorCode.Equals(10035))
                        returnValue = true;
                }
                catch (Exception e1)
                {
                    returnValue = false;

                }
                finally
                {
                    try
                    {
                        // The caller's blocking mode is put back whatever the probe found; if the
                        // socket was disposed meanwhile, the result is forced to false.
                        m_Socket.Blocking = blockingState;
                    }
                    catch (ObjectDisposedException ex1)
                    {
                        returnValue = false;
                    }
                }
            }

            return returnValue;
        }

        public override void SetSpeed(int value)
        {
        }
    }
}
