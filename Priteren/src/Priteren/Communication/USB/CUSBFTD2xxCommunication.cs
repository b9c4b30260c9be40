using System;

namespace Priteren.Communication.USB
{
    /// <summary>
    /// FTDI USB transport through the D2XX driver (FTD2XX.dll, CUSBAccess); the device is chosen by
    /// its number, Configuration.PortName. Without the driver or the device, Open returns false.
    /// </summary>
    public abstract class CUSBFTD2xxCommunication : CBaseCommunication
    {
        protected CUSBConfiguration m_config = new CUSBConfiguration();
        private int m_handle;
        private bool m_open;

        public CUSBConfiguration Configuration
        {
            get { return m_config; }
        }

        public CUSBFTD2xxCommunication(int port)
        {
            m_config.PortName = port;
        }

        private static bool Ok(_FT_STATUS status)
        {
            return status == _FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Hands the configured timeouts to the driver; true while the port is closed.
        /// </summary>
        private bool AplyConfig()
        {
            try
            {
                // While closed, the timeouts are only stored; Open calls this again, so they take
                // effect when the port opens.
                return !m_open || Ok((_FT_STATUS)CUSBAccess.FT_SetTimeouts(m_handle, (uint)m_config.ReadTimeout, (uint)m_config.WriteTimeout));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool SetConfig(CConfigCommunication config)
        {
            try
            {
                // A config of another type throws here before the assignment, so m_config stays as
                // it was and false is returned.
                m_config = (CUSBConfiguration)config;
                return AplyConfig();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override CConfigCommunication GetConfig()
        {
            return m_config;
        }

        public override bool SetTimeout(int timeout)
        {
            m_config.ReadTimeout = timeout;
            m_config.WriteTimeout = timeout;
            return AplyConfig();
        }

        public override unsafe bool Open()
        {
            try
            {
                // Opening an already open port keeps its handle and only purges and reapplies the
                // timeouts.
                if (!m_open)
                {
                    int handle;
                    if (!Ok((_FT_STATUS)CUSBAccess.FT_Open(m_config.PortName, &handle)))
                        return false;
                    m_handle = handle;
                    m_open = true;
                }
                // Drops whatever is left in the driver's receive and transmit buffers before use.
                Purge();
                return AplyConfig();
            }
            catch (Exception)
            {
                // No driver (DllNotFoundException) counts as no device.
                return false;
            }
        }

        public override bool IsOpen()
        {
            return m_open;
        }

        public override bool Close()
        {
            try
            {
                if (m_open)
                {
                    // Cleared before the driver call, so the object counts as closed even when
                    // FT_Close fails or throws.
                    m_open = false;
                    return Ok((_FT_STATUS)CUSBAccess.FT_Close(m_handle));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override unsafe bool Send(byte[] data, int offset, int dataLen)
        {
            try
            {
                uint written;
                // The caller keeps offset + dataLen within data; the pointer is not range-checked
                // here.
                fixed (byte* p = data)
                {
                    // A partial write counts as failure, even when the driver status is OK.
                    return Ok((_FT_STATUS)CUSBAccess.FT_Write(m_handle, p + offset, (uint)dataLen, &written)) && (written == dataLen);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool Send(byte data)
        {
            return Send(new byte[] { data }, 0, 1);
        }

        /// <summary>
        /// The driver waits until dataLen bytes have come or the read timeout passes; returns the
        /// count read.
        /// </summary>
        public override unsafe int Receive(byte[] data, int offset, int dataLen)
        {
            try
            {
                uint read;
                fixed (byte* p = data)
                {
                    // A driver error gives 0, the same as nothing received; a timeout can give
                    // fewer than dataLen.
                    return Ok((_FT_STATUS)CUSBAccess.FT_Read(m_handle, p + offset, (uint)dataLen, &read)) ? (int)read : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public override bool ReceiveByte(ref byte data)
        {
            byte[] buffer = new byte[1];
            // When no byte arrives within the read timeout, data is left unchanged.
            if (Receive(buffer, 0, 1) != 1)
                return false;
            data = buffer[0];
            return true;
        }

        public override void Purge()
        {
            try
            {
                // The driver status is not checked; errors here are ignored.
                CUSBAccess.FT_Purge(m_handle, (uint)(CUSBAccess.PurgFlags.FT_PURGE_RX | CUSBAccess.PurgFlags.FT_PURGE_TX));
            }
            catch (Exception)
            {
            }
        }

        public override string GetCommPort()
        {
            // Port number 0 gives "USB0".
            return "USB" + m_config.PortName;
        }
    }
}
