using System;
using System.Xml.Serialization;

namespace Priteren.Data
{
    /// <summary>
    /// XML form of the download footer ("DownloadInfo"). Every value is hex text, except the
    /// versions and the serial number.
    /// </summary>
    [Serializable]
    [XmlRoot("DownloadInfo", Namespace = "", IsNullable = false)]
    public class DownloadInfo
    {
        /// <summary>
        /// XmlSerializer leaves out null elements on save and leaves them null when they are absent
        /// on load.
        /// </summary>
        public DownloadInfoDownload Download { get; set; }
        public DownloadInfoEnterprise Enterprise { get; set; }
        public DownloadInfoFile File { get; set; }
        public DownloadInfoProbe Probe { get; set; }
    }

    [Serializable]
    public class DownloadInfoDownload
    {
        public DownloadInfoDownloadInterface Interface { get; set; }
    }

    [Serializable]
    public class DownloadInfoDownloadInterface
    {
        /// <summary>
        /// The XML attribute names are the property names as spelled, so renaming a property
        /// changes the format it reads and writes.
        /// </summary>
        [XmlAttribute] public string DateTime { get; set; }
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string Descrition { get; set; }
    }

    [Serializable]
    public class DownloadInfoEnterprise
    {
        [XmlAttribute] public string Code { get; set; }
    }

    [Serializable]
    public class DownloadInfoFile
    {
        [XmlAttribute] public string Version { get; set; }
    }

    [Serializable]
    public class DownloadInfoProbe
    {
        public DownloadInfoProbeGuardusId GuardusId { get; set; }
        public DownloadInfoProbeBattery Battery { get; set; }
        public DownloadInfoProbeStrongImpactCount StrongImpactCount { get; set; }
    }

    [Serializable]
    public class DownloadInfoProbeGuardusId
    {
        /// <summary>
        /// All values are kept as text; nothing here parses them.
        /// </summary>
        [XmlAttribute] public string Model { get; set; }
        [XmlAttribute] public string HardwareVersion { get; set; }
        [XmlAttribute] public string FirmwareMonitorVersion { get; set; }
        [XmlAttribute] public string FirmwareApplicationVersion { get; set; }
        [XmlAttribute] public string Region { get; set; }
        [XmlAttribute] public string SerialNumber { get; set; }
    }

    [Serializable]
    public class DownloadInfoProbeBattery
    {
        [XmlAttribute] public string Value { get; set; }
    }

    [Serializable]
    public class DownloadInfoProbeStrongImpactCount
    {
        /// <summary>
        /// Both counts are hex text like the other values.
        /// </summary>
        [XmlAttribute] public string Total { get; set; }
        [XmlAttribute] public string Partial { get; set; }
    }
}
