/*
 * Serial cable interface on a CP210x USB bridge that switches between an IR mode and 1-Wire mode.
 * The constructors find the port and decide IR support from the bridge serial number. Open
 * switches to IR and sends two test bytes to learn whether the link echoes, and SetToIr reapplies
 * that echo setting. TPHandshake engages the Gx protocol over IR and picks the application
 * protocol by device model; other modes return to 1-Wire and defer to the base class.
 */
using System;
using System.Threading;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Communication.RS232;
using System.IO.Ports;
using Priteren.Common.Structs;
using Priteren.Communication.USB;
using Priteren.Communication;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Common.Constants;

namespace Priteren.Downloadi
{
    public class CUSBCable : CDownloadiSerial
    {
        /// <summary>
        /// Bridges with a serial number of at least 2 are treated as IR-capable.
        /// </summary>
        public static readonly ulong _MIN_IR_SERIAL_NUMBER=2;

        protected const int _MAX_DATA_LEN_TO_SEND = 32;
        private CGxFwMonProtocol m_gxFwMonProtocol;
        private CCollectorGPRSProtocol m_collectorGprs;
        /// <summary>
        /// Whether the IR link echoed the test bytes. Open measures it, and SetToIr copies it into
        /// Echo.
        /// </summary>
        private bool m_irEcho;
        private bool m_irSupport;
        public CGxFwMonProtocol GuardusGxMonProtocol
        {
            get { return m_gxFwMonProtocol; }
        }
        public bool HasEcho
        {
            get { return m_irEcho;}
        }

        public override bool IrSupport
        {
            get { return m_irSupport; }
        }
        /// <summary>
        /// With no bridge found, the port name becomes "NULL" and IR support false; the
        /// configuration is still applied.
        /// </summary>
        public CUSBCable()
            : base(null)
        {

            m_collectorGprs = new CCollectorGPRSProtocol(this);

            m_gxFwMonProtocol = new CGxFwMonProtocol(this);
            CP210xHandler cp210xHandler = new CP210xHandler();
            if (cp210xHandler.Open())
            {
                m_config.PortName = cp210xHandler.GetCommPort();
                AplyConfig();
                m_irSupport = cp210xHandler.GetSerialNumber() >= _MIN_IR_SERIAL_NUMBER;
                cp210xHandler.Close();
            }
            else
            {
                m_irSupport = false;
                m_config.PortName = "NULL";
                AplyConfig();
            }
            SetTo1Wire();
        }
        /// <summary>
        /// Uses the given port and queries the bridge only for IR support.
        /// </summary>
        public CUSBCable(string portName):base(portName)
        {

            m_collectorGprs = new CCollectorGPRSProtocol(this);
            m_gxFwMonProtocol = new CGxFwMonProtocol(this);
            CP210xHandler cp210xHandler = new CP210xHandler();
            if (cp210xHandler.Open())
            {
                m_irSupport = cp210xHandler.GetSerialNumber() >= _MIN_IR_SERIAL_NUMBER;
                cp210xHandler.Close();
            }
            else
            {
                m_irSupport = false;
            }
            AplyConfig();
            SetTo1Wire();
        }
        public override int GetMaxBufferSizeToSend()
        {
            return _MAX_DATA_LEN_TO_SEND;
        }
        /// <summary>
        /// After the base open it switches to IR and sends 0x55 0xAA with Echo off. m_irEcho is
        /// true only when both bytes come back unchanged. Failures of SetToIr or of that send throw
        /// rather than return false.
        /// </summary>
        public override bool Open()
        {
            bool ack = base.Open();
            if (!ack)
            {
                Thread.Sleep(100);
            }
            if (ack)
            {
                Thread.Sleep(50);
                if (!SetToIr())
                {
                    throw new Exception("Erro configurando IR");
                }
                byte[] txData = { 0x55, 0xAA };
                byte[] rxBuffer = new byte[2];


                Thread.Sleep(50);
                Purge();

                Thread.Sleep(50);
                Echo = false;
               
                if (!Send(txData, 0, txData.Length))
                {
                    throw new Exception("Erro testando echo via IR");
                }
                Thread.Sleep(50);
                if (Receive(rxBuffer, 0, rxBuffer.Length) == rxBuffer.Length)
                    
                    m_irEcho = (txData[0] == rxBuffer[0]) && (txData[1] == rxBuffer[1]);
                else
                    m_irEcho = false;

            }
            return ack;
        }
        /// <summary>
        /// Applies 9600 baud, 8 data bits and 2 stop bits with DTR on and RTS off, and sends 0x10
        /// 0x10. It then turns RTS on and reapplies at 115200. Only the second apply decides the
        /// result, and the reply to the two bytes is not read.
        /// </summary>
        public override bool SetToIr()
        {
            bool ack;
            try
            {
                m_config.SendMode = TransmitionMode.Buffer;
                m_config.RecvMode = TransmitionMode.Byte;
                m_config.BaudRate = 9600;
                m_config.Parity = Parity.None;
                m_config.DataBits = 8;
                m_config.StopBits = StopBits.Two;
                m_config.ReadTimeout = 100;
                m_config.WriteTimeout = 100;
                m_config.DtrEnable = true;
                m_config.RtsEnable = false;
                
                ack = AplyConfig();
                Purge();
                Thread.Sleep(50);
                Echo = false;

                byte[] rxData = new byte[] { 0x10, 0x10 };
                
                
                Send(rxData, 0, 2);
                m_config.RtsEnable = true;
                m_config.BaudRate = 115200;
                ack = AplyConfig();
                // Before Open has measured the echo, m_irEcho is false.
                Echo = m_irEcho;
                Thread.Sleep(50);
            }
            catch (Exception) { ack = false; }
            return ack;
        }

        /// <summary>
        /// Reports a fixed identity without contacting the device.
        /// </summary>
        public override bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout)
        {
            try
            {
                interfaceId.Empty();
                interfaceId.HardwareId = _InterfaceCode.USBCable;
                interfaceId.InterfaceName = "USB Cable";
                
                return true;
            }
            catch (Exception) { return false; }
        }

        public override bool TPHandshake(_HandshakeMode mode, int timeout)
        {

            bool ack = false;
            // Any previous protocol choice is dropped before the new attempt.
            m_guardusAppProtocol = null;
            if ((mode == _HandshakeMode.ApplicationIr) || (mode == _HandshakeMode.MonitorIr))
            {
                SetToIr();
                bool echo = Echo;
                // Up to 10 rounds, each a TPNop with echo off followed by TPEngage with a timeout
                // of at most 50 ms. The loop ends on the first successful engage.
                for (int i = 0; (i < 10) & !ack; i++)
                {
                    Echo = false;
                    m_guardusGx.TPNop(80, 140);
                    Echo = echo;
                    Thread.Sleep(10);
                    CGxProtocol._GxEngageMode engageMode = (mode == _HandshakeMode.MonitorIr) ? CGxProtocol._GxEngageMode.Monitor : CGxProtocol._GxEngageMode.Application;
                    if (m_guardusGx.TPEngage(engageMode, Math.Min(50,timeout)))
                    {
                        ack = true;
                    }
                }
                // In monitor mode ack reflects only the engage, and no application protocol is
                // chosen.
                if (mode == _HandshakeMode.MonitorIr)
                {
                    m_guardusAppProtocol = null;
        
                }
                else
                {
                    if (ack)
                    {
                        ack = ChooseGxProtocol(timeout);
                    }
                }
                if (!ack)
                    m_guardusAppProtocol = null;


            }
            else
            {
                // Non-IR modes switch back to 1-Wire before the base handshake.
                SetTo1Wire();
                ack = base.TPHandshake(mode,timeout);
            }

            return ack;

        }


        /// <summary>
        /// A CollectorGPRS model selects the GPRS protocol and every other model selects Gx. A
        /// failed id read clears the choice and returns false.
        /// </summary>
        private bool ChooseGxProtocol(int timeout)
        {
            bool ack=true;
            try
            {
                _GuardusId id=new _GuardusId();
                if (!m_guardusGx.TPReadGuardusId(ref id,timeout))
                {
                    throw new Exception("Erro identificando device.");
                }

                _GuardusType model =id.Model;

                if (model == _GuardusType.CollectorGPRS)
                {
                    m_guardusAppProtocol =m_collectorGprs;
                }
                else
                {
                    m_guardusAppProtocol = m_guardusGx;
                }
                        
                
                
            }
            catch (Exception)
            {
                m_guardusAppProtocol = null;
                ack = false;
            }
            return ack;
        }

        public override bool IsOpen()
        {
            bool ack;
            try
            {
                // Reading BytesToRead throws once the port is gone, and the catch then closes the
                // connection and reports false.
                m_serial0.BytesToRead.ToString();
                ack = base.IsOpen();

            }
            catch (Exception)
            {
                ack = false;
                Close();
            }
            return ack;
        }
    }
}
