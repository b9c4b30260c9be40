// XML record classes of the "Data" document. Every value is hex text (CConvetToHexString).
using System;
using System.Xml.Serialization;

namespace Priteren.Data.Xml
{
    /// <summary>
    /// Reader information. Each property is an XML attribute of that name; a null value writes no
    /// attribute.
    /// </summary>
    [Serializable]
    public class InformationAttributesRec
    {
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string Battery { get; set; }
        [XmlAttribute] public string FirmwareVersion { get; set; }
        [XmlAttribute] public string SerialNumber { get; set; }
        [XmlAttribute] public string TotalDataMemory { get; set; }
        [XmlAttribute] public string TotalProgramMemory { get; set; }
        [XmlAttribute] public string Model { get; set; }
        [XmlAttribute] public string HardwareVersion { get; set; }
        [XmlAttribute] public string StrongImpactCountTotal { get; set; }
        [XmlAttribute] public string StrongImpactCountPartial { get; set; }
    }

    [Serializable]
    public class IdentifierTableRec
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string Identifier { get; set; }
        [XmlAttribute] public string Description { get; set; }
    }

    [Serializable]
    public class EventTableRec
    {
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string Unit { get; set; }
    }

    /// <summary>
    /// One collected record. Property names are the attribute names, so renaming one changes the
    /// document format.
    /// </summary>
    [Serializable]
    public class FullReportRec
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string SubType { get; set; }
        [XmlAttribute] public string DateTime { get; set; }
        [XmlAttribute] public string Identifier { get; set; }
        [XmlAttribute] public string Battery { get; set; }
        [XmlAttribute] public string EventCode { get; set; }
        [XmlAttribute] public string Value { get; set; }
        [XmlAttribute] public string Image { get; set; }
        [XmlAttribute] public string ModuleCode { get; set; }
        [XmlAttribute] public string Temperature { get; set; }
        [XmlAttribute] public string ReaderModel { get; set; }
        [XmlAttribute] public string ReaderSerialNumber { get; set; }
    }

    [Serializable]
    public class ParametersProgramAttributesRec
    {
        [XmlAttribute] public string AcceptAnyIdentifier { get; set; }
        [XmlAttribute] public string AcceptCheckPointOutOfSchedule { get; set; }
        [XmlAttribute] public string Added { get; set; }
        [XmlAttribute] public string BadStatusTolerance { get; set; }
        [XmlAttribute] public string CanReadCheckPointAgain { get; set; }
        [XmlAttribute] public string CleanDataAfterDownload { get; set; }
        [XmlAttribute] public string DateTimeProgram { get; set; }
        [XmlAttribute] public string DelayBetweenReadSameIdentifier { get; set; }
        [XmlAttribute] public string FailTolerance { get; set; }
        [XmlAttribute] public string InformPatrolStatusAfterIdentification { get; set; }
        [XmlAttribute] public string IntervalBetweenInformBeginPatrol { get; set; }
        [XmlAttribute] public string Language { get; set; }
        [XmlAttribute] public string LearnMode { get; set; }
        [XmlAttribute] public string Learned { get; set; }
        [XmlAttribute] public string LightBeginPatrol { get; set; }
        [XmlAttribute] public string LightEndPatrol { get; set; }
        [XmlAttribute] public string LowBattThreshold { get; set; }
        [XmlAttribute] public string ModeSilence { get; set; }
        [XmlAttribute] public string NTPServerAddress { get; set; }
        [XmlAttribute] public string NTPServerEnabled { get; set; }
        [XmlAttribute] public string NTPServerPort { get; set; }
        [XmlAttribute] public string Password { get; set; }
        [XmlAttribute] public string PasswordProtected { get; set; }
        [XmlAttribute] public string PatrolTimeout { get; set; }
        [XmlAttribute] public string PlayRemoteSignaling { get; set; }
        [XmlAttribute] public string ProgramSoftwareName { get; set; }
        [XmlAttribute] public string ProgramSoftwareVersion { get; set; }
        [XmlAttribute] public string ReadTMEX { get; set; }
        [XmlAttribute] public string ReceiveTimeout { get; set; }
        [XmlAttribute] public string RecordsToSend { get; set; }
        [XmlAttribute] public string RequirePatrolOfficer { get; set; }
        [XmlAttribute] public string SendTimeout { get; set; }
        [XmlAttribute] public string SoundAfterReadIdentifier { get; set; }
        [XmlAttribute] public string SoundBeginPatrol { get; set; }
        [XmlAttribute] public string SoundEndPatrol { get; set; }
        [XmlAttribute] public string TMEXFileName { get; set; }
        [XmlAttribute] public string TimeToCheck { get; set; }
        [XmlAttribute] public string TimeZoneOffset { get; set; }
        [XmlAttribute] public string UserName { get; set; }
        [XmlAttribute] public string Volume { get; set; }
    }

    [Serializable]
    public class ParametersPatrolCircuitAttributesRec
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string BeginTime { get; set; }
        [XmlAttribute] public string EndTime { get; set; }
        [XmlAttribute] public string PatrolNumbers { get; set; }
        [XmlAttribute] public string MaxDuration { get; set; }
        [XmlAttribute] public string AnyPointsCount { get; set; }
        [XmlAttribute] public string SequenceExecution { get; set; }
        [XmlAttribute] public string MinimalDifferentPatrol { get; set; }
        /// <summary>
        /// The attribute is named ConnectiType in the document; renaming the property would change
        /// it.
        /// </summary>
        [XmlAttribute] public string ConnectiType { get; set; }
    }

    [Serializable]
    public class CircuitCheckPointTableRec
    {
        [XmlAttribute] public string CheckPoint { get; set; }
    }

    [Serializable]
    public class HolidayRec
    {
        [XmlAttribute] public string DateTime { get; set; }
    }

    [Serializable]
    public class GroupsTableRec
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string Identifier { get; set; }
    }

    [Serializable]
    public class ProfileRec
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string ReportHeader { get; set; }
        [XmlAttribute] public string MasterButtons { get; set; }
        [XmlAttribute] public string MasterButton { get; set; }
        [XmlAttribute] public string Checkpoints { get; set; }
        [XmlAttribute] public string Checkpoint { get; set; }
        [XmlAttribute] public string PatrolOfficers { get; set; }
        [XmlAttribute] public string PatrolOfficer { get; set; }
        [XmlAttribute] public string Employees { get; set; }
        [XmlAttribute] public string Employee { get; set; }
        [XmlAttribute] public string Events { get; set; }
        [XmlAttribute] public string Event { get; set; }
        [XmlAttribute] public string AdditionalButtons { get; set; }
        [XmlAttribute] public string AdditionalButton { get; set; }
        [XmlAttribute] public string IncompletePatrol { get; set; }
        [XmlAttribute] public string PatrolNotPerformed { get; set; }
        [XmlAttribute] public string PatrolSuccess { get; set; }
        [XmlAttribute] public string PatrolFailure { get; set; }
    }

    /// <summary>
    /// Built from CRiISPProg: InterfaceCode as 2 hex digits and Port as 4 (8080 is "1F90"). Host
    /// and Description are copied as they are. Missing or bad codes fall back to RemoteiISP and
    /// port 0 on the way back.
    /// </summary>
    [Serializable]
    public class NetworkRec
    {
        [XmlAttribute] public string InterfaceCode { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string Host { get; set; }
        [XmlAttribute] public string Port { get; set; }
    }

    /// <summary>
    /// Built from CModemProg. ModemId, PhoneNumber, AreaCode and ExtraConfiguration are copied as
    /// text. PrefixPhoneNumber is absent when the modem has none (-1). Flags are "00" or nonzero.
    /// </summary>
    [Serializable]
    public class ModemRec
    {
        [XmlAttribute] public string InterfaceCode { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string ModemId { get; set; }
        [XmlAttribute] public string CountryId { get; set; }
        [XmlAttribute] public string CountryCode { get; set; }
        [XmlAttribute] public string AreaCode { get; set; }
        [XmlAttribute] public string UseAreaCode { get; set; }
        [XmlAttribute] public string PhoneNumber { get; set; }
        [XmlAttribute] public string PrefixPhoneNumber { get; set; }
        [XmlAttribute] public string Speed { get; set; }
        [XmlAttribute] public string RetryCount { get; set; }
        [XmlAttribute] public string RetryInterval { get; set; }
        [XmlAttribute] public string CommandTimeout { get; set; }
        [XmlAttribute] public string TonePulse { get; set; }
        [XmlAttribute] public string SpeakerVolume { get; set; }
        [XmlAttribute] public string WaitSignalBeforeDial { get; set; }
        [XmlAttribute] public string TimeCancelCallNotConnected { get; set; }
        [XmlAttribute] public string TimeCancelCallIdle { get; set; }
        [XmlAttribute] public string UseErrorControl { get; set; }
        [XmlAttribute] public string UseErrorControlRequestToConnection { get; set; }
        [XmlAttribute] public string UseErrorControlCompactData { get; set; }
        [XmlAttribute] public string UseErrorControlCellularProtocol { get; set; }
        [XmlAttribute] public string ModulationType { get; set; }
        [XmlAttribute] public string ExtraConfiguration { get; set; }
    }

    /// <summary>
    /// SoftwareVersion is the packed major and minor version in hex, ModuleVersion the same value
    /// in decimal. Both come from the running software, not from the reader.
    /// </summary>
    [Serializable]
    public class DownloadAttributesRec
    {
        [XmlAttribute] public string DateTime { get; set; }
        [XmlAttribute] public string InterfaceCode { get; set; }
        [XmlAttribute] public string InterfaceDescription { get; set; }
        [XmlAttribute] public string SoftwareVersion { get; set; }
        [XmlAttribute] public string ModuleName { get; set; }
        [XmlAttribute] public string ModuleVersion { get; set; }
    }

    /// <summary>
    /// The converter always writes a single record.
    /// </summary>
    [Serializable]
    public class EnterpriseAttributesRec
    {
        [XmlAttribute] public string Code { get; set; }
    }

    [Serializable]
    public class ProgramScheduleRec
    {
        [XmlAttribute] public string SerialNumber { get; set; }
        [XmlAttribute] public string DateTimeToProgram { get; set; }
        [XmlAttribute] public string DateTimeExpire { get; set; }
    }

    /// <summary>
    /// Each array is written as an element named after the property, holding one "Rec" per item. A
    /// null array writes no element, and IsNullable = false gives null items no xsi:nil element.
    /// </summary>
    [Serializable]
    public class Reader
    {
        [XmlArrayItem("Rec", IsNullable = false)]
        public InformationAttributesRec[] Information { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public IdentifierTableRec[] IdentifierTable { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public EventTableRec[] EventTable { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public FullReportRec[] FullReport { get; set; }
        public Program Program { get; set; }
    }

    [Serializable]
    public class Program
    {
        [XmlArrayItem("Rec", IsNullable = false)]
        public ParametersProgramAttributesRec[] ParametersProgram { get; set; }
        /// <summary>
        /// Schedule holds "Item" elements, each with its own ParametersCircuit and
        /// CircuitCheckPointTable arrays of "Rec".
        /// </summary>
        [XmlArrayItem("Item", IsNullable = false)]
        public PatrolCircuitItem[] Schedule { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public HolidayRec[] Holiday { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public GroupsTableRec[] GroupsTable { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public ProfileRec[] Profile { get; set; }
        /// <summary>
        /// The modem and network programming, under one Interface element.
        /// </summary>
        public Interface Interface { get; set; }
    }

    [Serializable]
    public class PatrolCircuitItem
    {
        [XmlArrayItem("Rec", IsNullable = false)]
        public ParametersPatrolCircuitAttributesRec[] ParametersCircuit { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public CircuitCheckPointTableRec[] CircuitCheckPointTable { get; set; }
    }

    [Serializable]
    public class Interface
    {
        /// <summary>
        /// Built by the shared base converter from CModemProg and CRiISPProg.
        /// </summary>
        [XmlArrayItem("Rec", IsNullable = false)]
        public ModemRec[] Modem { get; set; }
        [XmlArrayItem("Rec", IsNullable = false)]
        public NetworkRec[] Network { get; set; }
    }

    /// <summary>
    /// XmlElement on the array drops the wrapper element: each item is written directly as a "Rec"
    /// child.
    /// </summary>
    [Serializable]
    public class DataProgramDestination
    {
        [XmlElement("Rec")]
        public ProgramDestinationRec[] Rec { get; set; }
    }

}
