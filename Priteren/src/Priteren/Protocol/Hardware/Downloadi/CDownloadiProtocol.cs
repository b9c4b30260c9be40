/*
 * Implements a framed binary command/response exchange over an IDownloadiCommunication link, plus
 * the payload types for device identity, wireless and server configuration, network settings,
 * shell output and file upload. Each public command builds a payload and passes it to the
 * eight-argument SendCommand, which wraps it in a CDownloadiProtocolMTU with the next sequence
 * nibble. The frame-level SendCommand then writes header, payload and CRC byte by byte and calls
 * ReceiveResponse, which reads a reply in the same order and checks its CRC and response bit;
 * SendCommand then requires matching group, function and sequence. The one piece of shared state
 * is m_sequence, advanced once per command built. Failures at any step are caught and turned into
 * RetCode Error and a false return instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Net;
using Priteren.Communication;
using Priteren.Communication.RS232;
using Priteren.Common;
using Priteren.Common.uns;
using Priteren.Common.CRC;

namespace Priteren.Protocol.Hardware.Downloadi
{
    /// <summary>
    /// Owns one communication link and one sequence counter. Each public command sends its frame
    /// and waits for the reply on that same link before it returns, so a reply is only ever matched
    /// against the command just sent.
    /// </summary>
    public class CDownloadiProtocol
    {
        /// <summary>
        /// Protocol numbering: in each nested enum, Value is the group byte, and the other members
        /// are function codes and function-version bytes. Several members share numeric values, so
        /// they are used only through byte casts by name, never by printing or parsing the enum.
        /// </summary>
        private class Groups
        {
            /// <summary>
            /// Identity group, byte 0. The version members are sent in the aux slot of the matching
            /// commands.
            /// </summary>
            public enum Id : byte
            {
                Value               = 0,

                GetDeviceId         = 0,
                SetDeviceId         = 1,
                GetAddressingInfo   = 2,
                SetAddressingInfo   = 3,

                /// <summary>
                /// Function versions sent with Id commands; all are 0, the same as Value and
                /// GetDeviceId.
                /// </summary>
                GetDeviceIdVersion          = 0,
                SetDeviceIdVersion          = 0,
                GetAddressingInfoVersion    = 0,
                SetAddressingInfoVersion    = 0,
            };

            /// <summary>
            /// Configuration group, byte 1. SetConfig carries wireless and server writes as well as
            /// slot erasure; the two differ only in payload.
            /// </summary>
            public enum Config : byte
            {
                Value            = 1,

                GetConfig        = 0,
                SetConfig        = 1,
                /// <summary>
                /// Sent with no payload; the reply holds the 26-byte layout decoded by
                /// _NetworkSettings.
                /// </summary>
                GetNetworkConfig = 2,

                GetConfigVersion		   = 0,
                SetConfigVersion		   = 0,
                GetNetworkConfigVersion    = 0,
            };

            /// <summary>
            /// Shell group, byte 2: runs a command line on the device and streams its text output
            /// back over one or more frames.
            /// </summary>
            public enum Shell : byte
            {
                Value = 2,
                
                ExecuteCommand  = 0,
 
                ExecuteCommandVersion     = 0,
            };

            /// <summary>
            /// File group, byte 3, used by FileCreate, FileAppend and FileClose below.
            /// </summary>
            public enum File : byte
            {
                Value = 3,

                Create          = 0,
                Append          = 1,
                Close           = 2,

                CreateVersion   = 0,
                AppendVersion   = 0,
                CloseVersion    = 0,
            };

            /// <summary>
            /// Group byte 99 with function codes 0 to 12 and no version members.
            /// </summary>
            public enum Debug : byte
            {
                Value = 99,

                ListFunctions           = 0,
                Restart                 = 1,
                SendCommandTo1Wire      = 2,
                GetDbgPinStatus         = 3,
                SetDbgPinStatus         = 4,
                ReadCpuMem              = 5,
                WriteCpuMem             = 6,
                ReadNetMem              = 7,
                WriteNetMem             = 8,
                WriteOnLcd              = 9,
                ConnectToFrontEnd       = 10,
                RouteToFrontEnd         = 11,
                DisconnectFromFrontEnd  = 12,
            };
        };

        /// <summary>
        /// Value of bit 7 of the control byte; ReceiveResponse rejects any reply whose bit is not
        /// Response.
        /// </summary>
        public enum _TypeOfMessage
        {
            Command = 0,
            Response = 1,
        }

        /// <summary>
        /// Carried in the aux byte of a response, where 0 means success. Error is also the value
        /// this class writes into RetCode whenever sending, framing, CRC or matching fails, so
        /// callers see the same code for local failures and for a device that returns 12.
        /// </summary>
        public enum _RetCode
        {
	        NoError = 0,
	        UnsupportedFunctionVersion = 1,
	        InvalidFunctionParameter = 2,
	        CanNotWriteToMem = 3,
	        CanNotExecute = 4,
	        NoDeviceAttached = 5,
	        CommandQueued = 6,
	        CanNotAllocateSocket = 7,
	        ConnectionRefused = 8,
	        CanNotReach = 9,
	        NotConnected = 10,
	        OperationTimedOut  = 11,

            Error = 12,
        };

        #region CDownloadiProtocolMTU class
        /// <summary>
        /// One protocol frame as sent on the wire: control, group, function, aux, 16-bit size high
        /// byte first, Size data bytes, then a 16-bit CRC high byte first. The aux byte is the
        /// function version in a command and the return code in a response.
        /// </summary>
        public class CDownloadiProtocolMTU
        {
            /// <summary>
            /// Capacity of the data buffer each new frame allocates; ReceiveResponse reads payloads
            /// into this buffer and the command builders copy into it.
            /// </summary>
            const int _MAX_DATA_LEN = 512;
                
            /// <summary>
            /// Bit 7 is the message type, bits 4 to 6 the protocol version, and bits 0 to 3 the
            /// sequence number; the three properties below each edit only their own bits.
            /// </summary>
            private uns8 m_control;
            private byte m_group;
            private byte m_function;
            /// <summary>
            /// Backing byte shared by FunctionVersion and RetCode.
            /// </summary>
            private byte m_aux;
            private ushort m_size;
            private byte[] m_data = new byte[_MAX_DATA_LEN];
            private ushort m_crc;


            /// <summary>
            /// Reads and writes only bit 7, leaving the version and sequence bits untouched.
            /// </summary>
            public _TypeOfMessage TypeOfMessage
            {
                get
                {
                    return (_TypeOfMessage)(byte)m_control.b7;
                }
                set
                {
                    m_control.b7 = (bit)(byte)value;
                }
            }



            /// <summary>
            /// Copies bits 0 to 2 of the value into bits 4 to 6 of the control byte, so only the
            /// low three bits survive: setting 9 (binary 1001) stores 001 and reads back as 1.
            /// </summary>
            public byte ProtocolVersion
            {
                get
                {
                    uns8 versionNumber = 0;
                    versionNumber.b0 = m_control.b4;
                    versionNumber.b1 = m_control.b5;
                    versionNumber.b2 = m_control.b6;
                    return (byte)versionNumber;
                }
                set
                {
                    uns8 versionNumber = value;
                    m_control.b4 = versionNumber.b0;
                    m_control.b5 = versionNumber.b1;
                    m_control.b6 = versionNumber.b2;
                }
            }

            /// <summary>
            /// Low nibble of the control byte; SendCommand requires a reply to echo the nibble of
            /// its command.
            /// </summary>
            public uns4 Sequential
            {
                get
                {
                    return m_control.lowNible;
                }
                set
                {
                    m_control.lowNible = value;
                }
            }

            /// <summary>
            /// Raw control byte; setting it replaces type, version and sequence together, which is
            /// how ReceiveResponse loads a received header.
            /// </summary>
            public byte Control
            {
                get 
                {
                    return (byte)m_control;
                }
                set
                {
                    m_control = value;
                }
            }

            public byte Group
            {
                get 
                {
                    return m_group;
                }
                set
                {
                    m_group = value;
                }
            }

            public byte Function
            {
                get 
                {
                    return m_function;
                }
                set
                {
                    m_function = value;
                }
            }

            /// <summary>
            /// Shares m_aux with RetCode, so writing either property changes the other: setting
            /// RetCode to Error also makes FunctionVersion read 12.
            /// </summary>
            public byte FunctionVersion
            {
                get
                {
                    return m_aux;
                }
                set
                {
                    m_aux = value;
                }
            }

            public _RetCode RetCode
            {
                get
                {
                    return (_RetCode)m_aux;
                }
                set
                {
                    m_aux = (byte)value;
                }
            }

            /// <summary>
            /// Number of meaningful bytes in Data; it drives both the CRC range and how many data
            /// bytes are sent or read.
            /// </summary>
            public ushort Size
            {
                get 
                {
                    return m_size;
                }
                set
                {
                    m_size = value;
                }
            }

            /// <summary>
            /// The setter swaps the whole buffer, so a frame may end up holding an array shorter
            /// than 512 bytes.
            /// </summary>
            public byte[] Data
            {
                get 
                {
                    return m_data;
                }
                set
                {
                    m_data = value;
                }
            }
            /// <summary>
            /// Stored checksum: the value received or the one to send. It is not kept in step with
            /// the other fields; ProcessCRC computes the live value.
            /// </summary>
            public ushort Crc
            {
                get 
                { 
                    return m_crc;
                }
                set
                {
                    m_crc = value;
                }
            }

            /// <summary>
            /// Feeds the header bytes into CCRC16 in wire order, starting from CCRC16.ResetValue:
            /// control, group, function, aux, size high, size low, then the first Size data bytes.
            /// The Crc field itself is not included, so the same call checks a received frame and
            /// prepares one to send.
            /// </summary>
            public ushort ProcessCRC()
            {
                // Converted so the size can be hashed as two bytes, high first, the order in which
                // they travel.
                uns16 size = m_size;
                ushort crc = CCRC16.ResetValue;

                crc = CCRC16.Calc(crc, m_control);
                crc = CCRC16.Calc(crc, m_group);
                crc = CCRC16.Calc(crc, m_function);
                crc = CCRC16.Calc(crc, m_aux);
                crc = CCRC16.Calc(crc, size.high8);
                crc = CCRC16.Calc(crc, size.low8);
                crc = CCRC16.Calc(crc, m_data, m_size);
                  
                return crc;
            }
        };
        #endregion

        #region CDevideId class
        /// <summary>
        /// Device identity decoded from the GetDeviceId payload: device, hardware and firmware id
        /// bytes, three firmware date bytes, a four-byte serial number with the high byte first,
        /// and an optional six-byte MAC.
        /// </summary>
        public class CDevideId
        {
            private byte   m_deviceId;
            private byte   m_hardwareId;
            private byte   m_firmwareId;
            /// <summary>
            /// Three raw bytes copied from the payload; nothing in this class interprets them.
            /// </summary>
            private byte[] m_firmwareDate = new byte[3];
            private uint   m_serialNumber;
            private byte[] m_macAddress = new byte[6];

            /// <summary>
            /// Reads the fields in payload order with a running index. If the array is null or ends
            /// before the tenth byte, the exception is caught and null is returned. The MAC is read
            /// in its own try, so an array that ends inside it yields a zeroed MAC rather than
            /// null. Reading from a 512-byte frame buffer never runs short, which is why
            /// GetDeviceId clears the MAC itself when Size is 10.
            /// </summary>
            public static implicit operator CDevideId(byte[] value)
            {
                CDevideId response = new CDevideId();

                try
                {
                    uns32 serialNumber = 0;
                    int i = 0;

                    response.DeviceId = value[i++];
                    response.HardwareId = value[i++];
                    response.FirmwareId = value[i++];
                    // Fills the existing array in place; assigning it back stores the same
                    // reference.
                    byte[] firmwareDate = response.FirmwareDate;
                    firmwareDate[0] = value[i++];
                    firmwareDate[1] = value[i++];
                    firmwareDate[2] = value[i++];
                    response.FirmwareDate = firmwareDate;
                    // Serial number, high byte first: bytes 00 01 02 03 at positions 6 to 9 give
                    // 0x00010203, which is 66051.
                    serialNumber.high8 = value[i++];
                    serialNumber.midH8 = value[i++];
                    serialNumber.midL8 = value[i++];
                    serialNumber.low8 = value[i++];
                    response.SerialNumber = serialNumber;
 
                    // Separate try so that a payload too short for the MAC still yields the ten
                    // leading fields.
                    try
                    {
                        byte[] macAddress = response.MacAddress;
                        macAddress[0] = value[i++];
                        macAddress[1] = value[i++];
                        macAddress[2] = value[i++];
                        macAddress[3] = value[i++];
                        macAddress[4] = value[i++];
                        macAddress[5] = value[i++];
                        response.MacAddress = macAddress;
                    }
                    catch
                    {
                        response.MacAddressReset();
                    }
                }
                catch (Exception)
                {
                    response = null;
                }

                return response;
            }

            /// <summary>
            /// Returns the internal array itself, so edits through it change this object.
            /// </summary>
            public byte[] MacAddress
            {
                get
                {
                    return m_macAddress;
                }
                set
                {
                    m_macAddress = value;
                }
            }

            public uint SerialNumber
            {
                get
                {
                    return m_serialNumber;
                }
                set
                {
                    m_serialNumber = value;
                }
            }

            public byte[] FirmwareDate
            {
                get
                {
                    return m_firmwareDate;
                }
                set
                {
                    m_firmwareDate = value;
                }
            }

            public byte FirmwareId
            {
                get
                {
                    return m_firmwareId;
                }
                set
                {
                    m_firmwareId = value; 
                }
            }

            public byte HardwareId
            {
                get
                {
                    return m_hardwareId;
                }
                set
                {
                    m_hardwareId = value; 
                }
            }

            public byte DeviceId
            {
                get
                {
                    return m_deviceId;
                }
                set
                {
                    m_deviceId = value; 
                }
            }

            /// <summary>
            /// Zeroes all six bytes in place, keeping the same array.
            /// </summary>
            public void MacAddressReset()
            {
                Array.Clear(m_macAddress, 0, m_macAddress.Length);
            }
        }
        #endregion

        #region _SecurityMode enum
        /// <summary>
        /// Access-point security modes. SetConfigWireless sends the string returned by
        /// CUtil.GetEnumValueDescription for the value, and the string constructor of
        /// _AccessPointSettings maps the same texts back. WEP corresponds to the text WEP-HEX.
        /// </summary>
        public enum _SecurityMode
        {
            [Description("NONE")]
            NONE,

            [Description("WPA-PSK")]
            WPA_PSK,
            
            [Description("WEP-HEX")]
            WEP,

            [Description("WEP-ASCII")]
            WEP_ASCII,
        }
        #endregion

        #region _AccessPointSettings structure
        /// <summary>
        /// One stored wireless network entry: SSID, pre-shared key and security mode.
        /// </summary>
        public struct _AccessPointSettings
        {
            private string        m_ssid;
            private string        m_psk;
            private _SecurityMode m_security;

            public _SecurityMode Security
            {
                get
                {
                    return m_security;
                }
                set
                {
                    m_security = value;
                }
            }

            public string PSK
            {
                get
                {
                    return m_psk;
                }
                set
                {
                    m_psk = value;
                }
            }

            public string SSID
            {
                get
                {
                    return m_ssid;
                }
                set
                {
                    m_ssid = value;
                }
            }

            /// <summary>
            /// First chains to the other constructor with WPA_PSK, then upper-cases the text and
            /// overrides the mode on a match. Both WEP and WEP-HEX map to WEP, and lower case
            /// works, so wep-ascii gives WEP_ASCII. Unknown text keeps WPA_PSK.
            /// </summary>
            public _AccessPointSettings(string ssid, string psk, string security)
                :this(ssid, psk, _SecurityMode.WPA_PSK)
            {
                // A null security string makes ToUpper throw; the empty catch leaves the WPA_PSK
                // default in place.
                try
                {
                    security = security.ToUpper();
                    if (security.Equals("NONE"))
                    {
                        m_security = _SecurityMode.NONE;
                    }
                    else if (security.Equals("WPA-PSK"))
                    {
                        m_security = _SecurityMode.WPA_PSK;
                    }
                    else if (security.Equals("WEP"))
                    {
                        m_security = _SecurityMode.WEP;
                    }
                    else if (security.Equals("WEP-HEX"))
                    {
                        m_security = _SecurityMode.WEP;
                    }
                    else if (security.Equals("WEP-ASCII"))
                    {
                        m_security = _SecurityMode.WEP_ASCII;
                    }
                }
                catch (Exception)
                {
                }
            }

            public _AccessPointSettings(string ssid, string psk, _SecurityMode security)
            {
                m_ssid = ssid;
                m_psk = psk;
                m_security = security;
            }
        };
        #endregion
   
        #region _AccessPointInfo structure
        /// <summary>
        /// Wireless link details parsed from the text output of the shell tools. Every field is a
        /// string, and a field stays null when its label is absent.
        /// </summary>
        public struct _AccessPointInfo
        {
            private string m_ESSID;
            private string m_frequency;
            private string m_accessPointMacAddress;
            private string m_linkQuality;
            private string m_signalLevel;

            /// <summary>
            /// Returns the text after the first occurrence of token, or null when the token is
            /// missing or nothing follows it: ("Quality=70/70 x", "Quality=") gives "70/70 x". A
            /// null value throws.
            /// </summary>
            private static string GetSubString(string value, string token)
            {
                string subString = null;

                int index = value.IndexOf(token);

                if( (index >= 0) && (value.Length > index + token.Length) )
                {
                    subString = value.Substring(index + token.Length);
                }

                return subString;
            }

            /// <summary>
            /// Extracts each field independently by label. Malformed text after a label, such as a
            /// missing closing quote, space or too few address characters, throws out of this
            /// conversion; callers wrap it in their own try.
            /// </summary>
            public static implicit operator _AccessPointInfo(string value)
            {
                _AccessPointInfo accessPointInfo = new _AccessPointInfo();
                string subString;

                accessPointInfo = new _AccessPointInfo();
                subString = GetSubString(value, "ESSID:");
                if( subString != null )
                {
                    // Text after "ESSID:" starts with a quote; this takes what lies between it and
                    // the next quote, so ESSID:"home" yields home.
                    subString = subString.Substring(1, subString.IndexOf("\"", 1) - 1);
                }

                accessPointInfo.ESSID = subString;

                subString = GetSubString(value, "Frequency:");
                if (subString != null)
                {
                    // Keeps everything up to and including GHz, so "2.437 GHz  Access" becomes
                    // "2.437 GHz", the exact form the Channel table expects.
                    subString = subString.Substring(0, subString.IndexOf("GHz") + "GHz".Length);
                }

                accessPointInfo.Frequency = subString;
                
                // Two labels are accepted for the MAC address: the first form is tried, then the
                // second.
                subString = GetSubString(value, "Access Point: ");
                if (subString == null)
                {
                    subString = GetSubString(value, "Address: ");
                }

                if (subString != null)
                {
                    // Seventeen characters are six hex pairs and five colons, such as
                    // 00:11:22:33:44:55; fewer remaining characters make Substring throw.
                    subString = subString.Substring(0, 17);
                }

                accessPointInfo.AccessPointMacAddress = subString;

                // Link Quality= is tried before the shorter Quality=; the value runs up to the
                // first space, so "70/70  Signal" gives "70/70", and text with no space makes
                // Substring throw.
                subString = GetSubString(value, "Link Quality=");
                if (subString == null)
                {
                    subString = GetSubString(value, "Quality=");
                }

                if (subString != null)
                {
                    subString = subString.Substring(0, subString.IndexOf(' '));
                }

                accessPointInfo.LinkQuality = subString;

                subString = GetSubString(value, "Signal level=");
                if (subString != null)
                {
                    // Keeps the number together with its dBm unit, as in "-45 dBm";
                    // SignalLevelPercentage relies on the space before the unit.
                    subString = subString.Substring(0, subString.IndexOf("dBm") + "dBm".Length);
                }

                accessPointInfo.SignalLevel = subString;
                return accessPointInfo;
            }

            public string ESSID
            {
                get
                {
                    return m_ESSID;
                }
                set
                {
                    m_ESSID = value;
                }
            }

            public string Frequency
            {
                get
                {
                    return m_frequency;
                }
                set
                {
                    m_frequency = value;
                }
            }

            /// <summary>
            /// Maps the exact frequency strings of 2.4 GHz channels 1 to 14 to their channel
            /// numbers. Any other text, including null or a 5 GHz frequency, falls to default and
            /// gives -1.
            /// </summary>
            public int Channel
            {
                get
                {
                    int channel;

                    switch (this.Frequency)
                    {
                        case "2.412 GHz": channel = 1; break;
                        case "2.417 GHz": channel = 2; break;
                        case "2.422 GHz": channel = 3; break;
                        case "2.427 GHz": channel = 4; break;
                        case "2.432 GHz": channel = 5; break;
                        case "2.437 GHz": channel = 6; break;
                        case "2.442 GHz": channel = 7; break;
                        case "2.447 GHz": channel = 8; break;
                        case "2.452 GHz": channel = 9; break;
                        case "2.457 GHz": channel = 10; break;
                        case "2.462 GHz": channel = 11; break;
                        case "2.467 GHz": channel = 12; break;
                        case "2.472 GHz": channel = 13; break;
                        case "2.484 GHz": channel = 14; break;
                        default: channel = -1; break;
                    }

                    return channel;
                }
            }

            public string AccessPointMacAddress
            {
                get
                {
                    return m_accessPointMacAddress;
                }
                set
                {
                    m_accessPointMacAddress = value;
                }
            }

            public string LinkQuality
            {
                get
                {
                    return m_linkQuality;
                }
                set
                {
                    m_linkQuality = value;
                }
            }

            public string SignalLevel
            {
                get
                {
                    return m_signalLevel;
                }
                set
                {
                    m_signalLevel = value;
                }
            }

            /// <summary>
            /// Parses the integer before the first space, then scales it linearly and clamps the
            /// result to 0..100. For "-45 dBm": 100 - 80 * (-20 - -45) / (-20 - -85) = 100 - 2000 /
            /// 65 = 100 - 30 = 70 with integer division. -85 gives 20, and anything above -20
            /// clamps to 100. A null level, or one with no space, throws.
            /// </summary>
            public int SignalLevelPercentage
            {
                get
                {
                    int level = int.Parse(this.SignalLevel.Substring(0, this.SignalLevel.IndexOf(' ')));
                    int minLevel = -20;
                    int maxLevel = -85;
                    int percentage = 100 - (80 * (minLevel - level)) / (minLevel - maxLevel);

                    if (percentage < 0)
                    {
                        percentage = 0;
                    }
                    else if (percentage > 100)
                    {
                        percentage = 100;
                    }

                    return percentage;
                }
            }

        };
        #endregion

        #region _NetworkSettings structure
        /// <summary>
        /// Device network configuration with a fixed 26-byte wire layout: a 6-byte MAC, then IPv4
        /// address, mask, gateway, primary DNS and secondary DNS at 4 bytes each.
        /// </summary>
        public struct _NetworkSettings
        {
            private _MacAddress m_macAdress;
            private IPAddress m_ipAddress;
            private IPAddress m_networkMask;
            private IPAddress m_defaultGateway;
            private IPAddress m_dns1;
            private IPAddress m_dns2;

            /// <summary>
            /// Packs the fields in wire order into 26 bytes. A null field or a MAC shorter than six
            /// bytes throws inside the try, and the method returns null rather than a partial
            /// buffer.
            /// </summary>
            public static implicit operator byte[](_NetworkSettings value)
            {
                byte[] buffer = null;

                int index = 0;

                try
                {
                    buffer = new byte[26];

                    // Mac address
                    Array.Copy(value.MacAddress, 0, buffer, index, 6);
                    index += 6;

                    // Ip address
                    Array.Copy(value.IpAddress.GetAddressBytes(), 0, buffer, index, 4);
                    index += 4;

                    // IP mask
                    Array.Copy(value.NetworkMask.GetAddressBytes(), 0, buffer, index, 4);
                    index += 4;

                    // Default Gateway
                    Array.Copy(value.DefaultGateway.GetAddressBytes(), 0, buffer, index, 4);
                    index += 4;

                    // Dns#1
                    Array.Copy(value.DnsPrimary.GetAddressBytes(), 0, buffer, index, 4);
                    index += 4;

                    // Dns#2
                    Array.Copy(value.DnsSecondary.GetAddressBytes(), 0, buffer, index, 4);
                    index += 4;

                }
                catch (Exception)
                {
                    buffer = null;
                }

                return buffer;
            }

            /// <summary>
            /// Unpacks the 26-byte layout in order. A short or null array stops at the first
            /// missing byte and returns whatever fields were already set, with no sign of failure:
            /// a 10-byte array gives MacAddress and IpAddress and leaves the rest null.
            /// </summary>
            public static implicit operator _NetworkSettings(byte[] value)
            {
                _NetworkSettings networkSettings = new _NetworkSettings();

                int i = 0;

                try
                {
                    networkSettings = new _NetworkSettings();

                    // The byte array converts implicitly to _MacAddress, which wraps it.
                    networkSettings.MacAddress = new byte[]{ value[i++],value[i++],value[i++],value[i++],value[i++],value[i++] };
                    networkSettings.IpAddress = new IPAddress(new byte[]{ value[i++], value[i++], value[i++], value[i++] });
                    networkSettings.NetworkMask = new IPAddress(new byte[] { value[i++], value[i++], value[i++], value[i++] });
                    networkSettings.DefaultGateway = new IPAddress(new byte[] { value[i++], value[i++], value[i++], value[i++] });
                    networkSettings.DnsPrimary = new IPAddress(new byte[] { value[i++], value[i++], value[i++], value[i++] });
                    networkSettings.DnsSecondary = new IPAddress(new byte[] { value[i++], value[i++], value[i++], value[i++] });
                }
                catch (Exception)
                {
                }

                return networkSettings;
            }

            public IPAddress DnsSecondary
            {
                get
                {
                    return m_dns2;
                }
                set
                {
                    m_dns2 = value;
                }
            }

            public IPAddress DnsPrimary
            {
                get
                {
                    return m_dns1;
                }
                set
                {
                    m_dns1 = value;
                }
            }

            public IPAddress DefaultGateway
            {
                get
                {
                    return m_defaultGateway;
                }
                set
                {
                    m_defaultGateway = value;
                }
            }

            public IPAddress NetworkMask
            {
                get
                {
                    return m_networkMask;
                }
                set
                {
                    m_networkMask = value;
                }
            }

            public IPAddress IpAddress
            {
                get
                {
                    return m_ipAddress;
                }
                set
                {
                    m_ipAddress = value;
                }
            }

            /// <summary>
            /// Default instances hold a _MacAddress around a null array until one is assigned.
            /// </summary>
            public _MacAddress MacAddress
            {
                get
                {
                    return m_macAdress;
                }
                set
                {
                    m_macAdress = value;
                }
            }
         };
        #endregion

        #region _MacAddress structure
        /// <summary>
        /// Thin wrapper around a byte array. The constructor and both conversions keep the same
        /// reference without copying, so writes through b0 to b5 show up in the original array. The
        /// indexers throw if the array is null or shorter than six bytes.
        /// </summary>
        public struct _MacAddress
        {
            private byte[] m_value;

            public static implicit operator byte[](_MacAddress value)
            {
                return value.m_value;
            }

            public static implicit operator _MacAddress(byte[] value)
            {
                return new _MacAddress(value);
            }

	        public _MacAddress(byte[] value)
            {
                m_value = value;
            }

            public byte b0
            {
                get
                {
                    return m_value[0];
                }
                set
                {
                    m_value[0] = value;
                }
            }
            public byte b1
            {
                get
                {
                    return m_value[1];
                }
                set
                {
                    m_value[1] = value;
                }
            }
            public byte b2
            {
                get
                {
                    return m_value[2];
                }
                set
                {
                    m_value[2] = value;
                }
            }
            public byte b3
            {
                get
                {
                    return m_value[3];
                }
                set
                {
                    m_value[3] = value;
                }
            }
            public byte b4
            {
                get
                {
                    return m_value[4];
                }
                set
                {
                    m_value[4] = value;
                }
            }
            public byte b5
            {
                get
                {
                    return m_value[5];
                }
                set
                {
                    m_value[5] = value;
                }
            }

            /// <summary>
            /// Formats as six upper-case two-digit hex bytes joined by colons, for example
            /// 00:1A:2B:3C:4D:5E.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}:{1}:{2}:{3}:{4}:{5}", b0.ToString("X2"), b1.ToString("X2"), b2.ToString("X2"), b3.ToString("X2"), b4.ToString("X2"), b5.ToString("X2"));
            }
        };
        #endregion

        #region _ConfigServer structure
        /// <summary>
        /// One configuration-server entry: a URL, a port sent as two bytes, and a flag sent as one
        /// byte.
        /// </summary>
        public struct _ConfigServer
        {
            private string m_url;
            private int m_port;
            private bool m_callFirst;

            public bool CallFirst
            {
                get
                {
                    return m_callFirst;
                }
                set
                {
                    m_callFirst = value;
                }
            }

            public int Port
            {
                get
                {
                    return m_port;
                }
                set
                {
                    m_port = value;
                }
            }

            public string Url
            {
                get
                {
                    return m_url;
                }
                set
                {
                    m_url = value;
                }
            }

            public _ConfigServer(string url, int port, bool callFirst)
            {
                m_url = url;
                m_port = port;
                m_callFirst = callFirst;
            }
        };
        #endregion
  
        #region communication management
        /// <summary>
        /// Written into bits 4 to 6 of every outgoing control byte.
        /// </summary>
        public const byte _PROTOCOL_VERSION = 0;

        /// <summary>
        /// Sequence nibble shared by all commands on this instance. It advances once for each
        /// command built, even one that then fails, and each reply must echo the value used.
        /// </summary>
        internal uns4 m_sequence = 0;

        /// <summary>
        /// Comunication interface component
        /// </summary>
        /// <value>Communication component</value>
        private IDownloadiCommunication m_communication;
        /// <summary>
        /// Link used by every send and receive; a new value takes effect from the next command.
        /// </summary>
        public IDownloadiCommunication Communication
        {
	        get 
	        {
                return m_communication;
	        }
	        set 
	        {
                m_communication = value;
	        }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="communication">Communication Interface component</param>
        public CDownloadiProtocol(IDownloadiCommunication communication)
        {
            m_communication = communication;
        }

        /// <summary>
        /// Reads one frame in wire order: control, group, function, return code, size high and low,
        /// Size payload bytes into response.Data, then CRC high and low. Any short read throws
        /// inside the try. The CRC is recomputed and the response bit checked, and every failure
        /// becomes RetCode Error. It returns true only for an intact reply whose return code is
        /// NoError; a device error code still leaves the parsed fields in response. A null response
        /// gets a new frame.
        /// </summary>
        protected bool ReceiveResponse(ref CDownloadiProtocolMTU response, int timeout)
        {
            if (response == null)
            {
                response = new CDownloadiProtocolMTU();
            }

            try
            {
                byte lb = 0;
                byte control = 0;
                byte group = 0;
                byte function = 0;
                byte retCode = 0;
                uns16 size = 0;
                byte[] data;
                uns16 crc = 0;

                // The payload is read into the frame's existing buffer, so the previous payload is
                // overwritten in place.
                data = response.Data;

                // The caller's timeout is handed to the link before any byte of this frame is
                // read.
                m_communication.SetTimeout(timeout);      

                // recieve control
                if (!m_communication.ReceiveByte(ref control))
                {
                    throw new Exception("failed receiving Control Byte");
                }

                // recieve function's group
                if (!m_communication.ReceiveByte(ref group))
                {
                    throw new Exception("failed receiving function's group");
                }

                // recieve function's code
                if (!m_communication.ReceiveByte(ref function))
                {
                    throw new Exception("failed receiving function code");
                }

                // recieve function's return code
                if (!m_communication.ReceiveByte(ref retCode))
                {
                    throw new Exception("failed receiving return code");
                }

                // recieve data size hi byte
                if (!m_communication.ReceiveByte(ref lb))
                {
                    throw new Exception("failed receiving size, hi byte");
                }
                size.high8 = lb;

                // recieve data size low byte
                if (!m_communication.ReceiveByte(ref lb))
                {
                    throw new Exception("failed receiving size, low byte");
                }
                size.low8 = lb;

                // recieve data
                data = response.Data;
                // Reads the whole payload in one call and requires exactly Size bytes; a size of 0
                // reads nothing.
                if (m_communication.Receive(data, 0, size) != size)
                {
                    throw new Exception("failed receiving data");
                }

                // recieve crc hi byte
                if (!m_communication.ReceiveByte(ref lb))
                {
                    throw new Exception("failed receiving crc hi byte");
                }
                crc.high8 = lb;

                // recieve crc low byte
                if (!m_communication.ReceiveByte(ref lb))
                {
                    throw new Exception("failed receiving crc low byte");
                }
                crc.low8 = lb;

                // Fields are stored only after every byte has arrived; on an earlier failure the
                // frame keeps its old header and data, and only RetCode changes.
                response.Control = control;
                response.Group = group;
                response.Function = function;
                response.RetCode = (_RetCode)retCode;
                response.Size = size;
                response.Data = data;
                response.Crc = crc;

                // ProcessCRC runs over the header just stored, so any corrupted byte makes the
                // sums differ.
                if (response.Crc != response.ProcessCRC())
                {
                    throw new Exception("CRC error.");
                }

                // Rejects a frame whose bit 7 marks a command instead of a reply.
                if (response.TypeOfMessage != _TypeOfMessage.Response)
                {
                    throw new Exception("Comando inesperado");
                }
            }
            catch (Exception)
            {
                // Because aux is shared, this also makes FunctionVersion read 12.
                response.RetCode = _RetCode.Error;
            }

            return (response.RetCode == _RetCode.NoError);
        }

        /// <summary>
        /// Sends a prepared frame and waits for its reply. It forces the command bit, recomputes
        /// the CRC, writes each field in the order ProcessCRC hashes them, reads the reply with
        /// ReceiveResponse, and then requires the reply to carry the same group, function and
        /// sequence nibble. Any failure sets the reply's RetCode to Error, and the return value is
        /// true only for a matching NoError reply.
        /// </summary>
        protected bool SendCommand(CDownloadiProtocolMTU command, ref CDownloadiProtocolMTU response, int timeout)
        {
            try
            {
                if (response == null)
                {
                    response = new CDownloadiProtocolMTU();
                }

                // The type bit lives in the control byte that the CRC covers, so it must be set
                // before the CRC is computed on the next line.
                command.TypeOfMessage = _TypeOfMessage.Command;

                command.Crc = command.ProcessCRC();

                uns16 size = command.Size;
                uns16 crc = command.Crc;

                // Only an RS232 link is purged before sending; other link types go straight to the
                // first byte.
                if (m_communication is CRS232Communication)
                {
                    ((CRS232Communication)(object)m_communication).Purge();
                }

                // send control
                if (!m_communication.Send(command.Control))
                {
                    throw new Exception("failed sending control byte.");
                }

                // send group
                if (!m_communication.Send(command.Group))
                {
                    throw new Exception("failed sending function's group.");
                }

                // send function
                if (!m_communication.Send(command.Function))
                {
                    throw new Exception("failed sending function's code.");
                }

                // send versio
                if (!m_communication.Send(command.FunctionVersion))
                {
                    throw new Exception("failed sending function's version.");
                }

                // send size hi byte
                if (!m_communication.Send(size.high8))
                {
                    throw new Exception("failed sending data length hi byte.");
                }

                // send size low byte
                if (!m_communication.Send(size.low8))
                {
                    throw new Exception("failed sending data length low byte.");
                }

                // send data
                if (!m_communication.Send(command.Data, 0, command.Size))
                {
                    throw new Exception("failed sending data.");
                }

                // send crc hi byte
                if (!m_communication.Send(crc.high8))
                {
                    throw new Exception("failed sending CRC hi byte.");
                }
 
                // send crc low byte
                if (!m_communication.Send(crc.low8))
                {
                    throw new Exception("failed sending CRC low byte.");
                }

                if (!ReceiveResponse(ref response, timeout))
                {
                    throw new Exception("failed to receive response.");
                }

                // check response group
                if (command.Group != response.Group)
                {
                    throw new Exception("failed, received wrong function's group.");
                }

                // check response function
                if (command.Function != response.Function)
                {
                    throw new Exception("failed. received wrong function's code.");
                }

                // Group and function alone cannot tell two identical commands apart; the echoed
                // sequence nibble ties the reply to this particular send.
                if (command.Sequential != response.Sequential)
                {
                    throw new Exception("failed. received wrong sequential number.");
                }
            }
            catch (Exception)
            {
                response.RetCode = _RetCode.Error;
            }

            return (response.RetCode == _RetCode.NoError);
        }

        /// <summary>
        /// Builds a command frame from raw arguments and sends it. It copies dataLength bytes of
        /// data, starting at dataOffset, into the frame's 512-byte buffer. A missing array, a short
        /// source or more than 512 bytes makes Array.Copy throw, which becomes Error. The reply
        /// frame is created before the try, so the out value is never null.
        /// </summary>
        protected bool SendCommand(byte group, byte function, byte functionVersion, ushort dataLength, int dataOffset, byte[] data, out CDownloadiProtocolMTU response, int timeout)
        {
            CDownloadiProtocolMTU commandMessage = new CDownloadiProtocolMTU();
            response = new CDownloadiProtocolMTU();

            try
            {
                commandMessage.TypeOfMessage = _TypeOfMessage.Command;
                commandMessage.ProtocolVersion = _PROTOCOL_VERSION;
                // Post-increment: this frame uses the current nibble, and the counter moves on
                // whether or not the send succeeds.
                commandMessage.Sequential = m_sequence++;
                commandMessage.Group = group;
                commandMessage.Function = function;
                commandMessage.FunctionVersion = functionVersion;        
                commandMessage.Size = dataLength;
                // A zero length skips the copy, which is what lets the no-payload overload pass a
                // null array.
                if (dataLength > 0)
                {
                    Array.Copy(data, dataOffset, commandMessage.Data, 0, dataLength);
                }
                commandMessage.Crc = commandMessage.ProcessCRC();

               if (!SendCommand(commandMessage, ref response, timeout))
               {
                   throw new Exception("failed sending command.");
               }
            }
            catch (Exception)
            {
                response.RetCode = _RetCode.Error;
            }

            return response.RetCode == _RetCode.NoError;
        }

        /// <summary>
        /// Sends a command with an empty payload.
        /// </summary>
        protected bool SendCommand(byte group, byte function, byte functionVersion, out CDownloadiProtocolMTU response, int timeout)
        {
            return SendCommand(group, function, functionVersion, (ushort)0, 0, null, out response, timeout);
        }

        #endregion

        #region commands and responses

        #region Id commands and responses

        /// <summary>
        /// Asks for the identity record. The reply must be 10 bytes (no MAC) or 16 bytes (with
        /// MAC); any other size fails. On failure deviceId is null and the method returns false.
        /// </summary>
        public bool GetDeviceId(out CDevideId deviceId, int timeout)
        {
            deviceId = new CDevideId();

            bool ackReceived;
            try
            {
                CDownloadiProtocolMTU response;

                if (!SendCommand((byte)Groups.Id.Value, (byte)Groups.Id.GetDeviceId, (byte)Groups.Id.GetDeviceIdVersion, out response, timeout))
                {
                    throw new Exception("Failed sending GetDeviceIdCommand");
                }

                if (response.Size != 10 && response.Size != 16)
                {
                    throw new Exception("Invalid response length");
                }

                // The conversion reads from the full 512-byte buffer, so its MAC read always
                // succeeds here and would take stale bytes for a 10-byte reply.
                deviceId = (CDevideId)response.Data;

                // Clears the MAC when the reply had no MAC bytes.
                if (response.Size < 16)
                {
                    deviceId.MacAddressReset();
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                deviceId = null;
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Payload is the serial number high byte first, followed by the MAC bytes if any: serial
        /// 0x01020304 with a six-byte MAC sends 10 bytes, 01 02 03 04 and then the MAC; a null MAC
        /// sends only 4 bytes.
        /// </summary>
        public bool SetDeviceId(uint serialNumber, byte[] macAdddress, int timeout)
        {
            bool ackReceived = true;

            try
            {
                //
                // 1.- prepare data
                //
               
                uns32 tmp = serialNumber;
                ushort dataSize = (ushort)(4 + (macAdddress != null? macAdddress.Length: 0));
                byte[] data = new byte[dataSize];

                data[0] = tmp.high8;
                data[1] = tmp.midH8;
                data[2] = tmp.midL8;
                data[3] = tmp.low8;

                for (int i = 4; i < dataSize; i++)
                {
                    data[i] = macAdddress[i - 4];
                }

                //
                //    send command to pis
                //
                CDownloadiProtocolMTU response;
 
                if (!SendCommand((byte)Groups.Id.Value, (byte)Groups.Id.SetDeviceId, (byte)Groups.Id.SetDeviceIdVersion, dataSize, 0, data, out response, timeout))
                {
                    throw new Exception("Failed sending \"SetDeviceId\" command");
                }
                ackReceived = response.RetCode == _RetCode.NoError;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }
        #endregion

        #region config commands
 

        /// <summary>
        /// Reads configuration slots. The request is the byte 2, a zero byte, then one byte per
        /// slot index. The reply payload, parsed by the callers, is a series of
        /// [slot][length][length bytes] entries. On any failure response is set to null and false
        /// is returned.
        /// </summary>
        public bool GetConfig(byte[] indexes, out CDownloadiProtocolMTU response, int timeout)
        {
            bool ackReceived = true;

            try
            {
                byte[] requestData = new byte[indexes.Length + 2];
                requestData[0] = 2;
                requestData[1] = 0;         // padding...
                Array.Copy(indexes, 0, requestData, 2, indexes.Length);

                // 2.- send command
               
                if (!SendCommand((byte)Groups.Config.Value, (byte)Groups.Config.GetConfig, (byte)Groups.Config.GetConfigVersion, (ushort)requestData.Length, 0, requestData, out response, timeout))
                {
                    throw new Exception("Failed sending \"GetConfig\" command");
                }

                ackReceived = response.RetCode == _RetCode.NoError;
            }
            catch (Exception)
            {
                ackReceived = false;
                response = null;
            }

            return ackReceived;
        }
    
        #region ConfigErease
        /// <summary>
        /// Clears slots index0 through index1 by writing each one with a zero-length entry through
        /// SetConfig: (0, 9) sends 20 bytes, 00 00 01 00 ... 09 00. When index0 exceeds index1 the
        /// payload is empty. Slot numbers are cast to a byte, and more than 256 slots overrun the
        /// 512-byte buffer and return false.
        /// </summary>
        public bool ConfigErase(int index0, int index1, int timeout)
        {
            bool ackReceived = false;

            try
            {
                CDownloadiProtocolMTU response;
                byte[] requestData = new byte[512];
                int index = 0;

                while (index0 <= index1)
                {
                    requestData[index++] = (byte)index0++;
                    requestData[index++] = 0;
                }

                // 2.- send command
               
                if (!SendCommand((byte)Groups.Config.Value, (byte)Groups.Config.SetConfig, (byte)Groups.Config.SetConfigVersion, (ushort)index, 0, requestData, out response, timeout))
                {
                    throw new Exception("Failed sending SetConfigErase");
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Wireless settings occupy slots 0 to 9, the same range GetConfigWireless reads.
        /// </summary>
        public bool ConfigEraseWireless(int timeout)
        {
            return ConfigErase(0, 9, timeout);
        }

        /// <summary>
        /// Server settings occupy slots 10 to 19, the same range GetConfigServer reads and
        /// SetConfigServer writes.
        /// </summary>
        public bool ConfigEraseServer(int timeout)
        {
            return ConfigErase(10, 19, timeout);
        }

        #endregion ConfigErease

        #region ConfigWireless
        
        /// <summary>
        /// Reads wireless slots 0 to 9 and decodes each non-empty entry as a NUL-terminated SSID, a
        /// NUL-terminated key and an optional NUL-terminated security text. Entries of length 0,
        /// the erased slots, are skipped. The list is created before the try, so on failure it
        /// keeps the entries parsed so far and the method returns false.
        /// </summary>
        public bool GetConfigWireless(out List<_AccessPointSettings> apns, int timeout)
        {
            bool ackReceived = true;

            apns = new List<_AccessPointSettings>();

            try
            {
                CDownloadiProtocolMTU response;

                byte[] requestData = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

                // 2.- send command
               
                if (!GetConfig(requestData, out response, timeout))
                {
                    throw new Exception("Failed sending \"GetConfigWireless\" command");
                }

                byte length;
                string ssid;
                string psk;
                string security = null;

                int index = 0;
                while (index < response.Size)
                {
                    // Skips the slot number; entries are taken in reply order, not by slot.
                    index++;
                    length = response.Data[index++];
                    if (length > 0)
                    {
                        // The string is cut at its first NUL; a missing NUL makes Substring throw
                        // and the call fail. Advancing by the string length assumes one byte per
                        // character in Encoding.Default.
                        ssid = Encoding.Default.GetString(response.Data, index, length);
                        ssid = ssid.Substring(0, ssid.IndexOf('\0'));
                        index += ssid.Length + 1;
                        // Remaining entry length after the SSID. For an entry net\0 key\0
                        // WPA-PSK\0 of length 16, this leaves 12, and after the key 8, for the
                        // security text.
                        length -= (byte)(ssid.Length + 1);

                        psk = Encoding.Default.GetString(response.Data, index, length);
                        psk = psk.Substring(0, psk.IndexOf('\0'));
                        index += psk.Length + 1;
                        length -= (byte)(psk.Length + 1);

                        // If nothing remains after the key, the entry has no security text.
                        if (length > 0)
                        {
                            security = Encoding.Default.GetString(response.Data, index, length);
                            security = security.Substring(0, security.IndexOf('\0'));
                            index += security.Length + 1;
                        }

                        apns.Add(new _AccessPointSettings(ssid, psk, security));
                    }
                }
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Writes each access point as [slot][length][SSID\0][key\0][security\0], numbering slots
        /// from 0 in list order. The length counts the three strings plus three terminators, so
        /// net, key and WPA-PSK give 3 + 3 + 7 + 3 = 16. Everything goes in one SetConfig frame;
        /// overrunning its 512-byte buffer, or a null string, makes the call return false.
        /// </summary>
        public bool SetConfigWireless(List<_AccessPointSettings> apns,  int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU response;
                byte[] requestData = new byte[512];
                int requestLength = 0;
                int index = 0;
                     
                foreach (_AccessPointSettings  apn1 in apns)
                {
                    string security = Priteren.Common.CUtil.GetEnumValueDescription(apn1.Security);
                    requestData[requestLength++] = (byte)index++;
                    requestData[requestLength++] = (byte)(apn1.SSID.Length + apn1.PSK.Length + security.Length + 3);  // 3 = 3 x (strings terminator)


                    // ssid
                    Array.Copy(Encoding.Default.GetBytes(apn1.SSID), 0, requestData, requestLength, apn1.SSID.Length);
                    requestLength += apn1.SSID.Length;
                    requestData[requestLength++] = (byte)0;

                    // psk
                    Array.Copy(Encoding.Default.GetBytes(apn1.PSK), 0, requestData, requestLength, apn1.PSK.Length);
                    requestLength += apn1.PSK.Length;
                    requestData[requestLength++] = (byte)0;

                    // security
                    Array.Copy(Encoding.Default.GetBytes(security), 0, requestData, requestLength, security.Length);
                    requestLength += security.Length;
                    requestData[requestLength++] = (byte)0;
                }

                // 2.- send command
               
                if (!SendCommand((byte)Groups.Config.Value, (byte)Groups.Config.SetConfig, (byte)Groups.Config.SetConfigVersion, (ushort)requestLength, 0, requestData, out response, timeout))
                {
                    throw new Exception("Failed sending SetConfigWireless");
                }
 
            }
            catch (Exception)
            {
                ackReceived = false;
            }


            return ackReceived;
        }
        #endregion

        #region ConfigServer

        /// <summary>
        /// Reads server slots 10 to 19. Each non-empty entry is a NUL-terminated URL, a port high
        /// byte first and a flag byte: 0A 07 73 72 76 00 1F 90 01 gives URL srv, port 0x1F90 = 8080
        /// and CallFirst true. Any byte of 1 or more counts as true. Entries parsed before a
        /// failure stay in the list.
        /// </summary>
        public bool GetConfigServer(out List<_ConfigServer> servers, int timeout)
        {
            bool ackReceived = true;

            servers =  new List<_ConfigServer>();

            try
            {
                CDownloadiProtocolMTU response;

                byte[] requestData = new byte[]{10,11,12,13,14,15,16,17,18,19};

                // 2.- send command
               
                if (!GetConfig(requestData, out response, timeout))
                {
                    throw new Exception("Failed sending \"GetConfigServer\" command");
                }

                byte length;
                int index;

                index = 0;
                while (index < response.Size)
                {
                    index++;
                    length = response.Data[index++];
                    if (length > 0)
                    {
                        _ConfigServer server = new _ConfigServer();
                        uns16 port = 0;

                        // Decodes the whole entry, port bytes included, then cuts at the first NUL
                        // so only the URL remains.
                        server.Url = Encoding.Default.GetString(response.Data, index, length);
                        server.Url = server.Url.Substring(0, server.Url.IndexOf('\0'));
                        index += server.Url.Length + 1;

                        port.high8 = response.Data[index++];
                        port.low8 = response.Data[index++];
                        server.Port = port;

                        server.CallFirst = response.Data[index++] >= 1;

                        servers.Add(server);
                    }
                }
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Writes each server as [slot][length][URL\0][port high][port low][flag], numbering slots
        /// from 10 in list order. The length is the URL length plus 4 for the terminator, two port
        /// bytes and the flag, so srv on port 8080 with CallFirst set gives 0A 07 73 72 76 00 1F 90
        /// 01.
        /// </summary>
        public bool SetConfigServer(List<_ConfigServer> servers, int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU response;
                byte[] requestData = new byte[512];
                int requestLength = 0;
                int index = 10;
                byte length;
                uns16 port;

                foreach (_ConfigServer server in servers)
                {
                    length = (byte)(server.Url.Length + 4);
                    requestData[requestLength++] = (byte)index++;
                    requestData[requestLength++] = length;

                    // url
                    Array.Copy(Encoding.Default.GetBytes(server.Url), 0, requestData, requestLength, server.Url.Length);
                    requestLength += server.Url.Length;
                    requestData[requestLength++] = (byte)0;

                    // port
                    port = (uns16)server.Port;
                    requestData[requestLength++] = port.high8;
                    requestData[requestLength++] = port.low8;

                    // call first call back
                    requestData[requestLength++] = (byte)(server.CallFirst ? 1 : 0);
                }

                // 2.- send command
               
                if (!SendCommand((byte)Groups.Config.Value, (byte)Groups.Config.SetConfig, (byte)Groups.Config.SetConfigVersion, (ushort)requestLength, 0, requestData, out response, timeout))
                {
                    throw new Exception("Failed sending SetConfigServer");
                }

            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }
        #endregion

        #region ConfigNetwork
        /// <summary>
        /// Requests the network configuration and decodes the first 26 bytes of the reply buffer
        /// through the _NetworkSettings conversion. On failure the out value comes from converting
        /// a null array, which the conversion catches, so every field is null.
        /// </summary>
        public bool GetConfigNetwork(out _NetworkSettings networkSettings, int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU response;

                // 2.- send command
               
                if (!SendCommand((byte)Groups.Config.Value, (byte)Groups.Config.GetNetworkConfig, (byte)Groups.Config.GetNetworkConfigVersion, out response, timeout))
                {
                    throw new Exception("Failed sending SetConfigServer");
                }

                networkSettings = (_NetworkSettings)response.Data;
            }
            catch (Exception)
            {
                ackReceived = false;
                networkSettings = (_NetworkSettings)(byte[])null;
            }

            return ackReceived;
        }

        #endregion

        #endregion

        #region shell commands

        /// <summary>
        /// Sends the command line as NUL-terminated bytes and collects its output. Each reply frame
        /// with data adds its payload minus the last byte, the terminator, and then the next frame
        /// is read; an empty frame ends the loop. For frames "ab\0", "c\0" and then an empty one,
        /// the result is abc. Any failure returns false with a null response.
        /// </summary>
        public bool ShellExecuteCommand(string command, out string response, int timeout)
        {
 
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU message;
                // One byte per character plus the terminator; this assumes Encoding.Default yields
                // a single byte per character.
                byte[] data = new byte[command.Length + 1];

                Array.Copy(Encoding.Default.GetBytes(command), data, command.Length);
                data[data.Length - 1] = 0;

                if (!SendCommand((byte)Groups.Shell.Value, (byte)Groups.Shell.ExecuteCommand, (byte)Groups.Shell.ExecuteCommandVersion, (ushort)data.Length, 0, data, out message, timeout))
                {
                    throw new Exception("Failed sending ShellExecuteCommand");
                }

                response = "";

                // The first chunk comes from the reply already checked by SendCommand; later
                // frames are checked for group and function here but not for sequence.
                while (message.Size > 0)
                {
                    response += Encoding.Default.GetString(message.Data, 0, message.Size - 1);

                    if (!ReceiveResponse(ref message, timeout))
                    {
                        throw new Exception("failed to receive response.");
                    }

                    // check response group
                    if ((byte)Groups.Shell.Value != message.Group)
                    {
                        throw new Exception("failed, received wrong function's group.");
                    }

                    // check response function
                    if (message.Function != (byte)Groups.Shell.ExecuteCommand)
                    {
                        throw new Exception("failed. received wrong function's code.");
                    }

                    // check response version
                    if (message.FunctionVersion != (byte)Groups.Shell.ExecuteCommandVersion)
                    {
                        throw new Exception("failed. received wrong sequential number.");
                    }

                }

            }
            catch (Exception)
            {
                ackReceived = false;
                response = null;
            }


            return ackReceived;
        }

        #region functions for 205 

        /// <summary>
        /// Runs iwconfig on wlan0 and parses all of its output as a single _AccessPointInfo. A
        /// parse exception gives a default struct and false.
        /// </summary>
        public bool ShellExecuteIwConfig(out _AccessPointInfo response, int timeout)
        {
            bool ackReceived;

            try
            {
                string responseString;

                if (!ShellExecuteCommand("iwconfig wlan0", out responseString, timeout))
                {
                    throw new Exception("Error sending \"ShellExecuteIwConfig\" command");
                }

                response = (_AccessPointInfo)responseString;

                ackReceived = true;
            }
            catch (Exception)
            {
                response = new _AccessPointInfo();
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Returns the device's IR status log text by running cat on a fixed path through the shell
        /// command; null and false on failure. Get1WireStatus and GetInternalStatus below follow
        /// the same pattern with other log files.
        /// </summary>
        public bool GetIrStatus(out string status, int timeout)
        {
            try
            {
                if (!ShellExecuteCommand("cat /var/log/remote_wifi_ir_status.log", out status, timeout))
                {
                    throw new Exception("Error sending \"GetIrStatus\" command");
                }

                return true;
            }
            catch (Exception)
            {
                status = null;
                return false;
            }
        }

        public bool Get1WireStatus(out string status, int timeout)
        {
            try
            {
                if (!ShellExecuteCommand("cat /var/log/remote_wifi_1wire_status.log", out status, timeout))
                {
                    throw new Exception("Error sending \"Get1WireStatus\" command");
                }

                return true;
            }
            catch (Exception)
            {
                status = null;

                return false;
            }
        }

        public bool GetInternalStatus(out string status, int timeout)
        {
            try
            {
                if (!ShellExecuteCommand("cat /var/log/remote_wifi_status.log", out status, timeout))
                {
                    throw new Exception("Error sending \"GetInternalStatus\" command");
                }

                return true;
            }
            catch (Exception)
            {
                status = null;
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Runs a scan and splits the output on the indented Cell marker, so each piece after the
        /// first describes one access point and the first is the header before any cell. Each piece
        /// is parsed on its own, and one that throws is dropped without failing the whole call. A
        /// piece with neither ESSID nor MAC, such as the header, is left out.
        /// </summary>
        public bool ShellExecuteIwList(out List<_AccessPointInfo> response, int timeout)
        {
            bool ackReceived = true;

            response = new List<_AccessPointInfo>();

            try
            {
                string responseString;

                if (!ShellExecuteCommand("iwlist wlan0 scanning", out responseString, timeout))
                {
                    throw new Exception("Error sending \"ShellExecuteIwConfig\" command");
                }

                string[] APinfo = responseString.Split( new string[]{"          Cell "}, StringSplitOptions.None);
    
                
                for (int i = 0; i < APinfo.Length; i++)
                {
                    try
                    {
                        _AccessPointInfo accessPointInfo = new _AccessPointInfo();
                        accessPointInfo = APinfo[i];

                        if (accessPointInfo.ESSID != null || accessPointInfo.AccessPointMacAddress != null)
                        {
                            response.Add(accessPointInfo);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        #endregion

        #region file commands
 
        /// <summary>
        /// Sends the file name as NUL-terminated bytes, with one byte per character as in
        /// ShellExecuteCommand. Only success or failure is reported.
        /// </summary>
        public bool FileCreate(string fileName, int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU message;
                byte[] data = new byte[fileName.Length + 1];

                Array.Copy(Encoding.Default.GetBytes(fileName), data, fileName.Length);
                data[data.Length - 1] = 0;

                if (!SendCommand((byte)Groups.File.Value, (byte)Groups.File.Create, (byte)Groups.File.CreateVersion, (ushort)data.Length, 0, data, out message, timeout))
                {
                    throw new Exception("Failed sending ShellExecuteCommand");
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Sends length bytes of data, starting at offset, as one Append frame. The frame buffer
        /// holds 512 bytes, so a longer length makes the copy throw and the call return false;
        /// larger content has to be sent over several calls.
        /// </summary>
        public bool FileAppend(byte[] data, int offset, ushort length, int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU message;

                if (!SendCommand((byte)Groups.File.Value, (byte)Groups.File.Append, (byte)Groups.File.AppendVersion, length, offset, data, out message, timeout))
                {
                    throw new Exception("Failed sending ShellExecuteCommand");
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        /// <summary>
        /// Sends Close with no payload; the device names no file, so it acts on whatever Create set
        /// up.
        /// </summary>
        public bool FileClose(int timeout)
        {
            bool ackReceived = true;

            try
            {
                CDownloadiProtocolMTU message;

                if (!SendCommand((byte)Groups.File.Value, (byte)Groups.File.Close, (byte)Groups.File.CloseVersion, out message, timeout))
                {
                    throw new Exception("Failed sending ShellExecuteCommand");
                }

                ackReceived = true;
            }
            catch (Exception)
            {
                ackReceived = false;
            }

            return ackReceived;
        }

        #endregion

        #endregion
    }

}
