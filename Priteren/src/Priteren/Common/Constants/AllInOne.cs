/*
 * Gathers in one source file the enumerations, delegates, interfaces and small interop types
 * shared across many namespaces of the program, from record and protocol codes to modem, GPS and
 * USB definitions. Apart from the native USB entry points, nothing here holds state or runs logic.
 * Most enum members carry explicit numbers, and many enums declare aliases that share one value.
 * Changing a number or reordering members without explicit values changes every stored or
 * exchanged value that uses it. Several members carry System.ComponentModel.Description text next
 * to the value.
 */
using Priteren.Common.Constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priteren.Common.Constants
{
  #region _01_Enums

  /// <summary>
  /// Byte-based, so every value fits in one byte. Some names share a value: Temperature and
  /// DownloadRec0 are both 18, Keypad and Event are both 142, and GuardusGClockChanged equals
  /// ClockChanged (20). A raw byte cast to this type cannot tell such names apart. Enum.ToString or
  /// GetName returns only one of them for that value, so a Description looked up through that name
  /// shows only its text.
  /// </summary>
  public enum _RecordTypes : byte
  {

    [System.ComponentModel.Description("Entrou no modo aprender")]
    LearningModeOn = 16,

    [System.ComponentModel.Description("Saiu do modo aprender")]
    LearningModeOff = 17,

    [System.ComponentModel.Description("Registro de temperatura")]
    Temperature = 18,

    /// <summary>
    /// Shares 18 with Temperature. A switch on this enum cannot have a case label for each of the
    /// two, because C# rejects duplicate case values.
    /// </summary>
    [System.ComponentModel.Description("Primeira parte do registro de download")]
    DownloadRec0 = 18,

    [System.ComponentModel.Description("Registro de impacto")]
    StrongImpact = 19,

    [System.ComponentModel.Description("Registro de alteração do relógio")]
    ClockChanged = 20,

    /// <summary>
    /// This alias is a separate field with no Description attribute of its own. Reading the
    /// attribute through this name finds nothing, even though ClockChanged carries one.
    /// </summary>
    GuardusGClockChanged = ClockChanged,

    [System.ComponentModel.Description("Inicio e fim de comunicação")]
    StartAndFinishCommunications = 36,

    [System.ComponentModel.Description("POWERUP")]
    PowerUp = 72,

    [System.ComponentModel.Description("Button desconhecido")]
    UnknownButton = 73,

    /// <summary>
    /// Together with UnknownButton, and TMEX with TMEX_DATA below, a record and its second part
    /// take consecutive values: 73/74 and 75/76.
    /// </summary>
    [System.ComponentModel.Description("Button desconhecido - Parte 2")]
    UnknownButtonRec2 = 74,

    [System.ComponentModel.Description("Registro TMEX - Parte 1")]
    TMEX = 75,

    [System.ComponentModel.Description("Registro TMEX - continuação")]
    TMEX_DATA = 76,

    [System.ComponentModel.Description("Carga da bateria")]
    BatteryCharge = 77,

    [System.ComponentModel.Description("Bateria baixa")]
    LowBattery = 78,

    [System.ComponentModel.Description("Descarregado no PC")]
    Download = 79,

    [System.ComponentModel.Description("Curto na cabeça")]
    ShortCircuit = 80,

    [System.ComponentModel.Description("WrapAround da RCA")]
    RCAWrapAround = 81,

    [System.ComponentModel.Description("Ponto de ronda")]
    Checkpoint = 136,

    [System.ComponentModel.Description("Button mestre")]
    MasterButton = 137,

    [System.ComponentModel.Description("Outro button")]
    OtherButton = 138,

    [System.ComponentModel.Description("Ronda realizada")]
    TourSuccess = 139,

    [System.ComponentModel.Description("Falha em ronda")]
    TourFailure = 140,

    [System.ComponentModel.Description("Início de ronda")]
    TourStart = 141,

    [System.ComponentModel.Description("Button numérico")]
    Keypad = 142,

    /// <summary>
    /// Duplicates Keypad at 142 and repeats its Description text, so either name gives the same
    /// text.
    /// </summary>
    [System.ComponentModel.Description("Button numérico")]
    Event = 142,

    [System.ComponentModel.Description("AUTO CHECK")]
    AutoNot = 155,

    [System.ComponentModel.Description("Número de falhas em ronda")]
    ToursFaildCount = 156,

    [System.ComponentModel.Description("Atualização de firmware")]
    FirmwareUpdate = 157,

    /// <summary>
    /// Invalid is 254. The byte maximum 255 is left unnamed here, unlike the enums below that use
    /// 255 for Unknown.
    /// </summary>
    [System.ComponentModel.Description("Registro inválido")]
    Invalid = 254,
  }

  /// <summary>
  /// Values 0 to 5 are contiguous, then CellPhone jumps to 18 and Unknown to 255. Any int outside
  /// these still casts to the type without a matching name.
  /// </summary>
  public enum _RemoteTypes : int
  {
    [System.ComponentModel.Description("Remote-i with SFV36K Internal Modem")]
    RIModemTypeInternal = 0,

    [System.ComponentModel.Description("Remote-i direct connection")]
    RIModemTypePCCable = 1,

    [System.ComponentModel.Description("Standard 56000 bps modem")]
    RIModemTypeGeneric = 2,

    [System.ComponentModel.Description("Remote-i Net")]
    RemoteiNet = 3,

    [System.ComponentModel.Description("Remote-i ISP")]
    RemoteiISP = 4,

    [System.ComponentModel.Description("U.S. Robotics 56K FAX EXT PnP")]
    USRobotics = 5,

    [System.ComponentModel.Description("Cell Phone")]
    CellPhone = 18,

    [System.ComponentModel.Description("Unknown / Not supported")]
    Unknown = 255,
  }

  /// <summary>
  /// Numbering runs from Monday 1 to Sunday 7. System.DayOfWeek matches for Monday through Saturday
  /// but has Sunday as 0, which here is None, so Sunday must be mapped to 7.
  /// </summary>
  public enum _RestDay : byte
  {
    /// <summary>
    /// Example of the mapping: DayOfWeek.Wednesday is 3 and casts directly to Wed. DayOfWeek.Sunday
    /// is 0 and needs its own branch to reach Sun (7).
    /// </summary>
    Mon = 1,
    Tue = 2,
    Wed = 3,
    Thu = 4,
    Fri = 5,
    Sat = 6,
    Sun = 7,
    /// <summary>
    /// No rest day; Default is the same.
    /// </summary>
    None = 0,
    /// <summary>
    /// Default, Sunday and Day_sat add no new values. Comparisons work on the number, but ToString
    /// of 0, 6 or 7 prints only one of the names that share it.
    /// </summary>
    Default = None,
    Sunday = Sun,
    Day_sat = Sat,
  }

  /// <summary>
  /// The states 0 to 4 are contiguous, and Unknown sits apart at 255.
  /// </summary>
  public enum _TransactionStatus : byte
  {
    Started = 0,
    Completed = 1,
    Canceled = 2,
    Ignored = 3,
    Incomplete = 4,
    Unknown = 255,
  }

  /// <summary>
  /// No member is 0, so default(_XmlTranslatorTransactionType) is a value with no name, and
  /// Enum.IsDefined returns false for it.
  /// </summary>
  public enum _XmlTranslatorTransactionType : int
  {
    Tmp2Xml = 1,
    Xml2Prg = 2,
    Undefined = 255
  }

  #endregion
}

namespace Priteren.Common.ModemDrv
{
  #region _02_Enums

  /// <summary>
  /// Byte-based. NONE is 0, so a default value selects no authentication.
  /// </summary>
  public enum AuthenticationType : byte
  {
    NONE = 0,
    PAP = 1,
    CHAP = 2,
  }

  /// <summary>
  /// Each name is "br" followed by the rate padded to five digits, and the value is the rate
  /// itself. For example, (int)BaudRate.br57600 is 57600, and br00000 is 0.
  /// </summary>
  public enum BaudRate : int
  {
    br00000 = (int)0,
    br02400 = (int)2400,
    br04800 = (int)4800,
    br09600 = (int)9600,
    br14400 = (int)14400,
    br19200 = (int)19200,
    br28800 = (int)28800,
    br38400 = (int)38400,
    br57600 = (int)57600,
    br115200 = (int)115200,
    br230400 = (int)230400,
  }

  /// <summary>
  /// Every member is a get-only property. Through this interface an implementation only exposes its
  /// modem driver data (strings, raw byte arrays, command string lists and a settings dictionary)
  /// and offers no setters.
  /// </summary>
  public interface IModemDrv
  {

    bool SplitInitCommand { get; }
    int MaxCommandLineLength { get; }
    string FriendlyDriver { get; }
    string DevLoader { get; }
    byte PortSubClass { get; }
    string ConfigDialog { get; }
    string EnumPropPages { get; }
    string Reset { get; }
    byte[] Properties { get; }
    byte[] DCB { get; }
    byte DeviceType { get; }
    string InfPath { get; }
    string InfSection { get; }
    string ProviderName { get; }
    string DriverDate { get; }
    string DriverDesc { get; }
    string AttachedTo { get; }
    string Manufacturer { get; }
    string Model { get; }
    byte[] ID { get; }
    string LoggingPath { get; }
    byte[] Default { get; }
    string[] ModemDriverAnswer { get; }
    string[] ModemDriverHangup { get; }
    string[] ModemDriverInit { get; }
    string[] ModemDriverMonitor { get; }
    IDictionary<string, string> ModemDriverSettings { get; }
  }

  /// <summary>
  /// Numbering starts at 1, so 0, the default value of the type, has no name here.
  /// </summary>
  public enum ModulationTypes : int
  {
    [System.ComponentModel.Description("Non-standard (Bell, HST)")]
    NonStandard = (int)1,

    [System.ComponentModel.Description("Standard")]
    Standard = (int)2,
  }

  /// <summary>
  /// Off to High run 0 to 3 in ascending order, so numeric comparisons between levels follow
  /// loudness order.
  /// </summary>
  public enum SpeakerVolumeLevels : int
  {
    Off = (int)0,
    Low = (int)1,
    Medium = (int)2,
    High = (int)3,
  }

  /// <summary>
  /// No member is 0, so an uninitialized field of this type is neither tone nor pulse.
  /// </summary>
  public enum TonePulseDial : byte
  {
    ToneDial = 1,
    PulseDial = 2,
  }

  #endregion
}

namespace Priteren.Communication.RS232
{
  #region _03_Enums

  /// <summary>
  /// Values 0 to 2 are explicit, so reordering the declarations would not change them.
  /// </summary>
  public enum TransmitionMode : int
  {
    Byte = (int)0,
    Buffer = (int)1,
    tmPairBit = (int)2,
  }

  #endregion
}

namespace Priteren.Data.Collector
{
  #region _04_Enums

  /// <summary>
  /// Byte-based codes 0 to 3. Two of them are specific to the Guardus download.
  /// </summary>
  public enum CollectorEventCode : byte
  {
    DownloadAborted = 0,
    DownloadComplete = 1,
    GuardusDownloadBad = 2,
    GuardusDownloadError = 3,
  }

  /// <summary>
  /// Only 0 and 3 are named. Values 1 and 2 still cast to the type but print as numbers.
  /// </summary>
  public enum CollectorRecordType : int
  {
    Event = (int)0,
    GuardusDownload = (int)3,
  }

  #endregion
}

namespace Priteren.Data.GuardusG
{
  #region _05_Enums

  /// <summary>
  /// Additional (128) is the single high bit 0x80. Every other named value except Unknown (255)
  /// lies below 128.
  /// </summary>
  public enum ItemType : int
  {
    Event = 0,
    Checkpoint = 1,
    Officer = 2,
    Guard1 = 3,
    Master = 4,
    Other = 10,
    Numeric = 18,
    Additional = 128,
    Unknown = 255,
  }

  /// <summary>
  /// Each member's value equals the digit in its name, from v0 = 0 to v3 = 3.
  /// </summary>
  public enum PointSet : int
  {
    v0 = 0,
    v1 = 1,
    v2 = 2,
    v3 = 3,
  }

  /// <summary>
  /// Subtypes 0 to 3 describe how schedule minutes are counted. The number is what gets compared,
  /// not the name.
  /// </summary>
  public enum ScheduleEntrySubType : int
  {
    WeeklyMinutes = 0,
    DailyMinuteEveryDay = 1,
    DailyMinuteWeekDay = 2,
    DailyMinuteWeekend = 3,
  }

  /// <summary>
  /// Entry types 0 to 3. Round start and end come before the fixed-schedule kinds.
  /// </summary>
  public enum ScheduleEntryType : int
  {
    RoundStart = 0,
    RoundEnd = 1,
    FirstFixedSchedule = 2,
    OthersFixedSchedule = 3,
  }

  #endregion
}

namespace Priteren.Data.GuardusG
{
  #region _06_Structures

  /// <summary>
  /// With Sequential layout and Pack = 1 there is no padding: bType sits at offset 0, bIndex at 1
  /// and lpszDesc from 2. StructLayout's CharSet defaults to Ansi, so each char of the array
  /// marshals as one byte, giving 19 bytes unmanaged. A default instance has lpszDesc null.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
  public struct _GUARDEVNT
  {
    internal byte bType;
    internal byte bIndex;
    /// <summary>
    /// Marshaled inline as exactly 17 elements, so the array should be created with 17 entries
    /// before the struct is copied to unmanaged memory.
    /// </summary>
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 17)]
    public char[] lpszDesc;
  }

  #endregion

  #region _08_Enums

  /// <summary>
  /// Learning (3) follows the Idle, Ready and Busy states, and Invalid sits apart at 255.
  /// </summary>
  public enum _GuardusState : byte
  {
    Idle = 0,
    Ready = 1,
    Busy = 2,
    Learning = 3,
    Invalid = 255,
  }

  #endregion
}

namespace Priteren.Data.GuardusG.PROGuard1Data
{
  #region _07_Enums

  /// <summary>
  /// Pairs by name with STRUCTS_VERSIONS. ModemProg, ISPProg and Unknown have no version entry
  /// there. The type is int, but every value, up to Unknown at 65535, fits in 16 bits.
  /// </summary>
  public enum STRUCTS_ID : int
  {
    Header = 64989,
    String = 2,
    DWordArray = 3,
    CMapDWordString = 4,
    PROGuard1Data = 5,
    PROGuard1Params = 6,
    EventsCodesArray = 7,
    EventMap = 8,
    ButtonsDescMap = 9,
    AdditionalButtons = 10,
    PROGuard1Profile = 11,
    PROGuard1Groups = 12,
    PROGuard1ButtonEntry = 13,
    ModemProg = 5885,
    ISPProg = 10237,
    Unknown = 65535,
  }

  /// <summary>
  /// Nearly every name shares the value 1; only PROGuard1Params is 2. A bare version number
  /// therefore cannot be turned back into a structure name and means something only next to the
  /// matching STRUCTS_ID.
  /// </summary>
  public enum STRUCTS_VERSIONS : int
  {
    Header = 1,
    String = 1,
    DWordArray = 1,
    CMapDWordString = 1,
    PROGuard1Data = 1,
    PROGuard1Params = 2,
    EventsCodesArray = 1,
    EventMap = 1,
    ButtonsDescMap = 1,
    AdditionalButtons = 1,
    PROGuard1Profile = 1,
    PROGuard1Groups = 1,
    PROGuard1ButtonEntry = 1,
  }

  #endregion
}

namespace Priteren.Downloadi
{
  #region _09_Delegates

  /// <summary>
  /// Receives the identifier code by value. The handler gets the _IdentifierCode instance passed by
  /// the caller and returns nothing.
  /// </summary>
  public delegate void OnIdentifierReadDelegate(Common.Structs._IdentifierCode identifier);

  #endregion

  #region _09_Enums
  /// <summary>
  /// ApplicationIr (18, 0x12) follows the same bit pattern as MonitorIr: Application1Wire (2) OR
  /// MODE_GUARDUS_GX (16). AP1W_HANDSHAKE and IDENTIFIER both equal 2, and TPHandshake,
  /// TEST_BLOCK_MON and MODE_GUARDUS_MON all equal 1. ToString of such a value prints only one of
  /// its names.
  /// </summary>
  public enum _HandshakeMode : int
  {
    None = (int)0,
    Monitor1Wire = (int)1,
    Application1Wire = (int)2,
    ApplicationTouch = (int)3,
    MonitorIr = (int)17,
    ApplicationIr = (int)18,
    /// <summary>
    /// Declared after 17 and 18, but order does not matter because every member has an explicit
    /// number.
    /// </summary>
    ApplicationTTX = (int)13,
    ThePipe = (int)255,
    AP1W_HANDSHAKE = Application1Wire,
    AP2W_HANDSHAKE = ApplicationTouch,
    IR_HANDSHAKE = ApplicationIr,
    IDENTIFIER = Application1Wire,
    TPHandshake = Monitor1Wire,
    TEST_BLOCK_MON = Monitor1Wire,
    DATA_PROTECTED = MonitorIr,
    /// <summary>
    /// MODE_GUARDUS_MON | MODE_GUARDUS_GX is MonitorIr (0x11).
    /// </summary>
    MODE_GUARDUS_MON = Monitor1Wire,
    /// <summary>
    /// 0x10 (16) is a single bit that no other member uses alone, so it can be ORed onto the
    /// monitor and application modes.
    /// </summary>
    MODE_GUARDUS_GX = (int)0x10
  }

  #endregion
}

namespace Priteren.Protocol.Application
{
  #region _10_Enums
  /// <summary>
  /// Command numbers overlap across protocols: _ConfigProtocolCommand and _FTPCommand both use 256
  /// to 258. A command value can only be read together with the _ProtocolType of the same frame.
  /// The base protocol uses 1 and 3, events 501–502 and guardian 601–602.
  /// </summary>
  public enum _BaseProtocolCommand : ushort
  {
    EndSession = (ushort)1,
    Authentication = (ushort)3,
  }

  /// <summary>
  /// Success is 0. One block of error codes runs from 1 to 8, and a second block runs from 250 to
  /// 255 at the top of the byte range.
  /// </summary>
  public enum _BaseProtocolStatus : byte
  {
    [System.ComponentModel.Description("Comando executado.")]
    OK = (byte)0,

    [System.ComponentModel.Description("Versão do protocolo inválida.")]
    errInvalidProtocolVersion = (byte)1,

    [System.ComponentModel.Description("Tipo de protocolo inválido.")]
    errInvalidProtocolType = (byte)2,

    [System.ComponentModel.Description("Comando inválido para o protocolo.")]
    errInvalidCommand = (byte)3,

    [System.ComponentModel.Description("Versão do comando inválida.")]
    errInvalidCommandVersion = (byte)4,

    [System.ComponentModel.Description("Sequ�ncia inválida.")]
    errInvalidSequence = (byte)5,

    [System.ComponentModel.Description("Tamanho da área de dados inválido.")]
    errInvalidDataLen = (byte)6,

    [System.ComponentModel.Description("Tamanho da área de dados inválido para o comando.")]
    errInvalidCommandDataLen = (byte)7,

    [System.ComponentModel.Description("Erro de CRC.")]
    errInvalidCRC = (byte)8,

    [System.ComponentModel.Description("Não há dados para receber.")]
    errNoDataToReceive = (byte)250,

    [System.ComponentModel.Description("Handle inválido ou NULL.")]
    errInvalidHandle = (byte)251,

    [System.ComponentModel.Description("Erro recebendo dados.")]
    errReceivingData = (byte)252,

    [System.ComponentModel.Description("Erro transmitindo dados.")]
    errSendingData = (byte)253,

    [System.ComponentModel.Description("não conectado.")]
    errNotConnected = (byte)254,

    [System.ComponentModel.Description("Erro desconhecido.")]
    errUnknown = (byte)255,
  }

  /// <summary>
  /// Uses 256 to 259. The first three coincide with the _FTPCommand values.
  /// </summary>
  public enum _ConfigProtocolCommand : ushort
  {
    SetValue = (ushort)256,
    GetValue = (ushort)257,
    ConfigRequest = (ushort)258,
    SetConfig = (ushort)259,
  }

  /// <summary>
  /// Codes 0 to 4, byte-based like the base protocol status.
  /// </summary>
  public enum _ConfigProtocolStatus : byte
  {
    [System.ComponentModel.Description("Sem erro.")]
    OK = (byte)0,

    [System.ComponentModel.Description("Erro recebendo configuração.")]
    errReceivingConfig = (byte)1,

    [System.ComponentModel.Description("Erro transmitindo configuração.")]
    errSendingConfig = (byte)2,

    [System.ComponentModel.Description("Erro handle inválido.")]
    errInvalidHandle = (byte)3,

    [System.ComponentModel.Description("Erro configuração inválida.")]
    errConfiguration = (byte)4,
  }

  /// <summary>
  /// Declared with 502 before 501. The numbers are explicit, so the order has no effect.
  /// </summary>
  public enum _EventsProtocolCmd : ushort
  {
    InterfaceUpdate = (ushort)502,
    StartSend = (ushort)501,
  }

  /// <summary>
  /// Based on ushort, unlike the byte-based base, config and guardian status enums, even though
  /// every value here fits in one byte.
  /// </summary>
  public enum _EventsProtocolStatus : ushort
  {
    [System.ComponentModel.Description("Sem erro.")]
    OK = (ushort)0,

    [System.ComponentModel.Description("Parâmetro inválido.")]
    errInvalidParam = (ushort)1,

    [System.ComponentModel.Description("Código de evento inválido.")]
    errInvalidEventCode = (ushort)2,

    [System.ComponentModel.Description("Erro, desconhecido.")]
    errUnknown = (ushort)254,

    [System.ComponentModel.Description("Erro, handle inválido.")]
    errInvalidHandle = (ushort)255,
  }

  /// <summary>
  /// Shares 256 to 258 with the config commands. Only the protocol type separates them.
  /// </summary>
  public enum _FTPCommand : ushort
  {
    CreateFile = (ushort)256,

    WriteData = (ushort)257,
    CloseFile = (ushort)258,
  }

  /// <summary>
  /// Based on int, with error codes starting at 101 rather than 1, plus errInvalidHandle at 255.
  /// </summary>
  public enum _FTPStatus : int
  {
    [System.ComponentModel.Description("Sem erro.")]
    OK = (int)0,

    [System.ComponentModel.Description("Erro criando o arquivo.")]
    errCreateFile = (int)101,

    [System.ComponentModel.Description("Gravando arquivo.")]
    errWrittingFile = (int)102,

    [System.ComponentModel.Description("Erro criando o arquivo xml.")]
    errCreateXmlFile = (int)103,

    [System.ComponentModel.Description("Erro gravando o arquivo xml.")]
    errWrittingXmlFile = (int)104,

    [System.ComponentModel.Description("Erro descompactando o arquivo.")]
    errDecompressFile = (int)105,

    [System.ComponentModel.Description("Erro no tamanho do arquivo.")]
    errFileLength = (int)106,

    [System.ComponentModel.Description("Erro Fechando o arquivo.")]
    errClosingFile = (int)107,

    [System.ComponentModel.Description("Erro handle inválido.")]
    errInvalidHandle = (int)255,
  }

  /// <summary>
  /// Events 0 to 11 are contiguous, and Unknown is 255.
  /// </summary>
  public enum _GUIEvent : byte
  {
    ProcessCommunication = (byte)0,
    DownloadInterface = (byte)1,
    DownloadHistory = (byte)2,
    Statistics = (byte)3,
    IdentifierRead = (byte)4,
    DownloadTransaction = (byte)5,
    GuardusToolsStatus = (byte)6,
    ClockAjust = (byte)7,
    BatteryLevel = (byte)8,
    GuardusId = (byte)9,
    GuardusToolsTransactionInfo = (byte)10,
    TIME = (byte)11,
    Unknown = (byte)255,
  }

  public enum _GuardianProtocolCmd : ushort
  {
    IsAlive = (ushort)601,
    Stop = (ushort)602,
  }

  public enum _GuardianProtocolStatus : byte
  {
    [System.ComponentModel.Description("Sem erros.")]
    OK = (byte)0,

    [System.ComponentModel.Description("Erro desconhecido.")]
    ErrUnknown = (byte)254,

    [System.ComponentModel.Description("Erro, handle inválido.")]
    ErrInvalidHandle = (byte)255,
  }

  /// <summary>
  /// Request 0 and Response 1, so a zero-filled message reads as a request.
  /// </summary>
  public enum _MessageType : byte
  {
    Request = (byte)0,
    Response = (byte)1,
  }

  /// <summary>
  /// The gaps give the width of each field: Command spans offsets 3–4 (two bytes, like the ushort
  /// command enums), CommandVersion is 5, Sequence 6, DataLen spans 7–8 and ProtocolStatus is 9.
  /// Data starts at 10, so a frame with n data bytes is at least 10 + n long; with n = 4, data
  /// fills offsets 10–13. Byte order of the two-byte fields is not fixed here.
  /// </summary>
  public enum _ProtocolOffsetTable : byte
  {
    Version = (byte)0,
    ControlByte = (byte)1,
    ProtocolType = (byte)2,
    Command = (byte)3,
    CommandVersion = (byte)5,
    Sequence = (byte)6,
    DataLen = (byte)7,
    ProtocolStatus = (byte)9,
    Data = (byte)10,
  }

  /// <summary>
  /// Protocol types 1 to 5 lie between None (0) and Unknown (255).
  /// </summary>
  public enum _ProtocolType : byte
  {
    None = (byte)0,
    FileTransfer = (byte)1,
    Event = (byte)2,
    Guardian = (byte)3,
    CommCenterCommunication = (byte)4,
    Configuration = (byte)5,
    Unknown = (byte)255
  }

  #endregion
}

namespace Priteren.Protocol.Hardware.CollectorGprs
{
  #region _11_Enums
  /// <summary>
  /// The band values 1, 2, 4 and 8 are distinct bits, so bands can be ORed into one byte: GSM900MHz
  /// | GSM1800MHz is 3. The type has no FlagsAttribute, so ToString prints such a combination as
  /// the number 3.
  /// </summary>
  public enum _GPRSBand : byte
  {
    GSM900MHz = 1,
    GSM1800MHz = 2,
    GSM1900MHz = 4,
    GSM850MHz = 8,
    None = 0,
  }
  #endregion
}

namespace Priteren.Protocol.Hardware.Guardus
{
  #region _12_Enums
  /// <summary>
  /// The values above 3 all include bit 8: TPBL_TOUR_FINISH is 24 = 8 + 16, STATUS_OK 40 = 8 + 32,
  /// STATUS_BAD 56 = 8 + 16 + 32. TPBL_CONTROL equals TPBL_TOUR_START (8), so ToString of 8 prints
  /// only one of the two.
  /// </summary>
  public enum _GuardusBeep : int
  {
    TPBL_SUCCESS = (int)0,
    TPBL_BOP = (int)1,
    TPBL_BOPBEEP = (int)2,
    TPBL_BEEPS = (int)3,
    TPBL_TOUR_START = (int)8,
    TPBL_TOUR_FINISH = (int)24,
    TPBL_STATUS_OK = (int)40,
    TPBL_STATUS_BAD = (int)56,
    TPBL_CONTROL = (int)8,
    FirstBeep = TPBL_SUCCESS,
    GUARDUS_BEEP_3 = TPBL_BEEPS
  }

  /// <summary>
  /// The TPCMD codes run 0 to 20 (13 is unused) plus TPCMD_INVALID at 255, and the TPEX, TPRX and
  /// TPGX names alias them. The TPRS names take their values (26, 21, 23) from _GuardusResponse, so
  /// one enum holds both command and reply codes without colliding, since the highest command below
  /// 255 is 20.
  /// </summary>
  public enum _GuardusCommand : int
  {
    TPCMD_RESET = (int)0,
    TPCMD_READ = (int)1,
    TPCMD_WRITE = (int)2,
    TPCMD_SETADDR = (int)3,
    TPCMD_BEEPLED = (int)4,
    TPCMD_WRITESTR = (int)5,
    TPCMD_VERIFYSTR = (int)6,
    TPCMD_SETCLOCK = (int)7,
    TPCMD_GETCLOCK = (int)8,
    TPCMD_QUERY = (int)9,
    TPCMD_BATTERY = (int)10,
    TPCMD_PWORD = (int)11,
    TPCMD_GETID = (int)12,
    TPCMD_STATUSREC = (int)14,
    TPCMD_SETCLOCKADV = (int)15,
    TPCMD_READCLOCKADV = (int)16,
    TPCMD_BATTERY_NEW = (int)17,
    TPCMD_READ_E2P = (int)18,
    TPCMD_SND_REC = (int)19,
    TPCMD_IMPACT_COUNT = (int)20,
    TPCMD_INVALID = (int)255,
    TPEX_RESET = TPCMD_RESET,
    TPRX_READ_MEMORY = TPCMD_READ,
    TPEX_WRITE_MEMORY = TPCMD_WRITE,
    TPRX_SETADDR = TPCMD_SETADDR,
    TPRX_BEEP = TPCMD_BEEPLED,
    TPGX_SEND_SEQ = TPCMD_WRITESTR,
    TPGX_CHECK_SEQ = TPCMD_VERIFYSTR,
    TPEX_SET_TIME = TPCMD_SETCLOCK,
    TPEX_GET_TIME = TPCMD_GETCLOCK,
    TPEX_PROCESS = TPCMD_QUERY,
    TPEX_BATTERY = TPCMD_BATTERY,
    TPEX_HOST_ID = TPCMD_PWORD,
    TPEX_BATTERY_NEW = TPCMD_BATTERY_NEW,
    /// <summary>
    /// Reply bytes, the values of _GuardusResponse.
    /// </summary>
    TPRS_ACK0 = (int)_GuardusResponse.TPCOM_ACK,
    TPRS_NAK0 = (int)_GuardusResponse.TPCOM_NACK,
    TPRS_OKNOTOK = (int)_GuardusResponse.TPCOM_TRUE
  }

  /// <summary>
  /// TPR_CLEAR_SLEEP (3) is TPR_SLEEP (1) OR TPR_CLEAR (2). TPR_RESET (4) is a separate bit, and
  /// RESETBIT_INITIALIZE aliases it.
  /// </summary>
  public enum _GuardusReset : byte
  {
    TPR_DONT_SLEEP = (byte)0,
    TPR_SLEEP = (byte)1,
    TPR_CLEAR = (byte)2,
    TPR_CLEAR_SLEEP = (byte)3,
    TPR_RESET = (byte)4,
    RESETBIT_INITIALIZE = TPR_RESET
  }

  /// <summary>
  /// The values are not in order. _GuardusCommand builds TPRS_ACK0, TPRS_NAK0 and TPRS_OKNOTOK from
  /// TPCOM_ACK, TPCOM_NACK and TPCOM_TRUE, so changing those three here changes the reply codes
  /// there as well.
  /// </summary>
  public enum _GuardusResponse : int
  {
    TPCOM_ACK = (int)26,
    TPCOM_TRUE = (int)23,
    TPCOM_FALSE = (int)16,
    TPCOM_DENY = (int)19,
    TPCOM_NACK = (int)21
  }
  #endregion
}

namespace Priteren.Protocol.Hardware.GuardusGx
{
  #region _13_Delegates

  /// <summary>
  /// Takes no arguments and reports the handshake result as a bool.
  /// </summary>
  public delegate bool TPAppHandshakeDelegate();

  #endregion

  #region _13_Interfaces

  /// <summary>
  /// Every device operation takes a timeout, returns a bool and hands back data through ref or out
  /// parameters. TPHandshake is a settable delegate the caller supplies. TPWrite and TPRead take a
  /// UInt16 length, which caps one call at 65535 bytes. TPSendSequence and TPCheckSequence take a
  /// byte length, which caps one call at 255.
  /// </summary>
  public interface IGuardusAppProtocol
  {
    TPAppHandshakeDelegate TPHandshake { get; set; }

    // Initialization
    void SetNotify(EventHandler onNotify);

    // Configuration
    uint GetDataMemoryLenght();
    uint GetDataMemoryAddr();
    uint GetProgrammingStartAddress();
    int MaxDataLenToSend { get; }
    int MaxDataLenToReceive { get; }

    // GuardusGx protocol operations
    void ProcessInvalidCommand();
    bool TPLegacy(byte[] command, int cmdOffset, int commandLen, ref byte[] response, int respOffset, int responseLen, int timeout);
    bool TPQuery(int timeout);
    bool TPReset(_GxResetFlags value, int timeout);
    bool TPWrite(uint address, byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout);
    bool TPWrite(uint address, byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref Common.Structs._ProcessCommunicationInfo info);
    bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout);
    bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, ref Common.Structs._ProcessCommunicationInfo info);
    bool TPSignaling(bool ledOn, _GX_2007_NOTES[] notesToPlay, int notesCount, int timeout);
    /// <summary>
    /// The rest day passed here uses the _RestDay numbering, where Sunday is 7 and not 0.
    /// </summary>
    bool TPSetClock(DateTime value, Common.Constants._RestDay restDay, int timeout);
    bool TPGetClock(ref DateTime value, int timeout);
    bool TPBattery(ref Common.Structs.CBatteryInfo batteryInfo, int timeout);
    bool TPReadGuardusId(ref Common.Structs._GuardusId guardusId, int timeout);
    bool TPReadImpactCountTotal(ref UInt16 count, int timeout);
    bool TPResetImpactCountPartial(int timeout);
    bool TPReadImpactCountPartial(ref UInt16 count, int timeout);
    bool TPSetLearningMode(_DownloaderProcess downloaderProcess, Common.Constants._LearningMode mode, int timeout);
    bool TPGetLearningMode(out bool on, int timeout);
    bool TPSendSequence(UInt16 address, byte[] dataBuffer, byte dataLen, int repeat, int timeout);
    bool TPCheckSequence(UInt16 address, byte[] dataBuffer, byte dataLen, int repeat, int timeout);
    bool TPRecordDownload(_DownloaderProcess downloaderProcess, UInt32 deviceID, int timeout);
    bool TPSetPassword(string password, int timeout);
    bool TPCheckPassword(string password, out bool ok, int timeout);
    bool IsPasswordProtected(out bool passwordProtected, int timeout);
    bool TPWriteGuardProg(Data.GuardusG._GUARDPROG guardProg, int timeout);
    bool TPReadGuardProg(ref Data.GuardusG._GUARDPROG guardProg, int timeout);
    bool TPWriteGuardVars(Data.GuardusG._GUARDVARS guardVars, int timeout);
    bool TPReadGuardVars(ref Data.GuardusG._GUARDVARS guardVars, int timeout);
  }

  #endregion
}

namespace Priteren.Protocol.Hardware.GuardusGx
{
  #region _14_Enums
  /// <summary>
  /// The values 241 to 244 sit near the top of the byte range. RecordDownload aliases PROGuard
  /// (241).
  /// </summary>
  public enum _DownloaderProcess : byte
  {
    PROGuard = 241,
    CommCenter = 242,
    Collector = 243,
    SDK = 244,
    RecordDownload = PROGuard
  }

  /// <summary>
  /// Commands 0 to 6 are contiguous. Nop (0x60 = 96) and Engage (0x61 = 97) form a separate pair.
  /// </summary>
  public enum _GxMonCommand : int
  {
    [System.ComponentModel.Description("Apenas responde positivamente.")]
    Query = 0,

    [System.ComponentModel.Description("Força a reinicialização do monitor.")]
    Reset = 1,

    [System.ComponentModel.Description("Apaga um bloco de memória.")]
    Erase = 2,

    [System.ComponentModel.Description("Escreve um bloco de memória em Flash ou EEPROM.")]
    Write = 3,

    [System.ComponentModel.Description("Lê bloco de memória da Flash ou EEPROM.")]
    Read = 4,

    [System.ComponentModel.Description("Ativa sinalização sonora arg/ou luminosa.")]
    Signaling = 5,

    [System.ComponentModel.Description("Lê informações de identificação do bastão.")]
    HardwareId = 6,

    [System.ComponentModel.Description("Comando NOP.")]
    Nop = 0x60,

    [System.ComponentModel.Description("Comando Engage.")]
    Engage = 0x61,
  }

  /// <summary>
  /// Sleep (1), THRClear (2) and RCAClear (4) are distinct bits, and SleepClear (7) is all three
  /// ORed together. Programmed shares 2 with THRClear. GuardusGtReset (8) and AndroidGtReset (16)
  /// add further bits. Many aliases share values, so ToString of 1 prints just one of Sleep, Reset,
  /// COMMAND_RESET and CloseComm, and no FlagsAttribute is declared.
  /// </summary>
  public enum _GxResetFlags : byte
  {
    Sleep = 1,
    THRClear = 2,
    RCAClear = 4,
    Programmed = 2,
    SleepClear = 7,
    Reset = Sleep,
    COMMAND_RESET = Sleep,
    CloseComm = Sleep,
    ResetApp = THRClear,
    RESETBIT_INITIALIZE = THRClear,
    BreakWaiting = RCAClear,
    negUpdateGuardProg = Programmed,
    GuardusGtReset = 0x08,
    AndroidGtReset = 0x10
  }
  #endregion
}

namespace DataModule
{
  #region _15_Enums
  /// <summary>
  /// Operations 0 to 9 are contiguous, and None (0) is also the default value.
  /// </summary>
  public enum COperationType : int
  {
    None = 0,
    New = 1,
    Edit = 2,
    Delete = 3,
    View = 4,
    ShowGrid = 5,
    ShowGraphic = 6,
    Refresh = 7,
    AskAgain = 8,
    Properties = 9
  }
  #endregion
}

namespace InputBoxSample
{
  #region _17_Delegates
  /// <summary>
  /// Standard event pattern: sender first, then the argument object.
  /// </summary>
  public delegate void InputBoxValidatingHandler(object sender, InputBoxValidatingArgs e);

  /// <summary>
  /// Declares no members of its own, so it carries only what EventArgs carries.
  /// </summary>
  public class InputBoxValidatingArgs : EventArgs
  {
  }
  #endregion
}

namespace SharpGis.SharpGps
{
  #region _19_Enums

  /// <summary>
  /// No explicit values: members number 0 to 9 in declaration order. Inserting a member shifts the
  /// value of every member after it.
  /// </summary>
  public enum GPSEventType
  {
    /// <summary>
    /// A recommended minimum position fix was received
    /// </summary>
    GPRMC,

    /// <summary>
    /// A fix was received
    /// </summary>
    GPGGA,

    /// <summary>
    /// Satellites in view
    /// </summary>
    GPGSV,

    /// <summary>
    /// GPS satellite status and DOP
    /// </summary>
    GPGSA,

    /// <summary>
    /// Geographical latitude and longitude
    /// </summary>
    GPGLL,

    PGRME,

    /// <summary>
    /// No response from GPS recived
    /// </summary>
    TimeOut,

    /// <summary>
    /// Unknown sentence identifier
    /// </summary>
    Unknown,

    /// <summary>
    /// GPS fix lost
    /// </summary>
    FixLost,

    /// <summary>
    /// GPS fix aquired
    /// </summary>
    FixAquired
  }

  #endregion
}

namespace SharpGis.SharpGps
{
  #region _20_Delegates

  /// <summary>
  /// Internal. Arguments travel as one object array, so the invoked code must unpack and cast them
  /// itself.
  /// </summary>
  internal delegate void MethodCallInvoker(object[] o);

  #endregion
}

namespace SpecificType
{
  #region _21_Types

  /// <summary>
  /// All four byte fields overlay DWord at offsets 0 to 3, so writing DWord splits it with no
  /// arithmetic. On a little-endian machine (BitConverter.IsLittleEndian), DWord = 0x12345678 gives
  /// LowByte 0x78, MiddleLowByte 0x56, MiddleHighByte 0x34 and HighByte 0x12. On big-endian the
  /// order reverses.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
  internal struct CTODW
  {
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal UInt32 DWord;

    [System.Runtime.InteropServices.FieldOffset(0)]
    internal byte LowByte;

    [System.Runtime.InteropServices.FieldOffset(1)]
    internal byte MiddleLowByte;

    [System.Runtime.InteropServices.FieldOffset(2)]
    internal byte MiddleHighByte;

    [System.Runtime.InteropServices.FieldOffset(3)]
    internal byte HighByte;
  }

  #endregion
}

namespace Priteren.Communication.USB
{
  #region _22_Constants

  /// <summary>
  /// Declares P/Invoke entry points into the FTDI D2XX library, FTD2XX.dll. The library is loaded
  /// on the first call, and a DllNotFoundException is thrown then if it is missing. SetLastError =
  /// true lets Marshal.GetLastWin32Error read the OS error after each call. A handle comes from
  /// FT_Open, is used by the other calls and is released with FT_Close.
  /// </summary>
  internal static class CUSBAccess
  {
    const string DllName = "FTD2XX.dll";

    /// <summary>
    /// No explicit values, so FT_OK is 0 and the members count up to FT_OTHER_ERROR at 18. The
    /// native functions return these numbers directly, so the order of the members must not change.
    /// </summary>
    public enum ReturnCode
    {
      FT_OK,
      FT_INVALID_HANDLE,
      FT_DEVICE_NOT_FOUND,
      FT_DEVICE_NOT_OPENED,
      FT_IO_ERROR,
      FT_INSUFFICIENT_RESOURCES,
      FT_INVALID_PARAMETER,
      FT_INVALID_BAUD_RATE,
      FT_DEVICE_NOT_OPENED_FOR_ERASE,
      FT_DEVICE_NOT_OPENED_FOR_WRITE,
      FT_FAILED_TO_WRITE_DEVICE,
      FT_EEPROM_READ_FAILED,
      FT_EEPROM_WRITE_FAILED,
      FT_EEPROM_ERASE_FAILED,
      FT_EEPROM_NOT_PRESENT,
      FT_EEPROM_NOT_PROGRAMMED,
      FT_INVALID_ARGS,
      FT_NOT_SUPPORTED,
      FT_OTHER_ERROR
    };

    /// <summary>
    /// FT_PURGE_TX is implicitly 2. ORing both flags gives 3, which purges receive and transmit
    /// together.
    /// </summary>
    public enum PurgFlags
    {
      FT_PURGE_RX = 1,
      FT_PURGE_TX
    }

    /// <summary>
    /// Writes the new handle through a pointer, so it is called from unsafe code with the address
    /// of a local, e.g. int h; FT_Open(0, &amp;h). The call result must be FT_OK before h is used.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern unsafe ReturnCode FT_Open(Int32 deviceNumber, int* pHandle);

    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern ReturnCode FT_Close(Int32 ftHandle);

    /// <summary>
    /// The buffer must be pinned (for example with fixed) and hold at least nBufferSize bytes.
    /// lpBytesReturned receives the number actually read, which the caller compares with the number
    /// requested.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern unsafe ReturnCode FT_Read(Int32 ftHandle, byte* lpBuffer, UInt32 nBufferSize, UInt32* lpBytesReturned);

    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern unsafe ReturnCode FT_Write(Int32 ftHandle, byte* lpBuffer, UInt32 nBufferSize, UInt32* lpBytesWritten);

    /// <summary>
    /// Sets the read and write timeouts for the given handle. Reads and writes after this call use
    /// those values.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern ReturnCode FT_SetTimeouts(Int32 ftHandle, UInt32 ReadTimeout, UInt32 WriteTimeout);

    /// <summary>
    /// Mask is a plain UInt32, so PurgFlags values need a cast: (UInt32)(FT_PURGE_RX | FT_PURGE_TX)
    /// is 3.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
    public static extern ReturnCode FT_Purge(Int32 ftHandle, UInt32 Mask);
  }

  #endregion
}

namespace Priteren.Common.uns
{
  #region _23_Interfaces

  /// <summary>
  /// Value is typed as object, so value types come back boxed and callers cast them back.
  /// </summary>
  public interface IUns
  {
    Object Value { get; }
  }

  #endregion
}

namespace Priteren.Downloadi
{
  #region _25_Interfaces

  /// <summary>
  /// Adds handshake, interface reset, identifier reading and 1-Wire/IR switching on top of the byte
  /// transport of IDownloadiCommunication, which it inherits.
  /// </summary>
  public interface IDownloadi : Priteren.Communication.IDownloadiCommunication
  {
    Priteren.Downloadi.ProcessCommunication.CProcessComunication ProcessCommunication { get; }
    EventHandler OnNotify { get; set; }

    Priteren.Protocol.Hardware.GuardusGx.IGuardusAppProtocol GetGuardusAppProtocol();
    bool IrSupport { get; }
    bool SetTo1Wire();
    bool SetToIr();
    bool ResetInterface(Priteren.Protocol.C0C1Protocol.CHardwareProtocol._ErrorCode errorCode, int timeout);
    bool GetInterfaceId(ref Common.Structs._InterfaceId interfaceId, int timeout);
    bool TPHandshake(_HandshakeMode mode, int timeout);
    bool TBFirst(ref Common.Structs._IdentifierCode identifier, int timeout);
  }

  #endregion
}

namespace Priteren.Communication
{
  #region _26_Interfaces

  /// <summary>
  /// Send reports success as a bool, while Receive returns a count of bytes. Buffer methods pair an
  /// array with an offset and a length, and ReceiveByte returns its byte through a ref parameter.
  /// </summary>
  public interface IDownloadiCommunication
  {
    void SetBytesToReceive(int bytesToReceive);
    bool SetConfig(CConfigCommunication config);
    CConfigCommunication GetConfig();
    void Purge();
    bool Open();
    bool IsOpen();
    bool Close();
    bool Send(byte[] data, int offset, int dataLen);
    bool Send(byte data);
    int Receive(byte[] data, int offset, int dataLen);
    bool ReceiveByte(ref byte data);
    bool SetTimeout(int timeout);
    String GetCommPort();
    int GetMaxBufferSizeToSend();
    int GetMaxBufferSizeToReceive();
  }

  #endregion
}

namespace Priteren.Data
{
  #region _27_Interfaces

  /// <summary>
  /// Load and save each come in a file-path form and a stream form, each reporting success as a
  /// bool. DataFooter is get and set.
  /// </summary>
  public interface IGuardusData
  {
    CDataFooter DataFooter { get; set; }
    bool LoadFrom(String pathFileName);
    bool LoadFrom(System.IO.Stream dataStream);
    bool SaveTo(String pathFilename);
    bool SaveTo(System.IO.Stream dataStream);
  }

  #endregion
}


namespace UsbEject.Library
{
  #region _30_Enums

  /// <summary>
  /// Marked with FlagsAttribute and built from powers of two, so ToString of 7 prints
  /// "LockSupported, EjectSupported, Removable". Unknown is 0, which means no capability, so
  /// caps.HasFlag(Unknown) is true for every value.
  /// </summary>
  [Flags]
  public enum DeviceCapabilities : int
  {
    Unknown = 0,
    LockSupported = 1,
    EjectSupported = 2,
    Removable = 4,
    DockDevice = 8,
    UniqueId = 16,
    SilentInstall = 32,
    RawDeviceOk = 64,
    SurpriseRemovalOk = 128,
    HardwareDisabled = 256,
    NonDynamic = 512,
  }

  #endregion
}
