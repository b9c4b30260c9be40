/*
 * Holds the serial settings that CRS232Communication copies onto its port: name, speed, framing,
 * handshake lines, and send and receive modes. ReadTimeout and WriteTimeout are inherited from the
 * base configuration class.
 */
using System;
using System.IO.Ports;

namespace Priteren.Communication.RS232
{
    public class CRS232Configuration : CConfigCommunication
    {
        private String m_PortName;
        private int m_BaudRate;
        private Parity m_Parity;
        private int m_DataBits;
        private StopBits m_StopBits;
        private bool m_DtrEnable;
        private bool m_RtsEnable;
        private TransmitionMode m_SendMode;
        private TransmitionMode m_RecvMode;

        public String PortName
        {
            get { return m_PortName; }
            set { m_PortName = value; }
        }

        public int BaudRate
        {
            get { return m_BaudRate; }
            set { m_BaudRate = value; }
        }

        public Parity Parity
        {
            get { return m_Parity; }
            set { m_Parity = value; }
        }

        public int DataBits
        {
            get { return m_DataBits; }
            set { m_DataBits = value; }
        }

        public StopBits StopBits
        {
            get { return m_StopBits; }
            set { m_StopBits = value; }
        }

        public bool DtrEnable
        {
            get { return m_DtrEnable; }
            set { m_DtrEnable = value; }
        }

        public bool RtsEnable
        {
            get { return m_RtsEnable; }
            set { m_RtsEnable = value; }
        } 
        
        public TransmitionMode SendMode
        {
            get { return m_SendMode; }
            set { m_SendMode = value; }
        }

        public TransmitionMode RecvMode
        {
            get { return m_RecvMode; }
            set { m_RecvMode = value; }
        }

        /// <summary>
        /// Defaults are COM1 at 9600 baud, no parity, 8 data bits, two stop bits, 100 ms timeouts,
        /// DTR off, RTS on, and byte-at-a-time sending and receiving. RecvMode is set through its
        /// field, which has the same effect as setting the property.
        /// </summary>
        public CRS232Configuration()
        {
            this.PortName = "COM1";
            this.BaudRate = 9600;
            this.Parity = Parity.None;
            this.DataBits = 8;
            this.StopBits = StopBits.Two;
            this.ReadTimeout = 100;
            this.WriteTimeout = 100;
            this.DtrEnable = false;
            this.RtsEnable = true;
            this.SendMode = TransmitionMode.Byte;
            this.m_RecvMode = TransmitionMode.Byte;
        }

        ~CRS232Configuration()
        {
        }
    }
}
