/*
 * Wraps one connected TCP socket to a remote download interface and implements IDownloadi by
 * choosing, lazily, one of several Guardus application protocols. ChooseProtocol first identifies
 * the interface through CDownloadiV2Protocol and then probes protocols in an order set by that
 * identity. When no protocol answers, it sends an error reset frame, which also closes the socket.
 * Send passes data straight through for the Gx protocol or for payloads starting with 0xC0, and
 * otherwise wraps it in a 0x5A 0x02 frame with the expected reply length, a timeout and a
 * complemented CRC8. The protocol objects receive this class's handshake so they can trigger it
 * again.
 */
using System;
using System.Threading;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Communication.RS232;
using System.IO.Ports;
using Priteren.Common.Structs;
using Priteren.Communication.USB;
using Priteren.Communication.TCPIP;
using System.Net.Sockets;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Common.Constants;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Communication;
using Priteren.Protocol.Hardware.Downloadi;
using Priteren.Protocol.Hardware.GuardusMobile;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Common;
namespace Priteren.Downloadi
{
    public class CRemoteiClient : CTCPClient, IDownloadi
    {
        /// <summary>
        /// Size of m_tcpBuffer; the largest wrapped frame is dataLen + 7 bytes.
        /// </summary>
        protected const int _BUFFER_LEN = 512;
        protected const int _MAX_DATA_LEN_TO_SEND = 32;
        /// <summary>
        /// Receive limit reported for Guardus-derived protocols and used in the fallback
        /// identities; other protocols get 128.
        /// </summary>
        protected const int _MAX_DATA_LEN_TO_RECV = 240;
        protected CGuardusTProtocol m_guardusT;
        protected CGuardusGProtocol m_guardusG;
        protected CGxFwAppProtocol m_guardusGx;
        protected CGuardusMobile m_guardusMobile;
        protected CCollectorGPRSProtocol m_guardusGPRS;
        protected IGuardusAppProtocol m_guardusAppProtocol;
        /// <summary>
        /// Scratch buffer shared by ResetInterface and the framed Send path.
        /// </summary>
        private byte[] m_tcpBuffer;
        protected CProcessComunication m_processCommunication;
        private CDownloadiV2Protocol m_downloadiProtocol;
        /// <summary>
        /// Cached interface identity. It is null until the V2 query succeeds or ChooseProtocol
        /// stores the identity it obtained.
        /// </summary>
        private _InterfaceId? m_interfaceId;
        public bool IrSupport { get { return false; } }
        public CProcessComunication ProcessCommunication { get { return m_processCommunication; } }

        EventHandler IDownloadi.OnNotify
        {
            get { return m_processCommunication.OnNotify; }
            set { m_processCommunication.OnNotify = value; }
        }

        public CRemoteiClient(ref Socket socket)
            : base(socket)
        {
            m_guardusT = new CGuardusTProtocol(this);
            m_guardusG = new CGuardusGProtocol(this);
            m_guardusGx = new CGxFwAppProtocol(this);
            m_guardusGPRS = new CCollectorGPRSProtocol(this);
            m_guardusMobile = new CGuardusMobile(this);
            // Four of the protocol objects get this class's handshake method; m_guardusMobile is
            // not given one.
            m_guardusT.TPHandshake = this.TPHandshake;
            m_guardusG.TPHandshake = this.TPHandshake;
            m_guardusGx.TPHandshake = this.TPHandshake;
            m_guardusGPRS.TPHandshake = this.TPHandshake;
            m_tcpBuffer = new byte[_BUFFER_LEN];
            m_processCommunication = new CProcessComunication(this);
            m_downloadiProtocol = new CDownloadiV2Protocol(this);
        }

        ~CRemoteiClient()
        {
        }
        /// <summary>
        /// Runs protocol selection on first use with a 5000 ms timeout. It can still return null,
        /// in which case the socket has been closed by the reset.
        /// </summary>
        public IGuardusAppProtocol GetGuardusAppProtocol()
        {
            if (m_guardusAppProtocol == null)
                ChooseProtocol(5000);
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
        /// Sends a three-byte frame, 0x5A with 0x03 for OK or 0x04 for any other code, followed by
        /// a check byte. It waits 500 ms and then always closes the connection. The result reflects
        /// only the send.
        /// </summary>
        public bool ResetInterface(CHardwareProtocol._ErrorCode errorCode,int timeout)
        {
            bool ack;
            try
            {
                SetTimeout(timeout);
                if(errorCode==CHardwareProtocol._ErrorCode.OK)
                {
                    m_tcpBuffer[0] = 0x5A;
                    m_tcpBuffer[1] = 0x03;
                }
                else
                {
                    m_tcpBuffer[0] = 0x5A;
                    m_tcpBuffer[1] = 0x04;
                }
                // CRC8 seeded with 0 over bytes 0 and 1, stored bitwise-complemented in byte 2.
                m_tcpBuffer[2] = (byte)~Common.CRC.CCRC8.Calc(0x00, m_tcpBuffer, 2);
                
                ack = base.Send(m_tcpBuffer,0,3);
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception) { ack = false; }
            Close();
            return ack;
        }
        /// <summary>
        /// A cached identity is returned without any traffic. Otherwise the V2 query is tried, and
        /// two of its error codes are mapped to fixed fallback identities.
        /// </summary>
        public bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout)
        {
            bool ack=false;
            
            try
            {
                if (!m_interfaceId.HasValue)
                {
                    if (m_downloadiProtocol.GetInterfaceId(ref interfaceId, timeout))
                    {
                        m_interfaceId = interfaceId;
                        // After the first successful query the protocol's local timeout is set to
                        // 3000 ms.
                        m_downloadiProtocol.SetLocalTimeout(3000);
                        ack = true;
                    }
                    else if (m_downloadiProtocol.LastError == CHardwareProtocol._ErrorCode.UnknownCommand)
                    {
                        interfaceId.Empty();
                        interfaceId.HardwareId = _InterfaceCode.TCPIP;
                        interfaceId.InterfaceName = "TCP / IP";
                        interfaceId.MaxBufferSize = _MAX_DATA_LEN_TO_RECV;
                        interfaceId.AppFwVersion = GetFwVersion();
                        interfaceId.SerialNumber = GetSerialNumber();
                        ack = true;
                    }
                    else if (m_downloadiProtocol.LastError == CHardwareProtocol._ErrorCode.ReceivingData)
                    {
                        interfaceId.Empty();
                        interfaceId.HardwareId = _InterfaceCode.TCPIP_ISP;
                        interfaceId.InterfaceName = "Remote-i Net / ISP";
                        interfaceId.MaxBufferSize = _MAX_DATA_LEN_TO_RECV;
                        interfaceId.AppFwVersion = GetFwVersion();
                        interfaceId.SerialNumber = GetSerialNumber();
                        ack = true;
                    }
                }
                else
                {
                    interfaceId = m_interfaceId.Value;
                    ack = true;
                
                }
            }
            catch (Exception) { ack=false; }
            return ack;
        }
        /// <summary>
        /// Succeeds only on an open socket with a protocol that was chosen or that still answers
        /// TPQuery. It records mode and timeout for the parameterless overload; mode is otherwise
        /// unused.
        /// </summary>
        public bool TPHandshake(_HandshakeMode mode, int timeout)
        {
            bool ack;
            if (IsOpen() && ChooseProtocol(timeout))
            {
                m_lastHandshakeTimeout = timeout;
                m_lastHandshakeMode = mode;
                ack = true;
            }
            else
            {
                ack = false;
            }
            return ack;
        }
        /// <summary>
        /// Defaults used if the parameterless overload runs before any handshake with arguments.
        /// </summary>
        private _HandshakeMode m_lastHandshakeMode = _HandshakeMode.Application1Wire;
        private int m_lastHandshakeTimeout = 1000;
        public bool TPHandshake()
        {
            return TPHandshake(m_lastHandshakeMode,m_lastHandshakeTimeout);
        }

        /// <summary>
        /// Not supported over this link; always false.
        /// </summary>
        public bool TBFirst(ref _IdentifierCode identifier, int timeout)
        {
            return false;
        }
        /// <summary>
        /// Tries the T protocol first and keeps it only for serial type 0x81. Next comes G, unless
        /// the device is a GuardusG3 with hardware version 3 or higher. For example, a G3 at
        /// version 2 selects G, while one at version 3 gets null and is left for the Gx probe.
        /// </summary>
        private IGuardusAppProtocol TryGuardusProtocol(int timeout)
        {
            _IdentifierCode serialNumber=new _IdentifierCode();
            IGuardusAppProtocol protocol;
            _GuardusId id = new _GuardusId();
            if (m_guardusT.TPReadSerialNumber(ref serialNumber,timeout) && (serialNumber.Type == 0x81))
            {
                protocol = m_guardusT;
            }
            else if ((m_guardusG.TPReadGuardusId(ref id,timeout)) && ((id.Model!=_GuardusType.GuardusG3)||(id.HardwareVersion<3)))
            {
                protocol = m_guardusG;
            }
            else
            {
                protocol = null; 
            }
            return protocol;
        }
        /// <summary>
        /// Caps the id read at 5000 ms and maps the model to the GPRS, mobile or plain Gx protocol.
        /// If the read fails, G is tried with TPQuery, but only when a cached interface id exists
        /// with a HardwareId numerically below GX_FW_MON_1WIRE.
        /// </summary>
        private IGuardusAppProtocol TryGuardusGxProtocol(int timeout)
        {
            IGuardusAppProtocol protocol = null;
            _GuardusId id = new _GuardusId();
            if (m_guardusGx.TPReadGuardusId(ref id,Math.Min(5000,timeout)))
            {
                if (id.Model == _GuardusType.CollectorGPRS)
                {
                    protocol = m_guardusGPRS;
                }
                else if (id.Model == _GuardusType.Celular)
                {
                    protocol = m_guardusMobile;
                }
                else
                {
                    protocol = m_guardusGx;
                }
            }
            else
            {
                if (m_interfaceId != null && (ushort)m_interfaceId.Value.HardwareId < (ushort)_InterfaceCode.GX_FW_MON_1WIRE)
                {
                    if (m_guardusG.TPQuery(timeout))
                        protocol = m_guardusG;
                }
            }
            return protocol;
        }

        /// <summary>
        /// Tries the T/G probes first and Gx only when they find nothing.
        /// </summary>
        private IGuardusAppProtocol TryAllProtocols(int timeout)
        {
            IGuardusAppProtocol protocol = null;
            protocol =TryGuardusProtocol(timeout);
            if (protocol == null)
            {
                protocol = TryGuardusGxProtocol(timeout);
            
            }
            return protocol;
        }

        /// <summary>
        /// On the first call it identifies the interface and probes protocols; after that it only
        /// re-queries the chosen protocol. Any failure, including a lost query, triggers the error
        /// reset, which closes the socket.
        /// </summary>
        public bool ChooseProtocol(int timeout)
        {
            bool ack=false;
            if (m_guardusAppProtocol == null)
            {
                _InterfaceId id = new _InterfaceId();
                try
                {
                    // If identification fails, only the T/G probe is attempted.
                    if (!GetInterfaceId(ref id, Math.Min(5000, timeout)))
                    {
                        m_guardusAppProtocol = TryGuardusProtocol(timeout);
                    }
                    else
                    {
                        m_interfaceId = id;

                        // For REMOTEI_ISP the probe protocol in the identity decides which probe
                        // runs; None or an unknown value selects nothing.
                        if (id.HardwareId == _InterfaceCode.REMOTEI_ISP)
                        {
                            switch (id.ProbeProtocol)
                            {
                                case _InterfaceId.TProbeProtocol.Guardus:
                                    m_guardusAppProtocol = TryGuardusProtocol(timeout);
                                    break;
                                case _InterfaceId.TProbeProtocol.GuardusGx:
                                    m_guardusAppProtocol = TryGuardusGxProtocol(timeout);
                                    break;
                                case _InterfaceId.TProbeProtocol.None:
                                    m_guardusAppProtocol = null;
                                    break;
                                default:
                                    m_guardusAppProtocol = null; 
                                    break;
                            }
                        }
                        // Also reached after a REMOTEI_ISP probe fails. Since that code is not
                        // TCPIP, it falls through to trying every protocol.
                        if (m_guardusAppProtocol == null)
                        {
                            if (id.HardwareId == _InterfaceCode.TCPIP)
                            {
                                m_guardusAppProtocol = TryGuardusGxProtocol(timeout);
                            }
                            else
                            {
                                m_guardusAppProtocol = TryAllProtocols(timeout);
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception during probing counts as no protocol found.
                    m_guardusAppProtocol = null;
                }
                ack = m_guardusAppProtocol != null;
            }
            else
            {
                ack = m_guardusAppProtocol.TPQuery(timeout);
            }
            if (!ack)
            {
                this.ResetInterface(CHardwareProtocol._ErrorCode.UnknownError, timeout);
            }
            return ack;
        }


        public override int GetMaxBufferSizeToSend()
        {
            return _MAX_DATA_LEN_TO_SEND;
        }

        public override int GetMaxBufferSizeToReceive()
        {
           // IsSubclassOf is false for CGuadusProtocol itself, so only derived types, or no
           // protocol yet, get 240; everything else gets 128.
           return ((m_guardusAppProtocol==null)||(m_guardusAppProtocol.GetType().IsSubclassOf(typeof(CGuadusProtocol))))?_MAX_DATA_LEN_TO_RECV:128;
        }
        
        /// <summary>
        /// Fixed zero, used in the fallback identities.
        /// </summary>
        public uint GetSerialNumber()
        {
            return 0x00000000;
        }

        public ushort GetFwVersion()
        {
            return 0x0000;
        }
        
        /// <summary>
        /// Raw send that skips the framing that Send applies.
        /// </summary>
        public bool SendTransparent(byte[] databuffer, int offset, int dataLen)
        {
            return base.Send(databuffer,offset,dataLen);
        }

        public override bool Send(byte[] databuffer, int offset, int dataLen)
        {
            bool ack = false;
            try
            {
                // The Gx protocol, and any payload starting with 0xC0, go out unframed.
                if (((object)m_guardusAppProtocol == (object)m_guardusGx)||
                    (databuffer[offset]==0xC0))
               
                {
                    ack = base.Send(databuffer,offset, dataLen);
                }
                else
                {
                    // The timeout is a third of ReadTimeout, clamped to 50..2000 ms. For example,
                    // the 10000 ms set by CRemoteiServer gives 3333 and then 2000, while 90 gives
                    // 30 and then 50.
                    ushort timeout = (ushort)Math.Max(50, Math.Min(2000, m_configuration.ReadTimeout / 3));
                    m_tcpBuffer[0] = 0x5A;
                    m_tcpBuffer[1] = 0x02;
                    // The expected reply length is truncated to one byte.
                    m_tcpBuffer[2] = (byte)m_bytesToReceive;
                    // The timeout occupies bytes 3 and 4, least significant byte first.
                    CUtil.EncodeWordLSB(m_tcpBuffer, (ushort)timeout, 3);
                    m_tcpBuffer[5] = (byte)dataLen;
                    Array.Copy(databuffer, offset, m_tcpBuffer, 6, dataLen);
                    // The check byte covers the header and the payload. For example, dataLen 4
                    // checksums bytes 0..9, stores the CRC at index 10 and sends 11 bytes.
                    m_tcpBuffer[dataLen + 6] = (byte)~Priteren.Common.CRC.CCRC8.Calc(0x00,m_tcpBuffer,(uint)(dataLen + 6));
                    ack = base.Send(m_tcpBuffer, 0, dataLen + 7);
                }
            }
            catch (Exception) { ack = false; }
            if (!ack)
            {
                // Failed sends pause 500 ms before returning.
                Thread.Sleep(500);
            }
            return ack;
        }
    }
}
