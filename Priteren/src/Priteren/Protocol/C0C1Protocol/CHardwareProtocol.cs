/*
 * Exchanges framed request and reply messages over an IDownloadiCommunication link, each frame
 * starting with 0xC0, ending with 0xC1, byte-stuffed with 0x7D and closed by a complemented CCITT
 * CRC. CHardwareProtocol either sends the frame built in InfraredBufferToSend and checks the
 * reply's command, sequence and status byte (SendCommand), or runs a receive loop that passes each
 * incoming frame to a subclass's ProcessCommand, which answers through SendResponse.
 * CInfraredBuffer builds a frame through Reset, then AddData, then Close, and Decode unstuffs and
 * checks one in place. Receive and SendCommand share m_auxBuffer and the count field, so a partial
 * frame survives between Receive calls until SendCommand clears it.
 */
using System;
using System.Threading;
using Priteren.Common.CRC;
using Priteren.Common;
using Priteren.Communication;

namespace Priteren.Protocol.C0C1Protocol
{
    public abstract class CHardwareProtocol : CBaseHardwareProtocol
    {
        /// <summary>
        /// NoError and OK are aliases of Ok, and Unknown of UnknownError. Low values arrive as the
        /// reply's status byte, while SendCommand sets several codes from 0xF9 upward itself.
        /// </summary>
        public enum _ErrorCode : byte
        {
            NoError =                       Ok, 
            Ok = 0x0,
            OK =                            Ok,
            BadSize = 0x1,
            BadParameter = 0x2,
            UnknownCommand = 0x3,
            CommandFailed = 0x4,
            InternalError = 0x5,
            Timeout = 0x6,

            // special errors
            ResponseLength =                0xF9,
            SendingData =                   0xFA,
            ReceivingData =                 0xFB,
            InvalidSequence =               0xFC, 
            DecodingData =                  0xFD,
            ReceiveTimeout =                0xFE, 
            UnknownError =                  0xFF,
            Unknown =                       UnknownError
        };

        #region responsey property
        byte m_sequence;
        /// <summary>
        /// Each read advances the counter and returns only its low nibble, so it runs 1, 2 … 15, 0.
        /// For example, a counter of 15 becomes 16 and yields 0.
        /// </summary>
        protected byte Sequence
        {
            get
            {
                return (byte)(++m_sequence & 0xF);
            }
        }

        /// <summary>
        /// The setter keeps only the low nibble of a received sequence, and the getter sets bit 7
        /// to mark a reply. For example, a received 0x05 is sent back as 0x85.
        /// </summary>
        protected byte SequenceToResponse
        {
            get
            {
                return (byte)(m_sequence | 0x80);
            }
            set
            {
                m_sequence = (byte)(value & 0xF);
            }
        }
        #endregion

        #region responsey protects
        CInfraredBuffer m_irSendBuffer;
        protected CInfraredBuffer InfraredBufferToSend { get { return m_irSendBuffer; } }
        CInfraredBuffer m_irReceiveBuffer;
        protected CInfraredBuffer InfraredBufferReceived { get { return m_irReceiveBuffer; } }
        #endregion

        public event EventHandler OnTimeout = null;

        #region constructors and destructors
        public CHardwareProtocol(IDownloadiCommunication communication) : base()
        {
            m_sequence = 0;
            m_irReceiveBuffer = new CInfraredBuffer();
            m_irSendBuffer = new CInfraredBuffer();
            m_auxBuffer = new byte[256];
            m_communication = communication;
        }
        #endregion

        #region OnStartReceive
        byte m_command;
        protected byte Command
        {
            get
            {
                return m_command;
            }
            set
            {
                m_command = value;
            }
        }
        /// <summary>
        /// Keeps reading frames until m_stopReceive is set or the link closes. Any frame accepted
        /// by First() resets a 120-second idle deadline. Its command and sequence bytes are stored
        /// in that order before ProcessCommand runs, so SendResponse can echo them.
        /// </summary>
        protected override void OnStartReceive()
        {
            try
            {
                DateTime timeout = DateTime.Now.AddSeconds(120.0f);
                while (!m_stopReceive && Communication.IsOpen())
                {
                    if (Receive() > 0 && m_irReceiveBuffer.First())
                    {
                        timeout = DateTime.Now.AddSeconds(120.0f);
                        Command = m_irReceiveBuffer.GetNextByte();
                        SequenceToResponse = m_irReceiveBuffer.GetNextByte();
                        ProcessCommand();
                    }
                    else
                    {
                        // Passing the deadline raises OnTimeout with null event args and ends the
                        // loop. A frame rejected by First() also lands here, sleeps 100 ms and
                        // does not extend the deadline.
                        if (DateTime.Now > timeout)
                        {
                            if (OnTimeout != null)
                                OnTimeout(this, null);
                            m_stopReceive = true;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        protected abstract void ProcessCommand();
        #endregion

        #region m_lastError
        protected byte m_lastError;
        public _ErrorCode LastError
        {
            get
            {
                return (_ErrorCode) m_lastError;
            }
            set
            {
                m_lastError = (byte)value;
            }
        }
        #endregion

        #region m_communication
        protected IDownloadiCommunication m_communication;
        public IDownloadiCommunication Communication
        {
            get { return m_communication; }
            set { m_communication = value; }
        }
        #endregion

        protected byte[] m_auxBuffer;
        int count = 0;
        /// <summary>
        /// Appends bytes to m_auxBuffer at count, growing the array by 256 when full, until EOF
        /// arrives, the link has no byte, or the read timeout passes. On EOF it hands the array
        /// itself to InfraredBufferReceived and returns the raw frame length. Otherwise it returns
        /// 0 and leaves count as it is, so the next call continues the same frame.
        /// </summary>
        protected int Receive()
        {
            byte received = 0;
            int receivedLen = 0;
            bool found = false;

            DateTime timeout = DateTime.MinValue;
            try
            {
                while (Communication.ReceiveByte(ref received))
                {
                    if (m_auxBuffer.Length <= count)
                        Array.Resize(ref m_auxBuffer, m_auxBuffer.Length + 256);
                    m_auxBuffer[count++] = received;

                    if (received == (byte)CInfraredBuffer._ControlByte.EOF)
                    {
                        InfraredBufferReceived.DataBuffer = m_auxBuffer;
                        InfraredBufferReceived.DataLen = count;

                        found = true;
                        receivedLen = count;
                        count = 0;
                        break;
                    }
                    // The read timeout is armed at the first byte received, so waiting for that
                    // byte is bounded only by ReceiveByte.
                    if (timeout == DateTime.MinValue)
                    {
                        timeout = DateTime.Now.AddMilliseconds(Communication.GetConfig().ReadTimeout);
                    }
                    else if (DateTime.Now > timeout)
                    {
                        break;                        
                    }
                }
            }
            catch (Exception)
            {
                InfraredBufferReceived.Reset();
            }
            return receivedLen;
        }

        protected bool SendCommand(int timeout)
        {
            return SendCommand(0, timeout);
        }
        /// <summary>
        /// Uses a fixed 250 ms timeout, and responseLen is only read.
        /// </summary>
        protected bool SendCommand(ref int responseLen)
        {
            return SendCommand(responseLen, 250);
        }
        protected bool SendCommand(int responseLen, int timeout)
        {
            return SendCommand(responseLen, timeout, true);
        }
        /// <summary>
        /// Purges the link, sends the prepared frame and, if waitResponse is set, checks the reply
        /// in order. The command must match, then the sequence, and only then does the reply's
        /// status byte become LastError. Returns true only when LastError ends as NoError.
        /// </summary>
        protected bool SendCommand(int responseLen, int timeout, bool waitResponse)
        {
            try
            {
                Communication.SetTimeout(timeout);
                Communication.Purge();
                // A partial frame left by an earlier timeout is dropped with the purged bytes.
                count = 0;
                if (Communication.Send(InfraredBufferToSend.DataBuffer, 0,
                    InfraredBufferToSend.DataLen))
                {
                    if (waitResponse)
                    {
                        if (Receive() > 0)
                        {
                            if (!InfraredBufferReceived.First())
                            {
                                InfraredBufferReceived.Reset();
                                LastError = _ErrorCode.ReceivingData;
                            }
                            else
                            {
                                byte receivedComand = InfraredBufferReceived.GetNextByte();
                                // Indexes 1 and 2 are the raw bytes right after BOF in the sent
                                // frame, compared with the command and the masked sequence read
                                // from the reply.
                                byte originalCommad = InfraredBufferToSend.DataBuffer[1];
                                if (originalCommad != receivedComand)
                                {
                                    LastError = _ErrorCode.DecodingData;
                                }
                                else
                                {
                                    // The reply carries bit 7 from SequenceToResponse, so only the
                                    // low nibble is compared.
                                    byte sequence = (byte)(InfraredBufferReceived.GetNextByte() & 0xF);
                                    if (InfraredBufferToSend.DataBuffer[2] != sequence)
                                    {
                                        LastError = _ErrorCode.InvalidSequence;
                                    } 
                                    else
                                    {
                                        LastError = (_ErrorCode) InfraredBufferReceived.GetNextByte();
                                    }
                                }
                            }
                        }
                        else
                        {
                            InfraredBufferReceived.Reset();
                            LastError = _ErrorCode.ReceivingData;
                        }
                    }
                    else
                        LastError = _ErrorCode.NoError;
                }
                else
                    throw new Exception("Erro enviando dados");
            }
            catch (Exception)
            {
                // A failed Send throws into this catch, so it is reported as UnknownError, not
                // SendingData.
                LastError = _ErrorCode.UnknownError;
            }
            // A successful reply must have DataLen minus 3 of at least responseLen. For example,
            // responseLen 4 with DataLen 6 gives 3 < 4 and turns success into ResponseLength.
            if (responseLen > 0 && 
                ((byte) _ErrorCode.NoError == m_lastError) &&
                ((InfraredBufferReceived.DataLen - 3) < responseLen))
                    LastError = _ErrorCode.ResponseLength;
            return _ErrorCode.NoError == LastError;
        }

        protected void SendResponse(byte retCode)
        {
            // null cannot convert to int, so this resolves to the params overload with a null args
            // array.
            SendResponse(retCode, null);
        }
        /// <summary>
        /// Sends a reply of the echoed command, the sequence with bit 7 set, retCode, and then the
        /// first dataLen bytes of m_auxBuffer. Failures are swallowed, so the caller never learns
        /// whether the reply went out.
        /// </summary>
        protected void SendResponse(byte retCode, int dataLen)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData(Command);
                InfraredBufferToSend.AddData(SequenceToResponse);
                InfraredBufferToSend.AddData(retCode);
                if (dataLen > 0)
                    InfraredBufferToSend.AddData(m_auxBuffer, 0, dataLen);
                InfraredBufferToSend.Close();
                Communication.Send(InfraredBufferToSend.DataBuffer, 0, InfraredBufferToSend.DataLen);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same frame as the dataLen overload, but the payload comes from args through the base
        /// class's AddData.
        /// </summary>
        protected void SendResponse(byte retCode, params object[] args)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData(Command);
                InfraredBufferToSend.AddData(SequenceToResponse);
                InfraredBufferToSend.AddData(retCode);
                InfraredBufferToSend.AddData(args);
                InfraredBufferToSend.Close();
                Communication.Send(InfraredBufferToSend.DataBuffer,
                0, InfraredBufferToSend.DataLen);
            }
            catch (Exception)
            {
            }
        }
    }

    #region CInfraredBuffer
    public class CInfraredBuffer : CG1Buffer
    {
        #region constructors and destructors
        public CInfraredBuffer()
            : base()
        {
        }

        ~CInfraredBuffer()
        {
        }
        #endregion

        #region abstract methods realization
        public enum _ControlByte : byte
        {
            BOF = 0xC0,
            ESC = 0x7D,
            EOF = 0xC1
        }
        /// <summary>
        /// Stuffs a byte that equals BOF, EOF or ESC as ESC followed by the byte XOR 0x20. For
        /// example, 0xC0 becomes 0x7D 0xE0 and 0x7D becomes 0x7D 0x5D. m_dataLen counts the stuffed
        /// bytes, and a stream error returns false.
        /// </summary>
        protected override bool AddToBuffer(byte data)
        {
            try
            {
                if (data == (byte) _ControlByte.BOF ||
                    data == (byte)_ControlByte.EOF ||
                    data == (byte)_ControlByte.ESC)
                {
                    // The _ControlByte argument picks the private overload, which writes the ESC
                    // raw, without stuffing or CRC.
                    AddData(_ControlByte.ESC);
                    data ^= 0x20;
                }
                m_dataStream.WriteByte(data);
                m_dataLen += 1;
                return true;
            }
            catch(System.Exception)
            {
                return false;
            }
        }

        public override void AddData(byte data)
        {
            if (!AddToBuffer(data))
                throw new System.OverflowException();
            // data is a value parameter, so the CRC runs over the original byte, not the XORed
            // form written by AddToBuffer.
            m_crcAccumulated = Priteren.Common.CRC.CCITT.Calc(m_crcAccumulated, data);
        }
        /// <summary>
        /// Writes a control byte as it stands. Framing bytes are never stuffed or counted in the
        /// CRC.
        /// </summary>
        private void AddData(_ControlByte data)
        {
            m_dataStream.WriteByte((byte)data);
            m_dataLen += 1;
        }

        /// <summary>
        /// Appends the complemented CRC, low byte first and stuffed but not added to the CRC, then
        /// the EOF marker. Returns the full frame length.
        /// </summary>
        public override int Close()
        {
            ushort crc = (ushort)(~m_crcAccumulated);
            AddToBuffer((byte)crc);
            AddToBuffer((byte)(crc >> 8));
            AddData(_ControlByte.EOF);
            return m_dataLen;
        }

        /// <summary>
        /// Rewinds without truncating the stream, so m_dataLen alone marks the valid bytes. Every
        /// frame then starts again with BOF and a fresh CRC.
        /// </summary>
        public override void Reset()
        {
            m_dataLen = 0;
            m_crcAccumulated = Priteren.Common.CRC.CCITT.ResetValue;
            m_dataStream.Seek(0, System.IO.SeekOrigin.Begin);
            AddData(_ControlByte.BOF);
        }

        /// <summary>
        /// Unstuffs the first frame in place, writing from index 0 over the input, and returns the
        /// payload length without the two CRC bytes, or 0 on failure. For example, C0 01 05 L H C1
        /// becomes 01 05 L H, and the result is 4 − 2 = 2.
        /// </summary>
        public override int Decode(ref byte[] dataBuffer, int bufferLen)
        {
            int bufferIndex = 0;
            int bufferIndex2 = 0;
            bool valid = false;
            try
            {
                // Input shorter than six bytes returns 0 at once.
                if (bufferLen < 6)
                    return 0;
                // look for beginning of frame, discarding the previous bytes
                bufferIndex = 0;
                for (;bufferIndex < bufferLen; ++bufferIndex)
                {
                    if (dataBuffer[bufferIndex] == (byte)_ControlByte.BOF)
                        break;
                }
                ushort crc = Priteren.Common.CRC.CCITT.ResetValue;
                // start the verification of EOF
                ++bufferIndex;
                for (; bufferIndex < bufferLen; ++bufferIndex)
                {
                    // end of frame
                    if (dataBuffer[bufferIndex] == (byte)_ControlByte.EOF)
                    {
                        valid = true;
                        break;
                    }
                    if (dataBuffer[bufferIndex] == (byte)_ControlByte.ESC)
                        dataBuffer[bufferIndex2++] = (byte)(dataBuffer[++bufferIndex] ^ 0x20);
                    else
                        dataBuffer[bufferIndex2++] = dataBuffer[bufferIndex];
                }
                if (valid)
                {
                    // The last two unstuffed bytes are the CRC. The complemented CCITT over the
                    // bytes before them must equal them, read in machine byte order to match
                    // Close's low-then-high layout.
                    bufferIndex2 -= 2;
                    crc = (ushort)~Priteren.Common.CRC.CCITT.Calc(crc, dataBuffer, bufferIndex2);
                    if (BitConverter.ToUInt16(dataBuffer, bufferIndex2) != crc)
                        valid = false;
                }
            }
            catch (Exception)
            {
                valid = false;
            }
            if (!valid)
                return 0;
            
            return bufferIndex2;
        }
        #endregion
    }
    #endregion
}
