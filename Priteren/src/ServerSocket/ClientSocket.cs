/*
 * Listens for TCP clients and hands each accepted socket to OnConnect subscribers on a new thread.
 * Open must run first to create, bind and start the listening socket. Each Accept call then tries
 * one accept, wraps the socket in a CConnection stored in Connection, and starts the handler with
 * this object as its argument.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace ServerSocket
{
    public delegate void OnConnectHandler(CServerSocket socket);
    // Normal socket object
    public class CServerSocket
    {
        public Socket ServerSocket;
        public CConnection Connection;
        private object SocketCriticalSection;
        private int Connections;
        public Object Owner;
        private IPEndPoint IPLocal;
        public bool Terminate;
        public string IP;
        public int Port;
        public event OnConnectHandler OnConnect;

        // Create the socket
        public CServerSocket()
        {
            Terminate = false;
            SocketCriticalSection = new object();
            Connections = 0;
        }

        public int Open(int Port)
        {
            IPHostEntry IPHost;

            IPHost = Dns.GetHostEntry(Dns.GetHostName());
            this.Port = Port;
            // When the host has no addresses nothing is opened, and the method still returns 0;
            // when the try block fails it returns -1.
            if (IPHost.AddressList.GetLength(0) > 0)
                try
                {
                    IPAddress MyAddr = IPHost.AddressList[0];
                    IP = MyAddr.ToString();
                    MyAddr = new IPAddress(0x00000000);
                    IPLocal = new IPEndPoint(MyAddr, Port);
                    ServerSocket = new Socket(
                        IPLocal.Address.AddressFamily,
                        SocketType.Stream,
                        ProtocolType.Tcp
                        );
                    ServerSocket.ReceiveTimeout = 5000;
                    ServerSocket.SendTimeout = 5000;
                    ServerSocket.Blocking = false;
                    ServerSocket.Bind(IPLocal);
                    ServerSocket.Listen(20);
                }
                catch
                {
                    return -1;
                }
            return 0;
        }

        public void Accept()
        {
            AcceptConnections();
        }

        private void AcceptConnections()
        {

            try
            {
                // The listener is non-blocking, so with no client waiting Accept throws, the catch
                // drops the exception, and the call does nothing. Callers therefore poll Accept
                // repeatedly.
                Socket Socket = ServerSocket.Accept();
                // Connection is replaced for each accepted client. The handler receives this
                // server object rather than the new connection and reads Connection from it.
                Connection = new CConnection();
                Connection.Socket = Socket;
                Thread InternalThread = new Thread(() => OnConnect(this));
                InternalThread.Start();
            }
            catch
            {
            }
            // A full garbage collection runs after every call, whether or not a client was
            // accepted.
            GC.Collect();
        }

        public void Run()
        {
        }

        private void ConnectionsAdd()
        {
            // Counter updates are serialized on SocketCriticalSection so that concurrent
            // increments and decrements are not lost.
            lock (SocketCriticalSection)
                Connections++;
        }

        private void ConnectionsDelete()
        {
            lock (SocketCriticalSection)
                Connections--;
        }
    }
}
