/*
 * Drives a USB HID download interface. Commands are built in the shared transmit buffer as frames
 * that start with 0x5A and end with an inverted CRC-8, and are written through the base HID
 * transport. Replies are checked by CRC before they are decoded. The constructor opens the device
 * briefly to learn whether IR is supported. Open reads and caches the interface identity and
 * starts the process-communication link, which IsOpen also requires. Send writes payloads raw in
 * transparent mode or when they start with 0xC0, and otherwise wraps them in a one-wire or IR
 * frame. After a successful handshake, TPHandshake probes the attached device to choose the
 * application protocol that GetGuardusAppProtocol returns.
 */
#region Using
using System;
using System.Text;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.Downloadi;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Common;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Communication;
using System.Windows.Forms;
#endregion

namespace Priteren.Downloadi
{
    using Structs = Priteren.Common.Structs;
    using Constants = Priteren.Common.Constants;
    using CRC = Priteren.Common.CRC;
    public class CDownloadHID : CDownloadHIDComm, IDownloadiCommunication, IDownloadi
    {
        /// <summary>
        /// Both sizes are 255. The usable payload limits derived from them are 245, which leaves
        /// room for the 7 framing bytes SendTo1Wire adds (245 + 7 = 252).
        /// </summary>
        protected static readonly int _DWL_TX_BUFFER_SIZE = 255;
        protected static readonly int _DWL_RX_BUFFER_SIZE = 255;

        /// <summary>
        /// Static, so the last accepted local timeout is shared by every instance. The initial -1
        /// makes sure the first SetTimeout call passes its value on to SetLocalTimeout.
        /// </summary>
        private static int m_localTimeout = -1;
        /// <summary>
        /// Reply length sent in the third byte of every one-wire frame. SetBytesToReceive caps it
        /// at 245, so it fits that byte.
        /// </summary>
        private int m_bytesToReceive;
        private CDownloadiV2Protocol m_downloadProtocol;
        private CGuardusTProtocol m_guardusT;
        private CGuardusGProtocol m_guardusG;
        private CGxFwAppProtocol m_guardusGx;
        private CCollectorGPRSProtocol m_collectorGprs;
        private CGxFwMonProtocol m_gxMonitor;
        protected CConfigCommunication m_config;
        private _TxMode m_txMode = _TxMode.OneWire115200;
        /// <summary>
        /// Read position in m_rxBuffer for ReceiveByte. -1 means no block is buffered, and Purge
        /// resets it to that value.
        /// </summary>
        private int m_receiveByteIndex = -1;
        /// <summary>
        /// Byte count returned by the last block read. ReceiveByte fetches a new block once the
        /// index reaches it.
        /// </summary>
        private int m_receiveByteCount;
        
        private CProcessComunication m_processCommunication;
        private System.EventHandler m_onNotify;
        /// <summary>
        /// Stays true unless the constructor reads the interface id and its hardware id's low byte
        /// is not 166.
        /// </summary>
        private bool m_irSupport = true;
        /// <summary>
        /// Set by ChooseProtocol or ChooseGxProtocol, and set to null when their probes fail.
        /// </summary>
        private IGuardusAppProtocol m_guardusAppProtocol;
        /// <summary>
        /// Cached interface identity. A HardwareId of 255 marks it as unknown, which makes
        /// GetInterfaceId query the device again.
        /// </summary>
        private Structs._InterfaceId m_interfaceId;

        /// <summary>
        /// The value is sent unchanged as the second byte of a one-wire frame. The IR values are
        /// the one-wire values with bit 0x80 set. Transparent is never sent; instead it makes Send
        /// skip the framing.
        /// </summary>
        public enum _TxMode : byte
        {
            OneWire115200 = 0x02,
            OneWire9600 = 0x03,
            IR115200 = 0x82,
            IR9600 = 0x83,
            Transparent = 0xff
        }

        private _TxMode TxMode
        {
            get { return m_txMode; }
            set { m_txMode = value; }
        }

        public override int ReadTimeout
        {
            get { return base.ReadTimeout; }
            // Keeps the configuration and the transport's read timeout in step. SendTo1Wire
            // derives its per-frame timeout from the configuration value.
            set
            {
                m_config.ReadTimeout = value;
                base.ReadTimeout = value;
            }
        }

        /// <summary>
        /// Unlike ReadTimeout, this touches only the configuration. The base write timeout is
        /// updated only through SetConfig.
        /// </summary>
        public override int WriteTimeout
        {
            get { return m_config.WriteTimeout; }
            set { m_config.WriteTimeout = value; }
        }

        #region Ctor
        public CDownloadHID() : base()
        {
            m_interfaceId.Empty();
            m_config = new CConfigDownloadHidComm();
            m_downloadProtocol = new CDownloadiV2Protocol(this);
            m_guardusT = new CGuardusTProtocol( this );
            m_guardusG = new CGuardusGProtocol(this);
            m_guardusGx = new CGxFwAppProtocol(this);
            m_gxMonitor = new CGxFwMonProtocol(this);
            m_collectorGprs = new CCollectorGPRSProtocol(this);            
            base.OnDeviceUnattached += new EventHandler(HIDServer2_OnDeviceUnattached);
            base.OnDeviceAttached += new EventHandler(HIDServer2_OnDeviceAttached);
            
            // Opens the device only to read its identity and closes it again, so a new instance
            // starts closed.
            if (base.Open())
            {
                Structs._InterfaceId id = new Structs._InterfaceId();

                // GetInterfaceId queries the device only when the cached HardwareId is 255;
                // otherwise it returns the cache as it is.
                if (GetInterfaceId(ref id, 1000))
                {
                    // For example, hardware id 0x01A6 has low byte 0xA6 = 166, so IR is supported.
                    // Any other low byte makes SetToIr refuse.
                    m_irSupport = (((ushort)id.HardwareId & 0xff) == 166);
                }            
                
                base.Close();
            }
            // Also without a device, so the tools can fill its handshake parameters.
            m_processCommunication = new CProcessComunication(this);
        }

        private void HIDServer2_OnDeviceAttached(object sender, EventArgs e)
        {
            
        }

        private void HIDServer2_OnDeviceUnattached(object sender, EventArgs e)
        {
         
        } 
        #endregion

        /// <summary>
        /// Besides clearing the transport, this drops any bytes ReceiveByte still holds, so data
        /// left from an earlier reply is not returned.
        /// </summary>
        public override void Purge()
        {
            m_receiveByteIndex = -1;
            base.Purge();
        }

        /// <summary>
        /// Reads one block into m_rxBuffer at offset 0 and rewinds the read index. On a count of
        /// zero or less it returns false and leaves the index as it was.
        /// </summary>
        protected bool ReadFromDevice(int length)
        {
            bool result = true;
            if ((m_receiveByteCount = base.readFromDevice(ref m_rxBuffer, 0, length)) > 0)
            {
                m_receiveByteIndex = 0;
            }
            else result = false;
            return result;
        }

        /// <summary>
        /// Sends the 3-byte request 0x5A 0xAA CRC and expects 9 bytes back: 8 ASCII date characters
        /// and a CRC byte. On any failure, date is empty and the result is false.
        /// </summary>
        public bool GetBuildDate(out string date)
        {
            bool rc = false;
            uint cnt = 0;
            try
            {
                m_txBuffer[cnt++] = 0x5A;
                m_txBuffer[cnt++] = 0xAA;
                // The index cnt++ is evaluated before the right side, so cnt is already 3 here and
                // the CRC covers 2 bytes: the header and the command.
                m_txBuffer[cnt++] = (byte)~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_txBuffer, 0, cnt - 1);
                base.Purge();
                if (!base.writeToDevice(m_txBuffer, 0, (int)cnt))
                    throw new Exception();
                int readResult = base.readFromDevice(ref m_rxBuffer, 0, 9);
                if (readResult != 9)
                    throw new Exception();
                // Running the CRC over the data and its CRC byte together gives 0x35 for an intact
                // reply, so one comparison checks all 9 bytes.
                if (CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_rxBuffer, 0, 9) != 0x35)
                    throw new Exception("CRC Error.");
                date = Encoding.ASCII.GetString(m_rxBuffer, 0, 8);
                rc = true;
            }
            catch (Exception)
            {
                date = System.String.Empty;
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Sends 0x5A 0xAC, the number in little-endian order and a CRC; for 0x12345678 the number
        /// bytes are 78 56 34 12. Success needs a 2-byte reply with a valid CRC whose first byte is
        /// 0x1A.
        /// </summary>
        public bool SetSerialNumber( uint num )
        {
            bool rc = false;
            try
            {
                int cnt = 0;
                m_txBuffer[cnt++] = 0x5A;
                m_txBuffer[cnt++] = 0xAC;
                m_txBuffer[cnt++] = (byte) (num & 0xFF);
                m_txBuffer[cnt++] = (byte) (num >> 8);
                m_txBuffer[cnt++] = (byte) (num >> 16);
                m_txBuffer[cnt++] = (byte) (num >> 24);
             // cnt is already 7 when this is evaluated, so this overload covers the first 6 bytes:
             // header, command and the four number bytes.
             m_txBuffer[cnt++] = (byte)~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_txBuffer, (uint)(cnt - 1));
                if (!base.writeToDevice(m_txBuffer, 0, cnt))
                    throw new Exception();

                int readCnt = base.readFromDevice(ref m_rxBuffer, 0, 2);
                if (readCnt != 2)
                    throw new Exception();
             if (CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_rxBuffer, 0, 2) != 0x35)
                    throw new Exception("CRC Error.");
                if (m_rxBuffer[0] != 0x1A)
                    throw new Exception( "Download HID -> SetSerialNumber -> ACK");
                rc = true;
            }
            catch (Exception)
            {
                rc = false;
            }
            return rc;
        }
        /// <summary>
        /// Uses the same request framing as GetBuildDate with command 0x90. The 9-byte reply holds
        /// an 8-byte identifier followed by a frame CRC.
        /// </summary>
        public virtual bool TBFirst(ref Structs._IdentifierCode identifier, int timeout)
        {
            bool rc = false;
            uint cnt = 0;
            try
            {
                m_txBuffer[cnt++] = 0x5A;
                m_txBuffer[cnt++] = 0x90;
                // As in the other requests, the CRC covers the 0x5A header and the 0x90 command byte.
                m_txBuffer[cnt++] = (byte) ~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_txBuffer, 0, cnt - 1);
                
                // Uses this class's Purge rather than the base one, so bytes buffered for
                // ReceiveByte are discarded as well.
                Purge();
                if (!base.writeToDevice(m_txBuffer, 0, (int) cnt))
                    throw new Exception();

                int readResult = base.readFromDevice(ref m_rxBuffer, 0, 9);
                if (readResult != 9)
                    throw new Exception();
                if (CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_rxBuffer, 0, 9) != 0x35 )
                    throw new Exception("TBFirst - CRC Error.");
                // A second check, seeded with 0 and run over only the 8 identifier bytes, must
                // give 0. If it does not, the method returns false without raising and leaves
                // identifier unchanged.
                if (CRC.CCRC8.Calc(0, m_rxBuffer, 8) == 0)
                {
                    byte[] b = new byte[8];
                    System.Array.Copy(m_rxBuffer, 0, b, 0, 8);
                    identifier = (Structs._IdentifierCode)b;
                    rc = true;
                }
            }
            catch (Exception)
            {
                rc = false;
            }
            return rc;
        }

        public void SetBytesToReceive(int bytesToReceive)
        {
            // The limit is 245, which keeps the value within the single byte SendTo1Wire writes it
            // into.
            if (bytesToReceive > GetMaxBufferSizeToReceive())
                throw new ArgumentOutOfRangeException();
            m_bytesToReceive = bytesToReceive;
        }
        
        /*IDownloadiCommunication  Methods*/
        #region IDownloadiCommunication  Methods

        public bool SetConfig( CConfigCommunication config )
        {
            bool result = false;
            // A null config is rejected and leaves the current configuration and timeouts
            // untouched.
            if (config != null)
            {
                m_config = config;
                base.ReadTimeout = (int)config.ReadTimeout;
                base.WriteTimeout = (int)config.WriteTimeout;
                result = true;
            }
            return result;
        }

        public CConfigCommunication GetConfig()
        {
            return m_config;
        }

        public override bool Open()
        {            
            if (base.Open())
            {                
                // Each successful open re-reads the identity with a 1000 ms timeout. SetTimeout
                // also sets ReadTimeout to 1000, and that value stays in effect afterwards.
                m_interfaceId.Empty();
                SetTimeout(1000);
                if(!m_downloadProtocol.GetInterfaceId(ref m_interfaceId, 1000))
                {                    
                    // 255 marks the identity as unknown, so a later GetInterfaceId call retries
                    // the query.
                    m_interfaceId.HardwareId = (Constants._InterfaceCode)0xff;
                }
                if (!ProcessCommunication.IsRunning())
                    ProcessCommunication.Start();
            }            
            // True only when the transport is open and the process communication is running. If
            // Start fails, Open returns false even though the device stays open.
            return this.IsOpen();
        }

        public override bool IsOpen()
        {
            return (this.ProcessCommunication == null ? false : this.ProcessCommunication.IsRunning()) && base.IsOpen();
        }

        /// <summary>
        /// Errors from stopping the process communication are ignored so the transport is still
        /// closed. The result is always true.
        /// </summary>
        public override bool Close()
        {
            try
            {
                this.ProcessCommunication.Stop();
            }
            catch (Exception)
            {
               
            }
            base.Close();
            return true;
        }

        /// <summary>
        /// Frame layout is 0x5A, mode byte, expected reply length, timeout low and high bytes,
        /// payload length, payload, CRC, so 7 bytes surround the payload. The timeout is a third of
        /// the configured read timeout: 3000 ms gives 1000 = 0x03E8, sent as E8 03.
        /// </summary>
        private bool SendTo1Wire(byte[] data, int offset, int dataLen)
        {
            bool result;
            int cnt = 0;
            int tout = m_config.ReadTimeout / 3;
            // This check sits outside the try, so an oversized payload raises
            // ArgumentOutOfRangeException to the caller instead of returning false.
            if (dataLen > GetMaxBufferSizeToSend())
                throw new ArgumentOutOfRangeException();
            try
            {
                m_txBuffer[cnt++] = 0x5A;
                m_txBuffer[cnt++] = (byte)TxMode;
                m_txBuffer[cnt++] = (byte)m_bytesToReceive;
                m_txBuffer[cnt++] = (byte)(tout & 0xff);
                m_txBuffer[cnt++] = (byte)((tout >> 8) & 0xff);
                m_txBuffer[cnt++] = (byte)dataLen;
                if (data != null)
                {
                    Array.Copy(data, offset, m_txBuffer, cnt, dataLen);
                    cnt += dataLen;
                }
                else dataLen = 0;
                // The CRC is seeded with 0, covers the 6 header bytes plus the payload, and is
                // then inverted. For a 4-byte payload it covers 10 bytes and lands in the 11th.
                m_txBuffer[cnt++] = (byte)((~CRC.CCRC8.Calc(0, m_txBuffer, 0, (uint)(dataLen + 6))) & 0xff);

                result = base.writeToDevice( m_txBuffer, 0, cnt );
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Payloads are written unframed in transparent mode or when their first byte is 0xC0.
        /// Everything else goes out in a frame built from the current mode.
        /// </summary>
        public bool Send(byte[] data, int offset, int dataLen)
        {
            if ((TxMode == _TxMode.Transparent) || (data[offset] == 0xC0))
                return base.writeToDevice( data, offset, dataLen );
            return SendTo1Wire(data, offset, dataLen);
        }

        /// <summary>
        /// Always written unframed, whatever the mode.
        /// </summary>
        public bool Send(byte data)
        {
            return base.writeToDevice((new byte[] { data }), 0, 1);
        }

        /// <summary>
        /// Reads directly from the transport into the caller's array. Requests over 245 bytes raise
        /// ArgumentOutOfRangeException, and a failing read returns 0 instead of raising.
        /// </summary>
        public int Receive(byte[] data, int offset, int dataLen)
        {
            if (dataLen > GetMaxBufferSizeToReceive())
                throw new ArgumentOutOfRangeException();
            try
            {
                dataLen = base.readFromDevice(ref data, offset, dataLen);
            }
            catch (Exception)
            {
                dataLen = 0;
            }            
            
            return dataLen;
        }

        public bool ReceiveByte(ref byte data)
        {
            bool rc;
            try
            {
                // -1 means nothing has been buffered yet, either because Purge was called or no
                // read has happened. Either that or reaching the end of the bytes the last block
                // read gave triggers a fresh block read.
                if ((m_receiveByteIndex == -1) || (m_receiveByteIndex >= m_receiveByteCount))
                {
                    // A failed block read makes the method return false without changing data.
                    if (!ReadFromDevice(RX_BUFFER_SIZE))
                        throw new Exception();
                }
                data = m_rxBuffer[m_receiveByteIndex++];
                rc = true;
            }
            catch (Exception)
            {
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Accepts 200 to 9999 ms, stores the value in the shared static and passes it to the
        /// download protocol. Out-of-range values, such as 10000, return false and change nothing.
        /// </summary>
        public bool SetLocalTimeout(int timeout)
        {
            bool rc = true;
            if ((timeout >= 200) && (timeout < 10000))
            {
                m_localTimeout = timeout;                
                m_downloadProtocol.SetLocalTimeout(timeout);
            }
            else rc = false;
            return rc;
        }

        /// <summary>
        /// Always returns true and always sets ReadTimeout, even when SetLocalTimeout rejects the
        /// value. For example, SetTimeout(50) keeps the old local timeout but sets the read timeout
        /// to 50.
        /// </summary>
        public bool SetTimeout(int timeout)
        {
            bool rc = true;
            if (m_localTimeout != timeout)
            {
                SetLocalTimeout(timeout);
            }
            ReadTimeout = timeout;
            return rc;
        }

        public string GetCommPort()
        {
            return "USB";
        }

        /// <summary>
        /// Both limits are 255 - 10 = 245 bytes. SendTo1Wire, Receive and SetBytesToReceive enforce
        /// them.
        /// </summary>
        public int GetMaxBufferSizeToSend()
        {
            return _DWL_TX_BUFFER_SIZE - 10;
        }

        public int GetMaxBufferSizeToReceive()
        {
            return _DWL_RX_BUFFER_SIZE - 10;
        }
        #endregion

        /*IDownloadiCommunication  Properties*/
        #region IDownloadiCommunication  Properties
        
        public CProcessComunication ProcessCommunication
        {
            get { return m_processCommunication; }
        }
        
        public System.EventHandler OnNotify
        {
            get { return m_onNotify; }
            // The constructor always creates m_processCommunication, so a handler can be forwarded
            // here before Open.
            set { m_onNotify = value; m_processCommunication.OnNotify = value; }
        }

        public bool IrSupport
        {
            get { return m_irSupport; }
        }

        #endregion

        /*IDownloadi Methods*/
        #region IDownloadi Methods
        public IGuardusAppProtocol GetGuardusAppProtocol()
        {
            return m_guardusAppProtocol;
        }

        public CGxFwMonProtocol GetGuardusGxMonProtocol()
        {
            return m_gxMonitor;
        }

        public bool SetToSendTransparent()
        {
            TxMode = _TxMode.Transparent;
            return true;
        }

        public bool SetTo1Wire()
        {
            m_txMode = _TxMode.OneWire115200;
            return true;
        }

        /// <summary>
        /// Without IR support, the mode is left as it was and false is returned.
        /// </summary>
        public bool SetToIr()
        {
            if( m_irSupport )
                m_txMode = _TxMode.IR115200;
            return m_irSupport;
        }

        public bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout)
        {
            return m_downloadProtocol.ResetInterface( errorCode, timeout);
        }

        /// <summary>
        /// Sends the fixed 3-byte command 5A AB E0, reads up to 64 bytes and needs at least 12. The
        /// reply is little-endian: hardware id (2), monitor and application firmware words (2
        /// each), serial number (4), max buffer size (2), then a zero-terminated name and a CRC
        /// byte.
        /// </summary>
        public bool GetInterfaceId_5A( ref Structs._InterfaceId interfaceId, int timeout)
        {
            bool rc;
            int cnt = 0;
            m_txBuffer[cnt++] = 0x5A;
            m_txBuffer[cnt++] = 0xAB;
            m_txBuffer[cnt++] = 0xE0;
            try
            {
                // The timeout is applied through SetTimeout, so it remains the read timeout after
                // this call.
                SetTimeout(timeout);
                base.Purge();
                if( !base.writeToDevice(m_txBuffer, 0, cnt) )
                    throw new Exception();
                if (base.readFromDevice(ref m_rxBuffer, 0, 64) < 12)
                    throw new Exception();
                cnt = 0;
                interfaceId.HardwareId= ( Constants._InterfaceCode ) ( m_rxBuffer[cnt++] + ( m_rxBuffer[cnt++] << 8 ) );
                ushort fw1 = (ushort) ( m_rxBuffer[cnt++] + ( m_rxBuffer[cnt++] << 8 ) );
                ushort fw2 = (ushort) ( m_rxBuffer[cnt++] + ( m_rxBuffer[cnt++] << 8 ) );
                // Each firmware word holds a decimal version. 2315 gives 2315 / 1000 = 2, 2315 /
                // 100 % 10 = 3 and 2315 % 100 = 15, i.e. 2.3.15.
                interfaceId.MonFwVersion = new Structs._Version( (byte) (fw1 / 1000), ( byte ) ( fw1 / 100 % 10 ), ( byte ) ( fw1 % 100 ) );
                interfaceId.AppFwVersion = new Structs._Version((byte)(fw2 / 1000), (byte)(fw2 / 100 % 10), (byte)(fw2 % 100));
                interfaceId.SerialNumber = (uint) m_rxBuffer[cnt++];
                interfaceId.SerialNumber += (uint) ( m_rxBuffer[cnt++] << 8 );
                interfaceId.SerialNumber += (uint)( m_rxBuffer[cnt++] << 16 );
                interfaceId.SerialNumber += (uint)( m_rxBuffer[cnt++] << 24 );
                interfaceId.MaxBufferSize = (ushort) ( m_rxBuffer[cnt++] + ( m_rxBuffer[cnt++] << 8 ) );
                interfaceId.InterfaceName = "";
                while (m_rxBuffer[cnt] != 0 )
                    interfaceId.InterfaceName += (char) m_rxBuffer[cnt++];
                // Se puede obviar el control del CRC y validar el comando
                byte crc = (byte)~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, m_rxBuffer, (uint)++cnt);
                // The pre-increment above skips the name's zero terminator, so the CRC covers
                // everything up to and including it and is compared with the next byte. With a
                // 2-character name, the terminator is at 14, the CRC covers 15 bytes and the CRC
                // byte is at 15.
                if (m_rxBuffer[cnt] != crc)
                    throw new Exception("CRC inválido.");
                rc = true;
            }
            catch (Exception)
            {
                rc = false;
            }
            return rc;
        }

        public bool GetInterfaceId(ref Structs._InterfaceId interfaceId, int timeout)
        {
            return GetInterfaceId(ref interfaceId, timeout, false);
        }
        
        /// <summary>
        /// The download protocol is queried only when the cache is unknown (255) or force is set.
        /// The caller always receives the cache, and the result is true whenever the cache holds a
        /// known hardware id, regardless of what the query returned.
        /// </summary>
        public bool GetInterfaceId(ref Structs._InterfaceId interfaceId, int timeout, bool force)
        {
            if (m_interfaceId.HardwareId == (Constants._InterfaceCode)255 | force)
                m_downloadProtocol.GetInterfaceId(ref m_interfaceId, timeout);
            interfaceId = m_interfaceId;
            return m_interfaceId.HardwareId != (Constants._InterfaceCode)255;
        }

        protected bool ChooseGxProtocol(int timeout)
        {
            bool result = true;
            try
            {                
                Structs._GuardusId gxV = new Structs._GuardusId();
                // Reads the device id through the Gx application protocol. A collector model
                // selects the GPRS collector protocol, and any other model selects the Gx one.
                if( !m_guardusGx.TPReadGuardusId(ref gxV, timeout))
                    throw new Exception("Erro identificando device.");

                Constants._GuardusType apptype = gxV.Model;

                if (apptype == Constants._GuardusType.CollectorGPRS)
                {                                        
                    m_guardusAppProtocol = m_collectorGprs;                                              
                }
                else
                {
                    m_guardusAppProtocol = m_guardusGx;                    
                }                
            }
            catch (Exception)
            {
                // A failed read clears the selection, so GetGuardusAppProtocol returns null
                // afterwards.
                m_guardusAppProtocol = null;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Probes in a fixed order and keeps the first match: Guardus T when its serial number type
        /// is 0x81, then Guardus G for any id except a G3 with hardware version 3 or above, then
        /// Gx. Such a G3 falls through to the Gx probe. Each failing probe is a separate exchange
        /// using the same timeout.
        /// </summary>
        public bool ChooseProtocol(int timeout)
        {                    
            Structs._GuardusId gV = new Structs._GuardusId();
            Structs._IdentifierCode serialNumber = new Structs._IdentifierCode();

            if (m_guardusT.TPReadSerialNumber(ref serialNumber, timeout) && (serialNumber.Type == 0x81))
            {                                
                m_guardusAppProtocol = m_guardusT;                
            }
            else if (((CGuadusProtocol)m_guardusG).TPReadGuardusId(ref gV, timeout)
                     && ((gV.Model != Constants._GuardusType.GuardusG3) || (gV.HardwareVersion < 3)))
            {
                m_guardusAppProtocol = m_guardusG;                    
            }
            else if( m_guardusGx.TPReadGuardusId(ref gV, timeout))
            {
                m_guardusAppProtocol = m_guardusGx;            
            }
            else
            {
                m_guardusAppProtocol = null;                    
            }
            
            return m_guardusAppProtocol != null;
        }

        /// <summary>
        /// Runs the download-protocol handshake first and checks the device only if it succeeds.
        /// Monitor IR mode sends a query with a fixed 50 ms timeout and leaves the selected
        /// application protocol unchanged. Application IR mode chooses between the Gx and collector
        /// protocols, and every other mode runs the full ChooseProtocol probe.
        /// </summary>
        public bool TPHandshake(_HandshakeMode mode, int timeout)
        {
            bool result = m_downloadProtocol.TPHandshake(mode, timeout);
            if (result)
            {                    
                if (mode == _HandshakeMode.MonitorIr)
                {
                    result = m_gxMonitor.TPQuery(50) ;                                         
                }
                else if (mode == _HandshakeMode.ApplicationIr)
                {
                    result = ChooseGxProtocol(timeout);
                }                
                else
                {
                    result = ChooseProtocol(timeout);                    
                }
            }
            return result;
        }
        #endregion
    }
}
