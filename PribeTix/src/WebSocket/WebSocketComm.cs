/*
 * Handles the server side of one WebSocket connection over an accepted socket. Start arms an
 * asynchronous receive whose callback, Recv, collects bytes in m_rcvBuffer, cuts out whole frames
 * with FrameLength, unmasks them with DecodeMessage and raises OnReceived with each payload, then
 * re-arms itself. A close frame or a zero-byte read closes the socket instead. An optional polling
 * thread checks the connection every second through TcpIsConnected and raises OnDisconnected once
 * it drops, while outgoing data goes out as one unmasked text frame built by EncodeMessageToSend.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace WebSocket
{
    public class WebSocketComm
    {
        private Socket m_socket;
        /// <summary>
        /// Receives build up here until a frame is complete, so a single message can be at most
        /// 256 KB including its header.
        /// </summary>
        private byte[] m_rcvBuffer = new byte[256 * 1024];
        /// <summary>
        /// Count of valid bytes at the start of m_rcvBuffer. It is shared by FrameLength, the shift
        /// after each frame and the offset of the next receive.
        /// </summary>
        private int m_bytesReceived = 0;
        /// <summary>
        /// Created only when polling is requested and started by Start; OnDisconnected is raised
        /// only from this thread.
        /// </summary>
        private Thread m_pooling;
        public Socket Socket
        {
            get { return m_socket; }
        }

        public event EventHandler OnReceived;
        public event EventHandler OnDisconnected;
        public class OnReceivedArgs : EventArgs
        {
            byte[] m_data;
            public byte[] Data { get { return m_data; } set { m_data = value; } }
            public OnReceivedArgs(byte[] data) { m_data = data; }
        }

        public WebSocketComm(Socket socket, bool pooling)
        {
            this.m_socket = socket;
            if (pooling)
            {
                // A new Thread is a foreground thread unless IsBackground is set, so it keeps the
                // process running until the connection is seen as lost.
                m_pooling = new Thread(Pooling);
            }
        }
        /// <summary>
        /// Starts receiving and polling; called once OnReceived and OnDisconnected have their
        /// subscribers, so no frame or disconnect is raised before anyone listens.
        /// </summary>
        public void Start()
        {
            m_socket.BeginReceive(m_rcvBuffer, 0, m_rcvBuffer.Length, SocketFlags.None, Recv, m_socket);
            if (m_pooling != null)
            {
                m_pooling.Start();
            }
        }
        public void Close()
        {
            try
            {
                if (m_socket != null)
                {
                    m_socket.Close();
                }
            }
            catch (Exception ex)
            {
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
        }
        /// <summary>
        /// Closes the socket if the object is collected without Close; any exception is logged
        /// rather than leaving the finalizer.
        /// </summary>
        ~WebSocketComm()
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
        }
        /// <summary>
        /// Peeks one byte without blocking, so no data is taken from the receive path. More than
        /// zero bytes means connected and zero means the peer closed. A would-block error, meaning
        /// no data yet, counts as connected; only reset and aborted errors or non-socket exceptions
        /// count as disconnected.
        /// </summary>
        public bool TcpIsConnected()
        {
            bool retVal;
            byte[] dummyBuff = new byte[1];
            bool previousBlocking = m_socket.Blocking;

            try
            {
                m_socket.Blocking = false;
                retVal = m_socket.Receive(dummyBuff, 0, 1, SocketFlags.Peek) > 0;
            }
            catch (SocketException sockEx)
            {
                // 10054 = CONNRESET
                // 10053 = CONNABORTED
                retVal = (sockEx.ErrorCode == 10054 || sockEx.ErrorCode == 10053) ? false : true;
            }
            catch (Exception)
            {
                retVal = false;
            }
            finally
            {
                // Restores the previous mode so the asynchronous receive sees the socket as it
                // was.
                m_socket.Blocking = previousBlocking;
            }

            return retVal;
        }
        /// <summary>
        /// Any exception escaping TcpIsConnected ends the loop in the catch, so OnDisconnected is
        /// raised either way the loop stops.
        /// </summary>
        private void Pooling()
        {
            try
            {
                while (TcpIsConnected()) { Thread.Sleep(1000); };
            }
            catch (Exception ex)
            {
                AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("Pooling: {0}", ex.Message));
            }
            if (OnDisconnected != null)
            {
                OnDisconnected(this, new EventArgs());
            }
        }
        private byte[] DecodeMessage(byte[] bytes, int length, out WebSocket.Json.ControlByte controlByte)
        {
            byte[] payload = null;
            try
            {
                controlByte = (WebSocket.Json.ControlByte)bytes[0];
                // The low seven bits of the second byte are the length field. Values 126 and 127
                // mean the real length follows in 2 or 8 bytes, which moves the mask start to 4 or
                // 10.
                int payloadLength = bytes[1] & 127;
                int start = 2;
                if (payloadLength == 126)
                {
                    start = 4;
                }
                else if (payloadLength == 127)
                {
                    start = 10;
                }
                // The four bytes after the length field are taken as the masking key, so this
                // expects masked frames as clients send them.
                IEnumerable<byte> mask = bytes.Skip(start).Take(4);
                int dataStart = start + 4;

                // length is the whole frame's (see FrameLength), so the payload is what follows the mask.
                payload = new byte[length - dataStart];
                for (int i = dataStart, j = 0; i < length; ++i, ++j)
                {
                    // Each payload byte is XORed with key byte j mod 4. For example, 0x81 0x85, a
                    // 4-byte key and 5 data bytes give start 2, dataStart 6, length 11 and a
                    // 5-byte payload.
                    payload[j] = (byte)(bytes[i] ^ mask.ElementAt(j % 4));
                }
            }
            catch (Exception ex)
            {
                // On failure the control byte reads as 0, so its opcode is not ConnectionClose,
                // and Recv skips the null payload.
                controlByte = (WebSocket.Json.ControlByte)(byte)0;
                AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("DecodeMesage: {0}", ex.Message));
                payload = null;
            }
            return payload;
        }
        /// <summary>
        /// Length of the masked client frame at the start of bytes, from its length field; 0 while
        /// the first length bytes do not hold the whole frame yet.
        /// </summary>
        private static int FrameLength(byte[] bytes, int length)
        {
            if (length < 2)
                return 0;
            long payloadLength = bytes[1] & 127;
            int start = 2;
            if (payloadLength == 126)
            {
                start = 4;
                // 126 means a 16-bit big-endian length in bytes 2 and 3. For example, 0x81 0xFE
                // 0x01 0x00 gives payload 256 and a frame of 4 + 4 + 256 = 264 bytes.
                payloadLength = (length < start) ? 0 : (bytes[2] << 8) | bytes[3];
            }
            else if (payloadLength == 127)
            {
                start = 10;
                // For the 64-bit length only the low four bytes, 6 to 9, are read, and bytes 2 to
                // 5 are ignored.
                payloadLength = (length < start) ? 0 : (long)((uint)(bytes[6] << 24) | (uint)(bytes[7] << 16) | (uint)(bytes[8] << 8) | bytes[9]);
            }
            long frameLength = start + 4 + payloadLength;
            // 0 is returned both while the extended length bytes are still missing and while the
            // payload is incomplete.
            return (length >= start && frameLength <= length) ? (int)frameLength : 0;
        }
        private byte[] EncodeMessageToSend(byte[] bytesRaw)
        {
            byte[] response;
            byte[] bytesFormatted = new byte[10];
            int indexStartRawData = -1;
            int length = bytesRaw.Length;

            // 129 is FIN plus opcode 1, a text frame. Server frames carry no mask, so the data
            // follows the length field directly.
            bytesFormatted[0] = 129;
            if (length <= 125)
            {
                bytesFormatted[1] = (byte)length;
                indexStartRawData = 2;
            }
            else if (length >= 126 && length <= 65535)
            {
                // A 300-byte payload gets 126 then 0x01 0x2C, and the response is 4 + 300 = 304
                // bytes.
                bytesFormatted[1] = 126;
                bytesFormatted[2] = (byte)((length >> 8) & 255);
                bytesFormatted[3] = (byte)(length & 255);
                indexStartRawData = 4;
            }
            else
            {
                // Lengths over 65535 use the 8-byte form with the top four bytes zero, since
                // length is an int.
                bytesFormatted[1] = 127;
                bytesFormatted[2] = 0;
                bytesFormatted[3] = 0;
                bytesFormatted[4] = 0;
                bytesFormatted[5] = 0;
                bytesFormatted[6] = (byte)((length >> 24) & 255);
                bytesFormatted[7] = (byte)((length >> 16) & 255);
                bytesFormatted[8] = (byte)((length >> 8) & 255);
                bytesFormatted[9] = (byte)(length & 255);
                indexStartRawData = 10;
            }
            response = new byte[indexStartRawData + length];
            int ii, resIndx = 0;

            for (ii = 0; ii < indexStartRawData; ii++)
            {
                response[resIndx++] = bytesFormatted[ii];
            }
            for (ii = 0; ii < length; ii++)
            {
                response[resIndx++] = bytesRaw[ii];
            }
            return response;
        }
        private void Recv(IAsyncResult result)
        {
            try
            {
                Json.ControlByte controlByte = (WebSocket.Json.ControlByte)(byte)0;
                int received = ((Socket)result.AsyncState).EndReceive(result);
                int frameLength;
                // Adds to what is left from earlier reads, since the receive was armed at offset
                // m_bytesReceived.
                m_bytesReceived += received;
                // Each whole frame at the start of the buffer is handled and the bytes after it move
                // to the front; a frame not yet complete waits for the next receive.
                while (received > 0 && (frameLength = FrameLength(m_rcvBuffer, m_bytesReceived)) > 0)
                {
                    // Reassigned for each frame, so the close check after the loop sees the last
                    // frame handled; with no whole frame it stays 0.
                    controlByte = (WebSocket.Json.ControlByte)m_rcvBuffer[0];
                    if (controlByte.FIN)
                    {
                        // DecodeMessage overwrites controlByte with the same first byte, or with 0
                        // on failure. A close frame's payload is also raised through OnReceived
                        // before the socket is closed.
                        byte[] data = DecodeMessage(m_rcvBuffer, frameLength, out controlByte);
                        // Trigger the event, handing the
                        // data to the application.
                        if (OnReceived != null && data != null)
                        {
                            // OnReceived runs on the receive callback thread, so the next
                            // BeginReceive waits until every handler returns.
                            OnReceived(this, new OnReceivedArgs(data));
                        }
                    }
                    else
                    {
                        // Frames without FIN are only logged and are removed from the buffer
                        // below; fragments are not reassembled.
                        AppDebugNamespace.AppDebug.getInstance().Log(this, "* * * FRAGMENT * * *");
                    }
                    m_bytesReceived -= frameLength;
                    // Shifts the leftover bytes to the front so the next frame starts at index 0,
                    // as FrameLength and DecodeMessage need.
                    Array.Copy(m_rcvBuffer, frameLength, m_rcvBuffer, 0, m_bytesReceived);
                }

                // A close frame or a closed peer (0 bytes) stops the receive loop by closing the
                // socket, and the polling thread then reports the disconnect.
                if (received == 0 || controlByte.OpCode == Json.Opcode.ConnectionClose)
                {
                    m_socket.Close();
                }
                else
                {
                    m_socket.BeginReceive(m_rcvBuffer, m_bytesReceived, m_rcvBuffer.Length - m_bytesReceived, SocketFlags.None, this.Recv, m_socket);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including EndReceive after the socket was closed, ends the
                // receive chain, because BeginReceive is not called again.
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
        }
        public void Send(string message)
        {
            try
            {
                byte[] raw = System.Text.Encoding.UTF8.GetBytes(message);
                raw = EncodeMessageToSend(raw);
                // Encoding errors and socket errors, such as a closed socket, are swallowed, and
                // the caller gets no sign of failure.
                m_socket.Send(raw);
            }
            catch (Exception)
            {
            }
        }
        public void Send(byte[] data)
        {
            try
            {
                data = EncodeMessageToSend(data);
                m_socket.Send(data);
            }
            catch (Exception)
            {
            }
        }
    }
}
