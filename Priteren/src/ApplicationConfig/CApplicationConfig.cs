/*
 * Builds, saves and loads the application's settings as one object tree, with one section object
 * per process, stored as Config.XML under the program-data path. Load reads that file back or,
 * when the file is missing or cannot be read, falls back to LoadDefault. It then compares a hash
 * from CalculateRegister with the stored Register field to set CheckRegister, and prepares the
 * configured working folders. Save writes the XML twice: first with an empty Register, then, after
 * reading that file back and hashing the copy, with the hash filled in. Failures inside the try
 * blocks are logged through CApplicationLog and not rethrown.
 */
namespace ApplicationConfig 
{
    using System;
    using System.Xml.Serialization;
    using System.IO;
    using System.Security.Cryptography;
    using ApplicationLog;
    using CustomFunction;
    using ProcessControl;

    /// <summary>
    /// [Serializable] is needed because CalculateRegister hashes the object through
    /// BinaryFormatter. XmlSerializer handles the file itself and relies on these public fields and
    /// the public parameterless constructor.
    /// </summary>
    [Serializable] 
    public class CApplicationConfig
    {
        /// <summary>
        /// Each section field is written as an XML element of the same name. When an element is
        /// missing from Config.XML, the field keeps the empty object the constructor creates, not
        /// the LoadDefault values.
        /// </summary>
        public CConfigCommCenter CommCenter;
        public CConfigConvertDownloadUpload ConvertDownloadUpload;
        public CConfigGDB GDB;
        public CConfigProgramSchedule ProgramSchedule;
        public CConfigFileServer FileServer;
        public CConfigFileClient FileClient;
        public CConfigImportDownload ImportDownload;
        public CConfigCreateReport CreateReport;
        public CConfigDeployer Deployer;
        public CConfigRealTimePatrol RealTimePatrol;
        public CConfigGuardTour GuardTour;
        public CConfigGuardTourManager GuardTourManager;
        public CConfigGuardian Guardian;
        public CConfigMap Map;
        public CConfigProcess Process;
        public CConfigEnterprise Enterprise;
        /// <summary>
        /// Set to ConstVersion on every Save. Load reads it back to decide whether a hash mismatch
        /// may be tolerated.
        /// </summary>
        public int Version;
        /// <summary>
        /// Hex text from CalculateRegister, stored in the XML. It is kept empty while the object is
        /// being hashed.
        /// </summary>
        public string Register;        
        /// <summary>
        /// NonSerialized only affects BinaryFormatter, so these members stay out of the hashed
        /// stream. The two bool fields are public and are still written to and read from XML,
        /// because XmlSerializer ignores this attribute.
        /// </summary>
        [NonSerialized]
        protected const int ConstVersion = 1;
        [NonSerialized]
        public bool CheckRegister;
        [NonSerialized]
        public bool CheckLoad;


        /// <summary>
        /// Creates every section so that a new or XML-deserialized instance has no null sections;
        /// XmlSerializer runs this constructor before filling the fields. If one section
        /// constructor throws, the exception is logged and the sections after it stay null.
        /// </summary>
        public CApplicationConfig()
        {
            try
            {
                CommCenter = new CConfigCommCenter();
                ConvertDownloadUpload = new CConfigConvertDownloadUpload();
                GDB = new CConfigGDB();
                ProgramSchedule = new CConfigProgramSchedule();
                FileServer = new CConfigFileServer();
                FileClient = new CConfigFileClient();
                ImportDownload = new CConfigImportDownload();
                CreateReport = new CConfigCreateReport();
                Deployer = new CConfigDeployer();
                RealTimePatrol = new CConfigRealTimePatrol();
                GuardTour = new CConfigGuardTour();
                GuardTourManager = new CConfigGuardTourManager();
                Guardian = new CConfigGuardian();
                Map = new CConfigMap();
                Process = new CConfigProcess();
                Enterprise = new CConfigEnterprise();
            }
            catch (Exception ex)
            {
                CApplicationLog.Write(ex, false);
            }
        }        

        /// <summary>
        /// Overwrites this instance with the built-in defaults and returns the same instance, which
        /// is how Load gets its fallback result. Executable paths are combined under the
        /// installation path with the flag false; working folders are combined under the
        /// program-data path with the flag true.
        /// </summary>
        public CApplicationConfig LoadDefault()
        {            
            string InstallationPath = CCustomFunction.GetInstallationPath();
            string ProgramDataPath = CCustomFunction.GetProgramDataPath();

            try
            {
                // Defaults carry no stored hash; Save fills one in.
                this.Register = "";           
                
                // Same values as the constants in CGDBConfig.
                this.GDB.Host = "127.0.0.1";                
                this.GDB.Port = 3306;
                this.GDB.Alias = "Gol";
                this.GDB.User = "root";
                this.GDB.Password = "<db-password>";
                this.GDB.Driver = "{MySQL ODBC 5.1 Driver}";
                this.GDB.Active = true;

                this.FileServer.Host = "127.0.0.1";
                // Each process section gets its own ServerProcessPort, with the nine sections set
                // here covering 5125 to 5133 with no repeats.
                this.FileServer.ServerProcessPort = 5125;
                this.FileServer.LocationAutomatic = false;
                this.FileServer.Path = CCustomFunction.PathCombine(false, InstallationPath, "FileCatcher", "FileCatcher.EXE");
                this.FileServer.AutoStart = true;
                this.FileServer.Active = true;
                this.FileServer.TargetPath = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "TransferFile", "Temp");
                // The DownloadXML folder is shared: FileClient.SourcePath,
                // ImportDownload.SourcePath and ConvertDownloadUpload.PathXML below point at the
                // same place.
                this.FileServer.TargetPathXML = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "DownloadXML");
                this.FileServer.TargetPathBackup = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "TransferFile", "Backup");
                this.FileServer.TargetPathExt = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "TransferFile", "Ext");
                this.FileServer.TargetPathInvalid = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "TransferFile", "Invalid");

                this.FileClient.Host = "127.0.0.1";
                this.FileClient.ServerProcessPort = 5133;
                this.FileClient.LocationAutomatic = false;
                this.FileClient.Path = CCustomFunction.PathCombine(false, InstallationPath, "FilePitcher", "FilePitcher.EXE");
                // FileClient is the only process section here that defaults to inactive and not
                // auto-started.
                this.FileClient.AutoStart = false;
                this.FileClient.Active = false;
                this.FileClient.SourcePath = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "DownloadXML");
                this.FileClient.TargetPathBackup = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "TransferFile", "Backup");
                this.FileClient.Compact = false;
                this.FileClient.Filter = "*.*";
                this.FileClient.FileServerHost = "127.0.0.1";
                // Equal to FileServer.ServerProcessPort set above.
                this.FileClient.FileServerPort = 5125;

                this.ImportDownload.Host = "127.0.0.1";
                this.ImportDownload.ServerProcessPort = 5127;
                this.ImportDownload.LocationAutomatic = false;
                this.ImportDownload.Path = CCustomFunction.PathCombine(false, InstallationPath, "FileImport", "FileImport.EXE");
                this.ImportDownload.AutoStart = true;
                this.ImportDownload.Active = true;
                this.ImportDownload.SourcePath = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "DownloadXML");
                this.ImportDownload.TargetPathImported = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "ImportXML", "Imported");
                this.ImportDownload.TargetPathInvalid = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "ImportXML", "Invalid");

                this.CreateReport.Host = "127.0.0.1";
                this.CreateReport.ServerProcessPort = 5126;
                this.CreateReport.LocationAutomatic = false;
                this.CreateReport.Path = CCustomFunction.PathCombine(false, InstallationPath, "ReportGen", "ReportGen.EXE");
                this.CreateReport.AutoStart = true;
                this.CreateReport.Active = true;
                this.CreateReport.PathReportTargetFile = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Report");

                this.ProgramSchedule.Host = "127.0.0.1";
                this.ProgramSchedule.ServerProcessPort = 5128;
                this.ProgramSchedule.LocationAutomatic = false;
                this.ProgramSchedule.Path = CCustomFunction.PathCombine(false, InstallationPath, "Scheduler", "Scheduler.EXE");
                this.ProgramSchedule.AutoStart = true;
                this.ProgramSchedule.Active = true;
                // The File/Comm/Temp folder is also used for CommCenter.PathDownload and
                // ConvertDownloadUpload.PathDownload.
                this.ProgramSchedule.PathToCreateFile = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Temp");
                this.ProgramSchedule.LocalTransferFile = true;

                this.Deployer.Host = "127.0.0.1";
                this.Deployer.ServerProcessPort = 5129;
                this.Deployer.LocationAutomatic = false;
                this.Deployer.Path = CCustomFunction.PathCombine(false, InstallationPath, "Deployer", "Deployer.EXE");
                this.Deployer.AutoStart = true;
                this.Deployer.Active = true;
                this.Deployer.PathReportTargetFile = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Report");
                this.Deployer.SmtpHost = "mail.example";
                this.Deployer.SmtpPort = 25;
                this.Deployer.SmtpUser = "";
                this.Deployer.SmtpPassword = "";
                this.Deployer.MaxTrySendEmail = 5;
                this.Deployer.MinTimeBetweenTrySendEmail = 3;

                this.RealTimePatrol.Host = "127.0.0.1";
                this.RealTimePatrol.ServerProcessPort = 5130;
                this.RealTimePatrol.LocationAutomatic = false;
                this.RealTimePatrol.Path = CCustomFunction.PathCombine(false, InstallationPath, "TraxxerEngine", "TraxxerEngine.EXE");
                this.RealTimePatrol.AutoStart = true;
                this.RealTimePatrol.Active = true;
                this.RealTimePatrol.Tolerance = 0;
                this.RealTimePatrol.TimeToReloadPatrol = 30;
                this.RealTimePatrol.TimeToCheckNewEvent = 1;

                this.CommCenter.Host = "127.0.0.1";
                this.CommCenter.ServerProcessPort = 5131;
                this.CommCenter.LocationAutomatic = false;
                this.CommCenter.Path = CCustomFunction.PathCombine(false, InstallationPath, "Comm", "Comm.EXE");
                this.CommCenter.AutoStart = true;
                this.CommCenter.Active = true;
                this.CommCenter.SetGuardusClock = true;
                this.CommCenter.ClearGuardusData = false;
                this.CommCenter.DownloadCollectorEnabled = false;
                this.CommCenter.DownloadCollectorClearData = false;

                // Download channel ports 5120 to 5123 sit just below the process port range. Of
                // all the channel flags, only AxWMGprs and DS9490 default to enabled.
                this.CommCenter.DownloadNetEnabled = false;
                this.CommCenter.DownloadNetPort = 5120;
                this.CommCenter.DownloadSerialEnabled = false;
                this.CommCenter.DownloadSerialPort = 1;
                this.CommCenter.DownloadUSBCableEnabled = false;
                this.CommCenter.DownloadUSBCablePort = 2;
                this.CommCenter.DownloadUSBCableAutomaticPort = false;

                this.CommCenter.DownloadUSBEnabled = false;

                this.CommCenter.DownloadCollectorNetEnabled = false;
                this.CommCenter.DownloadCollectorNetClearData = false;
                this.CommCenter.DownloadCollectorNetPort = 5121;
                this.CommCenter.DownloadGPSEnabled = false;
                this.CommCenter.DownloadGPSPort = 5122;
                this.CommCenter.DownloadActiveGuardEnabled = false;
                this.CommCenter.DownloadActiveGuardPort = 5123;
                this.CommCenter.DownloadAxWMGprsEnabled = true;
                this.CommCenter.DownloadAxWMGprsPort = 3505;
                this.CommCenter.DownloadDS9490Enabled = true;

                this.CommCenter.MakeDownloadCopy = false;

                // Load passes all six of these CommCenter folders to
                // SetDirectorySeparatorAndCreate.
                this.CommCenter.PathDownloadCopy = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Copy");
                this.CommCenter.PathBackup = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Backup");
                this.CommCenter.PathDownload = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Temp");
                this.CommCenter.PathInvalid = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Invalid");
                this.CommCenter.PathProgram = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Program");
                this.CommCenter.PathDump = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Dump");

                this.CommCenter.EnableHandshakeGuardusT = true;
                this.CommCenter.EnableHandshakeGuardusG = true;
                this.CommCenter.EnableHandshakeThePipe = false;

                this.ConvertDownloadUpload.Host = "127.0.0.1";
                this.ConvertDownloadUpload.ServerProcessPort = 5132;
                this.ConvertDownloadUpload.LocationAutomatic = false;
                this.ConvertDownloadUpload.Path = CCustomFunction.PathCombine(false, InstallationPath, "XMLTranslator", "XMLTranslator.EXE");
                this.ConvertDownloadUpload.AutoStart = true;
                this.ConvertDownloadUpload.Active = true;

                this.ConvertDownloadUpload.PathBackup = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "XMLTranslator", "Backup");
                this.ConvertDownloadUpload.PathDownload = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Temp");
                this.ConvertDownloadUpload.PathInvalid = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "XMLTranslator", "Invalid");
                // Shares the File/Comm/Program folder with CommCenter.PathProgram.
                this.ConvertDownloadUpload.PathProgram = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Comm", "Program");
                this.ConvertDownloadUpload.PathXML = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "DownloadXML");

                this.GuardTour.PathReportTargetFile = CCustomFunction.PathCombine(true, ProgramDataPath, "File", "Report");
                this.GuardTour.RecursiveInsert = false;
                this.GuardTour.ShowMessageConfirmationEdit = false;
                this.GuardTour.MaxRecordsToShowInGrid = 50;
                this.GuardTour.MaxRecordsToShowInMenu = 50;
                this.GuardTour.OpenReportViewAutomatic = true;
                this.GuardTour.CloseWaitReportWindowAfterView = true;
                this.GuardTour.ReportScheduleEmailFrom = "";
                this.GuardTour.MenuType = 1;

                this.GuardTourManager.TimeVerifyProcess = 30;
                this.GuardTourManager.HistoricRecordLimit = 10;

                this.Guardian.TimeVerifyProcess = 30;
                this.Guardian.AutoStart = true;
                this.Guardian.AutoStartOnSystemStart = true;
                this.Guardian.StopAndStartProcessWhenConfigChanged = true;

                this.Map.Key = "<maps-api-key>";
                this.Map.Zoom = 13;
                this.Map.Type = 0;
                this.Map.EnableZoom = true;
                this.Map.EnableFind = false;
                this.Map.EnableOverView = true;
                this.Map.EnableSelectType = true;

                this.Process.Password = 123456;
                this.Process.UserCode = 123456;
                this.Process.LogText = 0;                

                this.Enterprise.Code = 1;
            }
            catch (Exception ex)
            {
                CApplicationLog.Write(ex, false);
            }
            // Returned even after a logged failure, in which case only part of the defaults may
            // have been applied.
            return this;
        }

        /// <summary>
        /// Writes Config.XML in two passes. The first file has an empty Register; that file is read
        /// back into a new instance, CalculateRegister hashes the copy, and the file is rewritten
        /// with the hash. Hashing the re-read copy rather than this instance means the stored hash
        /// comes from the same XML-read state that Load later hashes.
        /// </summary>
        public void Save()
        {
            Stream SW = null;
       
            try
            {
                // Stamped before writing so that Load can compare it with ConstVersion.
                this.Version = ConstVersion;
                
                string strRegisterPath = CCustomFunction.PathCombine(false, CCustomFunction.GetProgramDataPath(), "Config", "Config.XML");

                // CreateDirectory does nothing when the folder already exists. File.Create below
                // would throw if the folder were missing.
                Directory.CreateDirectory(CCustomFunction.PathCombine(false, CCustomFunction.GetProgramDataPath(), "Config"));

                // File.Create truncates any existing Config.XML.
                SW = File.Create(strRegisterPath);

                // Cleared so that the first pass carries no old hash.
                this.Register = "";

                XmlSerializer serializer = new XmlSerializer(this.GetType());
                serializer.Serialize(SW, this);
                SW.Close();

                SW = File.Open(strRegisterPath, FileMode.Open, FileAccess.Read);
                CApplicationConfig ApplicationConfig = (CApplicationConfig)serializer.Deserialize(SW);
                SW.Close();

                // This instance gets the hash of the re-read copy. The copy's CheckRegister is
                // left false by CalculateRegister, but the copy is discarded afterwards.
                this.Register = this.CalculateRegister(ApplicationConfig);

                // The second write overwrites the first and differs from it only in Register.
                SW = File.Create(strRegisterPath);

                XmlSerializer SerApplicationConfig = new XmlSerializer(this.GetType());
                SerApplicationConfig.Serialize(SW, this);
                SW.Close();
            }
            catch (Exception ex)
            {
                CApplicationLog.Write(ex, false);
            }        
        }

        /// <summary>
        /// Serializes the object with BinaryFormatter, hashes the stream's buffer with MD5 and
        /// turns the digest into text with ByteToStringHex. Register is cleared for the duration so
        /// the stored hash never feeds into its own input, then restored. CheckRegister is set
        /// false and left that way. Returns an empty string when serializing or hashing throws.
        /// </summary>
        protected string CalculateRegister(CApplicationConfig ApplicationConfig)
        {
            string strRegister;
            MemoryStream SW;
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            try
            {
                string Register = ApplicationConfig.Register;
                ApplicationConfig.Register = "";
                ApplicationConfig.CheckRegister = false;

                System.Runtime.Serialization.IFormatter Serializer;
                Serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                
                SW = new MemoryStream();                
                Serializer.Serialize(SW, ApplicationConfig);                
                strRegister = CCustomFunction.ByteToStringHex(md5.ComputeHash(SW.GetBuffer()));

                ApplicationConfig.Register = Register;
            }
            catch (Exception ex)
            {
                CApplicationLog.Write(ex, false);
                strRegister = "";
            }

            return strRegister;
        }

        /// <summary>
        /// Empty handlers that Load subscribes to the XmlSerializer events for unmatched content.
        /// XML with no matching field reaches them and is dropped, so extra elements in Config.XML
        /// do not stop a load.
        /// </summary>
        protected void UnknownAttribute(object sender, System.Xml.Serialization.XmlAttributeEventArgs e)
        {
        }

        protected void UnknownElement(object sender, System.Xml.Serialization.XmlElementEventArgs e)
        {
        }

        protected void UnknownNode(object sender, System.Xml.Serialization.XmlNodeEventArgs e)
        {
        }

        protected void UnreferencedObject(object sender, System.Xml.Serialization.UnreferencedObjectEventArgs e)
        {

        }

        /// <summary>
        /// Returns the Config folder under the installation path, whereas Load and Save use the
        /// Config folder under the program-data path.
        /// </summary>
        public string GetConfigPath()
        {            
            return CCustomFunction.PathCombine(true, CCustomFunction.GetInstallationPath(), "Config");            
        }

        /// <summary>
        /// Returns a new instance read from Config.XML when the file parses; otherwise it fills
        /// this instance through LoadDefault and returns it. After that it sets CheckRegister,
        /// prepares the configured folders plus one log folder per process name, and normalizes
        /// LogText. Callers must use the returned object, because on success this instance is left
        /// unchanged.
        /// </summary>
        public CApplicationConfig Load()
        {
            Stream SR = null;
            CApplicationConfig ApplicationConfig = null;            

            string strConfigFile = CCustomFunction.PathCombine(false, CCustomFunction.GetProgramDataPath(), "Config", "Config.XML");
            
            if (File.Exists(strConfigFile))
            {
                try
                {                    
                    // FileShare.Read lets other readers open the file at the same time.
                    SR = File.Open(strConfigFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.UnknownAttribute += new XmlAttributeEventHandler(this.UnknownAttribute);
                    serializer.UnknownElement += new XmlElementEventHandler(this.UnknownElement);
                    serializer.UnknownNode += new XmlNodeEventHandler(this.UnknownNode);
                    serializer.UnreferencedObject += new UnreferencedObjectEventHandler(this.UnreferencedObject);                                        
                    
                    ApplicationConfig = (CApplicationConfig)serializer.Deserialize(SR);
                                        
                    SR.Close();
                    ApplicationConfig.CheckLoad = true;
                }

                catch (Exception ex)
                {
                    CApplicationLog.Write(ex, false);
                    if (SR != null)
                        SR.Close();
                    // CheckLoad is not set here, so it keeps whatever value this instance already
                    // held.
                    ApplicationConfig = this.LoadDefault();                    
                }
            }
            else
            {
                ApplicationConfig = this.LoadDefault();
                ApplicationConfig.CheckLoad = false;
            }

            // A LoadDefault result has an empty Register, so it fails this check whenever a hash
            // is computed.
            ApplicationConfig.CheckRegister = ApplicationConfig.CalculateRegister(ApplicationConfig) == ApplicationConfig.Register;

            // A mismatch is excused only for files from an earlier version, 0 < Version <
            // ConstVersion. With ConstVersion at 1, no integer fits that range, so this branch
            // currently never changes CheckRegister. A file with no Version element reads as 0 and
            // is not excused either.
            if(!ApplicationConfig.CheckRegister)
                if (ApplicationConfig.Version > 0 && ApplicationConfig.Version < ConstVersion)
                    ApplicationConfig.CheckRegister = true;
            
            try
            {
                // Each path field is passed by ref so the helper can rewrite the value stored in
                // the returned config. Only the folders listed here are prepared;
                // CreateReport.PathReportTargetFile and the FileClient paths, for example, are
                // not.
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.FileServer.TargetPath);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.FileServer.TargetPathBackup);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.FileServer.TargetPathExt);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.FileServer.TargetPathInvalid);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.FileServer.TargetPathXML);

                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ImportDownload.SourcePath);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ImportDownload.TargetPathImported);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ImportDownload.TargetPathInvalid);

                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.Deployer.PathReportTargetFile);

                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathBackup);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathDownload);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathInvalid);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathProgram);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathDump);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.CommCenter.PathDownloadCopy);

                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ConvertDownloadUpload.PathBackup);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ConvertDownloadUpload.PathDownload);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ConvertDownloadUpload.PathInvalid);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ConvertDownloadUpload.PathProgram);
                CCustomFunction.SetDirectorySeparatorAndCreate(ref ApplicationConfig.ConvertDownloadUpload.PathXML);

                // Process names are appended by plain string concatenation, so this combined path
                // serves as a prefix for each log folder.
                string path = CCustomFunction.PathCombine(true, CCustomFunction.GetProgramDataPath(), "Logs");

                for (int i = 0; i < CProcessName.List.Length; i++)
                    CCustomFunction.CreateDirectory(path + CProcessName.List[i]);

            }
            catch (Exception ex)
            {
                CApplicationLog.Write(ex, false);
            }

            // A stored uint.MaxValue is mapped back to 0, the value LoadDefault uses.
            if (ApplicationConfig.Process.LogText == uint.MaxValue)
                ApplicationConfig.Process.LogText = 0;

            return ApplicationConfig;
        }

    }
}
