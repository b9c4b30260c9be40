/*
 * Talks to a USB-to-serial bridge through P/Invoke calls into a native manufacturing library and
 * finds the COM port name Windows assigned to it. One device handle is held in m_handle: Open
 * stores it, the product string, serial number, VID and PID queries pass it to the native
 * functions, and Close releases it, so those queries belong between Open and Close, as
 * loadSettings does. GetCommPort builds registry key paths from the VID, PID and serial number and
 * reads the port name value, choosing the key layout by the Windows platform family. The public
 * query methods turn native failures and exceptions into 0, an empty string or null instead of
 * throwing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Priteren.Communication.USB
{
    internal class CP210xHandler
    {
        /// <summary>
        /// Every import below loads from this library name at its first call; if the library can't
        /// be loaded the call throws, and the wrappers catch that.
        /// </summary>
        private const string m_dllFileName = "CP210xManufacturing.dll";

        [DllImport(m_dllFileName, EntryPoint = "CP210x_GetNumDevices", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false)]
        static extern CP210xResult getNumDevices(
            [In, Out]
ref uint deviceNumb);

        [DllImport(m_dllFileName, EntryPoint = "CP210x_Open", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false)]
        static extern CP210xResult open(
            [In]
uint deviceNumb,
            [In, Out]
ref IntPtr deviceHandle);

        [DllImport(m_dllFileName, EntryPoint = "CP210x_Close", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false)]
        static extern CP210xResult close([In]
IntPtr deviceHandle);

        [DllImport(m_dllFileName, EntryPoint = "CP210x_GetDeviceProductString", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false,
            CharSet = CharSet.Ansi)]
        static extern CP210xResult getDeviceProductString(
            [In]
IntPtr deviceHandle,
            [In, Out]
ref _CP210xProtuctString ProductString,
            [In, Out]
ref byte length,
            [In]
bool ConvertToASCII
            );

        [DllImport(m_dllFileName, EntryPoint = "CP210x_GetDeviceSerialNumber", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false, CharSet = CharSet.Ansi)]
        static extern CP210xResult getDeviceSerialNumber(
            IntPtr deviceHandle,
            [In, Out]
ref _CP210xSerialNumber SerialNumber,
            [In, Out]
ref byte length,
            [In, Out]
bool ConvertToASCII);

        [DllImport(m_dllFileName, EntryPoint = "CP210x_GetDeviceVid", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false)]
        static extern CP210xResult getDeviceVid(
            [In]
IntPtr deviceHandle,
        [In, Out]
ref UInt16 Vid);

        [DllImport(m_dllFileName, EntryPoint = "CP210x_GetDevicePid", SetLastError = false, CallingConvention = CallingConvention.Winapi, BestFitMapping = false) 
            ]
        static extern CP210xResult getDevicePid(
            [In]
IntPtr deviceHandle,
            [In, Out]
ref UInt16 Pid);

        /// <summary>
        /// Pack = 1 with a 126-byte inline array gives a fixed buffer that the native call fills in
        /// place; ToString reads ASCII up to the first zero byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct _CP210xProtuctString
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
            byte[] m_value;
            public override string ToString()
            {
                int nullIndex = Array.IndexOf<byte>(m_value, 0);
                return Encoding.ASCII.GetString(m_value, 0, nullIndex);
            }

            public string Value
            {
                get
                {
                    return ToString();
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct _CP210xSerialNumber
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 63)]
            byte[] m_value;
            public override string ToString()
            {
                int nullIndex = Array.IndexOf<byte>(m_value, 0);
                return Encoding.ASCII.GetString(m_value, 0, nullIndex);
            }

            /// <summary>
            /// The serial text is parsed as a decimal number: "1234" gives 1234, while text with
            /// letters, such as "A1B2", fails to parse and gives 0, the same value the callers use
            /// for failure.
            /// </summary>
            public UInt64 Value
            {
                get
                {
                    UInt64 result;
                    if (!UInt64.TryParse(ToString(), out result))
                        result = 0;
                    return result;
                }
            }
        }

        /// <summary>
        /// Members without a value continue from the previous one: INVALID_PARAMETER is 2, up to
        /// FILE_ERROR at 6, and INVALID_ACCESS_TYPE is 9; DEVICE_NOT_FOUND is 0xff.
        /// </summary>
        enum CP210xResult : int
        {
            SUCCESS,
            DEVICE_NOT_FOUND = 0xff,
            INVALID_HANDLE = 0x01,
            INVALID_PARAMETER,
            DEVICE_IO_FAILED,
            FUNCTION_NOT_SUPPORTED,
            GLOBAL_DATA_ERROR,
            FILE_ERROR,
            COMMAND_FAILED = 0x08,
            INVALID_ACCESS_TYPE,
        }

        /// <summary>
        /// Zero means no device is open; Open and Close use this to decide whether a native call is
        /// needed.
        /// </summary>
        IntPtr m_handle = IntPtr.Zero;

        public UInt32 GetNumDevices()
        {
            UInt32 result = 0;
            try
            {
                // Any non-success result is reported as zero devices.
                if (getNumDevices(ref result) != CP210xResult.SUCCESS)
                    result = 0;
            }
            catch (Exception ex)
            {
                result = 0;
            }

            return result;
        }

        public bool Open()
        {
            bool returnValue = false;
            // Devices are tried by index from 0, and the loop stops at the first one that opens;
            // the device count is queried again on every pass.
            for (uint i = 0; i < GetNumDevices() && !returnValue; i++)
            {
                returnValue = Open(i);
            }
            return returnValue;
        }

        public bool Open(UInt32 deviceNumber)
        {
            try
            {
                // With a handle already held this returns true without opening deviceNumber, so
                // another device can't be opened until Close.
                if (m_handle == IntPtr.Zero)
                    return open(deviceNumber, ref m_handle) == CP210xResult.SUCCESS;
                else
                    return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool Close()
        {
            try
            {
                // m_handle is reset to zero after a successful close, so a later Open opens the
                // device again.
                if (m_handle != IntPtr.Zero)
                {
                    // On a failed close the handle is kept, so Close can be retried.
                    if (close(m_handle) != CP210xResult.SUCCESS)
                        return false;
                    m_handle = IntPtr.Zero;
                    return true;
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        public string GetProductString()
        {
            string returnValue;
            try
            {
                _CP210xProtuctString p = new _CP210xProtuctString();
                // length starts at 0 and is passed by reference for the native call to set; the
                // returned text is cut at the buffer's zero byte, not at length.
                byte length = 0;
                if (getDeviceProductString(m_handle, ref p, ref length, true) == CP210xResult.SUCCESS)
                    returnValue = p.Value;
                else
                    returnValue = "";
            }
            catch (Exception ex)
            {
                returnValue = "";
            }

            return returnValue;
        }

        public UInt64 GetSerialNumber()
        {
            UInt64 returnValue;
            try
            {
                _CP210xSerialNumber s = new _CP210xSerialNumber();
                byte length = 0;
                if (getDeviceSerialNumber(m_handle, ref s, ref length, true) == CP210xResult.SUCCESS)
                    returnValue = s.Value;
                else
                    returnValue = 0;
            }
            catch (Exception ex)
            {
                returnValue = 0;
            }
            return returnValue;
        }

        public UInt16 GetVid()
        {
            UInt16 returnValue = 0;
            try
            {
                if (getDeviceVid(m_handle, ref returnValue) != CP210xResult.SUCCESS)
                    returnValue = 0;
            }
            catch (Exception ex)
            {
                returnValue = 0;
            }
            return returnValue;
        }

        public UInt16 GetPid()
        {
            UInt16 returnValue = 0;
            try
            {
                if (getDevicePid(m_handle, ref returnValue) != CP210xResult.SUCCESS)
                    returnValue = 0;
            }
            catch (Exception ex)
            {
                returnValue = 0;
            }
            return returnValue;

        }

        protected string GetCommPort(UInt16 vid, UInt16 pid, UInt64 serialNumber)
        {
            string preamble = @"SYSTEM\CurrentControlSet\Enum\USB\";
            string ctlString = null;

            try
            {
                // Example: VID 0x1A2B, PID 0x0C3D and serial 7 give
                // ...\Vid_1A2B&Pid_0C3D\0007\Device Parameters\; X4 pads to four upper-case hex
                // digits and d4 pads the decimal serial to at least four digits.
                string productKey =
                    preamble +
                    "Vid_" + vid.ToString("X4") +
                    "&Pid_" + pid.ToString("X4") + @"\" +
                    serialNumber.ToString("d4") + @"\Device Parameters\";

                // A missing key makes OpenSubKey return null and the GetValue call throw, and an
                // empty or missing value is thrown explicitly; either way the catch retries with
                // the other key layout.
                ctlString = (string)Registry.LocalMachine.OpenSubKey(productKey, false).GetValue("Portname");

                if (ctlString == null || ctlString.Length <= 0)
                    throw new Exception("Porta COM não encontrada.");
            }
            catch (Exception ex)
            {
                // The fallback reads the key for interface MI_00, whose instance name ends in _00,
                // and the value name PortName; if this also fails, the exception reaches the
                // caller.
                string productKey =
                    preamble +
                    "VID_" + vid.ToString("X4") +
                    "&PID_" + pid.ToString("X4") + @"&MI_00\" +
                    serialNumber.ToString("d4") + @"_00\Device Parameters\";

                ctlString = (string)Registry.LocalMachine.OpenSubKey(productKey, false).GetValue("PortName");
            }

            return ctlString;
        }

        protected string GetWin98CommPort(UInt16 vid, UInt16 pid, UInt64 serialNumber)
        {
            int i = 0;
            // Only instance 0000 under this key is looked at; a missing key at either level
            // throws, which GetCommPort() turns into null.
            string keyBase = String.Format(@"Enum\SLABCR\guid\{0}", i.ToString("d4"));
            string keySub = String.Format(@"USB\VID_{0}&PID_{1}&MI_00\{2}_00", vid.ToString("X4"), pid.ToString("X4"), 
                serialNumber.ToString("d4"));

            RegistryKey KeyBase = Registry.LocalMachine.OpenSubKey(keyBase);
            RegistryKey KeySub = KeyBase.OpenSubKey(keySub);
            string ctlString = (string)KeySub.GetValue("Portname");
            return ctlString;
        }

        public string GetCommPort()
        {
            string ctlString = null;

            try
            {
                UInt16 vid = GetVid();
                UInt16 pid = GetPid();
                UInt64 serial = GetSerialNumber();

                // Platform families other than these two leave the result null.
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32Windows:
                        ctlString = GetWin98CommPort(vid, pid, serial);
                        break;
                    case PlatformID.Win32NT:
                        ctlString = GetCommPort(vid, pid, serial);
                        break;
                }
            }
            catch (Exception ex)
            {
                ctlString = null;
            }

            return ctlString;
        }

        public void  loadSettings()
        {
            uint NumDevices;
            string mPath;
            string ss;
            UInt16 vid;
            UInt16 pid;
            UInt64 serial;

            NumDevices = GetNumDevices();

            // Open must come first because the four device queries use m_handle; Close releases it
            // again so the device can be opened later.
            if (Open())
            {
                ss = GetProductString();
                serial = GetSerialNumber();
                vid = GetVid();
                pid = GetPid();
                mPath = GetCommPort(vid, pid, serial);

                Close();
            }
        }
    }

}
