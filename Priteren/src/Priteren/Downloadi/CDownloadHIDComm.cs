/*
 * Talks to one USB HID device, by default the fixed vendor and product IDs, through the generic
 * HID base class. Base class USB events reach OnUsbEvent, which compares the current attach state
 * with the last one seen and raises attach or detach only on a change. Open locates the device and
 * allocates transfer buffers; Purge drains pending input.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Priteren.Downloadi {
	public class CDownloadHIDComm : Priteren.Communication.Hid.usbGenericHidCommunication {
		protected static readonly ushort PID = 0x0020;
		protected static readonly ushort VID = 0x0461;
		public event EventHandler OnDeviceAttached;
		public event EventHandler OnDeviceUnattached;
		public CDownloadHIDComm() : this(VID, PID) {}
		protected byte[] m_txBuffer = null;
		protected byte[] m_rxBuffer = null;
		protected Boolean m_wasDeviceAttached = false;
		private readonly Object m_attachLock = new Object();
		public CDownloadHIDComm(ushort vid, ushort pid) : base(vid, pid) {
			usbEvent += new usbEventsHandler(OnUsbEvent);
		}
		protected void OnWndProc(ref Message msg) {
			if (msg.Msg != WM_DEVICECHANGE) return;
      findTargetDevice();

		}

		protected void OnUsbEvent(Object o, EventArgs e)
		{
			// The lock makes the state check and update atomic, so two concurrent events cannot
			// both report the same change.
			lock (m_attachLock) {
				if (isDeviceAttached && !m_wasDeviceAttached) {
					m_wasDeviceAttached = true;
					if (OnDeviceAttached != null)
						OnDeviceAttached(this, null);
				}
				else if (!isDeviceAttached && m_wasDeviceAttached) {
					m_wasDeviceAttached = false;
					if (OnDeviceUnattached != null)
						OnDeviceUnattached(this, null);
				}
			}
		}
		public virtual void Purge() {
			if (isDeviceAttached) {
				var l_time = ReadTimeout;
				// A 1 ms timeout lets each read return quickly once input runs dry; the loop stops
				// when a read returns zero bytes.
				ReadTimeout = 1;
				while (readFromDevice(ref m_rxBuffer, 0, 1) > 0) {
					Thread.Sleep(50);
				}
				ReadTimeout = l_time;
			}
		}
		public virtual bool Open() {
			if (isDeviceAttached) {
				return true;
			}
      if (findHidDevicesEx()) {
        findTargetDevice();
      }
			m_txBuffer = new byte[TX_BUFFER_SIZE];
      m_rxBuffer = new byte[RX_BUFFER_SIZE];
			
      
      return isDeviceAttached;
		}
    public virtual bool IsOpen() {
      return isDeviceAttached;
    }
		public virtual Boolean Close() {
			detachUsbDevice();
			return true;
		}
	}
}
