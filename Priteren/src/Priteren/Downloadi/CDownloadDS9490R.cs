/*
 * Drives a USB 1-Wire adapter through the static DS9490R session calls and exposes it as a
 * download interface built on CBaseCommunication. Open reads the default port, checks the driver
 * versions, starts a session and then starts the process-communication object; Close stops that
 * object first and then ends the session. Handshake drops to standard speed, touches 0xf0,
 * switches to overdrive and then asks the Guardus protocol for a query reply. Block transfers put
 * an 8-byte preamble in front of the payload and stream it through reusable transmit and receive
 * buffers. Single-byte transfers use touch-byte, and m_firstByte links a Send(byte) to the
 * ReceiveByte that follows it.
 */
using System;
using System.Threading;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using MelriVan.Dallas;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Communication.RS232;
using Priteren.Communication;
namespace Priteren.Downloadi
{
    public class CDownloadDS9490R : CBaseCommunication,IDownloadi
    {
        /// <summary>
        /// One transmit buffer per instance, sized for a 255-byte payload plus the 8-byte preamble.
        /// Every Send call rebuilds it from index 0.
        /// </summary>
        private byte[] m_txBuffer= new byte[255 + 8];
        /// <summary>
        /// Receive buffer with the same layout. Receive refills its preamble and 0xFF payload area
        /// before every streaming pass.
        /// </summary>
        private byte[] m_rxBuffer=new byte[255 + 8];
       
        /// <summary>
        /// Pause in milliseconds after every block stream, in both Send and Receive.
        /// </summary>
        private const int _DELAY_ = 35;
        /// <summary>
        /// Set by Send(byte) so that the next ReceiveByte accepts only a 0x1A reply. ReceiveByte
        /// clears it once that byte arrives, and later calls then take the first byte read.
        /// </summary>
        private bool m_firstByte;


        protected CProcessComunication m_processCommunication;
        public int SessionHandle
        {
            get { return m_session_handle; }
        }

        /// <summary>
        /// Zero means no session. Open stores the value from TMExtendedStartSession here, and Close
        /// resets it to 0, which is what IsOpen tests.
        /// </summary>
        private int m_session_handle=0;
        private CDownloadDS9490RConfig m_config;
        
        protected CGuardusGProtocol m_guardusAppProtocol;
        protected _InterfaceId m_interfaceId;


        private bool m_overdrive;
        /// <summary>
        /// Opaque 4 KB state area handed to the native access, first and ROM calls by reference to
        /// its first element, so they all share it.
        /// </summary>
        private byte[] state_buffer = new byte[4 * 1024];
        /// <summary>
        /// Both branches run TMSetup and then TMOverAccess (true) or TMAccess (false); any result
        /// &lt;= 0 throws. The catch swallows that, so m_overdrive keeps its old value on failure.
        /// The 1000 ms sleep runs in every case, so each switch costs at least one second.
        /// </summary>
        protected bool OverDrive
        {
            set
            {
                try
                {
                    if (value)
                    {
                        if (DS9490R.TMSetup(m_session_handle) <= 0)
                        {
                            throw new Exception("Can not setup to overdrive");
                        }
                        if (DS9490R.TMOverAccess(m_session_handle, ref state_buffer[0]) <= 0)
                        {
                            throw new Exception("Can not setup to overdrive");
                        }
                    }
                    else
                    {
                        if (DS9490R.TMSetup(m_session_handle) <= 0)
                        {
                            throw new Exception("Can not setup to overdrive");
                        }
                        if (DS9490R.TMAccess(m_session_handle, ref state_buffer[0]) <= 0)
                        {
                            throw new Exception("Can not setup to overdrive");
                        }
                    }
                    Thread.Sleep(100);

                    m_overdrive = value;
                }
                catch (Exception) { }
                Thread.Sleep(1000);
            }
            get
            {
                return m_overdrive;
            }

        }
        /// <summary>
        /// Builds a fixed identity (zero versions and serial, 240-byte buffers, Guardus probe
        /// protocol) and 1000 ms timeouts. No hardware is touched until Open.
        /// </summary>
        public CDownloadDS9490R()
        {
            m_interfaceId = new _InterfaceId();
            m_interfaceId.AppFwVersion = new _Version(0x00, 0x00, 0x00, 0x00);
            m_interfaceId.HardwareId = _InterfaceCode.DS9490R;
            m_interfaceId.InterfaceName = "DS9490R";
            m_interfaceId.MaxBufferSize = 240;
            m_interfaceId.MonFwVersion = new _Version(0x00, 0x00, 0x00, 0x00);
            m_interfaceId.ProbeProtocol = _InterfaceId.TProbeProtocol.Guardus;
            m_interfaceId.SerialNumber = 0x00000000;

            m_config = new CDownloadDS9490RConfig();
            m_config.ReadTimeout = 1000;
            m_config.WriteTimeout = 1000;

            m_guardusAppProtocol = new CGuardusGProtocol(this);
            m_processCommunication = new CProcessComunication(this);
        }

        public CProcessComunication ProcessCommunication { get { return m_processCommunication; } }
        

        /// <summary>
        /// Forwards to the process-communication object, so a handler set here reaches the object
        /// that Open starts.
        /// </summary>
        public EventHandler OnNotify
        {
            get { return m_processCommunication.OnNotify; }
            set { m_processCommunication.OnNotify = value;  }
        }
        public bool IrSupport { get { return false; } }
        public IGuardusAppProtocol GetGuardusAppProtocol()
        {
            return m_guardusAppProtocol;
        }
        public bool SetTo1Wire()
        {
            return true;
        }
        public bool SetToIr()
        {
            return false;
        }
        /// <summary>
        /// Ignores both arguments; it only waits three seconds and reports success.
        /// </summary>
        public bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout)
        {
            Thread.Sleep(3000);
            return true;
        }

        /// <summary>
        /// Hands out the identity built in the constructor. _InterfaceId is a value type (it is
        /// used as a nullable in CRemoteiClient), so the caller gets a copy.
        /// </summary>
        public bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout)
        {
            interfaceId = m_interfaceId;
            return true;
        }
        /// <summary>
        /// Resets the bus at standard speed, touches 0xf0, switches to overdrive and gives TPQuery
        /// 100 ms. Any exception, including one from the protocol, yields false.
        /// </summary>
        private bool Handshake()
        {
            bool ack=false;
            try
            {
                this.OverDrive = false;
                DS9490R.TMTouchByte(m_session_handle, 0xf0);
                this.OverDrive = true;
                
                ack = this.GetGuardusAppProtocol().TPQuery(100);
                 
            }
            catch (Exception) { }
            return ack;
        }
        /// <summary>
        /// Only Application1Wire is handled; every other mode returns false, and timeout is not
        /// used.
        /// </summary>
        public bool TPHandshake(_HandshakeMode mode, int timeout)
        {
            bool ack;
            if (mode == _HandshakeMode.Application1Wire)
            {
                ack = Handshake();
            }
            else
            {
                ack = false;
            }
            return ack;
        }
        /// <summary>
        /// Looks only at the first device the native search reports. If TMFirst does not return 1,
        /// identifier is left unchanged and the result is false.
        /// </summary>
        public bool TBFirst(ref _IdentifierCode identifier, int timeout)
        {
            bool ack = false;
            try
            {
                if (DS9490R.TMFirst(m_session_handle, ref state_buffer[0]) == 1)
                {
                    short[] buffer = new short[9];
                    if (DS9490R.TMRom(m_session_handle, ref state_buffer[0], ref buffer[0]) != 1)
                    {
                        throw new Exception("Can not read rom code.");
                    }
                    byte[] code = new byte[8];
                    for (int i = 0; i < 8; i++)
                    {
                        // The cast keeps the low 8 bits of each returned short, for example 0x0028
                        // becomes 0x28. Only the first 8 of the 9 entries are used.
                        code[i] = (byte)buffer[i];
                    }
                    identifier = code;
                    // The non-short-circuit & always evaluates IsValid. A valid code of type 0x81
                    // still gives false.
                    ack = !(identifier.Type == 0x81) & identifier.IsValid();
                }
            }
            catch (Exception) { }
            return ack;
        }
        #region Implementacao CBaseCommunication
        /// <summary>
        /// No-op; this class changes bus speed only through OverDrive.
        /// </summary>
        public override void SetSpeed(int value)
        {
        }
        /// <summary>
        /// Accepts and ignores the passed config. GetConfig keeps returning the internal one, whose
        /// timeouts only SetTimeout changes.
        /// </summary>
        public override bool SetConfig(CConfigCommunication Config)
        {
            return true;
        }
        public override CConfigCommunication GetConfig()
        {
            return m_config;
        }
        public override bool Open()
        {
            bool ack = false;
            // Starting values, replaced by TMReadDefaultPort when it succeeds.
            Int16 Port_Num = 1;
            Int16 Port_Type = 5;
            try
            {
                if (DS9490R.TMReadDefaultPort(ref Port_Num, ref Port_Type) != 1)
                    throw new Exception("ERROR, Could not read the default port_num and port_type from registry!\n");

                // 50-character buffer filled by the native version call and then reused by
                // TMGetTypeVersion.
                string Version = (new string('\0', 50));
                if (DS9490R.Get_Version(ref Version)!=1)
                    throw new Exception("Error, Can not get version");
                
                if (DS9490R.TMGetTypeVersion(Port_Type, ref Version) != 1)
                    throw new Exception("No Hardware Driver for this type found!");

                byte flag = 0;


                // A result of 0 means the network is busy and a negative one means no driver. Both
                // throw, are caught, and make Open return false.
                m_session_handle = DS9490R.TMExtendedStartSession(Port_Num, Port_Type, flag);
                if (m_session_handle == 0)
                    throw new Exception("\nWaiting to get access to the 1-Wire network\n");

                if (m_session_handle < 0)
                    throw new Exception("No Hardware Driver for this type found!");

                if (MelriVan.Dallas.DS9490R.TMSetup(m_session_handle) != 1)
                    throw new Exception("Can not setup interface");

                // Started only after the session is set up, which is why Close stops it before
                // ending the session.
                if (!m_processCommunication.Start())
                    throw new Exception("Erro abrindo"+GetCommPort());
                ack = true;
            }
            catch (Exception) { }

            return ack;
        }

        public override bool IsOpen()
        {

            return (m_session_handle != 0);
        }

        /// <summary>
        /// If Stop fails, the catch returns false before TMEndSession, so the session and handle
        /// stay as they were.
        /// </summary>
        public override bool Close()
        {
            try
            {
                if(!m_processCommunication.Stop())
                    throw new Exception("Erro abrindo" + GetCommPort());
                DS9490R.TMEndSession(m_session_handle);
                m_session_handle = 0;
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Each frame is seven 0xFF bytes and a 0x00, followed by the payload. Success requires the
        /// native call to report all dataLen + 8 bytes streamed. For example, 10 data bytes give an
        /// 18-byte stream. An exception gives false.
        /// </summary>
        public override bool Send(byte[] data, int offset, int dataLen)
        {
            bool ack = true;
            try
            {

                m_txBuffer[0] = 0xff;
                m_txBuffer[1] = 0xff;
                m_txBuffer[2] = 0xff;
                m_txBuffer[3] = 0xff;
                m_txBuffer[4] = 0xff;
                m_txBuffer[5] = 0xff;
                m_txBuffer[6] = 0xff;
                m_txBuffer[7] = 0x00;
                Array.Copy(data, offset, m_txBuffer, 8, dataLen);

                ack = (DS9490R.TMBlockStream(m_session_handle, ref m_txBuffer, (short)(dataLen + 8)) == dataLen + 8);
                // The pause runs whether or not the stream reported the full length.
                Thread.Sleep(_DELAY_);
            }
            catch (Exception) { ack = false; }
            return ack;
        }
        public override void Purge()
        {

        }
        /// <summary>
        /// Succeeds when the adapter hands back the same value that was touched. It also arms
        /// m_firstByte for the next ReceiveByte.
        /// </summary>
        public override bool Send(byte data)
        {
            m_firstByte = true;
            return (DS9490R.TMTouchByte(m_session_handle, data)==data);
        }
        /// <summary>
        /// Receive buffer using its length
        /// </summary>
        /// <param name="data">Byte[] buffer to receive</param>
        /// <param name="offset">Offset is the index of writing of buffer</param>
        /// <param name="dataLen">Length to receive</param>
        public override int Receive(byte[] data, int offset, int dataLen)
        {
            int ret=0;
            try
            {
                // Streams the preamble and dataLen 0xFF bytes, for example 13 bytes for dataLen 5.
                // Passes repeat until the full length comes back with 0x1A at index 8 or
                // ReadTimeout ends.
                short length = (short)(dataLen + 8);
                DateTime end = DateTime.Now.AddMilliseconds(m_config.ReadTimeout);
                while (DateTime.Now < end)
                {
                    // Each pass streams the same 8-byte preamble as Send, and the payload area is
                    // filled with 0xFF so the probe can drive the bits during the read.
                    m_rxBuffer[0] = 0xff;
                    m_rxBuffer[1] = 0xff;
                    m_rxBuffer[2] = 0xff;
                    m_rxBuffer[3] = 0xff;
                    m_rxBuffer[4] = 0xff;
                    m_rxBuffer[5] = 0xff;
                    m_rxBuffer[6] = 0xff;
                    m_rxBuffer[7] = 0x00;
                    for (int i = 8; i < length; i++)
                                m_rxBuffer[i] = 0xff;
                    
                   
                    short nRead = DS9490R.TMBlockStream(m_session_handle, ref m_rxBuffer, length);
                    
                    Thread.Sleep(_DELAY_);

                    if ((nRead == length) && (m_rxBuffer[8] == 0x1A))
                    {                        
                        // The 0x1A byte is part of the payload and is copied to data[offset].
                        ret = dataLen;
                        break;
                    }
                }
 
          

                // The copy also runs after a timeout, so data gets the last pass's bytes while the
                // method returns 0.
                Array.Copy(m_rxBuffer, 8, data, offset, dataLen);
            }
            catch (Exception) { }
            
            return ret;
        }
        /// <summary>
        /// The do-while touches 0xFF at least once, even with a zero timeout. On timeout it returns
        /// false and leaves Data unchanged.
        /// </summary>
        public override bool ReceiveByte(ref byte Data)
        {
            bool ack = false;
            DateTime end = DateTime.Now.AddMilliseconds(m_config.ReadTimeout);
            do
            {
                short ret= DS9490R.TMTouchByte(m_session_handle, 0xff);

                // Without a pending Send(byte) the first value read is taken. After one, only 0x1A
                // is accepted.
                if (!m_firstByte || ret == 0x1A)
                {
                    m_firstByte = false;
                    Data = (byte)ret;
                    ack = true;

                    break;
                }
            }
            while (DateTime.Now < end);
            return ack;
        }
        /// <summary>
        /// Sets both timeouts, though this class reads only ReadTimeout (in Receive and
        /// ReceiveByte).
        /// </summary>
        public override bool SetTimeout(int timeout)
        {
            m_config.ReadTimeout = timeout;
            m_config.WriteTimeout = timeout;
            return true;
        }
        public override string GetCommPort()
        {
            return "USB";
        }
        
        /// <summary>
        /// Both directions report the 240 bytes set in the constructor.
        /// </summary>
        public override int GetMaxBufferSizeToSend()
        {
            return m_interfaceId.MaxBufferSize;
        }

        public override int GetMaxBufferSizeToReceive()
        {
            return m_interfaceId.MaxBufferSize;
        }
        #endregion
    }
}
