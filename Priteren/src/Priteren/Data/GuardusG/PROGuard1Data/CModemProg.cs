/*
 * Holds a modem's remote-programming record and moves it between three forms: a packed binary
 * layout handled by Serialize, a set of dialing options exchanged with CModemSettingsData through
 * the explicit conversion, and the init and dial AT strings. Writing emits a fixed header followed
 * by the strings, with offsets and lengths computed from the current values. Loading reads the
 * same header, then the strings, and rebuilds the dialing options by parsing the strings with a
 * driver chosen from ModemId. UpdateStrings goes the other way, regenerating the strings from the
 * options. CalculateCRC and GetDataLength both serialize into a memory stream, so they reflect
 * exactly what Serialize writes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Common.ModemDrv;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    /// <summary>
    /// The constructor calls Empty, which resets only the header fields and the strings. The
    /// dialing option properties, PrefixPhoneNumber through ExtraConfiguration, are not part of the
    /// binary header; they are filled by loading or by callers.
    /// </summary>
    public class CModemProg
    {
        /// <summary>
        /// Fixed at 0x01, while Empty sets the stored Version to 0x00; nothing in this class copies
        /// one into the other.
        /// </summary>
        public static byte CurrentVersion
        {
            get
            {
                return 0x01;
            }
        }


        /// <summary>
        /// True when the stored id equals ModemProg. Serialize reads that id first when loading,
        /// and Empty clears it to zero.
        /// </summary>
        public bool Specified { get { return ModemProgId == STRUCTS_ID.ModemProg; } }
        //STRUCT ModemProg
        private UInt16 m_modemProgId;

        /// <summary>
        /// The id is kept as a raw UInt16 so Serialize can pass the field by ref; this property
        /// only casts it to and from STRUCTS_ID.
        /// </summary>
        public STRUCTS_ID ModemProgId
        {
            get { return (STRUCTS_ID)m_modemProgId; }
            set { m_modemProgId = (UInt16)value; }
        }

        private byte m_version;
        public byte Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        private byte m_DTERate;
        /// <summary>
        /// Raw byte stored in the record. Speed can read it only while it is one of the keys of
        /// s_baudRateMap.
        /// </summary>
        public byte DTERate
        {
            get { return m_DTERate; }
            set { m_DTERate = value; }
        }

        /// <summary>
        /// Maps the raw DTERate byte to a baud rate. The entries are listed from the slowest rate
        /// to the fastest, and the Speed setter walks the keys in enumeration order.
        /// </summary>
        private static Dictionary<byte, Common.ModemDrv.BaudRate> s_baudRateMap = new Dictionary<byte, Common.ModemDrv.BaudRate>()
            {
                {95,Common.ModemDrv.BaudRate.br02400},
                {47,Common.ModemDrv.BaudRate.br04800},
                {23,Common.ModemDrv.BaudRate.br09600},
                {15,Common.ModemDrv.BaudRate.br14400},
                {11,Common.ModemDrv.BaudRate.br19200},
                {7,Common.ModemDrv.BaudRate.br28800},
                {5,Common.ModemDrv.BaudRate.br38400},
                {3,Common.ModemDrv.BaudRate.br57600},
                {1,Common.ModemDrv.BaudRate.br115200},
                {0,Common.ModemDrv.BaudRate.br230400}
            };

        public Common.ModemDrv.BaudRate Speed
        {
            get
            {
                // Throws KeyNotFoundException when DTERate holds a byte that is not a key, for
                // example one loaded from a stream. The default 0 reads as br230400.
                return s_baudRateMap[m_DTERate];
            }
            // Picks the fastest listed rate that does not exceed the requested one. It walks the
            // keys, stores each one whose rate is not above value, and returns at the first rate
            // above it. With keys in listed order and enum values rising with the rate, setting
            // br09600 stores 95, then 47, then 23, and returns at 15 (br14400), leaving 23. A
            // value below br02400 returns at once and leaves DTERate unchanged.
            set
            {
                foreach (byte index in s_baudRateMap.Keys)
                {
                    if (s_baudRateMap[index] > value)
                        return;
                    m_DTERate = index;
                }
            }
        }


        private byte m_retryCount;
        public byte RetryCount
        {
            get { return m_retryCount; }
            set { m_retryCount = value; }
        }

        private UInt16 m_retryInterval;
        /// <summary>
        /// The value is stored multiplied by 334 and read back by integer division, so setting 10
        /// stores 3340 (the Empty default) and reads 10. The product is cast to UInt16, which in
        /// the default unchecked context keeps the low 16 bits. For example, 196 stores 65464, but
        /// 197 gives 65798, which is stored as 262 and reads back as 0.
        /// </summary>
        public UInt16 RetryInterval
        {
            get { return (UInt16)(m_retryInterval / 334); }
            set { m_retryInterval = (UInt16)(value * 334); }
        }

        private UInt16 m_commandTimeout;
        public UInt16 CommandTimeout
        {
            get { return m_commandTimeout; }
            set { m_commandTimeout = value; }
        }

        private byte m_param1;// 8 bits => bit0=useareacode
        /// <summary>
        /// Only bit 0 is touched: setting ORs in 0x01 and clearing ANDs with 0xFE. The other seven
        /// bits, as read from the stream, survive.
        /// </summary>
        public bool UseAreaCode
        {
            get { return (m_param1 & 0x01) == 0x01; }
            set
            {
                m_param1 = (byte)(value ? (m_param1 | 0x01) : m_param1 & 0xFE);
            }
        }

        private uint m_countryId;// 32 bits => Locale-Identificator ou 0xFFFFFFFF (Unknown)

        public uint CountryId
        {
            get { return m_countryId; }
            set { m_countryId = value; }
        }

        private uint m_countryCode;//             32 bits => lib internal codes
        public uint CountryCode
        {
            get { return m_countryCode; }
            set { m_countryCode = value; }
        }

        private string m_initString; // INIT STRING

        /// <summary>
        /// UpdateStrings regenerates InitString and DialString, and loading parses them back into
        /// the dialing options. All five strings are written after the header in this order: init,
        /// dial, modem id, phone number, area code.
        /// </summary>
        public string InitString
        {
            get { return m_initString; }
            set { m_initString = value; }
        }
        private string m_dialString; // DIAL STRING

        public string DialString
        {
            get { return m_dialString; }
            set { m_dialString = value; }
        }

        private string m_modemId; // MODEM ID STRING

        public string ModemId
        {
            get { return m_modemId; }
            set { m_modemId = value; }
        }

        private string m_phoneNumber; // CENTRAL PHONE NUMBER

        public string PhoneNumber
        {
            get { return m_phoneNumber; }
            set { m_phoneNumber = value; }
        }

        private string m_areaCode;

        public string AreaCode
        {
            get { return m_areaCode; }
            set { m_areaCode = value; }
        }

        private Common.Constants._RemoteTypes m_interfaceCode;
        /// <summary>
        /// Not part of the binary record. It is derived from ModemId by UpdateStrings and by
        /// Serialize when loading.
        /// </summary>
        public Common.Constants._RemoteTypes InterfaceCode
        {
            get { return m_interfaceCode; }
            set { m_interfaceCode = value; }
        }

        private int m_prefixPhoneNumber;
        /// <summary>
        /// -1 means no prefix: the conversion to CModemSettingsData leaves the prefix unspecified
        /// for -1, and loading stores -1 when the translated settings carry none. A new instance
        /// holds 0, not -1, because Empty does not touch this field.
        /// </summary>
        public int PrefixPhoneNumber
        {
            get { return m_prefixPhoneNumber; }
            set { m_prefixPhoneNumber = value; }
        }

        private Common.ModemDrv.TonePulseDial m_tonePulse;
        public Common.ModemDrv.TonePulseDial TonePulse
        {
            get { return m_tonePulse; }
            set { m_tonePulse = value; }
        }

        private Common.ModemDrv.SpeakerVolumeLevels m_speakerVolume;
        public Common.ModemDrv.SpeakerVolumeLevels SpeakerVolume
        {
            get { return m_speakerVolume; }
            set { m_speakerVolume = value; }
        }

        private bool m_waitSignalBeforeDial;
        public bool WaitSignalBeforeDial
        {
            get { return m_waitSignalBeforeDial; }
            set { m_waitSignalBeforeDial = value; }
        }

        private UInt16 m_timeCancelCallNotConnected;
        /// <summary>
        /// Zero means not set. The conversion marks this timeout and TimeCancelCallIdle as
        /// specified only when they are above zero, and loading stores 0 when the translated
        /// settings lack them.
        /// </summary>
        public UInt16 TimeCancelCallNotConnected
        {
            get { return m_timeCancelCallNotConnected; }
            set { m_timeCancelCallNotConnected = value; }
        }

        private UInt16 m_timeCancelCallIdle;
        public UInt16 TimeCancelCallIdle
        {
            get { return m_timeCancelCallIdle; }
            set { m_timeCancelCallIdle = value; }
        }

        private bool m_useErrorControl;
        public bool UseErrorControl
        {
            get { return m_useErrorControl; }
            set { m_useErrorControl = value; }
        }

        private bool m_useErrorControlRequestToConnection;
        public bool UseErrorControlRequestToConnection
        {
            get { return m_useErrorControlRequestToConnection; }
            set { m_useErrorControlRequestToConnection = value; }
        }

        private bool m_useErrorControlCompactData;
        public bool UseErrorControlCompactData
        {
            get { return m_useErrorControlCompactData; }
            set { m_useErrorControlCompactData = value; }
        }

        private bool m_useErrorControlCellularProtocol;
        public bool UseErrorControlCellularProtocol
        {
            get { return m_useErrorControlCellularProtocol; }
            set { m_useErrorControlCellularProtocol = value; }
        }

        private Common.ModemDrv.ModulationTypes m_modulationType;
        public Common.ModemDrv.ModulationTypes ModulationType
        {
            get { return m_modulationType; }
            set { m_modulationType = value; }
        }

        private string m_extraConfiguration;
        public string ExtraConfiguration
        {
            get { return m_extraConfiguration; }
            set { m_extraConfiguration = value; }
        }

        public CModemProg()
        {
            Empty();
        }

        /// <summary>
        /// Copies the dialing options into a new CModemSettingsData and marks each one specified,
        /// except the prefix when it is -1 and the two cancel timeouts when they are 0. Header
        /// fields and strings are not copied. Any exception, including one from a null modemProg,
        /// is caught, and the result is then null.
        /// </summary>
        public static explicit operator Common.ModemDrv.CModemSettings.CModemSettingsData(CModemProg modemProg)
        {
            Common.ModemDrv.CModemSettings.CModemSettingsData cmod = new Common.ModemDrv.CModemSettings.CModemSettingsData();
            try
            {
                if (modemProg.PrefixPhoneNumber != -1)
                {
                    cmod.PrefixPhoneNumberSpecified = true;
                    cmod.PrefixPhoneNumber = modemProg.PrefixPhoneNumber;
                }
                else
                    cmod.PrefixPhoneNumberSpecified = false;

                cmod.TonePulseSpecified = true;
                cmod.TonePulse = modemProg.TonePulse;

                cmod.SpeakerVolumeSpecified = true;
                cmod.SpeakerVolume = modemProg.SpeakerVolume;

                cmod.WaitSignalBeforeDialSpecified = true;
                cmod.WaitSignalBeforeDial = modemProg.WaitSignalBeforeDial;

                if (modemProg.TimeCancelCallNotConnected > 0)
                {
                    cmod.TimeCancelCallNotConnectedSpecified = true;
                    cmod.TimeCancelCallNotConnected = modemProg.TimeCancelCallNotConnected;
                }
                else
                    cmod.TimeCancelCallNotConnectedSpecified = false;

                if (modemProg.TimeCancelCallIdle > 0)
                {
                    cmod.TimeCancelCallIdleSpecified = true;
                    cmod.TimeCancelCallIdle = modemProg.TimeCancelCallIdle;
                }
                else
                    cmod.TimeCancelCallIdleSpecified = false;

                cmod.UseErrorControlSpecified = true;
                cmod.UseErrorControl = modemProg.UseErrorControl;

                cmod.UseErrorControlRequestToConnectionSpecified = true;
                cmod.UseErrorControlRequestToConnection = modemProg.UseErrorControlRequestToConnection;

                cmod.UseErrorControlCompactDataSpecified = true;
                cmod.UseErrorControlCompactData = modemProg.UseErrorControlCompactData;

                cmod.UseErrorControlCellularProtocolSpecified = true;
                cmod.UseErrorControlCellularProtocol = modemProg.UseErrorControlCellularProtocol;

                cmod.ModulationTypeSpecified = true;
                cmod.ModulationType = modemProg.ModulationType;

                cmod.ExtraConfigurationSpecified = true;
                cmod.ExtraConfiguration = modemProg.ExtraConfiguration;
            }
            catch (Exception)
            {
                cmod = null;
            }

            return cmod;
        }

        /// <summary>
        /// Rebuilds InitString and DialString from the current dialing options and PhoneNumber. The
        /// options are captured through the explicit conversion, and a null or empty ModemId is
        /// replaced by the generic modem's description. The driver and InterfaceCode are then
        /// looked up from ModemId, and CreateATCommands writes both strings straight into their
        /// backing fields.
        /// </summary>
        public void UpdateStrings()
        {
            Common.ModemDrv.CModemSettings cmod = new Priteren.Common.ModemDrv.CModemSettings();
            CModemSettings.CModemSettingsData cmodData = (CModemSettings.CModemSettingsData)this;

            if (ModemId == null || ModemId.Length == 0)
                ModemId = CModemSettings.GetModemDesc(Common.Constants._RemoteTypes.RIModemTypeGeneric);

            Common.ModemDrv.IModemDrv modem = Common.ModemDrv.CModemSettings.GetModemDrv(ModemId);
            m_interfaceCode = Common.ModemDrv.CModemSettings.GetModemType(ModemId);

            uint areaCodeValue;
            if (uint.TryParse(AreaCode, out areaCodeValue) == false)
                areaCodeValue = 0;

            cmod.CreateATCommands(modem, cmodData, PhoneNumber, out m_initString, out m_dialString);
        }

        /// <summary>
        /// Reads the record when isLoading is true and writes it otherwise, using the same sequence
        /// of CSerialize.Serialize calls, so the field order below is the binary layout in both
        /// directions. It also returns true when it fails while the id differs from ModemProg. So a
        /// stream without a modem record, or an instance with another id, counts as success with
        /// nothing processed past the id, and Specified stays false. Once the id matches, any later
        /// failure returns false.
        /// </summary>
        public bool Serialize(System.IO.Stream dataStream, bool isLoading)
        {
            bool success;
            try
            {
                // Read the type of the structure:
                if (CSerialize.Serialize(ref m_modemProgId, dataStream, isLoading) == false)
                    throw new Exception("não há informações de programação remota");
                // A mismatched id ends processing right after the id, before any other field is
                // read or written.
                if (m_modemProgId != (UInt16)STRUCTS_ID.ModemProg)
                    throw new Exception("não há informações de programação remota");

                #region Read/Write fields

                byte initStringOffset, initStringLength, dialStringOffset, dialStringLength, modemIdOffset, modemidLength, phoneNumberIOffset, phoneNumberOffset, areaCodeOffset, areaCodeLength;

                // Size of the fixed header that precedes the strings: 2 for the id, plus
                // 1+1+1+2+2, ten one-byte offsets and lengths, 1 for param1, and 4+4. That totals
                // 28, so the first string starts at byte 28.
                int currentOffset = Marshal.SizeOf(m_modemProgId) + // modemProgId
                                    1 + //version
                                    1 + //Dte Rate
                                    1 + //RetryCount
                                    2 + //RetryInterval
                                    2 + //CommandTimeout
                                    (10 * 1) + //offsets and lenghs
                                    1 + //Param 1
                                    4 + //countryId
                                    4; //country code   

                if (isLoading)
                {
                    // When loading, these values are placeholders; the Serialize calls below
                    // overwrite them with the bytes read.
                    initStringOffset = (byte)currentOffset;
                    initStringLength = 0;

                    dialStringOffset = (byte)currentOffset;
                    dialStringLength = 0;

                    modemIdOffset = (byte)currentOffset;
                    modemidLength = 0;

                    phoneNumberIOffset = (byte)currentOffset;
                    phoneNumberOffset = 0;

                    areaCodeOffset = (byte)currentOffset;
                    areaCodeLength = 0;
                }
                else
                {
                    // Each string starts where the previous one ends, and each length is the
                    // string's character count cast to a byte. For example, an init string of 10
                    // characters and a dial string of 5 give offsets 28 and 38, and the modem id
                    // starts at 43. phoneNumberIOffset takes the phone number's offset and
                    // phoneNumberOffset its length. Values above 255 keep only their low 8 bits.
                    initStringOffset = (byte)currentOffset;
                    initStringLength = (byte)(m_initString != null ? m_initString.Length : 0);
                    dialStringOffset = (byte)(initStringOffset + initStringLength);
                    dialStringLength = (byte)(m_dialString != null ? m_dialString.Length : 0);
                    modemIdOffset = (byte)(dialStringOffset + dialStringLength);
                    modemidLength = (byte)(m_modemId != null ? m_modemId.Length : 0);
                    phoneNumberIOffset = (byte)(modemIdOffset + modemidLength);
                    phoneNumberOffset = (byte)(m_phoneNumber != null ? m_phoneNumber.Length : 0);
                    areaCodeOffset = (byte)(phoneNumberIOffset + phoneNumberOffset);
                    areaCodeLength = (byte)(m_areaCode != null ? m_areaCode.Length : 0);
                }

                // Header order: version, DTE rate, retry count, retry interval, command timeout,
                // then the init and dial offset/length pairs, then param1, then the modem id,
                // phone number and area code pairs, then countryId and countryCode. param1 sits
                // between the dial and modem id pairs, so this order, not the order of the size
                // sum above, defines the layout.
                if (CSerialize.Serialize(ref m_version, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo Versão da estrutura.");
                if (CSerialize.Serialize(ref m_DTERate, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo DTE rate.");
                if (CSerialize.Serialize(ref m_retryCount, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo retryCount.");
                if (CSerialize.Serialize(ref m_retryInterval, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo retryInterval.");
                if (CSerialize.Serialize(ref m_commandTimeout, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo commandTimeout.");
                if (CSerialize.Serialize(ref initStringOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo initStringOffset.");
                if (CSerialize.Serialize(ref initStringLength, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo initStringLength.");
                if (CSerialize.Serialize(ref dialStringOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo dialStringOffset.");
                if (CSerialize.Serialize(ref dialStringLength, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo dialStringLength.");
                if (CSerialize.Serialize(ref m_param1, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo param1.");
                if (CSerialize.Serialize(ref modemIdOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo modemIdOffset.");
                if (CSerialize.Serialize(ref modemidLength, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo modemidLength.");
                if (CSerialize.Serialize(ref phoneNumberIOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo phoneNumberIOffset.");
                if (CSerialize.Serialize(ref phoneNumberOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo phoneNumberOffset.");
                if (CSerialize.Serialize(ref areaCodeOffset, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo areaCodeOffset.");
                if (CSerialize.Serialize(ref areaCodeLength, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo areaCodeLength.");
                if (CSerialize.Serialize(ref m_countryId, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo countryId.");
                if (CSerialize.Serialize(ref m_countryCode, dataStream, isLoading) == false)
                    throw new Exception("Erro lendo CountryCode.");

                if (isLoading)
                {
                    // The stored offsets are not used to seek. The strings are read one after
                    // another, straight after the header, each by its stored length, so the record
                    // must keep them contiguous in this order. A length byte is at most 255, which
                    // fits the buffer, and a short read counts as a failure.
                    byte[] buffer = new byte[255];
                    if (dataStream.Read(buffer, 0, initStringLength) != initStringLength)
                        throw new Exception("Erro lendo initString.");
                    m_initString = Encoding.Default.GetString(buffer, 0, initStringLength);

                    if (dataStream.Read(buffer, 0, dialStringLength) != dialStringLength)
                        throw new Exception("Erro lendo dialString.");
                    m_dialString = Encoding.Default.GetString(buffer, 0, dialStringLength);

                    if (dataStream.Read(buffer, 0, modemidLength) != modemidLength)
                        throw new Exception("Erro lendo modemId.");
                    m_modemId = Encoding.Default.GetString(buffer, 0, modemidLength);

                    if (dataStream.Read(buffer, 0, phoneNumberOffset) != phoneNumberOffset)
                        throw new Exception("Erro lendo phoneNumber.");
                    m_phoneNumber = Encoding.Default.GetString(buffer, 0, phoneNumberOffset);

                    if (dataStream.Read(buffer, 0, areaCodeLength) != areaCodeLength)
                        throw new Exception("Erro lendo areaCode.");
                    m_areaCode = Encoding.Default.GetString(buffer, 0, areaCodeLength);

                    // Rebuilds the dialing options by parsing the loaded init and dial strings
                    // with the driver for ModemId. When no driver matches, it falls back to the
                    // generic driver and interface code.
                    Common.ModemDrv.CModemSettings modemDrv = new Common.ModemDrv.CModemSettings();
                    Common.ModemDrv.CModemSettings.CModemSettingsData modemData;
                    Common.ModemDrv.IModemDrv modem = Common.ModemDrv.CModemSettings.GetModemDrv(ModemId);
                    if (modem == null)
                    {
                        modem = new CGenericModemDrv();
                        m_interfaceCode = Common.Constants._RemoteTypes.RIModemTypeGeneric;
                    }
                    else
                        m_interfaceCode = Common.ModemDrv.CModemSettings.GetModemType(ModemId);
                    modemDrv.TranslateModemSettings(modem, InitString, DialString, PhoneNumber, out modemData);
                    // Options the translation did not find get fixed defaults: no prefix (-1),
                    // tone dial, medium speaker, no wait for a signal, zero timeouts, error
                    // control off, standard modulation and no extra configuration.
                    PrefixPhoneNumber = (modemData.PrefixPhoneNumberSpecified ? modemData.PrefixPhoneNumber : -1);
                    TonePulse = (modemData.TonePulseSpecified ? modemData.TonePulse : Common.ModemDrv.TonePulseDial.ToneDial);
                    SpeakerVolume = (modemData.SpeakerVolumeSpecified ? modemData.SpeakerVolume : Common.ModemDrv.SpeakerVolumeLevels.Medium);
                    WaitSignalBeforeDial = (modemData.WaitSignalBeforeDialSpecified ? modemData.WaitSignalBeforeDial : false);
                    TimeCancelCallNotConnected = (ushort)((modemData.TimeCancelCallNotConnectedSpecified) ? modemData.TimeCancelCallNotConnected : 0);
                    TimeCancelCallIdle = (ushort)((modemData.TimeCancelCallIdleSpecified) ? modemData.TimeCancelCallIdle : 0);
                    UseErrorControl = (modemData.UseErrorControlSpecified ? modemData.UseErrorControl : false);
                    UseErrorControlRequestToConnection = (modemData.UseErrorControlRequestToConnectionSpecified ? modemData.UseErrorControlRequestToConnection : false);
                    UseErrorControlCompactData = (modemData.UseErrorControlCompactDataSpecified ? modemData.UseErrorControlCompactData : false);
                    UseErrorControlCellularProtocol = (modemData.UseErrorControlCellularProtocolSpecified ? modemData.UseErrorControlCellularProtocol : false);
                    ModulationType = (modemData.ModulationTypeSpecified ? modemData.ModulationType : Common.ModemDrv.ModulationTypes.Standard);
                    ExtraConfiguration = (modemData.ExtraConfigurationSpecified ? modemData.ExtraConfiguration : null);
                    success = true;
                }
                else
                {
                    // Writing strings located at the end of the structure:
                    if (m_initString != null)
                        dataStream.Write(Encoding.Default.GetBytes(m_initString), 0, initStringLength);
                    // Each write uses the character count from the header as its byte count. A
                    // null string writes nothing, which matches its zero length.
                    if (m_dialString != null)
                        dataStream.Write(Encoding.Default.GetBytes(m_dialString), 0, dialStringLength);
                    if (m_modemId != null)
                        dataStream.Write(Encoding.Default.GetBytes(m_modemId), 0, modemidLength);
                    if (m_phoneNumber != null)
                        dataStream.Write(Encoding.Default.GetBytes(m_phoneNumber), 0, phoneNumberOffset);
                    if (m_areaCode != null)
                        dataStream.Write(Encoding.Default.GetBytes(m_areaCode), 0, areaCodeLength);

                    success = true;
                }

                #endregion
            }
            catch (Exception)
            {
                // Reached by the id checks above as well as by any failed read or write.
                success = (m_modemProgId != (UInt16)STRUCTS_ID.ModemProg);
            }
            return success;
        }

        /// <summary>
        /// Chains a CRC16 over the written form of the record, starting from accumulated. GetBuffer
        /// can return more bytes than were written, so only stream.Length bytes are fed. The result
        /// of Serialize is not checked, so with a non-matching id only what was written before the
        /// id check is covered.
        /// </summary>
        public UInt16 CalculateCRC(UInt16 accumulated)
        {
            MemoryStream stream = new MemoryStream();
            Serialize(stream, false);
            return Priteren.Common.CRC.CCRC16.Calc(accumulated, stream.GetBuffer(), (int)stream.Length);
        }

        /// <summary>
        /// Resets the header fields and strings: retry count 3, RetryInterval reading 10 (3340 /
        /// 334), command timeout 5010, countryId 0xFFFFFFFF, and all five strings empty. The
        /// dialing option properties and InterfaceCode keep their values.
        /// </summary>
        public void Empty()
        {
            m_modemProgId = 0x0000;
            m_version = 0x00;
            m_DTERate = 0x00;
            m_retryCount = 0x03;
            m_retryInterval = 3340;
            m_commandTimeout = 5010;

            m_param1 = 0x00;
            m_countryId = 0xFFFFFFFF; //Modem unknown
            m_countryCode = 0x00000000;
            m_initString = "";
            m_dialString = "";
            m_modemId = "";
            m_phoneNumber = "";
            m_areaCode = "";
        }

        /// <summary>
        /// Byte count of the written record, found by serializing into a memory stream, or 0 when
        /// Serialize returns false. An instance with a non-matching id still gets true from
        /// Serialize, so its length covers only what was written up to the id check.
        /// </summary>
        public UInt16 GetDataLength()
        {
            UInt16 resultSize;
            MemoryStream stream = new MemoryStream();
            if (Serialize(stream, false))
                resultSize = (UInt16)stream.Length;
            else
                resultSize = 0;
            stream.Dispose();

            return resultSize;
        }
    }
}
