/*
 * Opens a TCP client connection to the first address DNS returns for a host and keeps the socket
 * for Socket and Close. Open reports connect failures as CErrorSocket codes instead of throwing.
 */
using ErrorControl;
using System.Net;
using System.Net.Sockets;

namespace ClientSocket
{
    class CClientSocket
    {
        private Socket FSocket = null;

        public Socket Socket { get { return FSocket; } }

        public int Open(string Address, int Port)
        {
            int Result = CErrorSocket.CreateSocket;
            IPHostEntry HostEntry = null;
            // Called outside the try, so a failed lookup throws to the caller instead of returning
            // CreateSocket.
            HostEntry = Dns.GetHostEntry(Address);

            if (HostEntry.AddressList.GetLength(0) > 0)
            {
                IPEndPoint EndPoint = new IPEndPoint(HostEntry.AddressList[0], Port);
                try
                {
                    FSocket = new Socket(EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    FSocket.Connect(EndPoint);
                    if (FSocket.Connected)
                        Result = CErrorSocket.NoError;
                }
                catch
                {
                    Result = CErrorSocket.CreateSocket;
                }
            }
            // CreateSocket unless the socket connected, including when DNS gave no addresses.
            return Result;
        }

        public void Close()
        {
            // Requires an earlier Open that created the socket, since FSocket is null until then.
            FSocket.Close();
        }
    }

    class CErrorSocket
    {
        public const int NoError = 0;
        public const int CreateSocket = 26;
        public const int NoAccept = 27;
    }
}
