/*
 * Wraps one accepted TCP socket and gives it blocking-style read and write helpers built on
 * polling. ReadData loops on Available and Receive until one of three things happens: the
 * requested count arrives, the peer drops, or TimeoutRead milliseconds pass with no progress. It
 * leaves the count it read in TotalBytesReceived for the caller to check. SendData first drains
 * unread input through Clear, and Connected probes the socket with a non-blocking one-byte peek.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace ServerSocket
{
    // Connection handling work
    public class CConnection
    {
        private Socket FSocket;
        public ushort TotalBytesReceived;
        /// <summary>
        /// Idle read timeout in milliseconds. ReadData multiplies it by 10000 to get 100-nanosecond
        /// DateTime ticks, so the default 20000 becomes 200,000,000 ticks, or 20 seconds.
        /// </summary>
        public long TimeoutRead;

        public CConnection()
        {
            TimeoutRead = 20000;
        }
        public Socket Socket
        {
            get
            {
                return FSocket;
            }
            set
            {
                FSocket = value;

            }
        }

        public void ReadData(ref byte[] Buffer, int OffSet, int BytesToReceive)
        {
            // Each chunk lands at index 0 of this scratch array and is then copied into Buffer
            // from OffSet onward, so Buffer needs at least OffSet + BytesToReceive elements.
            byte[] temp = new byte[BytesToReceive];
            TotalBytesReceived = 0;
            Socket.ReceiveTimeout = 1;
            int BytesRec;
            // Run until all data received

            long MaxTicks = DateTime.Now.Ticks + (TimeoutRead * 10000);
            while ((TotalBytesReceived < BytesToReceive) &&
                    (MaxTicks > DateTime.Now.Ticks) && Connected())
            {
                // Exceptions from Receive are swallowed and the loop carries on. A read therefore
                // ends only at the deadline, on disconnect or on a full count, and a short read
                // shows up only in TotalBytesReceived.
                try
                {
                    BytesRec = 0;
                    // If some data is available, read it
                    if (Socket.Available > 0)
                    {
                        BytesRec = Socket.Receive(temp, BytesToReceive - TotalBytesReceived, SocketFlags.None);
                        if (BytesRec > 0)
                        {
                            // Copy received data into buffer
                            for (int i = 0; i < BytesRec; i++)
                            {
                                Buffer[OffSet + TotalBytesReceived] = temp[i];
                                TotalBytesReceived++;
                            }
                            // The deadline moves forward after every chunk, so the timeout limits
                            // the silence between chunks rather than the total time.
                            MaxTicks = DateTime.Now.Ticks + (TimeoutRead * 10000);
                        }
                        else
                            Thread.Sleep(1);
                    }
                    else
                        Thread.Sleep(100);
                }
                catch
                {
                }

            }

        }

        /// <summary>
        /// Unread incoming data is discarded before sending. Len is returned whether or not Send
        /// succeeded.
        /// </summary>
        public int SendData(byte[] Buffer, int Len)
        {
            try
            {
                // Send data to the client
                // Clear buffer
                Clear();
                Socket.Send(
                    Buffer,
                    Len,
                    SocketFlags.None
                );
            }
            catch
            {
            }
            return Len;
        }


        public void Clear()
        {
            int i = 0;
            byte ZeroCount = 0;
            // Reads and discards bytes until the first check that finds none available, so data
            // that arrives just after that check stays for the next read.
            while (ZeroCount < 1)
            {
                // If some data is available, read it
                i = Socket.Available;
                if (i > 0)
                {
                    Socket.ReceiveTimeout = 1;
                    // Read all available data
                    byte[] temp = new byte[i];
                    Socket.Receive(temp, i, SocketFlags.None);
                    ZeroCount = 0;
                }
                else
                    ZeroCount++;
            }

        }

        public bool Connected()
        {
            bool result = false;
            // Check if the client is connected
            int len = 1;
            byte[] Buffer = new byte[len];
            if (FSocket != null)
            {
                // The caller's blocking mode is saved here and restored in finally, because the
                // probe switches the socket to non-blocking.
                bool Block = FSocket.Blocking;
                try
                {
                    FSocket.Blocking = false;
                    // Receive data as peek, so length can be checked
                    result = (FSocket.Receive(Buffer, 0, len, SocketFlags.Peek) > 0);
                }
                catch (SocketException ex)
                {
                    // Winsock errors 10035 (would block) and 10060 (timed out) mean no data is
                    // waiting yet, so both count as still connected. A peek that returns 0 means
                    // the peer closed, and any other socket error gives false.
                    if (ex.NativeErrorCode.Equals(10060) || ex.NativeErrorCode.Equals(10035))
                        result = true;
                }
                finally
                {
                    FSocket.Blocking = Block;
                }
            }
            return result;
        }

    }
}
