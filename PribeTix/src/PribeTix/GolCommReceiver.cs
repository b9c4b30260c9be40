using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;

namespace PribeTix
{
    /// <summary>
    /// Gol-Volley communication server class.
    /// </summary>
    class GolCommReceiver
    {
        /// <summary>
        /// Command received in the communication server.
        /// </summary>
        public event EventHandler OnReceivingDataServer;
        
        /// <summary>
        /// GuardusXi/eVolley command received in the communication server.
        /// </summary>
        public event EventHandler OnGuardusCommand;

        /// <summary>
        /// Guardus GX command received in the communication server.
        /// </summary>
        public event EventHandler OnGxCommand;

        /// <summary>
        /// Download-i command received in the communication server.
        /// </summary>
        public event EventHandler OnDliCommand;

        /// <summary>
        /// Web browser call back instance.
        /// </summary>
        public object Notifier { get { return m_notifier; } }

        /// <summary>
        /// Class instantiation.
        /// </summary>
        /// <param name="socket">The instance for the received command.</param>
        /// <param name="notifier">Web Browser call back instace.</param>
        public GolCommReceiver(Socket socket, object notifier)
        {
            // Every receive shares this buffer. The next BeginReceive is posted only at the end of
            // the callback, so only one receive is ever pending.
            m_rcvBuffer = new byte[1024];
            m_packgedTimeout = new Stopwatch();
            m_guardusTimeout = new Stopwatch();
            m_packgedTimeout.Start();
            m_guardusTimeout.Start();
            m_socket = socket;
            m_notifier = notifier;
        }

        /// <summary>
        /// Start the Gol Volley communication processing.
        /// </summary>
        public void Start()
        {
            m_running = true;
            // The state object is created once here and passed back into every later BeginReceive.
            // A frame split across several receives therefore keeps its parse step.
            m_socket.BeginReceive(m_rcvBuffer, 0, m_rcvBuffer.Length, SocketFlags.None, new AsyncCallback(AsyncReceiver), new GolCommReceiverAsyncObject(m_socket));
        }

        /// <summary>
        /// Stop the Gol Volley communication processing.
        /// </summary>
        public void Stop() { m_running = false; }

        /// <summary>
        /// Gol-Volley asyncronous receiver.
        /// </summary>
        /// <param name="ar">Net framework informations for the Gol receiver asyncronous reception.</param>
        public void AsyncReceiver(IAsyncResult ar)
        {
            // This event is raised on every completion, before EndReceive, including the
            // zero-length one that ends the connection.
            if (OnReceivingDataServer != null)
                OnReceivingDataServer(this, EventArgs.Empty);

            SocketError eIO;
            GolCommReceiverAsyncObject golRAsyncObj = (GolCommReceiverAsyncObject)ar.AsyncState;
            // This overload reports socket errors through eIO instead of throwing.
            var rlen = golRAsyncObj.Socket.EndReceive(ar, out eIO);
            if (rlen <= 0)
            {
                // The server closed its end: the bridge ends the way a Dli stop frame ends it.
                golRAsyncObj.Frame.Param = 0x04;
                if (OnDliCommand != null)
                    OnDliCommand(this, golRAsyncObj);
                // No further receive is posted, so the receive loop ends here.
                return;
            }
            // A gap of 250 ms or more since the previous chunk discards any half-parsed frame, so
            // a stale partial frame is never joined to new bytes.
            if (m_packgedTimeout.Elapsed >= new TimeSpan(0, 0, 0, 0, 250)) golRAsyncObj.Reset();
            m_packgedTimeout.Restart();

            // Process reads rlen bytes from index 0 of the shared buffer. Once a completed state
            // is reached, the rest of that chunk matches no case and is dropped.
            int result = golRAsyncObj.Process(m_rcvBuffer, 0, rlen);
            if (result == GolCommReceiverAsyncObject.ST_COMPLETED)
            {
                // A Guardus frame whose CRC check fails raises no event, but the parser is still
                // reset and the timer restarted.
                if (golRAsyncObj.Frame.CheckCrc())
                {
                    if (OnGuardusCommand != null)
                        OnGuardusCommand(this, golRAsyncObj);
                }

                m_guardusTimeout.Restart();
                // Without this reset m_step would stay at a completed value, no case would match,
                // and every later byte would be ignored.
                golRAsyncObj.Reset();
            }
            else if (result == GolCommReceiverAsyncObject.ST_GX_COMPLETED)
            {
                if (OnGxCommand != null)
                    OnGxCommand(this, golRAsyncObj);

                m_guardusTimeout.Restart();
                // Reset leaves the GX buffer alone. Case 0 clears it when the next 0xC0 arrives.
                golRAsyncObj.Reset();
            }
            else if (result == GolCommReceiverAsyncObject.ST_Dli_COMPLETED)
            {
                // No reset is done here, so later bytes are ignored until a gap of 250 ms triggers
                // the reset above.
                if (OnDliCommand != null)
                    OnDliCommand(this, golRAsyncObj);
            }
            try
            {
                // After Stop this callback posts no new receive. A BeginReceive that throws also
                // ends the loop.
                if (m_running)
                    m_socket.BeginReceive(m_rcvBuffer, 0, m_rcvBuffer.Length, SocketFlags.None, new AsyncCallback(AsyncReceiver), golRAsyncObj);
            }
            catch (Exception)
            {
                m_running = false;
            }
        }

        private byte[] m_rcvBuffer;
        private bool m_running;
        private Stopwatch m_packgedTimeout;
        private Stopwatch m_guardusTimeout;
        private Socket m_socket;
        private object m_notifier;
    }

    /// <summary>
    /// This is the per-connection parser state, and it is also the EventArgs of the command events.
    /// A 0x5A frame carries command, param, then reply size, a 16-bit timeout and length-prefixed
    /// data only when param is 0x02, then the CRC. A GX frame runs from 0xC0 to 0xC1.
    /// </summary>
    class GolCommReceiverAsyncObject : EventArgs
    {
        /// <summary>
        /// The completion values lie above every parse step (0..7 and 0x80), so the value Process
        /// returns tells a finished frame from one still in progress.
        /// </summary>
        public const int ST_COMPLETED = 0xFFFF;
        public const int ST_GX_COMPLETED = 0xFFFE;
        public const int ST_Dli_COMPLETED = 0xFFFD;
        public const int ST_GX_PROTOCOL = 0x80;

        /// <summary>
        /// A copy is returned, so handlers may keep it after the buffer is cleared for the next GX
        /// frame.
        /// </summary>
        public byte[] GxBuffer { get { return m_gxProtocolBufffer.ToArray(); } }
        public Socket Socket { get { return m_socket; } }
        public GolCommTcpFrame Frame { get { return m_golCommTcpFrame; } }

        public GolCommReceiverAsyncObject(Socket socket)
        {
            m_socket = socket;
            m_golCommTcpFrame = new GolCommTcpFrame();
            m_gxProtocolBufffer = new List<byte>();
        }

        /// <summary>
        /// The GX buffer is kept.
        /// </summary>
        public void Reset() { m_step = 0; m_golCommTcpFrame.Reset(); }

        public int Process(byte[] buffer, int offset, int length)
        {
            while (length > 0)
            {
                var data = buffer[offset++];
                length--;

                switch (m_step)
                {
                    case 0:
                        // Bytes before a start byte are skipped, which resynchronises the parser
                        // after stray data.
                        if (data == 0x5A) { m_golCommTcpFrame.CommandCode = data; m_step++; }
                        else if (data == 0xC0) { m_gxProtocolBufffer.Clear(); m_gxProtocolBufffer.Add(data); m_step = ST_GX_PROTOCOL; }
                        break;

                    case 1:
                        m_golCommTcpFrame.Param = data;
                        // Any param other than 0x02 goes straight to the CRC byte, so 5A 04
                        // followed by the CRC byte is a complete Dli frame.
                        if (data == 0x02)
                            m_step++;
                        else
                            m_step = 7;
                        break;

                    case 2:
                        m_golCommTcpFrame.ReplySize = data;
                        m_step++;
                        break;

                    case 3:
                        m_golCommTcpFrame.LocalTimeout = data;
                        m_step++;
                        break;

                    case 4:
                        // The timeout is low byte first. The bytes 0x10 then 0x27 give 0x2710 =
                        // 10000.
                        m_golCommTcpFrame.LocalTimeout += (short)(data << 8);
                        m_step++;
                        break;

                    case 5:
                        m_golCommTcpFrame.DataLen = data;
                        // DataLen is a single byte, so a frame carries at most 255 data bytes. A
                        // length of 0 gives an empty array and jumps to the CRC step.
                        m_golCommTcpFrame.Data = new byte[m_golCommTcpFrame.DataLen];
                        m_dataIndex = 0;
                        m_step = (m_golCommTcpFrame.DataLen > 0) ? 6 : 7;
                        break;

                    case 6:
                        m_golCommTcpFrame.Data[m_dataIndex++] = data;
                        if (m_dataIndex >= m_golCommTcpFrame.DataLen)
                            m_step++;
                        break;

                    case 7:
                        m_golCommTcpFrame.Crc = data;
                        if (m_golCommTcpFrame.Param == 0x02)
                        {
                            m_step = ST_COMPLETED;
                        }
                        else
                        {
                            m_step = ST_Dli_COMPLETED;
                        }
                        break;

                    case ST_GX_PROTOCOL:
                        {
                            m_gxProtocolBufffer.Add(data);
                            // Every byte is kept, including the closing one. The first 0xC1 ends
                            // the frame.
                            if (data == 0xC1) m_step = ST_GX_COMPLETED;
                        }
                        break;
                }
            }

            return m_step;
        }

        private Socket m_socket;
        private GolCommTcpFrame m_golCommTcpFrame;
        private List<byte> m_gxProtocolBufffer;
        private int m_step;
        private int m_dataIndex;
    }
}
