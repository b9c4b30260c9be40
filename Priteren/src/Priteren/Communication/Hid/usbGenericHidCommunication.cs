using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace Priteren.Communication.Hid
{
    /// <summary>
    /// Generic USB HID link to the first device with one vendor/product pair, through HidSharp.
    /// Data goes out and comes in as whole reports of TX_BUFFER_SIZE / RX_BUFFER_SIZE bytes (the
    /// report id byte in front is added and dropped here).
    /// </summary>
    public class usbGenericHidCommunication
    {
        public const int WM_DEVICECHANGE = 0x219;

        public delegate void usbEventsHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised when the device gets attached (findTargetDevice) or detached.
        /// </summary>
        public event usbEventsHandler usbEvent;

        /// <summary>
        /// Seam for the simulated reader of stubs/: when the environment variable GUARDUS_SIMULATOR
        /// is set, no real device is looked up; this gives the stream of the device with the
        /// vendor/product pair (null: none). The stream works as HidSharp's HidStream does: one
        /// report a Read or Write, report id byte first, then RX_BUFFER_SIZE / TX_BUFFER_SIZE
        /// bytes; Read throws TimeoutException after ReadTimeout. By default the simulated cable
        /// of stubs/simulator.
        /// </summary>
        public static Func<ushort, ushort, Stream> SimulatedDevice = Priteren.Simulator.CSimReader.Open;

        private static int s_handles;
        private readonly ushort m_vid;
        private readonly ushort m_pid;
        private HidDevice m_device;
        private Stream m_stream;
        private IntPtr m_handle = IntPtr.Zero;
        private int m_readTimeout = 1000;
        private int m_writeTimeout = 1000;

        public int TX_BUFFER_SIZE { get; private set; } = 64;
        public int RX_BUFFER_SIZE { get; private set; } = 64;

        public usbGenericHidCommunication(ushort vid, ushort pid)
        {
            m_vid = vid;
            m_pid = pid;
        }

        private static bool Simulated
        {
            get { return Environment.GetEnvironmentVariable("GUARDUS_SIMULATOR") != null; }
        }

        public bool isDeviceAttached
        {
            get { return m_stream != null; }
        }

        /// <summary>
        /// Number of the open device, unique in the process; zero while none is open.
        /// </summary>
        public IntPtr Handle
        {
            get { return m_handle; }
        }

        public virtual int ReadTimeout
        {
            get { return m_readTimeout; }
            set
            {
                m_readTimeout = value;
                if (m_stream != null)
                    m_stream.ReadTimeout = value;
            }
        }

        public virtual int WriteTimeout
        {
            get { return m_writeTimeout; }
            set
            {
                m_writeTimeout = value;
                if (m_stream != null)
                    m_stream.WriteTimeout = value;
            }
        }

        /// <summary>
        /// True when a device with the vendor/product pair is present.
        /// </summary>
        public bool findHidDevicesEx()
        {
            if (Simulated)
                return SimulatedDevice != null;
            try
            {
                m_device = DeviceList.Local.GetHidDevices(m_vid, m_pid, null, null).FirstOrDefault();
            }
            catch (Exception)
            {
                m_device = null;
            }
            return m_device != null;
        }

        /// <summary>
        /// Opens the device found by findHidDevicesEx; true when it is attached.
        /// </summary>
        public bool findTargetDevice()
        {
            if (m_stream != null)
                return true;
            try
            {
                if (Simulated)
                {
                    m_stream = SimulatedDevice(m_vid, m_pid);
                }
                else
                {
                    HidStream stream;
                    if (m_device.TryOpen(out stream))
                    {
                        RX_BUFFER_SIZE = m_device.GetMaxInputReportLength() - 1;
                        TX_BUFFER_SIZE = m_device.GetMaxOutputReportLength() - 1;
                        m_stream = stream;
                    }
                }
            }
            catch (Exception)
            {
                m_stream = null;
            }
            if (m_stream == null)
                return false;
            m_stream.ReadTimeout = m_readTimeout;
            m_stream.WriteTimeout = m_writeTimeout;
            m_handle = new IntPtr(Interlocked.Increment(ref s_handles));
            if (usbEvent != null)
                usbEvent(this, EventArgs.Empty);
            return true;
        }

        public void detachUsbDevice()
        {
            Stream stream = m_stream;
            if (stream == null)
                return;
            m_stream = null;
            m_handle = IntPtr.Zero;
            try
            {
                stream.Close();
            }
            catch (Exception)
            {
            }
            if (usbEvent != null)
                usbEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends len bytes in as many reports as needed, the last one padded with zeros. A device
        /// that fails with an I/O error counts as detached.
        /// </summary>
        public bool writeToDevice(byte[] data, int offset, int len)
        {
            try
            {
                byte[] report = new byte[TX_BUFFER_SIZE + 1];
                for (int sent = 0; sent < len; sent += TX_BUFFER_SIZE)
                {
                    Array.Clear(report, 0, report.Length);
                    Array.Copy(data, offset + sent, report, 1, Math.Min(TX_BUFFER_SIZE, len - sent));
                    m_stream.Write(report, 0, report.Length);
                }
                return m_stream != null;
            }
            catch (IOException)
            {
                detachUsbDevice();
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads reports until len bytes have come or a report does not come within ReadTimeout;
        /// the rest of the last report is dropped. Returns the count copied into data at offset.
        /// A device that fails with an I/O error counts as detached.
        /// </summary>
        public int readFromDevice(ref byte[] data, int offset, int len)
        {
            int count = 0;
            try
            {
                byte[] report = new byte[RX_BUFFER_SIZE + 1];
                while (count < len)
                {
                    int n = Math.Min(m_stream.Read(report, 0, report.Length) - 1, len - count);
                    if (n <= 0)
                        break;
                    Array.Copy(report, 1, data, offset + count, n);
                    count += n;
                }
            }
            catch (IOException)
            {
                detachUsbDevice();
            }
            catch (Exception)
            {
            }
            return count;
        }
    }
}
