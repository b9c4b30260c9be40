/*
 * Models a download collector that is read as files on a removable drive, not over a byte link. A
 * handshake scans the removable drives after B for a PORTABLE.CFG file and loads it into the
 * nested CCollectorInfo. That object's properties read and write keys in the file's first
 * category. Its serial number also yields a formatted string and an eight-byte buffer, each with a
 * CRC-8. Open, IsOpen and Close start, query and stop one CProcessComunication built around this
 * object, which also carries the notify handler.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using Priteren;
using Priteren.Communication.USB;
using Priteren.Communication;
using Priteren.Common;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Protocol.Hardware.GuardusGx;


namespace Priteren.Downloadi
{
    using Constants = Priteren.Common.Constants;
    using Structs = Priteren.Common.Structs;
    using CRC = Priteren.Common.CRC;
    public class CCollector : IDownloadi, IDownloadiCommunication
    {

        #region INIFile Parameteres
        /// <summary>
        /// Settings loaded from the collector's configuration file. Battery, serial and both
        /// firmware versions live in the ini data, in its first category; BatteryDateTime is held
        /// only in memory and is reset by Empty.
        /// </summary>
        public class CCollectorInfo : Priteren.Common.IniFile.CBasicIniFile
        {
            #region Identifier
            /// <summary>
            /// Type byte placed before the serial in every identifier this class builds: in
            /// ReaderCode, in both CRC inputs and at offset 0 of the buffer; 69 prints as 45 in
            /// hex.
            /// </summary>
            private const byte COLLECTOR_SN_TYPE = 69;
            private const int COLLECTOR_SN_BUFFER_SIZE = 8;
            private Structs._IdentifierCode m_readerCode = new Structs._IdentifierCode();
            #endregion


            private string _CATEGORY_COLLECTOR
            {
                get
                {
                    // All keys are read from whichever category the loaded file lists first,
                    // whatever its name.
                    return m_iniData.GetCategories()[0];
                }
            }
            public string DriverName
            {
                get
                {
                    string name = "";
                    // FileName must have at least three characters, or Substring throws.
                    name = FileName.Substring(0, 3);

                    return name;
                }
            }

            private DateTime m_batteryDateTime = new DateTime();
            public DateTime BatteryDateTime
            {
                get
                {
                    return m_batteryDateTime;
                }
                set
                {
                    m_batteryDateTime = value;
                }
            }

            public UInt16 Battery
            {
                get
                {                    
                    UInt16 value = 0;
                    // The integer read from the file is cast to UInt16; in the default unchecked
                    // context, values outside 0 to 65535 keep only their low 16 bits.
                    value = (UInt16)m_iniData.GetValueI(_CATEGORY_COLLECTOR, _KEY_BATTERY);

                    return value;
                }
                set
                {
                    m_iniData.SetValue(_CATEGORY_COLLECTOR, _KEY_BATTERY, value.ToString());
                }
            }
            public UInt32 SerialNumber
            {
                get
                {
                    UInt32 value = 0;
                    value = m_iniData.GetValueH(_CATEGORY_COLLECTOR, _KEY_SERIAL);

                    return value;
                }
                set
                {
                    // Written as uppercase hex with at least two digits, e.g. 0x1A2B becomes
                    // "1A2B" and 5 becomes "05".
                    m_iniData.SetValue(_CATEGORY_COLLECTOR, _KEY_SERIAL, value.ToString("X2"));
                }
            }
            public Structs._IdentifierCode ReaderCode
            {
                get
                {
                    // Rebuilt on every read from the current SerialNumber, so the type and CRC
                    // always match the stored serial.
                    this.m_readerCode.Empty();
                    this.m_readerCode.Type = COLLECTOR_SN_TYPE;
                    this.m_readerCode.SerialNumber = this.SerialNumber;
                    this.m_readerCode.CRC = m_readerCode.ProcessCRC();

                    return this.m_readerCode;
                }
                set
                {
                    // Only the serial is kept; the incoming type and CRC are dropped and
                    // recomputed on the next read.
                    this.SerialNumber = (UInt32)value.SerialNumber;
                }
            }

            public string AppFirmwareVersion
            {
                get
                {                    
                    string value;
                    value = m_iniData.GetValue(_CATEGORY_COLLECTOR, _KEY_APP_FIRMWARE_VERSION);

                    return value;
                }
                set
                {
                    m_iniData.SetValue(_CATEGORY_COLLECTOR, _KEY_APP_FIRMWARE_VERSION, value);
                }
            }
            public string MonFirmwareVersion
            {
                get
                {                    
                    string value;
                    value = m_iniData.GetValue(_CATEGORY_COLLECTOR, _KEY_MON_FIRMWARE_VERSION);

                    return value;
                }
                set
                {
                    m_iniData.SetValue(_CATEGORY_COLLECTOR, _KEY_MON_FIRMWARE_VERSION, value);
                }
            }

            public override void Empty()
            {
                base.Empty();
                // The battery time is a private field of this class and not part of the ini data,
                // so base.Empty alone cannot clear it.
                m_batteryDateTime = DateTime.MinValue;
            }

            #region Auxiliary Methods
            public string FormatSerialNumber()
            {
                string serialNumber;
                try
                {
                    // The CRC-8 runs over seven bytes: the type, the four serial bytes from
                    // BitConverter, then two zeros. These are the same bytes, in the same order,
                    // that GetSerialNumberBuffer checksums before it reverses them.
                    byte crc = 0;

                    crc = CRC.CCRC8.Calc(crc, (byte)COLLECTOR_SN_TYPE);

                    crc = CRC.CCRC8.Calc(crc, BitConverter.GetBytes(this.SerialNumber), 4);

                    crc = CRC.CCRC8.Calc(crc, 0);
                    crc = CRC.CCRC8.Calc(crc, 0);

                    // Example: serial 0x1234 gives "45-000000001234-" followed by the CRC in two
                    // hex digits; the serial is padded to twelve digits although only the last
                    // eight can be non-zero.
                    serialNumber = string.Format("{0}-{1}-{2}",
                                                    ((byte)COLLECTOR_SN_TYPE).ToString("X2"),
                                                    this.SerialNumber.ToString("X12"),
                                                    crc.ToString("X2"));

                }
                catch
                {
                    // Any failure while reading or checksumming yields this all-zero form instead
                    // of an exception.
                    serialNumber = "00-000000000000-00";
                }

                return serialNumber;
            }
            public byte[] GetSerialNumberBuffer()
            {
                // Layout: byte 0 is the type, bytes 1 to 6 are the serial field and byte 7 is the
                // CRC-8 of bytes 0 to 6.
                byte[] bsnCollector = new byte[COLLECTOR_SN_BUFFER_SIZE];
                bsnCollector[0] = COLLECTOR_SN_TYPE;

                Array.Copy(BitConverter.GetBytes(this.SerialNumber), 0, bsnCollector, 1, 4);
                // The CRC is taken before the reverse, so it covers the serial in BitConverter
                // order, not in the order returned.
                bsnCollector[7] = CRC.CCRC8.Calc(0, bsnCollector, 7);
                // Reversing bytes 1 to 6 makes the serial big-endian with the two zero bytes
                // first. On a little-endian machine, serial 0x01020304 goes from 45 04 03 02 01 00
                // 00 to 45 00 00 01 02 03 04, followed by the CRC.
                Array.Reverse(bsnCollector, 1, 6);

                return bsnCollector;
            }
            #endregion


            #region Const Definition
            private string _KEY_BATTERY = "battery";
            private string _KEY_SERIAL = "serial";
            private string _KEY_APP_FIRMWARE_VERSION = "firmware";
            private string _KEY_MON_FIRMWARE_VERSION = "monitor";
            #endregion            
        }
        #endregion


        protected CProcessComunication m_processCommunication = null;
        protected CCollectorInfo m_collectorInfo = null;


        public CCollectorInfo CollectorInfo
        {
            get
            {
                return m_collectorInfo;
            }
            set
            {
                m_collectorInfo = value;
            }
        }

        EventHandler IDownloadi.OnNotify
        {
            get
            {
                return this.m_processCommunication.OnNotify;
            }
            set
            {
                this.m_processCommunication.OnNotify = value;
            }
        }
        public CCollector()
        {
            // Built once with this object passed in; Open, IsOpen, Close and OnNotify all go
            // through this single instance.
            this.m_processCommunication = new CProcessComunication(this);
            this.m_collectorInfo = new CCollectorInfo();
        }

        #region CollectorControl
        /// <summary>
        /// Returns true at the first removable drive whose PORTABLE.CFG loads into non-empty info;
        /// the loop stops there, leaving that drive's values in m_collectorInfo.
        /// </summary>
        private bool FindCollector()
        {
            bool retval = false;

            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                for (int i = 0; i < drives.Length && !retval; i++)
                {
                    if (drives[i].DriveType == DriveType.Removable)
                    {
                        // Drive letters A and B are skipped, so a removable drive mapped there is
                        // never checked.
                        if (drives[i].Name.ToUpper()[0] > 'B')
                        {
                            string guardusInfoFile = drives[i].Name + "PORTABLE.CFG";
                            if (File.Exists(guardusInfoFile))
                            {
                                // Cleared before each load so values from an earlier file cannot
                                // carry into this one; a file that loads empty does not stop the
                                // scan.
                                this.m_collectorInfo.Empty();
                                this.m_collectorInfo.LoadFromFile(guardusInfoFile);
                                retval = this.m_collectorInfo.IsEmpty() == false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An exception on any drive ends the whole scan with false and cleared info, even
                // if a later drive would match.
                retval = false;
                this.m_collectorInfo.Empty();
            }

            return retval;
        }
        #endregion

        #region Hardware Methods - Guardus
        public CProcessComunication ProcessCommunication
        {
            get
            {
                return this.m_processCommunication;
            }
        }
        [Obsolete()]
        public bool IrSupport
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Fills in fixed values; timeout is not used, and the result is true unless one of these
        /// assignments throws.
        /// </summary>
        public bool GetInterfaceId(ref Structs._InterfaceId interfaceId, int timeout)
        {
            try
            {
                interfaceId.Empty();
                interfaceId.HardwareId = Constants._InterfaceCode.DownloadUsb;
                interfaceId.InterfaceName = "Download USB";                                
                interfaceId.MaxBufferSize = 0;
                interfaceId.AppFwVersion = 0;
                interfaceId.SerialNumber = 0;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Mode and timeout are ignored: the handshake succeeds when a collector drive is found,
        /// and it reloads CollectorInfo as a side effect.
        /// </summary>
        public bool TPHandshake(_HandshakeMode mode, int timeout)
        {
            return FindCollector();
        }
        [Obsolete()]
        public bool TBFirst(ref Structs._IdentifierCode identifier, int timeout)
        {
            return false;
        }
        #endregion

        #region Communication Methods
        public bool Open()
        {
            return this.m_processCommunication.Start();
        }
        public bool IsOpen()
        {
            return this.m_processCommunication.IsRunning();
        }
        public bool Close()
        {
            bool ret;

            ret = this.m_processCommunication.Stop();
            // Status is set to Disconnected whatever Stop returns.
            this.m_processCommunication.Status = Constants._CommStatus.Disconnected;
            
            return ret;
        }
        public void Purge()
        {
        }
        public String GetCommPort()
        {
            return "USB";

        }
        // The collector is read as files on its drive: there is no byte link and no device
        // protocol, so the link members below do nothing and report failure.
        public IGuardusAppProtocol GetGuardusAppProtocol() { return null; }
        public bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout) { return false; }
        public bool SetTo1Wire() { return false; }
        public bool SetToIr() { return false; }
        public bool SetConfig(CConfigCommunication config) { return false; }
        public CConfigCommunication GetConfig() { return null; }
        public bool SetTimeout(int timeout) { return false; }
        public void SetBytesToReceive(int bytesToReceive) { }
        public bool Send(byte[] data, int offset, int dataLen) { return false; }
        public bool Send(byte data) { return false; }
        public int Receive(byte[] data, int offset, int dataLen) { return 0; }
        public bool ReceiveByte(ref byte data) { return false; }
        public int GetMaxBufferSizeToSend() { return 0; }
        public int GetMaxBufferSizeToReceive() { return 0; }
        #endregion
    }
}
