/*
 * Plain settings holders, one class per configuration section, each marked [Serializable] and
 * built from public fields, which both formatter-based and XML serializers pick up. Nine of the
 * sixteen classes start with the same block of Host, ServerProcessPort, LocationAutomatic, Path,
 * AutoStart and Active. Each then adds its own folder paths, ports, flags or timing values. Logic
 * is limited to two ToString overrides that print settings as "Name: value" lines, and to two
 * CConfigCommCenter properties: one aliases a field and one derives a folder from PathDownload. No
 * class checks its values, so unset strings stay null and numbers and flags stay 0 or false.
 */
using System;

using System.IO;
using System.Xml.Serialization;

namespace ApplicationConfig
{
    /// <summary>
    /// Besides the shared block, it carries folders for backup, download, invalid and program
    /// files, plus PathXML.
    /// </summary>
    [Serializable]
    public class CConfigConvertDownloadUpload
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public String PathBackup;
        public String PathDownload;
        public String PathInvalid;
        public String PathProgram;
        public String PathXML;
        /// <summary>
        /// Builds one "Name: value" line per field, joined by CRLF with no trailing newline. A null
        /// string concatenates as empty, so an unset Host prints "Host: ". Bools print as True or
        /// False.
        /// </summary>
        public override string ToString()
        {
            return "Host: " + Host +
                    "\r\nServerProcessPort: " + ServerProcessPort +
                    "\r\nLocationAutomatic: " + LocationAutomatic.ToString() +
                    "\r\nPath: " + Path +
                    "\r\nAutoStart: " + AutoStart.ToString() +
                    "\r\nActive: " + Active.ToString() +
                    "\r\nPathBackup: " + PathBackup +
                    "\r\nPathDownload: " + PathDownload +
                    "\r\nPathInvalid: " + PathInvalid +
                    "\r\nPathProgram: " + PathProgram +
                    "\r\nPathXML: " + PathXML;
        }
    }

    [Serializable]
    public class CConfigProcess
    {
        /// <summary>
        /// [NonSerialized] keeps UserCode and Password out of formatter-based serialization, so
        /// after such a round trip they come back as 0 while LogText keeps its value.
        /// </summary>
        [NonSerialized]
        public UInt32 UserCode;
        [NonSerialized]
        public UInt32 Password;
        public UInt32 LogText;
    }

    [Serializable]
    public class CConfigEnterprise
    {
        /// <summary>
        /// Unsigned 16-bit, so the code ranges from 0 to 65535.
        /// </summary>
        public UInt16 Code;
    }

    /// <summary>
    /// Largest section: the shared block, then pairs of an enable flag and a port number for each
    /// download channel, output folders, and Guardus-related options.
    /// </summary>
    [Serializable]
    public class CConfigCommCenter
    {
        //Process
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public int DownloadNetPort;
        //M8000
        public bool DownloadM8000Enabled;
        public bool DownloadNetEnabled;
        public bool DownloadCollectorNetEnabled;
        public bool DownloadCollectorNetClearData;
        public bool DownloadGPSEnabled;
        public bool DownloadAxWMGprsEnabled;
        public bool DownloadDS9490Enabled;
        public bool DownloadActiveGuardEnabled;
        public int DownloadSerialPort;
        public int DownloadCollectorNetPort;
        public int DownloadGPSPort;
        public int DownloadActiveGuardPort;
        public int DownloadAxWMGprsPort;
        /// <summary>
        /// These two are the only initialized fields here, so a new instance starts with Guardus
        /// GSM download on and port 5122, while every other flag is false and every other port is
        /// 0.
        /// </summary>
        public bool DownloadGuardusGSMEnable = true;
        public int DownloadGuardusGSMPort = 5122;
        public bool DownloadSerialEnabled;
        public bool DownloadUSBEnabled;
        public int DownloadUSBCablePort;
        public bool DownloadUSBCableAutomaticPort;
        public bool DownloadUSBCableEnabled;
        public bool DownloadCollectorEnabled;
        public bool DownloadCollectorClearData;
        /// <summary>
        /// Reads and writes DownloadGuardusGSMEnable, so both names share one value, and code may
        /// use either.
        /// </summary>
        public bool DownloadGuardusGSMEnabled
        {
            get
            {
                return DownloadGuardusGSMEnable;
            }
            set
            {
                DownloadGuardusGSMEnable = value;
            }
        }
        public String PathBackup;
        public String PathDownload;
        public String PathInvalid;
        public String PathProgram;
        public bool ClearGuardusData;
        public bool SetGuardusClock;
        public String PathDownloadCopy;
        public bool MakeDownloadCopy;
        public String PathDump;
        public bool EnableHandshakeGuardusT;
        public bool EnableHandshakeGuardusG;
        public bool EnableHandshakeThePipe;
        /// <summary>
        /// Has no setter and is derived on each read, so it follows PathDownload: "D:\Data" gives
        /// "D:\Data\Unlicenced". Path.Combine throws ArgumentNullException when PathDownload is
        /// null.
        /// </summary>
        public String PathUnlicenced
        {
            get
            {
                return System.IO.Path.Combine(PathDownload, "Unlicenced");
            }
        }
        /// <summary>
        /// Uses the same CRLF-joined "Name: value" format. Because it reads PathUnlicenced, it
        /// needs PathDownload to be set.
        /// </summary>
        public override string ToString()
        {
            return
             "Host: " + Host +
                    "\r\nServerProcessPort: " + ServerProcessPort +
                    "\r\nLocationAutomatic: " + LocationAutomatic.ToString() +
                    "\r\nPath: " + Path +
                    "\r\nAutoStart: " + AutoStart.ToString() +
                    "\r\nActive: " + Active.ToString() +
            "\r\nDownloadNetEnabled: " + DownloadNetEnabled.ToString() +
            "\r\nDownloadNetPort: " + DownloadNetPort +
            "\r\nDownloadSerialEnabled: " + DownloadSerialEnabled.ToString() +
            "\r\nDownloadSerialPort: " + DownloadSerialPort +
            "\r\nDownloadUSBEnabled: " + DownloadUSBEnabled.ToString() +
            "\r\nDownloadUSBCableEnabled: " + DownloadUSBCableEnabled.ToString() +
            "\r\nDownloadUSBCablePort: " + DownloadUSBCablePort +
            "\r\nDownloadCollectorNetEnabled: " + DownloadCollectorNetEnabled.ToString() +
            "\r\nDownloadCollectorNetPort: " + DownloadCollectorNetPort +
            "\r\nDownloadDS9490Enabled: " + DownloadDS9490Enabled.ToString() +
            "\r\nDownloadM8000Enabled: " + DownloadM8000Enabled.ToString() +
            "\r\nDownloadGPSEnabled: " + DownloadGPSEnabled.ToString() +
            "\r\nDownloadGPSPort: " + DownloadGPSPort +
            "\r\nDownloadAxWMGprsEnabled: " + DownloadAxWMGprsEnabled.ToString() +
            "\r\nDownloadAxWMGprsPort: " + DownloadAxWMGprsPort +
            "\r\nDownloadActiveGuardEnabled: " + DownloadActiveGuardEnabled.ToString() +
            "\r\nDownloadActiveGuardPort: " + DownloadActiveGuardPort +
            "\r\nDownloadCollectorEnabled: " + DownloadCollectorEnabled.ToString() +
            "\r\nPathBackup: " + PathBackup +
            "\r\nPathDownload: " + PathDownload +
            "\r\nPathInvalid: " + PathInvalid +
            "\r\nPathProgram: " + PathProgram +
            "\r\nPathDump: " + PathDump +
            "\r\nPathUnlicenced: " + PathUnlicenced +
            "\r\nClearGuardusData: " + ClearGuardusData.ToString() +
            "\r\nSetGuardusClock: " + SetGuardusClock.ToString();
        }
    }

    /// <summary>
    /// The shared block plus LocalTransferFile and a PathToCreateFile folder.
    /// </summary>
    [Serializable]
    public class CConfigProgramSchedule
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool Active;
        public bool AutoStart;
        public bool LocalTransferFile;
        public String PathToCreateFile;
    }

    /// <summary>
    /// Connection parameters (host, port, alias, user, password, driver) and an Active flag. The
    /// shared block is absent.
    /// </summary>
    [Serializable]
    public class CConfigGDB
    {
        public String Host;
        public int Port;
        public String Alias;
        public String User;
        public String Password;
        public String Driver;
        public bool Active;
    }

    /// <summary>
    /// The shared block plus five target folders: general, XML, backup, Ext and invalid.
    /// </summary>
    [Serializable]
    public class CConfigFileServer
    {
        public String TargetPath;
        public String TargetPathXML;
        public String TargetPathBackup;
        public String TargetPathExt;
        public String TargetPathInvalid;
        public int ServerProcessPort;
        public String Host;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
    }

    /// <summary>
    /// Holds two endpoints: its own Host and ServerProcessPort, and a separate FileServerHost and
    /// FileServerPort. Compact and Filter are plain values with no format rule here.
    /// </summary>
    [Serializable]
    public class CConfigFileClient
    {
        public String SourcePath;
        public String TargetPathBackup;
        public int ServerProcessPort;
        public String Host;
        public int FileServerPort;
        public String FileServerHost;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public bool Compact;
        public String Filter;
    }

    /// <summary>
    /// The shared block plus a SourcePath and two targets, one for imported files and one for
    /// invalid files.
    /// </summary>
    [Serializable]
    public class CConfigImportDownload
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public String SourcePath;
        public String TargetPathImported;
        public String TargetPathInvalid;
    }

    /// <summary>
    /// The shared block plus the folder in PathReportTargetFile.
    /// </summary>
    [Serializable]
    public class CConfigCreateReport
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public String PathReportTargetFile;
    }

    /// <summary>
    /// Adds SMTP host, port and credentials, and a retry count and retry spacing for sending mail.
    /// No unit for the spacing is stated here.
    /// </summary>
    [Serializable]
    public class CConfigDeployer
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public String PathReportTargetFile;
        public String SmtpHost;
        public int SmtpPort;
        public String SmtpUser;
        public String SmtpPassword;
        public int MaxTrySendEmail;
        public int MinTimeBetweenTrySendEmail;
    }

    /// <summary>
    /// Tolerance, TimeToReloadPatrol and TimeToCheckNewEvent are plain ints, with no unit or range
    /// enforced in this class.
    /// </summary>
    [Serializable]
    public class CConfigRealTimePatrol
    {
        public String Host;
        public int ServerProcessPort;
        public bool LocationAutomatic;
        public String Path;
        public bool AutoStart;
        public bool Active;
        public int Tolerance;
        public int TimeToReloadPatrol;
        public int TimeToCheckNewEvent;
    }

    /// <summary>
    /// No shared block. Holds behaviour flags, grid and menu record limits, a report folder, a
    /// sender address and MenuType as a raw int.
    /// </summary>
    [Serializable]
    public class CConfigGuardTour
    {
        public bool RecursiveInsert;
        public bool ShowMessageConfirmationEdit;
        public bool OpenReportViewAutomatic;
        public bool CloseWaitReportWindowAfterView;
        public int MaxRecordsToShowInGrid;
        public int MaxRecordsToShowInMenu;
        public String PathReportTargetFile;
        public String ReportScheduleEmailFrom;
        public int MenuType;
    }

    /// <summary>
    /// Two ints with no unit or bound enforced here.
    /// </summary>
    [Serializable]
    public class CConfigGuardTourManager
    {
        public int TimeVerifyProcess;
        public int HistoricRecordLimit;
    }

    /// <summary>
    /// AutoStart and AutoStartOnSystemStart are independent flags, and TimeVerifyProcess is an int
    /// with no unit given.
    /// </summary>
    [Serializable]
    public class CConfigGuardian
    {
        public int TimeVerifyProcess;
        public bool AutoStart;
        public bool AutoStartOnSystemStart;
        public bool StopAndStartProcessWhenConfigChanged;
    }

    /// <summary>
    /// Key is a string, Zoom and Type are raw ints, and four flags switch map features on or off.
    /// </summary>
    [Serializable]
    public class CConfigMap
    {
        public String Key;
        public int Zoom;
        public int Type;
        public bool EnableZoom;
        public bool EnableFind;
        public bool EnableOverView;
        public bool EnableSelectType;
    }
}
