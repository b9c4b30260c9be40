namespace Priteren.Common.Constants
{
  /// <summary>
  /// Model byte of a reader, as stored in its GuardusId and in the data footer. Unknown is 0xFF, what
  /// an erased id area reads back as. The other numbers are this library's own; keep them distinct.
  /// </summary>
  public enum _GuardusType : byte
  {
    GuardusG1 = 1,
    GuardusGi = 2,
    GuardusG3 = 3,
    GuardusG5 = 5,
    GuardusG7 = 7,
    GuardusT = 0x10,
    CollectorGPRS = 0x20,
    Celular = 0x21,
    TraxxerT9 = 0x22,
    M8000 = 0x30,
    ThePipe = 0x31,
    Unknown = 0xFF,
  }

  /// <summary>
  /// Hardware id of a download interface, a 16-bit word on the wire. 0xFF is no member: it marks an
  /// id not read yet. The hardware codes follow the interface types the PnP page sends (serial 0x04,
  /// Download-i USB 0x05 / old 0xA0, IR 0xA1, USB cable 0x0D, DS9490R 0x10). Codes below
  /// GX_FW_MON_1WIRE may still talk the Guardus G protocol. RaspberryPi is the Remote-i ISP box,
  /// the one interface that also reports its probe protocol.
  /// </summary>
  public enum _InterfaceCode : ushort
  {
    DownloadiSerial = 0x04,
    DownloadUsb = 0x05,
    USBCable = 0x0D,
    DS9490R = 0x10,
    TCPIP = 0x20,
    TCPIP_ISP = 0x21,
    REMOTEI_ISP = 0x22,
    RaspberryPi = REMOTEI_ISP,
    GX_FW_MON_1WIRE = 0xB0,
    Delta1Std = 0x100,
    M8000Std = 0x101,
    GolDroid = 0x102,
    ActiveGuard = 0x103,
    CollectorGPRS = 0x104,
    PersonalTrackerGps = 0x105,
    TcpIpServer = 0x106,
    DUMP_FILE = 0x107,
    SSAP = 0x110,
    GuardusULTRA = 0x111,
    iButtonReader = 0x112,
    WiegandCardReader = 0x113,
    JNet = 0x120,
    RFIDFixedReader = 0x121,
    TopDataLogger = 0x122,
    PaxFlexCardReader = 0x123,
    GuardusTReader = 0x124,
    CellularModule = 0x125,
    SauronProtocol = 0x130,
    GeoDataLogger = 0x131,
    GPSModule = 0x132,
    RFIDHandheldReader = 0x133,
  }

  /// <summary>
  /// Interface kinds that report no hardware id of their own; the value is used as one.
  /// </summary>
  public enum _InterfaceType : ushort
  {
    USBv2007 = 0xA0,
  }

  public enum _DeviceType : byte
  {
    Undefined = 0,
    GuardusG = 1,
    GuardusT = 2,
    Detex = 3,
  }

  /// <summary>
  /// Off, Add and New are the modes 0, 1 and 2 sent to the reader; Enable enters learning mode
  /// keeping the points already learned, as Add does.
  /// </summary>
  public enum _LearningMode : byte
  {
    Off = 0,
    Add = 1,
    New = 2,
    Enable = Add,
  }

  /// <summary>
  /// Button type byte of the reader memory, with the values of the G1SN_* constants.
  /// </summary>
  public enum _GuardusButtonType : byte
  {
    G1SN_EVENT = 0,
    G1SN_CHECKPOINT = 1,
    G1SN_OFFICER = 2,
    G1SN_GUARD1 = 3,
    G1SN_MASTER = 4,
    G1SN_OTHER = 10,
    G1SN_NUMERIC = 18,
    G1SN_ADDITIONAL = 0x80,
    G1SN_UNKNOWN = 0xFF,
  }

  /// <summary>
  /// Numbered as ProcessControl.CInterfaceApplicationCode, the codes the licence modules use.
  /// </summary>
  public enum _ApplicationCode : byte
  {
    None = 0,
    CommCenter = ProcessControl.CInterfaceApplicationCode.CommCenter,
    Undefined = 0xFF,
  }

  /// <summary>
  /// State of an interface or transfer, sent as one byte. Receiving, PROCESSBLOCK and
  /// COMM_STATUS_DOWNLOADING are other names of ReceivingData, COMM_STATUS_UPLOADING of Sending.
  /// </summary>
  public enum _CommStatus : byte
  {
    unknown = 0,
    Inactive = 1,
    Starting = 2,
    Connecting = 3,
    Connected = 4,
    OnLine = 5,
    Ready = 6,
    ReceivingData = 7,
    Receiving = ReceivingData,
    PROCESSBLOCK = ReceivingData,
    COMM_STATUS_DOWNLOADING = ReceivingData,
    Sending = 8,
    COMM_STATUS_UPLOADING = Sending,
    DOWNLOAD_BEGIN = 9,
    DOWNLOAD_FINISHED = 10,
    Suspended = 11,
    Restarting = 12,
    Disconnected = 13,
    Error = 14,
  }

  /// <summary>
  /// 1-Wire family code, the first byte of an _IdentifierCode.
  /// </summary>
  public enum _IDTypeFamily : byte
  {
    Coordinator = 0x81,
  }

  /// <summary>
  /// Undefined is 0, so a new transaction counts as not started until its type is set.
  /// </summary>
  public enum _DownloadTransactionType : byte
  {
    Undefined = 0,
    Download = 1,
  }

  public enum _GuardusToolsStatus : byte
  {
    Waiting = 0,
    Running = 1,
    Ok = 2,
    Fail = 3,
    Ignored = 4,
    InconpatibleProbe = 5,
  }

  /// <summary>
  /// The tests in the order the tools run them.
  /// </summary>
  public enum _GuardusToolsTestCode : byte
  {
    NoTest = 0,
    Communication = 1,
    InternalCodeValidate = 2,
    ClockAdjustment = 3,
    ClockTest = 4,
    MemoryTest = 5,
    Programming = 6,
    ReadMasterButton = 7,
    ReadPatrolOfficer = 8,
    ReadEmployee = 9,
    ReadCheckPoint = 10,
    BatteryTest = 11,
    BatterySecondTest = 12,
  }

  /// <summary>
  /// Family byte of the identifier codes a process makes for itself (e.g. the install code of a
  /// Mobile reader's configuration); 0x01 is the family of a plain serial-number button.
  /// </summary>
  public static class _ProcessCode
  {
    public const byte ProcessEntry = 0x01;
  }
}
