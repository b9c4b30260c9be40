/*
 * Drives a Guardus device over an IDownloadiCommunication link with a request/reply protocol. Each
 * operation resets the shared send frame, adds a command byte and its arguments, and calls
 * SendCommand, which purges the link, sends, waits for a fixed reply length and loads the reply
 * into the shared receive frame; the caller then checks it, usually for a leading ACK byte. Memory
 * access sets the device address first, then moves data in chunks sized by the link's buffers,
 * repositions after a failed chunk and reports progress through the notify handler. Clock, beep,
 * sequence, battery, reset and password calls are single transactions built the same way, and
 * derived classes supply the model-specific identity, password, impact-count and program/variable
 * block operations. Only one request can be in flight at a time, because every request uses the
 * same send, receive and auxiliary buffers.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Protocol;
using Priteren.Communication;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Data.GuardusG;
using Priteren.Common.Structs;

namespace Priteren.Protocol.Hardware.Guardus
{
    /// <summary>
    /// Abstract base for a Guardus protocol: derived classes implement learning mode, identity,
    /// password, impact counts, record download and the guard program and variable blocks, while
    /// this class provides the raw transactions and the chunked memory transfers those operations
    /// can build on.
    /// </summary>
    public abstract class CGuadusProtocol : CBaseHardwareProtocol, IGuardusAppProtocol
    {
        /// <summary>
        /// Size in bytes reported by GetDataMemoryLenght; it is a static, non-readonly field, so
        /// every instance reads the same value and a change made through one affects all of them.
        /// </summary>
        protected static UInt16 _GUARDUS_MEMORY_SIZE = 32760;

        /// <summary>
        /// Byte offsets in device memory, with the program block running from GuardProgStart (0x02)
        /// to GuardProgCRC (0x4F) and the variables block from GuardVarsStart (0x50) to
        /// GuardVarsCRC (0x8F). Several names share an offset, such as GuardProgStart, Reserved and
        /// Connect1 at 0x02, or EventStart and GuardProgCRC at 0x4F, so a number cast back to this
        /// enum cannot tell them apart and its ToString may show any of them.
        /// </summary>
        protected enum _GuardusMemoryMap
        {
            GuardusID = 0x28,
            ImpactCountPartial = 0xFE,  //2 bytes
            ImpactCountTotal = 0x100,

            GuardProgStart = 0x02,
            Reserved = 0x02,
            Connect1 = 0x02, // app use byte: governs the "app attached" message display
            ProbeType = 0x04, // 1 byte
            ProbeCode = 0x05, // 6 bytes
            ProbeCRC = 0x0B, // 2 bytes
            RAMSize = 0x0C, // 1 byte
            FWVersion = 0x0D, // 1 byte
            SchedTblStart = 0x0E, // 4 bytes
            SchedEntries = 0x12, // 1 byte
            HldayTblStart = 0x13, // 4 bytes
            HldayEntries = 0x17, // 1 byte
            ProgDateTime = 0x18, // 4 bytes
            ProgramParam1 = 0x1C, //1 byte
            ProgramParam2 = 0x1E, // 1 byte
            AlarmInterval = 0x1F, // 2 bytes
            Password = 0x21, //2 bytes
            SerNumTblStart = 0x23, // 4 bytes
            SerNumEntries = 0x27, // 1 byte
            RouteStartIndex = 0x28,
            RouteTblStart = 0x29, // 4 bytes
            TourTimeout = 0x2D, // 2 bytes
            DataStart = 0x2F, // 4 bytes
            DataEnd = 0x33, // 4 bytes
            AppReserved = 0x37, // 2 bytes  (used by past application)
            ChkpTblStart = 0x39, // 2 bytes  // Version >= 7.0
            ChkpEntries = 0x4D, // 1 byte  // Version >= 7.0
            EventStart = 0x4F, // 4 bytes // Version >= 7.0
            EventEnd = 0x53, // 4 bytes // Version >= 7.0
            SchedLength = 0x57, // 1 byte // Version >= 7.0
            bTMEXFile = 0x58, // only in program block
            LowBattThreshold = 0x4D,
            BadStatusTolerance = 0x4E,
            GuardProgCRC = 0x4F, // 2 bytes

            GuardVarsStart = 0x50,
            LastSerNumIndex = 0x50, // 1 byte
            LastWorkTime = 0x51, // 4 bytes
            OpCount = 0x55, // 2 bytes
            MemUsed = 0x57, // 4 bytes
            LastTime = 0x5B, // 4 bytes
            EvCount = 0x5F,
            EventMemUsed = 0x61,
            VarsParam1 = 0x65,
            CurrentState = 0x66,
            VarsParam2 = 0x67,
            Today = 0x69,
            TodayControl = 0x6A,
            AlarmCountdown = 0x6B,
            RemainSerNum = 0x6F,
            ShortTimer = 0x70,
            AlreadyFailed = 0x72,
            FailTolerance = 0x73,
            PowerUpCount = 0x74,
            PowerUpTime = 0x76,
            CurrentSchedIndex = 0x7A,
            CurrentSchedPtr = 0x7B,
            NextSchedPtr = 0x7F, // 4 bytes
            NextSerNumEntry = 0x83, // 4 bytes
            LastResultRec = 0x87, // 4 bytes
            RouteEndTime = 0x8B,
            GuardVarsCRC = 0x8F,
        }

        /// <summary>
        /// Only stores the handshake delegate; nothing in this class invokes it.
        /// </summary>
        public TPAppHandshakeDelegate TPHandshake
		{
			get { return m_TPHandshake; }
			set { m_TPHandshake = value; }
		}
		
		public delegate void DebugPrintDelegate(object sender, string msg);
        /// <summary>
        /// Raised by the chunked read with a packet and error summary, once at least one packet has
        /// failed.
        /// </summary>
        public event DebugPrintDelegate DebugPrint;
		
		public delegate void OnSetBytesToReceiveDelegate(int bytesToReceive);
        /// <summary>
        /// Called by SendCommand with the reply length it is about to wait for, before the link is
        /// purged and the request is sent.
        /// </summary>
        public OnSetBytesToReceiveDelegate OnSetBytesToReceive;
        /// <summary>
        /// Set through SetNotify; Notify passes progress info and transaction codes to it.
        /// </summary>
        protected EventHandler OnNotify;

        TPAppHandshakeDelegate m_TPHandshake;
        /// <summary>
        /// Both frames are shared by every request: a method resets the send frame, fills and sends
        /// it, then reads its answer out of the received frame, so each new request overwrites the
        /// previous reply.
        /// </summary>
        CG1Buffer m_dataBufferToSend;
        CG1Buffer m_dataBufferReceived;
        IDownloadiCommunication m_communication;

        /// <summary>
        /// 256-byte landing area for raw received bytes; both Receive overloads fill it from index
        /// 0 and TPLegacy copies from it. A read reply of MaxDataLenToReceive data bytes plus its 4
        /// framing bytes is at most 244 bytes, which fits.
        /// </summary>
        byte[] m_AuxBuffer;
        _GuardusCommand m_command;
        /// <summary>
        /// Packet and failure counts across all chunked reads since construction or the last
        /// DebugResetCounters; they feed the DebugPrint percentage.
        /// </summary>
        int m_debug_count, m_debug_errors; 

        #region ### Acess ###

        protected CG1Buffer DataBufferToSend { get { return m_dataBufferToSend; } }
        protected CG1Buffer DataBufferReceived { get { return m_dataBufferReceived; } }
        public IDownloadiCommunication Communication { get { return m_communication; } }
		/// <summary>
		/// Data bytes per write packet: at most 28, and 4 less than the link's send buffer. A
		/// 64-byte buffer gives 28; a 20-byte buffer gives 16.
		/// </summary>
		public int MaxDataLenToSend { get { return (Math.Min(28, Communication.GetMaxBufferSizeToSend()-4)); } }
		/// <summary>
		/// Data bytes per read packet: at most 240, and 4 less than the link's receive buffer,
		/// matching the 4 framing bytes of a read reply. A 256-byte buffer gives 240; a 100-byte
		/// buffer gives 96.
		/// </summary>
		public int MaxDataLenToReceive { get { return (Math.Min(240, Communication.GetMaxBufferSizeToReceive()-4)); } }

		public UInt32 GetDataMemoryLenght() { return _GUARDUS_MEMORY_SIZE; }
        public UInt32 GetDataMemoryAddr() { return 0; }
        /// <summary>
        /// Resolves to 2, the same offset as _GuardusMemoryMap.GuardProgStart.
        /// </summary>
        public UInt32 GetProgrammingStartAddress() { return GetDataMemoryAddr() + 2; }
        
		
		/// <summary>
		/// Replaces any previous handler; passing null stops progress notifications.
		/// </summary>
		public void SetNotify(EventHandler onNotify)
        {
            OnNotify = onNotify;
        }

        #endregion ### Acess ###

        #region Public Properties
        /// <summary>
        /// Set by the receive loop from the first byte of each incoming frame, just before
        /// ProcessCommand reads it.
        /// </summary>
        public _GuardusCommand Command { get { return m_command; } set { m_command = value; } }
        #endregion Public Properties

        #region ### Constructors And Destructors ###

        /// <summary>
        /// Both buffers are CG1Frame instances; communication is stored as given and used by every
        /// transaction.
        /// </summary>
        public CGuadusProtocol(IDownloadiCommunication communication)
        {
            m_dataBufferToSend = new CG1Frame();
            m_dataBufferReceived = new CG1Frame();
			m_communication = communication;
            m_AuxBuffer = new byte[0x100];
        }

        ~CGuadusProtocol()
        {
        }
        #endregion ### Constructors And Destructors ###

        #region Protected Methods

        /// <summary>
        /// Wraps info and the transaction code in a two-element array inside CNotifyArgs; when no
        /// handler is set, the progress report is dropped.
        /// </summary>
        protected void Notify(object info, UInt16 transactionCode)
        {
            if (OnNotify != null)
                OnNotify(this, new CNotifyArgs(new object[] { info, transactionCode }));
        }

        #endregion Protected Methods

        #region ### Handshake Commands ###

        /// <summary>
        /// Reads 8 bytes starting at ProbeType (0x04), covering the type byte, the 6 code bytes and
        /// the first byte at ProbeCRC (0x0B). serialNumber is emptied first, so after a failed read
        /// it is empty rather than holding an earlier value.
        /// </summary>
        public virtual bool TPReadSerialNumber(ref _IdentifierCode serialNumber, int timeout)
        {
            bool retorno = true;
            serialNumber.Empty();

			byte[] buffer = new byte[8];

            if (TPRead((UInt32)_GuardusMemoryMap.ProbeType, ref buffer, 0, (UInt16)buffer.Length, timeout))
			{
                serialNumber = buffer;
			}
            else
                retorno = false;

            return retorno;
        }

		/// <summary>
		/// Reads the single byte at FWVersion (0x0D); appFirmwareVersion is left unchanged when the
		/// read fails.
		/// </summary>
		public virtual bool TPReadAppFirmwareVersion(ref byte appFirmwareVersion, int timeout)
		{
			bool retorno = true;

			byte[] buffer = new byte[1];

			if (TPRead((UInt32)_GuardusMemoryMap.FWVersion, ref buffer, 0, (UInt16)buffer.Length, timeout))
			{
				appFirmwareVersion = buffer[0];
			}
			else
				retorno = false;
			
			return retorno;
		}

		public abstract bool TPRecordDownload(_DownloaderProcess downloaderProcess,
			UInt32 deviceID, int timeout);

        /// <summary>
        /// Sends commandLen bytes from the start of command without closing the buffer. It copies
        /// responseLen bytes from the start of the reply as received, status byte and CRC included.
        /// response must have room for respOffset + responseLen, or Array.Copy throws out of this
        /// method.
        /// </summary>
        public bool TPLegacy(byte[] command, int cmdOffset, int commandLen, ref byte[] response, int respOffset, int responseLen, int timeout)
        {
            bool retorno = true;

            DataBufferToSend.Reset();

            DataBufferToSend.AddBlock(command, commandLen);

            // The copy happens only when SendCommand succeeded, which means at least responseLen
            // bytes arrived in m_AuxBuffer; on failure response is not touched.
            if (SendCommand(responseLen, timeout))
            {
                System.Array.Copy(m_AuxBuffer, 0, response, respOffset, responseLen);
            }
            else
                retorno = false;

            return retorno;
		}

        /// <summary>
        /// Maps the generic reset flags to device reset codes; any unlisted flag value falls
        /// through the default label into the Sleep case and sends TPR_SLEEP.
        /// </summary>
        public bool TPReset(_GxResetFlags value, int timeout)
        {
            _GuardusReset resetCode;

            switch (value)
            {
                case _GxResetFlags.THRClear:
                    resetCode = _GuardusReset.TPR_RESET;
                    break;
                case _GxResetFlags.RCAClear:
                    resetCode = _GuardusReset.TPR_CLEAR;
                    break;
                case _GxResetFlags.SleepClear:
                    resetCode = _GuardusReset.TPR_CLEAR_SLEEP;
                    break;
                default:
				case _GxResetFlags.Sleep:
                    resetCode = _GuardusReset.TPR_SLEEP;
                    break;
            }

            return TPReset(resetCode, timeout);
        }

        public bool TPReset(_GuardusReset resetCode, int timeout)
        {
            return PrvTPReset(resetCode, timeout);
        }

        /// <summary>
        /// The request is TPEX_RESET followed by the reset code, and the reply is 2 bytes.
        /// </summary>
        bool PrvTPReset(_GuardusReset resetCode, int timeout)
        {
            bool retorno;

            //- Send TPEX_RESET request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_RESET);
            m_dataBufferToSend.AddData((byte)resetCode);
            m_dataBufferToSend.Close();

            if (SendCommand(2, timeout))
            {
                // Success needs ACK0 as the first byte and anything other than NAK0 as the second;
                // && stops at a bad first byte, so the second is then not read.
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0) && (DataBufferReceived.GetNextByte() != (byte)_GuardusCommand.TPRS_NAK0);
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion ### Handshake Commands ###

        #region ### Transaction Methods ###
        /// <summary>
        /// Background receive loop that runs until m_stopReceive is set or the link closes. When
        /// bytes arrive and First() on the received frame reports true, the first byte becomes
        /// Command and ProcessCommand handles it; otherwise it waits 100 ms before polling again.
        /// Any exception ends the loop without being reported.
        /// </summary>
        protected override void OnStartReceive()
        {
            try
            {
                while (!m_stopReceive && Communication.IsOpen())
                {
                    if ((Receive() > 0) && (DataBufferReceived.First() == true))
                    {
                        Command = (_GuardusCommand)DataBufferReceived.GetNextByte();
                        ProcessCommand();
                    }
                    else
                        System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Drains whatever ReceiveByte yields into m_AuxBuffer from index 0, then reloads the
        /// received frame with exactly those bytes. Any exception, including an index past the end
        /// of the 256-byte buffer, makes the result 0.
        /// </summary>
        int Receive()
        {
            int retorno = 0;

            try
            {
                while (this.Communication.ReceiveByte(ref m_AuxBuffer[retorno])) retorno++;

                this.m_dataBufferReceived.Reset();
                this.m_dataBufferReceived.AddBlock(m_AuxBuffer, retorno);
            }
            catch (Exception) { retorno = 0; }

            return retorno;
        }

        /// <summary>
        /// Asks the link for bytesToReceive bytes into m_AuxBuffer and reloads the received frame
        /// with the count it returns, which may be fewer; SendCommand compares that count with the
        /// length it expects.
        /// </summary>
        int Receive(int bytesToReceive)
        {
            int retorno = 0;

            try
            {
				retorno = this.Communication.Receive(m_AuxBuffer, 0, bytesToReceive);

                this.m_dataBufferReceived.Reset();
                this.m_dataBufferReceived.AddBlock(m_AuxBuffer, retorno);
            }
            catch (Exception) { retorno = 0; }

            return retorno;
        }

        void SetBytesToReceive(int bytesToReceive)
        {
            if (OnSetBytesToReceive != null)
                OnSetBytesToReceive(bytesToReceive);
        }

        /// <summary>
        /// Runs one transaction on the request already in the send frame. It applies the timeout,
        /// announces responseLen, purges the link so stale bytes are not read as this reply, sends,
        /// then reads responseLen bytes. It returns true only when the full length arrived and
        /// First() on the received frame reports true, after which callers read the reply with
        /// GetNextByte in order. Exceptions give false.
        /// </summary>
        protected virtual bool SendCommand(int responseLen, int timeout)
        {
            bool retorno = false;
            try
            {
                this.Communication.SetTimeout(timeout);

                SetBytesToReceive(responseLen);

                Communication.Purge();

                if (Communication.Send(m_dataBufferToSend.DataBuffer, 0, m_dataBufferToSend.DataLen))
				{
					if (Receive(responseLen) >= responseLen)
						retorno = m_dataBufferReceived.First();
                }
            }
            catch (Exception)
            { retorno = false; }

            return retorno;
        }
        #endregion ### Transaction Methods ###

        #region ### Read Methods ###

        /// <summary>
        /// Reads without progress reporting: a fresh _ProcessCommunicationInfo is passed in place
        /// of a caller's progress info.
        /// </summary>
        public bool TPRead(UInt32 address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout)
        {
            _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
            return TPRead(address, ref dataBuffer, dataOffset, dataLen, timeout, ref info);
        }

        public bool TPRead(UInt32 address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref _ProcessCommunicationInfo info)
        {
            return TPReceiveData(address, ref dataBuffer, dataOffset, dataLen, timeout, ref info);
        }

        /// <summary>
        /// Reads dataLen bytes from the device's current address. The request is the command and a
        /// length byte. The reply is ACK, the echoed length, the data, then the CRC: dataLen + 4
        /// bytes in all. The caller takes its block right after the two checked bytes. Lengths
        /// above MaxDataLenToReceive throw rather than return false.
        /// </summary>
        bool TPReceiveData(int dataLen, int timeout)
        {
            bool retorno;

            if (dataLen > MaxDataLenToReceive)
            {
                throw (new System.Exception("O pacode de dados exede o tamanho suportado por este protocolo."));
            }

            //- Send TPRX_READ_MEMORY request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPRX_READ_MEMORY);
            m_dataBufferToSend.AddData((byte)(dataLen));
            m_dataBufferToSend.Close();

            if (SendCommand(dataLen + 4, timeout))
            {
                // The second byte must echo the requested length; after both checks the received
                // frame is positioned at the first data byte, which the caller reads next.
                retorno = ((DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0) && (DataBufferReceived.GetNextByte() == dataLen));
            }
            else
                retorno = false;

            return retorno;
        }

        /// <summary>
        /// Reads from a memory-map offset into dataBuffer from index 0, without progress reporting.
        /// </summary>
        protected bool TPReceiveData(_GuardusMemoryMap address, ref byte[] dataBuffer, UInt16 dataLen, int timeout)
        {
            return TPRead((UInt32)address, ref dataBuffer, 0, dataLen, timeout);
        }

        public bool TPReceiveData(UInt32 address, ref byte[] dataBuffer, UInt16 dataLen, int timeout)
        {
            return TPRead(address, ref dataBuffer, 0, dataLen, timeout);
        }

        public void DebugResetCounters()
        {
            m_debug_count = 0;
            m_debug_errors = 0;
        }

        /// <summary>
        /// Reads dataLen bytes from address into dataBuffer at dataOffset, in packets of at most
        /// MaxDataLenToReceive. The address is sent before the first packet and again only after a
        /// failure; between good packets none is sent, so each read continues from the device's
        /// current address, and the local address copy is advanced only so it can reposition after
        /// an error. With dataLen 500 and a 240 limit: set the address, then read packets of 240,
        /// 240 and 20. The result is true only when every byte arrived; an exception resets the
        /// count, so the result is false.
        /// </summary>
        public bool TPReceiveData(UInt32 address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref _ProcessCommunicationInfo info)
        {
            UInt16 bytesReceived = 0;
            byte bytesToReceive;
            byte errorCounter = 0;
            bool addrSent = false;
            // Starting at -5 makes the first stepped percentage of 0 or more notify at once. After
            // that, a notification follows each rise of 5 points or more, and one is always sent
            // at 100.
            int progressPercentage = -5;

            try
            {
                // errorCounter rises when a packet or setting the address fails, and each good
                // packet clears it. Three failures without a good packet end the loop with false.
                while (bytesReceived < dataLen && errorCounter < 3)
                {
                    if (addrSent)
                    {
                        m_debug_count++;

                        // Fits in a byte because MaxDataLenToReceive is at most 240.
                        bytesToReceive = (byte)Math.Min(MaxDataLenToReceive, dataLen - bytesReceived);

                        if (TPReceiveData(bytesToReceive, timeout))
                        {
                            // Takes the data block that follows the ACK and length bytes already
                            // checked by TPReceiveData.
                            Array.Copy(DataBufferReceived.GetNextBlock(bytesToReceive), 0, dataBuffer, dataOffset + bytesReceived, bytesToReceive);
                            bytesReceived += bytesToReceive;
                            address += bytesToReceive;
                            errorCounter = 0;

                            if (!info.IsEmpty())
                            {
                                info.StepIt();

                                if ((info.Percentage >= (progressPercentage + 5)) || (info.Percentage == 100) )
                                {
                                    Notify(info, info.TransactionCode);
                                    progressPercentage = info.Percentage;
                                }
                            }
                        }
                        else
                        {
                            // Forces the address to be sent again at the current position before
                            // the next packet, so the failed chunk is read again rather than
                            // skipped.
                            addrSent = false;
                            m_debug_errors++;
                            errorCounter++;
                        }

                        // Once any failure has been counted, every later packet attempt prints the
                        // totals until DebugResetCounters clears them; for example, 200 packets
                        // with 1 error give 0.5%.
                        if (m_debug_errors >= 1)
                        {
                            float f = (float)(m_debug_errors * 100) / (float)m_debug_count;
                            string s = String.Format("Pacotes: {0}      Erros: {1}  ({2}%)",
                                m_debug_count.ToString("000000"),
                                m_debug_errors.ToString("000000"),
                                f.ToString("0.000000"));

                            if (DebugPrint != null)
                                DebugPrint(this, s);
                        }
                    }

                    if (!addrSent)
                    {
                        addrSent = TPSetAddress(address, timeout);
                        // The 50 ms pause follows every address attempt, whether it succeeded or
                        // failed, before the next packet.
                        System.Threading.Thread.Sleep(50);
                        if (!addrSent)
                        {
                            errorCounter++;
                        }
                    }                    
                }
            }
            catch (Exception)
            { bytesReceived = 0; }

            return (bytesReceived == dataLen);
        }

        #endregion ### Read Methods ###

        #region ### Write Methods ###

        /// <summary>
        /// Writes without progress reporting, passing a fresh _ProcessCommunicationInfo.
        /// </summary>
        public bool TPWrite(UInt32 address, byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout)
        {
            _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
            return TPWrite(address, dataBuffer, dataOffset, dataLen, timeout, ref info);
        }

        public bool TPWrite(UInt32 address, byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref _ProcessCommunicationInfo info)
        {
            // The address is narrowed to UInt16 here, so only its low 16 bits reach the chunked
            // write.
            return TPSendData((UInt16)address, dataBuffer, dataOffset, dataLen, timeout, ref info);
        }

        /// <summary>
        /// One write packet: the command, a length byte, then dataLen bytes of dataBuffer from
        /// dataOffset; the reply is one ACK byte. A length above MaxDataLenToSend throws instead of
        /// returning false.
        /// </summary>
        bool TPSendData(byte[] dataBuffer, UInt16 dataOffset, UInt16 dataLen, int timeout)
        {
            bool retorno;
			
			if (dataLen > MaxDataLenToSend)
            {
                throw (new System.Exception("O pacode de dados exede o tamanho suportado por este protocolo."));
            }

            //- Send TPEX_WRITE_MEMORY request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_WRITE_MEMORY);
            m_dataBufferToSend.AddData((byte)(dataLen));
            m_dataBufferToSend.AddData(dataBuffer, dataOffset, dataLen);
            m_dataBufferToSend.Close();

            if (SendCommand(1, timeout))
            {
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0);
            }
            else
                retorno = false;

            return retorno;
        }

        
        /// <summary>
        /// Reads up to dataLen bytes from the stream's current position into a new buffer and
        /// writes that buffer at address; any exception, from the stream or from the write, gives
        /// false.
        /// </summary>
        public bool TPSendData(UInt16 address, System.IO.Stream dataStream, UInt16 dataLen, int timeout)
        {
            bool retorno;

            try
            {
                byte[] buffer = new byte[dataLen];
                dataStream.Read(buffer, 0, dataLen);
                retorno = TPWrite(address, buffer, 0, dataLen, timeout);
            }
            catch (System.Exception)
            {
                retorno = false;
            }

            return retorno;
        }

        public bool TPSendData(UInt16 address, byte[] dataBuffer, UInt16 dataLen, int timeout)
        {
            return TPWrite(address, dataBuffer, 0, dataLen, timeout);
        }

		/// <summary>
		/// Writes dataLen bytes to address in packets of at most MaxDataLenToSend, using the same
		/// pattern as the chunked read: the address is set before the first packet and again after
		/// a failure. With dataLen 70 and a 28 limit, the packets are 28, 28 and 14.
		/// </summary>
		public bool TPSendData(UInt16 address, byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref _ProcessCommunicationInfo info)
        {
            UInt16 bytesSent = 0;
            UInt16 bytesToSend;
            byte errorCounter = 0;
            bool addrSent = false;
            int progressPercentage = -5;

            // Besides each 5-point rise and 100%, progress is also reported once a second has
            // passed since the last report, so a slow write still notifies while the percentage
            // barely moves.
            DateTime NextNotifyRefresh = DateTime.Now;

            try
            {
                while (bytesSent < dataLen && errorCounter < 3)
                {
                    if (addrSent)
                    {
                        // Fits in a byte because MaxDataLenToSend is at most 28.
                        bytesToSend = (byte)Math.Min(MaxDataLenToSend, dataLen - bytesSent);

                        // The offset is narrowed to UInt16, so dataOffset plus bytesSent must stay
                        // within 65535.
                        if (TPSendData(dataBuffer, (UInt16)(dataOffset + bytesSent), bytesToSend, timeout))
                        {
                            bytesSent += bytesToSend;
                            errorCounter = 0;

                            if (!info.IsEmpty())
                            {
                                info.StepIt();

                                if ((info.Percentage >= (progressPercentage + 5)) || (DateTime.Now >= NextNotifyRefresh) || (info.Percentage == 100))
                                {
                                    Notify(info, info.TransactionCode);
                                    progressPercentage = info.Percentage;
                                    NextNotifyRefresh = DateTime.Now.AddSeconds(1);
                                }
                            }
                        }
                        else
                        {
                            addrSent = false;
                            errorCounter++;
                        }
                    }

                    if (!addrSent)
                    {
                        // Repositions at address plus bytesSent, the start of the packet still to
                        // be written, so a failed packet is written again from its own position.
                        addrSent = TPSetAddress((UInt32)address + bytesSent, timeout);
                        System.Threading.Thread.Sleep(50);
                        // As in the read, a good packet clears errorCounter, and three failures
                        // of a packet or of the address without one stop the loop.
                        if (!addrSent)
                            errorCounter++;
                    }
                }
            }
            catch (Exception)
            { bytesSent = 0; }

            return (bytesSent == dataLen);            
        }

        #endregion ### Senddata Methods ###

        #region Address methods

        public bool TPSetAddress(UInt32 address, int timeout)
        {
            return PrvTPSetAddress(address, timeout);
        }

        /// <summary>
        /// The request is the command byte followed by the 32-bit address, low byte first
        /// (CG1Frame). The reply is one ACK byte.
        /// </summary>
        bool PrvTPSetAddress(UInt32 address, int timeout)
        {
            bool retorno;

            //- Sends TPRX_SETADDR request.
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPRX_SETADDR);
            m_dataBufferToSend.AddData(address);
            m_dataBufferToSend.Close();

            if (SendCommand(1, timeout))
            {
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0);
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion Address methods

        #region ### Signaling Methods ###

        /// <summary>
        /// Turns a note array into one beep command. The comparisons test whether notesToPlay is
        /// the very same array instance as a _GxNotes member, since == on arrays compares
        /// references. Any other array, even one with equal contents, takes the last branch and
        /// sends TPBL_BEEPS repeated once per element. NotProgrammed sends a bop first, whose
        /// result is ignored, and then a single beep.
        /// </summary>
        public bool TPSignaling(bool ledOn, _GX_2007_NOTES[] notesToPlay, int notesCount, int timeout)
        {                   
            _GuardusBeep bool_beep;
            Byte bool_qtty = 1;

            if (notesToPlay == _GxNotes.Beep)
            {
                bool_beep = _GuardusBeep.TPBL_BEEPS;
            }
            else if (notesToPlay == _GxNotes.Bop)
            {
                bool_beep = _GuardusBeep.TPBL_BOP;
            }
            else if (notesToPlay == _GxNotes.Bip3)
            {
                bool_beep = _GuardusBeep.TPBL_SUCCESS;
                bool_qtty = 4;
            }
            else if (notesToPlay == _GxNotes.Reset)
            {
                bool_beep = _GuardusBeep.TPBL_BEEPS;
                bool_qtty = 3;
            }
            else if (notesToPlay == _GxNotes.StatusOk)
            {
                bool_beep = _GuardusBeep.TPBL_TOUR_FINISH;
            }
            else if (notesToPlay == _GxNotes.NotProgrammed)
            {
                TPBeep(_GuardusBeep.TPBL_BOP, 1 , timeout);

                bool_beep = _GuardusBeep.TPBL_BEEPS;
                bool_qtty = 1;
            }
            else
            {
                bool_beep = _GuardusBeep.TPBL_BEEPS;

                // The cast to Byte keeps only the low 8 bits of the array length.
                bool_qtty = ((Byte)notesToPlay.Length);
            }

            return TPBeep(bool_beep, bool_qtty, timeout);
        }

        public bool TPBeep(_GuardusBeep beep, int timeout)
        {
            return TPBeep(beep, 1, timeout);
        }

        public bool TPBeep(_GuardusBeep beep, byte beepsCount, int timeout)
        {
            return PrvTPBeep(beep, beepsCount, timeout);
        }

        /// <summary>
        /// Sends one TPRX_BEEP and, when the device acknowledges it, sleeps for a duration chosen
        /// per pattern, so the call returns only after that period has passed.
        /// </summary>
        bool PrvTPBeep(_GuardusBeep beep, byte beepsCount, int timeout)
        {
            bool retorno;
            byte tpex_beep = (byte)beep;
            int milisec;

            switch (beep)
            {
                case _GuardusBeep.TPBL_SUCCESS:
                    milisec = (480);
                    break;
                case _GuardusBeep.TPBL_BOP: // 672
                    milisec = (672);
                    break;
                case _GuardusBeep.TPBL_BOPBEEP:
                    // For BOPBEEP the count goes into the upper four bits of the command byte.
                    // With 4 beeps the wait is 672 + 274*4 + ((4-1)/3)*765 = 672 + 1096 + 765 =
                    // 2533 ms; the integer division adds one 765 ms step for every three beeps
                    // after the first.
                    milisec = (672 + (274 * beepsCount + ((beepsCount - 1) / 3) * 765));
                    tpex_beep |= (byte)(beepsCount << 4);
                    break;
                case _GuardusBeep.TPBL_BEEPS: // 274
                    // 3 beeps give 274*3 - 235 = 587 ms. The count is shifted into the upper four
                    // bits, so 3 ORs 0x30 into the beep code.
                    milisec = (274 * beepsCount - 235);
                    tpex_beep |= (byte)(beepsCount << 4);
                    break;
                case _GuardusBeep.TPBL_TOUR_START:
                    milisec = (4000);
                    break;
                case _GuardusBeep.TPBL_STATUS_BAD:
                    milisec = (4000);
                    break;
                case _GuardusBeep.TPBL_TOUR_FINISH:
                    milisec = (4000);
                    break;
                default:
                    milisec = (500);
                    break;
            }

            //- Send TPRX_BEEP request.
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPRX_BEEP);
            m_dataBufferToSend.AddData(tpex_beep);
            m_dataBufferToSend.Close();

            // The reply is 2 bytes, but only the first, ACK0, is checked.
            if (SendCommand(2, timeout))
            {
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0);
            }
            else
                retorno = false;

            if (retorno)
            {
                // The wait happens only after an acknowledged beep; a failed command returns at
                // once.
                System.Threading.Thread.Sleep(milisec);
            }

            return retorno;
        }

        #endregion ### Signaling Methods ###

        #region ### Sequence Methods ###

        public bool TPSendSequence(byte[] dataBuffer, byte dataLen, byte repeat, int timeout)
        {
            return PrvTPSendSequence(dataBuffer, dataLen, repeat, timeout);
        }

        /// <summary>
        /// The request is the command, the repeat count, the length, then dataLen bytes of data;
        /// the reply must be ACK0 twice.
        /// </summary>
        bool PrvTPSendSequence(byte[] dataBuffer, byte dataLen, byte repeat, int timeout)
        {
            bool retorno;

            //- Send TPGX_SEND_SEQ request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPGX_SEND_SEQ);
            m_dataBufferToSend.AddData(repeat);
            m_dataBufferToSend.AddData(dataLen);
            m_dataBufferToSend.AddData(dataBuffer, 0, dataLen);
            m_dataBufferToSend.Close();

            if (SendCommand(2, timeout))
            {
                retorno = ((DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0) && (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0));
            }
            else
                retorno = false;

            return retorno;
		}

		/// <summary>
		/// Sets the address once, then sends the sequence in batches of at most 255 repeats,
		/// because a single request carries the count in one byte. 600 repeats give batches of 255,
		/// 255 and 90. The loop stops at the first failed batch; a repeat of zero or less sends
		/// nothing and returns true once the address is set.
		/// </summary>
		public bool TPSendSequence(UInt16 address, byte[] dataBuffer, byte dataLen, int repeat, int timeout)
        {
            bool retorno = true;

            if (TPSetAddress(address, timeout))
            {
                while (retorno && repeat > 0)
                {
                    byte blockRepeat = (byte)(Math.Min(255, repeat));
                    repeat -= blockRepeat;
                    retorno = TPSendSequence(dataBuffer, dataLen, blockRepeat, timeout);                    
                }
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion ### Sequence Methods ###

        #region ### Check Sequence Methods ###

        public bool TPCheckSequence(byte[] dataBuffer, byte dataLen, byte repeat, int timeout)
        {
            return PrvTPCheckSequence(dataBuffer, dataLen, repeat, timeout);
        }

        /// <summary>
        /// Same request layout as the send-sequence command; the reply must be ACK0 followed by
        /// TPRS_OKNOTOK.
        /// </summary>
        bool PrvTPCheckSequence(byte[] dataBuffer, byte dataLen, byte repeat, int timeout)
        {
            bool retorno;

            //- Send TPGX_CHECK_SEQ request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPGX_CHECK_SEQ);
            m_dataBufferToSend.AddData(repeat);
            m_dataBufferToSend.AddData(dataLen);
            m_dataBufferToSend.AddData(dataBuffer, 0, dataLen);
            m_dataBufferToSend.Close();

            if (SendCommand(2, timeout))
            {
                retorno = ((DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0) && (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_OKNOTOK));
            }
            else
                retorno = false;

            return retorno;
		}

		/// <summary>
		/// Batches repeats exactly as TPSendSequence does: the address is set once, then up to 255
		/// repeats go in each request, stopping at the first batch that fails.
		/// </summary>
		public bool TPCheckSequence(UInt16 address, byte[] dataBuffer, byte dataLen, int repeat, int timeout)
        {
            bool retorno = true;

            if (TPSetAddress(address, timeout))
            {
                while (retorno && repeat > 0)
                {
                    byte blockRepeat = (byte)(Math.Min(255, repeat));
                    repeat -= blockRepeat;
                    retorno = TPCheckSequence(dataBuffer, dataLen, blockRepeat, timeout);
                }
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion ### Check Sequence Methods ###

        #region ### Clock methods ###
		
		public virtual bool TPSetClock(DateTime value, _RestDay restDay, int timeout)
        {
            return TPSendClock(value, restDay, timeout);
        }

        /// <summary>
        /// The request is TPEX_SET_TIME and six bytes, each converted with CUtil.ByteToBCD, in this
        /// order: seconds, minutes, hours, day, month, then the year minus 1900. The reply is one
        /// ACK byte.
        /// </summary>
        public virtual bool TPSendClock(DateTime dateTime, _RestDay restDay, int timeout)
        {
            bool retorno;

            //- Send TPEX_SET_TIME request.
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_SET_TIME);
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)dateTime.Second));
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)dateTime.Minute));
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)dateTime.Hour));
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)dateTime.Day));
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)dateTime.Month));
            m_dataBufferToSend.AddData(CUtil.ByteToBCD((byte)(dateTime.Year - 1900)));
            m_dataBufferToSend.Close();

            if (SendCommand(1, timeout))
            {
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0);
            }
            else
                retorno = false;

            return retorno;
        }

        public bool TPGetClock(ref DateTime value, int timeout)
        {
            return TPReceiveClock(ref value, timeout);
        }

        public bool TPReceiveClock(ref UInt32 dateTime, int timeout)
        {
            return PrvTPReceiveClock(ref dateTime, timeout);
        }

        /// <summary>
        /// The reply is 7 bytes: ACK0, then a 32-bit value read with GetNextDWord. dateTime changes
        /// only when the ACK is present.
        /// </summary>
        bool PrvTPReceiveClock(ref UInt32 dateTime, int timeout)
        {
            bool retorno = true;

            //- Send TPEX_GET_TIME request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_GET_TIME);
            m_dataBufferToSend.Close();

            if (SendCommand(7, timeout))
            {
                if ((DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0))
                {
                    dateTime = DataBufferReceived.GetNextDWord();
                }
                else
                    retorno = false;
            }
            else
                retorno = false;

            return retorno;
        }

        /// <summary>
        /// The 32-bit value is converted with CDateTime.UnixTimeToDateTime; on failure dateTime
        /// keeps its previous value.
        /// </summary>
        public bool TPReceiveClock(ref DateTime dateTime, int timeout)
        {
            bool retorno = true;
            uint unixTime = 0;

            if (TPReceiveClock(ref unixTime, timeout))
            {
                dateTime = CDateTime.UnixTimeToDateTime(unixTime);
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion ### Clock methods ###

        #region ### Query methods ###

        //- Performs a query on the Guardus, causing it to check its current program and
        //- possibly update its status LEDs and alarm countdown.
        public bool TPQuery(int timeout)
        {
            return PrvTPQuery(timeout);
        }

        /// <summary>
        /// The request is the command byte alone, and the reply is one ACK byte.
        /// </summary>
        bool PrvTPQuery(int timeout)
        {
            bool retorno;

            //- Send TPEX_PROCESS request data
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_PROCESS);
            m_dataBufferToSend.Close();

            if (SendCommand(1, timeout))
            {
                retorno = (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0);
            }
            else
                retorno = false;

            return retorno;

        }
        #endregion ### Query methods ###

        #region ### Battery methods ###

        /// <summary>
        /// The identifier is read first, and because &amp;&amp; short-circuits, the battery is
        /// tested only if that read succeeds; batteryInfo receives both values only when both reads
        /// work.
        /// </summary>
        public bool TPBattery(ref CBatteryInfo batteryInfo, int timeout)
        {
            bool retorno = true;
            byte value = 0;
            _GuardusId id = new _GuardusId();

            if (TPReadGuardusId(ref id, timeout) && TPTestBattery(ref value, timeout))
            {
                batteryInfo.SetValue(value, id);
            }
            else
                retorno = false;

            return retorno;
        }

        public bool TPTestBattery(ref byte batteryCharge, int timeout)
        {
            return PrvTPTestBattery(ref batteryCharge, timeout);
        }

        /// <summary>
        /// Tries the newer battery command, whose 4-byte reply carries the charge in its second
        /// byte. If the transaction fails or the first byte is not ACK0, the older command is tried
        /// and its result becomes this method's result.
        /// </summary>
        bool PrvTPTestBattery(ref byte batteryCharge, int timeout)
        {
            bool retorno = true;

            //- Send data request
            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)_GuardusCommand.TPEX_BATTERY_NEW);
            DataBufferToSend.Close();

            if (SendCommand(0x04, timeout) && (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0))
            {
                batteryCharge = DataBufferReceived.GetNextByte();
            }
            else
            {
                // Try the old method if not supported
                retorno = TPTestBatteryOld(ref batteryCharge, timeout);
            }

            return retorno;
        }

        protected bool TPTestBatteryOld(ref byte batteryCharge, int timeout)
        {
            return PrvTPTestBatteryOld(ref batteryCharge, timeout);
        }

        /// <summary>
        /// The older command's 6-byte reply must start with two ACK0 bytes; the 16-bit word after
        /// them is converted with CUtil.OldBatteryToNewBattery before it is stored in
        /// batteryCharge.
        /// </summary>
        bool PrvTPTestBatteryOld(ref byte batteryCharge, int timeout)
        {
            bool retorno = true;

            //- Send data request
            m_dataBufferToSend.Reset();
            m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_BATTERY);
            m_dataBufferToSend.Close();

            if (SendCommand(0x06, timeout))
            {
                if (DataBufferReceived.GetNextByte() != (byte)_GuardusCommand.TPRS_ACK0)
                {
                    retorno = false; return retorno;
                }
                else if (DataBufferReceived.GetNextByte() != (byte)_GuardusCommand.TPRS_ACK0)
                {
                    retorno = false; return retorno;
                }

                batteryCharge = CUtil.OldBatteryToNewBattery(DataBufferReceived.GetNextWord());
            }
            else
                retorno = false;

            return retorno;
        }

        #endregion ### Battery methods ###

        #region ### Host id/password methods ###

        /// <summary>
        /// Identifies the host to the device through the same transaction as TPSendPassword.
        /// </summary>
        public bool TPHostId(UInt16 password, int timeout)
        {
			return TPSendPassword(password, timeout);
        }

		/// <summary>
		/// The request is TPEX_HOST_ID followed by the 16-bit password, added through the send
		/// frame's UInt16 overload; the reply is one ACK byte.
		/// </summary>
		public bool TPSendPassword(UInt16 password, int timeout)
		{
			bool retorno;

			//- Send TPEX_HOST_ID request data
			m_dataBufferToSend.Reset();
			m_dataBufferToSend.AddData((byte)_GuardusCommand.TPEX_HOST_ID);
			m_dataBufferToSend.AddData(password);
			m_dataBufferToSend.Close();

			if (SendCommand(1, timeout))
			{
				if (DataBufferReceived.GetNextByte() == (byte)_GuardusCommand.TPRS_ACK0)
					retorno = true;
				else
					retorno = false;
			}
			else
				retorno = false; ;

			return retorno;
		}

		#endregion ### host id methods ###

		/// <summary>
		/// The model-specific operations below are left to derived classes, which can build them on
		/// TPRead, TPWrite and the other transactions above.
		/// </summary>
		public abstract bool TPSetLearningMode(_DownloaderProcess downloaderProcess, _LearningMode mode, int timeout);

        public abstract bool TPGetLearningMode(out bool on, int timeout);

        public abstract bool TPReadGuardusId(ref _GuardusId guardusId, int timeout);

        public abstract bool TPSetPassword(string password, int timeout);

        public abstract bool TPCheckPassword(string password, out bool ok, int timeout);

        public abstract bool IsPasswordProtected(out bool passwordProtected, int timeout);

        public abstract bool TPReadImpactCountTotal(ref UInt16 count, int timeout);

        public abstract bool TPReadImpactCountPartial(ref UInt16 count, int timeout);

        public abstract bool TPResetImpactCountPartial(int timeout);

        public abstract bool TPWriteGuardProg(_GUARDPROG guardProg, int timeout);

        public abstract bool TPReadGuardProg(ref _GUARDPROG guardProg, int timeout);

        public abstract bool TPWriteGuardVars(_GUARDVARS guardVars, int timeout);

        public abstract bool TPReadGuardVars(ref _GUARDVARS guardVars, int timeout);

        /// <summary>
        /// Answers an unrecognized command with a single NAK0 byte sent directly on the link,
        /// without using the send frame.
        /// </summary>
        public void ProcessInvalidCommand()
        {
            Communication.Send((byte)_GuardusCommand.TPRS_NAK0); // resposta de comando invalido
        }

        protected void ProcessCommand()
        {
            switch (Command)
            {
                default:
                    break;
            }
        }
    }
}
