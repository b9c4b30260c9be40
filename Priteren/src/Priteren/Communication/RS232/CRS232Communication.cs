/*
 * Serial-port implementation of the communication base class. It owns a SerialPort and a
 * CRS232Configuration and copies the settings onto the port in AplyConfig, which Open calls before
 * opening. Sending writes bytes one at a time or as a block. While Echo is on, it then reads back
 * and discards as many bytes as it wrote, so later receives do not return them. Receiving reads
 * single bytes with short port timeouts and retries until the configured read timeout has passed.
 */
using System;
using System.IO.Ports;

namespace Priteren.Communication.RS232
{
    public class CRS232Communication : CBaseCommunication
    {
        protected SerialPort m_serial0;

        protected CRS232Configuration m_config;
        private bool m_receiveEcho = true;
        /// <summary>
        /// Scratch space for discarding echoed bytes; ReceiveEcho reads at most 255 bytes at a time
        /// into it.
        /// </summary>
        private byte[] m_echoBuffer = new byte[255];

        public bool Echo
        {
            get { return m_receiveEcho; }
            set { m_receiveEcho = value; }
        }

        public SerialPort CommPort
        {
            get
            {
                return m_serial0;
            }
            set
            {
                m_serial0 = value;
            }
        }

        public int BytesToRead
        {
            get
            {
                return m_serial0.BytesToRead;
            }
        }

        public TransmitionMode SendMode
        {
            get { return m_config.SendMode; }
            set { m_config.SendMode = value; }
        }

        public TransmitionMode RecvMode
        {
            get { return m_config.RecvMode; }
            set { m_config.RecvMode = value; }
        }

        /// <summary>
        /// With a null name, the port keeps its default settings until Open applies the
        /// configuration.
        /// </summary>
        public CRS232Communication(string PortName)
        {
            m_serial0 = new SerialPort();
            m_config = new CRS232Configuration();

            if (PortName != null)
            {
                m_config.PortName = PortName;
                AplyConfig();
            }
        }

        ~CRS232Communication()
        {
        }

        /// <summary>
        /// SerialPort rejects a name change while open, so an open port is closed first. The port's
        /// ReadTimeout is always 100 ms; the configured ReadTimeout serves instead as the overall
        /// deadline in ReceiveByte. A denied access closes the port, and any failure returns false.
        /// </summary>
        protected bool AplyConfig()
        {
            bool rec;
            try
            {
                if (m_serial0.PortName != m_config.PortName)
                {
                    if (m_serial0.IsOpen)
                    {
                        m_serial0.Close();
                    }

                    m_serial0.PortName = m_config.PortName;
                }
                m_serial0.BaudRate = m_config.BaudRate;
                m_serial0.Parity = m_config.Parity;
                m_serial0.DataBits = m_config.DataBits;
                m_serial0.StopBits = m_config.StopBits;
                m_serial0.ReadTimeout = 100;
                m_serial0.WriteTimeout = m_config.WriteTimeout;
                m_serial0.RtsEnable = m_config.RtsEnable;
                m_serial0.DtrEnable = m_config.DtrEnable;
                rec = true;
            }
            catch (UnauthorizedAccessException)
            {
                rec = false;
                m_serial0.Close();
            }
            catch (Exception)
            {
                rec = false;
            }

            return rec;
        }

        /// <summary>
        /// Stores the rate in the configuration as well as on the port, so a later AplyConfig keeps
        /// it.
        /// </summary>
        public bool SetBuadRate(int BaudRate)
        {
            bool retorno = false;
            try
            {
                m_config.BaudRate = BaudRate;
                m_serial0.BaudRate = BaudRate;
                retorno = true;
            }
            catch (Exception)
            {
                retorno = false;
            }
            return retorno;
        }

        /// <summary>
        /// The cast runs before the assignment, so a configuration of another type leaves the
        /// current one in place and returns false.
        /// </summary>
        public override bool SetConfig(CConfigCommunication Config)
        {
            try
            {
                m_config = (CRS232Configuration)Config;
                return AplyConfig();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override CConfigCommunication GetConfig()
        {
            try
            {
                return m_config;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both values go into the configuration. WriteTimeout reaches the port, while ReadTimeout
        /// only changes ReceiveByte's deadline.
        /// </summary>
        public override bool SetTimeout(int timeout)
        {
            try
            {
                m_config.ReadTimeout = timeout;
                m_config.WriteTimeout = timeout;
                return AplyConfig();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An already open port returns true without the configuration being applied again.
        /// </summary>
        public override bool Open()
        {
            bool rec = false;
            try
            {
                if (!m_serial0.IsOpen)
                {
                    AplyConfig();
                    m_serial0.Open();
                    m_serial0.ReadTimeout = 100;
                    rec = IsOpen();
                }
                else
                {
                    rec = true;
                }
            }
            catch (Exception)
            {
                rec = false;
            }
            return rec;
        }

        public override bool IsOpen()
        {
            bool rec = false;
            try
            {
                rec = m_serial0.IsOpen;
            }
            catch (Exception)
            {
                rec = false;
            }

            return rec;
        }

        public override bool Close()
        {
            bool rec = false;
            try
            {
                m_serial0.Close();
                rec = true;
            }
            catch (Exception)
            {
                rec = false;
            }

            return rec;
        }

        public override bool Send(byte data)
        {
            try
            {
                m_serial0.Write(new byte[] {data}, 0, 1);
                if (Echo)
                {
                    ReceiveEcho(1);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both buffers are discarded first, so any unread incoming data is lost. In Byte mode each
        /// byte goes through Send(byte), and its echo is read before the next byte; otherwise the
        /// whole block is written and its echo read once. Returns true only when all DataLen bytes
        /// went out, which includes DataLen 0.
        /// </summary>
        public override bool Send(byte[] Data, int Offset, int DataLen)
        {
            int rec = 0;
            try
            {
                m_serial0.DiscardInBuffer();
                m_serial0.DiscardOutBuffer();

                if (m_config.SendMode == TransmitionMode.Byte)
                {
                    for (int i = 0; i < DataLen; i++)
                    {
                        if (!Send(Data[Offset + i]))
                        {
                            throw new Exception("Erro transmitindo dados.");
                        }
                    }

                    rec = DataLen;
                }
                else
                {
                    m_serial0.Write(Data, Offset, DataLen);                    
                    if (Echo)
                    {
                        ReceiveEcho(DataLen);
                    }
                }

                rec = DataLen;
            }
            catch (Exception)
            {
                rec = 0;
            }

            return rec == DataLen;
        }

        /// <summary>
        /// Stops at the first byte that does not arrive in time and returns how many bytes were
        /// stored: asking for 4 when 2 arrive returns 2.
        /// </summary>
        public override int Receive(byte[] Data, int Offset, int DataLen)
        {
            int rec = 0;

            for (; rec < DataLen; rec++)
            {
                if (!ReceiveByte(ref Data[Offset + rec]))
                {
                    break;
                }
            }

            return rec;
        }

        /// <summary>
        /// Each ReadByte waits up to the port's 100 ms and throws on timeout. The loop retries
        /// until the configured ReadTimeout, counted from the start, has passed: the default of 100
        /// usually ends after the first timeout, while 1000 allows about ten tries. A -1 result
        /// counts as a timeout, and any other exception returns false.
        /// </summary>
        public override bool ReceiveByte(ref byte data)
        {
            bool rec = false;

            try
            {
                int ret;
                DateTime time = DateTime.Now.AddMilliseconds(m_config.ReadTimeout);

                while (!rec)
                {
                    try
                    {
                        ret = m_serial0.ReadByte();
                        if (ret == -1)
                        {
                            throw new TimeoutException();
                        }
                        
                        data = (byte)ret;

                        rec = true;
                    }
                    catch (TimeoutException)
                    {
                        if (DateTime.Now > time)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ) 
            {
                rec = false;
            } 

            return rec;
        }

        /// <summary>
        /// Read returns at least one byte or throws, so the loop ends once dataLen bytes have been
        /// consumed. On a timeout both buffers are discarded instead. Other exceptions reach the
        /// calling Send, which then returns false.
        /// </summary>
        private void ReceiveEcho(int dataLen)
        {            
            try
            {
                while (dataLen > 0)
                {
                    dataLen -= CommPort.Read(m_echoBuffer, 0, Math.Min(m_echoBuffer.Length, dataLen));
                }
            }
            catch (TimeoutException)
            {
                Purge();
            }            
        }

        public override string GetCommPort()
        {
            return m_config.PortName;
        }

        public override void SetSpeed(int value)
        {
            SetBuadRate(value);
        }

        /// <summary>
        /// Errors such as a closed port are ignored.
        /// </summary>
        public override void Purge()
        {
            try
            {
                m_serial0.DiscardInBuffer();
                m_serial0.DiscardOutBuffer();
            }
            catch (Exception )
            {
            }
        }        
    }
}
