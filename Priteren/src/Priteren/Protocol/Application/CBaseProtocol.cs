/*
 * Frames request and response messages for a binary protocol in one fixed buffer. Each frame has a
 * 10-byte header (version, control bits, protocol type, big-endian command, command version,
 * sequence, big-endian payload length, status), up to 65535 payload bytes and an optional trailing
 * CRC-16. Senders call Empty, append payload with the AddData overloads, then call SendRequest or
 * SendResponse; Send stamps the CRC and writes the frame through CBaseCommunication. Receive
 * overwrites the same buffer field by field, so after SendRequest returns the buffer holds the
 * reply, which is read back with First and the GetNext methods. A worker thread started by
 * StartReceive loops over Receive and ProcessCommand, hands incoming requests to virtual handlers,
 * and reports a lost link or the end of the session through IEventListener.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.Threading;
using Priteren.Common;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication;

namespace Priteren.Protocol.Application
{
    public class CBaseProtocol : IDataBuffer
    {
        /// <summary>
        /// The buffer holds the 10-byte header, the largest payload a 16-bit length can describe,
        /// and 2 CRC bytes: 10 + 65535 + 2 = 65547.
        /// </summary>
        private static ushort _MAX_DATA_LEN = UInt16.MaxValue;
        private static int _BUFFER_LEN = 10 + _MAX_DATA_LEN + 2;
        
        protected CBaseCommunication m_communication = null;

        private Thread m_workThread = null;
        private byte[] m_buffer = null;
        /// <summary>
        /// Absolute read index into m_buffer, used by the GetNext methods; First sets it to 10,
        /// where payload reads start.
        /// </summary>
        public uint Position { get { return m_position; } set { m_position = value; } }

        private uint m_position = 0;

        /// <summary>
        /// Payload capacity is the buffer size less header and CRC: 65547 - 12 = 65535.
        /// </summary>
        protected int MaxDataLen { get { return (_BUFFER_LEN - 12); } }

        /// <summary>
        /// Bit sections of the control byte: the constructor puts the message type in bit 0 and the
        /// CRC flag in bit 1, each one bit wide.
        /// </summary>
        BitVector32.Section m_fMessageType;
        BitVector32.Section m_fUseCRC;

        private byte ControlByte { get { return m_buffer[1]; } set { m_buffer[1] = value; } }
        protected byte ProtocolVersion { get { return m_buffer[0]; } set { m_buffer[0] = value; } }
        /// <summary>
        /// Both flag properties rebuild a BitVector32 from the control byte, change only their own
        /// section and write back the low 8 bits, so setting one flag keeps the other intact.
        /// </summary>
        public _MessageType MessageType { get { BitVector32 flags = new BitVector32(ControlByte); return (_MessageType)flags[m_fMessageType]; } set { BitVector32 flags = new BitVector32(ControlByte); flags[m_fMessageType] = (byte)value; ControlByte = (byte)(flags.Data); } }
        public bool UseCRC { get { BitVector32 flags = new BitVector32(ControlByte); return flags[m_fUseCRC] == 1; } set { BitVector32 flags = new BitVector32(ControlByte); flags[m_fUseCRC] = Convert.ToByte(value); ControlByte = (byte)(flags.Data); } }
        public _ProtocolType ProtocolType { get { return (_ProtocolType)m_buffer[2]; } set { m_buffer[2] = (byte)value; } }
        /// <summary>
        /// Multi-byte header fields are stored most-significant byte first, since GetBytes followed
        /// by Reverse gives that order on a little-endian host; e.g. command 0x0102 is stored as
        /// 0x01 at index 3 and 0x02 at index 4.
        /// </summary>
        protected ushort Command { get { byte[] val = new byte[2]; Array.Copy(m_buffer, 3, val, 0, 2); Array.Reverse(val); return BitConverter.ToUInt16(val, 0); } set { byte[] val = BitConverter.GetBytes(value);Array.Reverse(val); Array.Copy(val, 0, m_buffer, 3, 2); } }
        protected byte CommandVersion { get { return m_buffer[5]; } set { m_buffer[5] = value; } }
        protected byte Sequence { get { return m_buffer[6]; } set { m_buffer[6] = value; } }
        protected ushort DataLen { get { byte[] val = new byte[2]; Array.Copy(m_buffer, 7, val, 0, 2); Array.Reverse(val); return BitConverter.ToUInt16(val, 0); } set { byte[] val = BitConverter.GetBytes(value); Array.Reverse(val); Array.Copy(val, 0, m_buffer, 7, 2); } }

        /// <summary>
        /// Header status byte. Receive fills it from the frame, and the Read steps and Send
        /// overwrite it with an error code on failure, so it also holds the result of the last
        /// operation.
        /// </summary>
        public _BaseProtocolStatus ProtocolStatus { get { return (_BaseProtocolStatus)m_buffer[9]; } set { m_buffer[9] = (byte)value; } }
        /// <summary>
        /// The CRC sits right after the payload, so its offset moves with DataLen; DataLen must be
        /// final before this property is read or written.
        /// </summary>
        private ushort CRC { get { byte[] val = new byte[2]; Array.Copy(m_buffer, 10 + DataLen, val, 0, 2); Array.Reverse(val); return BitConverter.ToUInt16(val, 0); } set { byte[] val = BitConverter.GetBytes(value); Array.Reverse(val); Array.Copy(val, 0, m_buffer, 10 + DataLen, 2); } }

        /// <summary>
        /// Loop flag for OnStartReceive, set by StopReceive or by an incoming EndSession.
        /// </summary>
        protected bool m_stopReceive = false;
        /// <summary>
        /// Marks that the session was ended on purpose, which keeps ConnectionLosted from being
        /// raised.
        /// </summary>
        protected bool m_disconnectedByUser = false;
        protected IEventListener m_eventListener = null;
        /// <summary>
        /// Last credentials given to SendAuthentication, kept so the parameterless overload can
        /// send them again.
        /// </summary>
        private ushort m_enterpriseCode = 0;
        private uint m_userCode = 0;
        private uint m_password = 0;

        public CBaseCommunication Communication { get { return m_communication; } set { m_communication = value; } }
        public bool IsRunning { get { return (m_workThread != null && m_workThread.IsAlive); } }

        public IEventListener EventListener { get { return m_eventListener; } set { m_eventListener = value; } }

        /// <summary>
        /// ConnectionLosted is raised when the link is found closed without a deliberate
        /// disconnect; Disconnected is raised when StopReceive or a peer EndSession ends the
        /// session.
        /// </summary>
        public interface IEventListener
        {
            void ConnectionLosted(object sender);
            void Disconnected(object sender);
        }

        /// <summary>
        /// Overwrites two bytes at an absolute buffer offset in big-endian order, without changing
        /// DataLen or Position.
        /// </summary>
        protected void UpdateData(ushort data, uint offset)
        {
            byte[] val = BitConverter.GetBytes(data); Array.Reverse(val); Array.Copy(val, 0, m_buffer, offset, val.Length);
        }

        /// <summary>
        /// Rewinds the read cursor to the first payload byte, just past the 10-byte header.
        /// </summary>
        protected void First()
        {
            m_position = 10;
        }

        #region Buffer data procressing

        /// <summary>
        /// Appends raw bytes one at a time through AddData(byte), with no length prefix, so each
        /// byte adds one to DataLen.
        /// </summary>
        private void AddData(byte[] data, int dataLen)
        {
            for (int i = 0; i < dataLen; i++)
                ((IDataBuffer)this).AddData((byte)data[i]);
        }

        private void AddData(byte[] data)
        {
            AddData(data, data.Length);
        }

        /// <summary>
        /// Prepares a new outgoing frame: status OK, no payload, cursor at the payload start. The
        /// version, type, command and sequence bytes are left as they are, so a response built
        /// after Receive keeps the request's header.
        /// </summary>
        protected void Empty()
        {
            ProtocolStatus = _BaseProtocolStatus.OK;
            DataLen = 0;
            First();
        }

        /// <summary>
        /// Starts a payload whose first byte is a status code. GetResponseStatus on the other side
        /// reads exactly that byte, which is separate from the header status at index 9.
        /// </summary>
        protected void Empty(byte responseStatus)
        {
            Empty();
            ((IDataBuffer)this).AddData(responseStatus);
        }

        protected void Empty(_BaseProtocolStatus responseStatus)
        {
            Empty((byte)responseStatus);
        }

        /// <summary>
        /// CRC-16 over the header and payload, that is the first 10 + DataLen bytes, leaving out
        /// the CRC field itself.
        /// </summary>
        protected ushort ProcessCRC()
        {
            return CCRC16.Calc(0, m_buffer, 10 + DataLen);
        }

        /// <summary>
        /// Must run after the payload is complete, because both the CRC value and its position
        /// depend on DataLen.
        /// </summary>
        protected void Validate()
        {
            if (UseCRC == true)
                CRC = ProcessCRC();
        }

        /// <summary>
        /// Counts the bytes sent on the wire; e.g. a 10-byte payload with CRC gives 10 + 10 + 2 =
        /// 22.
        /// </summary>
        protected int Length()
        {
            return (10 + DataLen) + (UseCRC == true ? 2 : 0);
        }
        #endregion

        /// <summary>
        /// Sends the current buffer as a request and blocks for the reply, which replaces the
        /// buffer's header and payload. Callers fill the payload (Empty, then AddData) before
        /// calling. Returns true only when both steps succeed and the reply's header status is OK.
        /// Any failure returns false, and ConnectionLosted is raised only if the link is now closed
        /// and the user did not disconnect.
        /// </summary>
        public bool SendRequest(ushort command, byte commandVersion)
        {
            MessageType = _MessageType.Request;
            Command = command;
            CommandVersion = commandVersion;

            try
            {
                if (Send() == false)
                    throw new Exception("Erro enviando comando!");

                if (Receive() == false)
                    throw new Exception("Recebendo resposta do comando!");
            }
            catch (Exception e)
            {
                if (EventListener != null && Communication != null && Communication.IsOpen() == false && !m_disconnectedByUser)
                    EventListener.ConnectionLosted(this);
                return false;
            }

            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        public bool SendRequest(_BaseProtocolCommand command)
        {
            return SendRequest((ushort)command);
        }

        /// <summary>
        /// The command version defaults to 1.
        /// </summary>
        public bool SendRequest(ushort command)
        {
            return SendRequest(command,0x01);
        }

        public void SendResponse(byte protocolStatus)
        {
            SendResponse((_BaseProtocolStatus)protocolStatus);
        }

        public void SendResponse(_BaseProtocolStatus protocolStatus)
        {
            ProtocolStatus = protocolStatus;
            SendResponse();
        }

        /// <summary>
        /// Marks the frame as a response and sends it. The command and sequence left in the buffer
        /// by the received request are echoed back, which the requester's sequence check depends
        /// on.
        /// </summary>
        public void SendResponse()
        {
            MessageType = _MessageType.Response;
            Send();
        }

        /// <summary>
        /// Stamps the CRC, then sends Length() bytes from the start of the buffer. A missing
        /// connection or failed send is recorded in ProtocolStatus. The result is true only when
        /// the status is OK afterwards, so a frame that already carries a non-OK status is still
        /// sent but returns false.
        /// </summary>
        public bool Send()
        {
            try
            {
                Validate();
                if (m_communication == null)
                    ProtocolStatus = _BaseProtocolStatus.errNotConnected;
                else
                    if (m_communication.Send(m_buffer, 0, Length()) == false)
                        ProtocolStatus = _BaseProtocolStatus.errSendingData;
            }
            catch (Exception e)
            {
                return false;
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        #region Multitry Receive

        /// <summary>
        /// Each Read step does nothing once ProtocolStatus is not OK, so the first failure stays
        /// and later steps only report it. A version of 0 in the buffer means it is not yet known:
        /// the version of the first frame is adopted, and later frames must match it. A failure on
        /// this first byte is reported as errNoDataToReceive rather than errReceivingData.
        /// </summary>
        private bool ReadProtocolVersion()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte readProtocolVersion = 0;
                bool validate = m_communication.ReceiveByte(ref readProtocolVersion);
                if (validate == false)
                    ProtocolStatus = _BaseProtocolStatus.errNoDataToReceive;
                else
                    if (ProtocolVersion == 0)
                        ProtocolVersion = readProtocolVersion;
                    else if (ProtocolVersion != readProtocolVersion)
                        ProtocolStatus = _BaseProtocolStatus.errInvalidProtocolVersion;

            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        /// <summary>
        /// Storing the control byte sets MessageType and UseCRC from the incoming frame; these
        /// decide the sequence check and whether a CRC is read.
        /// </summary>
        private bool ReadProtocolControlByte()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte controlByte = 0;
                if (m_communication.ReceiveByte(ref controlByte) == false)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                    ControlByte = controlByte;
            }

            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        /// <summary>
        /// Follows the same adopt-then-match rule as the version: a type of 0 accepts whatever
        /// arrives first.
        /// </summary>
        private bool ReadProtocolType()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte readProtocolType = 0;
                if (m_communication.ReceiveByte(ref readProtocolType) == false)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                    if (ProtocolType == 0)
                        ProtocolType = (_ProtocolType)readProtocolType;
                    else if (ProtocolType != (_ProtocolType)readProtocolType)
                        ProtocolStatus = _BaseProtocolStatus.errInvalidProtocolType;

            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        /// <summary>
        /// Read big-endian and stored back through Command, which reverses the bytes again, so the
        /// buffer ends up holding the wire bytes unchanged.
        /// </summary>
        private bool ReadProtocolCommand()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte[] cmdBytes = new byte[2];
                if (m_communication.Receive(cmdBytes, 0, 2) != 2)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                {
                    Array.Reverse(cmdBytes);
                    Command = BitConverter.ToUInt16(cmdBytes, 0);
                }
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }
        private bool ReadProtocolCommandVersion()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte commandVersion = 0;
                if (m_communication.ReceiveByte(ref commandVersion) == false)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                    CommandVersion = commandVersion;
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }
        /// <summary>
        /// The sequence of an incoming request is stored so the response echoes it. An incoming
        /// response must carry the same sequence as the request still in the buffer, otherwise the
        /// status becomes errInvalidSequence.
        /// </summary>
        private bool ReadProtocolSequence()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte sequenceByte = 0;
                if (m_communication.ReceiveByte(ref sequenceByte) == false)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                    if (MessageType == _MessageType.Request)
                        Sequence = sequenceByte;
                    else if (Sequence != sequenceByte)
                        ProtocolStatus = _BaseProtocolStatus.errInvalidSequence;
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        /// <summary>
        /// Any 16-bit value fits, since the buffer is sized for 65535 payload bytes; the length
        /// also fixes where the CRC is read.
        /// </summary>
        private bool ReadProtocolDataLen()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte[] dataLenBytes = new byte[2];
                if (m_communication.Receive(dataLenBytes, 0, dataLenBytes.Length) != dataLenBytes.Length)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                {
                    Array.Reverse(dataLenBytes);
                    DataLen = BitConverter.ToUInt16(dataLenBytes, 0);
                }
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        /// <summary>
        /// The received status replaces the current one, so if the peer reports an error, this step
        /// fails and Receive fails with it.
        /// </summary>
        private bool ReadProtocolStatus()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte statusByte = 0;
                if (m_communication.ReceiveByte(ref statusByte) == false)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                    ProtocolStatus = (_BaseProtocolStatus)statusByte;

            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }
        /// <summary>
        /// The received CRC is written after the payload and then compared with a CRC computed over
        /// the received header and payload.
        /// </summary>
        private bool ReadProtocolCRC()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                byte[] crcBytes = new byte[2];
                if (m_communication.Receive(crcBytes, 0, crcBytes.Length) != crcBytes.Length)
                    ProtocolStatus = _BaseProtocolStatus.errReceivingData;
                else
                {
                    Array.Reverse(crcBytes);
                    CRC = BitConverter.ToUInt16(crcBytes, 0);
                    if (CRC != ProcessCRC())
                        ProtocolStatus = _BaseProtocolStatus.errInvalidCRC;
                }
            }
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        #endregion

        #region Receive

        /// <summary>
        /// Reads one frame into the buffer in header order; each Read step throws on failure, so
        /// the catch returns false. Empty first clears status and DataLen but keeps version, type
        /// and sequence for the comparisons. With no connection the status is errNotConnected, and
        /// the first step fails before the communication object is used. The payload goes straight
        /// to offset 10, and a CRC is read only when the received control byte asks for one.
        /// </summary>
        public bool Receive()
        {
            bool retVal = false;
            try
            {
                Empty();
                if (m_communication == null)
                    ProtocolStatus = _BaseProtocolStatus.errNotConnected;
                else
                    ProtocolStatus = _BaseProtocolStatus.OK;

                if (ReadProtocolVersion() == false)
                    throw new Exception("Versão de protocolo inválida.");
                if (ReadProtocolControlByte() == false)
                    throw new Exception("Byte de controle");
                if (ReadProtocolType() == false)
                    throw new Exception("Tipo de protocolo inválido");
                if (ReadProtocolCommand() == false)
                    throw new Exception("Commando inválido");
                if (ReadProtocolCommandVersion() == false)
                    throw new Exception("Versão de comando inválida");
                if (ReadProtocolSequence() == false)
                    throw new Exception("Número de sequencia inválido");
                if (ReadProtocolDataLen() == false)
                    throw new Exception("Tamanho dos dados inválido");
                if (ReadProtocolStatus() == false)
                    throw new Exception("Statatus inválido ou Erro");

                retVal = m_communication.Receive(m_buffer, 10, (int)DataLen) == DataLen;

                if (UseCRC && retVal)
                    retVal = ReadProtocolCRC();

                PrintProtocolStatus();
            }
            catch (Exception e)
            {
                retVal = false;
            }
            return retVal;
        }
        #endregion

        #region Receive

        /// <summary>
        /// Responders put their status in the first payload byte (see Empty(byte)); this rewinds
        /// and reads that byte, leaving the cursor on the second one. An empty payload gives 0 and
        /// sets errInvalidDataLen.
        /// </summary>
        public virtual _BaseProtocolStatus GetResponseStatus()
        {
            First();
            return (_BaseProtocolStatus)((IDataBuffer)this).GetNextByte();
        }

        protected virtual void PrintProtocolStatus()
        {
            if (ProtocolStatus != _BaseProtocolStatus.OK)
            {
                System.Diagnostics.Debug.WriteLine(string.Format("Status: {0}", ProtocolStatus.ToString()));
            }
        }

        /// <summary>
        /// Dispatches a received request by its command. An unknown command is answered with
        /// errInvalidCommand and returns false. A frame whose status is already not OK also returns
        /// false and gets no reply. Subclasses override this to add commands.
        /// </summary>
        public virtual bool ProcessCommand()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                switch ((_BaseProtocolCommand)Command)
                {
                    case _BaseProtocolCommand.Authentication:
                        return ProcessAutentication();
                    case _BaseProtocolCommand.EndSession:
                        return ProcessEndSession();
                }

                SendResponse(_BaseProtocolStatus.errInvalidCommand);
            }
            return false;
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Sends again the credentials stored by the last call to the three-argument overload.
        /// </summary>
        public bool SendAuthentication()
        {
            return SendAuthentication(m_enterpriseCode, m_userCode, m_password);
        }

        /// <summary>
        /// The payload is 10 bytes, all big-endian: a 2-byte enterprise code, then a 4-byte user
        /// code and a 4-byte password. Success needs both an OK header status in the reply and an
        /// OK status byte at the start of the reply payload.
        /// </summary>
        public virtual bool SendAuthentication(ushort enterpriseCode, uint userCode, uint password)
        {
            Empty();
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                m_enterpriseCode = enterpriseCode;
                m_userCode = userCode;
                m_password = password;

                ((IDataBuffer)this).AddData(m_enterpriseCode);
                ((IDataBuffer)this).AddData(m_userCode);
                ((IDataBuffer)this).AddData(m_password);

                if (SendRequest(_BaseProtocolCommand.Authentication))
                    if (GetResponseStatus() == _BaseProtocolStatus.OK)
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Reads the three fields in the order SendAuthentication writes them, then replies with a
        /// one-byte OK payload; the return value shows whether the reply was sent.
        /// </summary>
        protected virtual bool ProcessAutentication()
        {
            First();
            uint enterpriseCode = ((IDataBuffer)this).GetNextWord();
            uint userCode = ((IDataBuffer)this).GetNextDWord();
            uint password = ((IDataBuffer)this).GetNextDWord();
            Empty((byte)_BaseProtocolStatus.OK);
            SendResponse();
            return ProtocolStatus == _BaseProtocolStatus.OK;
        }

        #endregion

        #region Base

        /// <summary>
        /// Sent only when the last operation left the status OK. The request has an empty payload,
        /// and success requires an OK status byte at the start of the reply.
        /// </summary>
        public virtual bool SendEndSession()
        {
            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                Empty();
                if (SendRequest(_BaseProtocolCommand.EndSession))
                    if (GetResponseStatus() == _BaseProtocolStatus.OK)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// The reply goes out before Close so the peer receives it. Setting both flags ends the
        /// receive loop without a ConnectionLosted report and without OnStartReceive closing the
        /// link again.
        /// </summary>
        protected virtual bool ProcessEndSession()
        {
            Empty((byte)_BaseProtocolStatus.OK);
            SendResponse();
            Communication.Close();
            m_stopReceive = true;
            m_disconnectedByUser = true;
            if (EventListener != null)
                EventListener.Disconnected(this);

            return ProtocolStatus == _BaseProtocolStatus.OK;
        }
        #endregion

        #region Thread Methods

        /// <summary>
        /// Receive loop run on the worker thread, pausing 100 ms after each pass. A failed Receive
        /// on an open link is retried. On a closed link the loop stops and reports the loss unless
        /// the user disconnected. With no listener a SocketException is thrown instead, which ends
        /// the loop through the catch.
        /// </summary>
        private void OnStartReceive()
        {
            try
            {
                while (m_stopReceive == false)
                {
                    if (Receive())
                        ProcessCommand();
                    else if (Communication.IsOpen() == false)
                        if (EventListener != null)
                        {
                            if (m_disconnectedByUser == false)
                                EventListener.ConnectionLosted(this);
                            m_stopReceive = true;
                        }
                        else
                            throw new SocketException();
                    Thread.Sleep(100);
                }
            }
            catch (SocketException exSocket)
            {
                if (EventListener != null)
                {
                    if (m_disconnectedByUser == false)
                        EventListener.ConnectionLosted(this);
                }
            }
            catch (Exception e)
            { }

            // The flag is still clear here only when the loop left through an exception, so the
            // link is closed in that case; a requested stop skips this.
            if (!m_stopReceive)
                m_communication.Close();
        }

        /// <summary>
        /// Clears both flags first, so a loop that was stopped earlier can run again on a new
        /// thread.
        /// </summary>
        public void StartReceive()
        {
            m_stopReceive = false;
            m_disconnectedByUser = false;
            m_workThread = new Thread(new ThreadStart(OnStartReceive));
            m_workThread.Start();
        }

        /// <summary>
        /// The flags are set before the abort so the loop, if it reaches its check, exits without
        /// reporting a lost connection; Disconnected is raised on the caller's thread. Any
        /// exception here, including one from a null worker thread, is swallowed.
        /// </summary>
        public void StopReceive()
        {
            try
            {
                m_stopReceive = true;
                m_disconnectedByUser = true;
                if (EventListener != null)
                    EventListener.Disconnected(this);
                m_workThread.Abort();
                m_workThread = null;
            }
            catch (Exception e) { }
        }

        #endregion

        #region Constructor/Destructor Methods

        /// <summary>
        /// The sections must exist and the buffer must be allocated before UseCRC is set, since the
        /// setter reads and writes the control byte. CRC is on by default; version and type stay 0
        /// until the first received frame supplies them.
        /// </summary>
        public CBaseProtocol()
        {
            m_fMessageType = BitVector32.CreateSection(1);
            m_fUseCRC = BitVector32.CreateSection(1, m_fMessageType);
            m_buffer = new byte[_BUFFER_LEN];
            UseCRC = true;
        }
        public CBaseProtocol(IEventListener eventListner)
            : this()
        {
            EventListener = eventListner;
        }
        #endregion

        #region Interface IDataBuffer

        /// <summary>
        /// A boolean is sent as one byte, 1 or 0; GetNextBool treats any nonzero byte as true.
        /// </summary>
        public void AddData(bool data)
        {
            ((IDataBuffer)this).AddData((byte)(data == true ? 1 : 0));
        }
        /// <summary>
        /// Writes at 10 + DataLen and then increases DataLen by one; the index uses the length from
        /// before the increment.
        /// </summary>
        public void AddData(byte data)
        {
            m_buffer[10 + DataLen++] = data;
        }
        /// <summary>
        /// Writes 2 bytes, most significant first; e.g. 0x1234 becomes 0x12, 0x34, which is the
        /// order GetNextWord expects.
        /// </summary>
        public void AddData(ushort data)
        {
            byte[] val = BitConverter.GetBytes(data);
            Array.Reverse(val);
            AddData(val, val.Length);
        }
        public void AddData(uint data)
        {
            byte[] val = BitConverter.GetBytes(data);
            Array.Reverse(val);
            AddData(val, val.Length);
        }
        public void AddData(ulong data)
        {
            byte[] val = BitConverter.GetBytes(data);
            Array.Reverse(val);
            AddData(val, val.Length);
        }
        /// <summary>
        /// Writes raw bytes with no length prefix, so the reader must know the size and use
        /// GetNextBlock.
        /// </summary>
        public void AddBlock(byte[] data, int dataLen)
        {
            for (int i = 0; i < dataLen; i++)
                ((IDataBuffer)this).AddData(data[i]);
        }
        /// <summary>
        /// Writes a 2-byte length followed by the slice, the format GetNextBuffer reads back; e.g.
        /// offset 2 and length 3 add 0x00 0x03 and then data[2], data[3], data[4].
        /// </summary>
        public void AddData(byte[] data, int offset, int dataLen)
        {
            ((IDataBuffer)this).AddData((ushort)dataLen);
            for (int i = offset; i < offset + dataLen; i++)
                ((IDataBuffer)this).AddData(data[i]);
        }
        /// <summary>
        /// Encodes the text with Encoding.Default and appends a zero terminator, which
        /// GetNextString stops on. A null string adds nothing, not even the terminator.
        /// </summary>
        public void AddData(string data)
        {
            if (data != null)
            {
                byte[] dataBytes = Encoding.Default.GetBytes(data);
                AddData(dataBytes, dataBytes.Length);
                ((IDataBuffer)this).AddData((byte)0);
            }
        }
        /// <summary>
        /// Converted by CDateTime; GetNextDateTime reads the value back as 4 bytes of seconds.
        /// </summary>
        public void AddData(DateTime data)
        {
            ((IDataBuffer)this).AddData(CDateTime.DateTimeToUnixTime(data));
        }
        /// <summary>
        /// Stored as whole seconds in 8 bytes; the cast drops any fraction of a second.
        /// </summary>
        public void AddData(TimeSpan data)
        {
            ((IDataBuffer)this).AddData((ulong)data.TotalSeconds);
        }
        public void AddData(_Version data)
        {
            ((IDataBuffer)this).AddData(data.Major);
            ((IDataBuffer)this).AddData(data.Minor);
            ((IDataBuffer)this).AddData(data.Build);
            ((IDataBuffer)this).AddData(data.Revision);
        }

        public bool GetNextBool()
        {
            return ((IDataBuffer)this).GetNextByte() != 0;
        }
        /// <summary>
        /// Returns the byte at the cursor and advances the cursor. Past the end of the payload it
        /// returns 0 and sets errInvalidDataLen instead of throwing, so callers must check
        /// ProtocolStatus. A cursor below 10 wraps around in the unsigned subtraction and counts as
        /// past the end.
        /// </summary>
        public byte GetNextByte()
        {
            byte retVal = 0;

            try
            {
                if (m_position - 10 >= DataLen)
                    ProtocolStatus = _BaseProtocolStatus.errInvalidDataLen;
                else
                    retVal = m_buffer[m_position++];
            }
            catch (Exception e)
            {
                ProtocolStatus = _BaseProtocolStatus.errUnknown;
            }
            return retVal;
        }
        /// <summary>
        /// Reverses the big-endian wire bytes for BitConverter; any byte past the end arrives as 0.
        /// </summary>
        public ushort GetNextWord()
        {
            byte[] val = ((IDataBuffer)this).GetNextBlock(2);
            Array.Reverse(val);
            return BitConverter.ToUInt16(val, 0);
        }
        public uint GetNextDWord()
        {
            byte[] val = ((IDataBuffer)this).GetNextBlock(4);
            Array.Reverse(val);
            return BitConverter.ToUInt32(val, 0);
        }
        public ulong GetNextULong()
        {
            byte[] val = ((IDataBuffer)this).GetNextBlock(8);
            Array.Reverse(val);
            return BitConverter.ToUInt64(val, 0);
        }
        /// <summary>
        /// Always returns blockLength bytes; any beyond the payload are 0, with the status set to
        /// errInvalidDataLen.
        /// </summary>
        public byte[] GetNextBlock(int blockLength)
        {
            byte[] retVal = new byte[blockLength];
            for (int i = 0; i < blockLength; i++)
                retVal[i] = ((IDataBuffer)this).GetNextByte();
            return retVal;
        }
        /// <summary>
        /// Reads the 2-byte length prefix written by AddData(byte[], int, int), then that many
        /// bytes.
        /// </summary>
        public byte[] GetNextBuffer()
        {
            int blockLength = ((IDataBuffer)this).GetNextWord();
            return ((IDataBuffer)this).GetNextBlock(blockLength);
        }
        /// <summary>
        /// Collects bytes up to a zero terminator or the end of the payload, and the terminator is
        /// consumed. Each byte becomes the char with the same code value.
        /// </summary>
        public string GetNextString()
        {
            string retVal = "";
            while (m_position < 10 + DataLen)
            {
                byte readByte = ((IDataBuffer)this).GetNextByte();
                if (readByte == 0)
                    break;
                retVal += Convert.ToChar(readByte).ToString();                
            }
            return retVal;
        }
        public DateTime GetNextDateTime()
        {
            uint seconds = ((IDataBuffer)this).GetNextDWord();
            return CDateTime.UnixTimeToDateTime(seconds);
        }
        /// <summary>
        /// Splits the seconds into days, hours, minutes and seconds; e.g. 90061 gives 1 day, 1
        /// hour, 1 minute and 1 second.
        /// </summary>
        public TimeSpan GetNextTimeSpan()
        {
            ulong totalSeconds = ((IDataBuffer)this).GetNextULong();
            return new TimeSpan((int)(totalSeconds / (60 * 60 * 24)), (int)((totalSeconds / (60 * 60)) % 24), (int)((totalSeconds / (60)) % 60), (int)(totalSeconds % 60));
        }

        /// <summary>
        /// Reads four single bytes in Major, Minor, Build, Revision order, since the arguments are
        /// evaluated left to right.
        /// </summary>
        public _Version GetNextVersion()
        {
            return new _Version(((IDataBuffer)this).GetNextByte(), ((IDataBuffer)this).GetNextByte(), ((IDataBuffer)this).GetNextByte(), ((IDataBuffer)this).GetNextByte());
        }

        /// <summary>
        /// Writes only the payload to the file, without the header or the CRC.
        /// </summary>
        public void Dump(string fileName)
        {
            byte[] val = new byte[DataLen];
            Array.Copy(m_buffer, 10, val, 0, DataLen);
            System.IO.File.WriteAllBytes(fileName, val);
        }

        public byte[] GetDump()
        {
            byte[] val = new byte[DataLen];
            Array.Copy(m_buffer, 10, val, 0, DataLen);
            return val;
        }

        /// <summary>
        /// Wraps the whole buffer, including the header and the unused space, not just the current
        /// frame; each access creates a new stream positioned at 0.
        /// </summary>
        public System.IO.Stream DataStream { get { return new System.IO.MemoryStream(m_buffer); } }

        #endregion
    }
}
