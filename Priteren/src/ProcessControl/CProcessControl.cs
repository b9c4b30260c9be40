/*
 * Defines shared constant tables that name the program's processes, their numeric codes, their
 * identifier strings, directory names and file names. The classes hold only constants and one
 * static array, and they have no behaviour. The same process is keyed by the same member name in
 * several tables: GuardTour, for example, is code 9, process name "ProGolWin", its own identifier
 * string and directory name "ProGolWin". The values are repeated as separate literals between
 * tables rather than referenced, so editing one table leaves the others unchanged.
 */
using System.Collections.Generic;


namespace ProcessControl
{
    /// <summary>
    /// Numeric codes for each application, running from 1 to 16 with no gaps or repeats; the first
    /// six are declared byte and the rest int.
    /// </summary>
    class CInterfaceApplicationCode
    {
        public const byte FileServer = 1;
        public const byte CreateReport = 2;
        public const byte ImportDownload = 3;
        public const byte ProgramSchedule = 4;
        public const byte Deployer = 5;
        public const byte RealTimePatrol = 6;

        public const int Guardian = 7;
        public const int GuardTourManager = 8;
        public const int GuardTour = 9;
        public const int CommCenter = 10;
        public const int DataBaseServer = 11;
        public const int ProcessConfig = 12;
        public const int ConvertDownloadUpload = 13;
        public const int FileClient = 14;
        public const int Tools = 15;
        public const int GolWeb = 16;
    }


    /// <summary>
    /// Short process names. The constants and List hold the same strings as separate literals, so
    /// an edit to one is not reflected in the other.
    /// </summary>
    public class CProcessName
    {
        public const string ProcessConfig = "Config";
        public const string GuardTourManager = "Log";
        public const string Guardian = "Guardian";
        public const string FileServer = "FileCatcher";
        public const string FileClient = "FilePitcher";
        public const string ImportDownload = "FileImport";
        public const string CreateReport = "ReportGen";
        public const string ProgramSchedule = "Scheduler";
        public const string Deployer = "Deployer";
        public const string GuardTour = "ProGolWin";
        public const string CommCenter = "Comm";
        public const string ConvertDownloadUpload = "XMLTranslator";
        public const string RealTimePatrol = "TraxxerEngine";
        public const string Register = "Register";
        public const string MonitorRealTimePatrol = "TraxxerWin";
        public const string Tools = "Tools";
        public const string SAF = "GUpDate";
        public const string SAFX = "GxUpDate";

        public CProcessName()
        {
        }

        /// <summary>
        /// Index-ordered names of 14 processes, 0 to 13, with Tools last at 13; Register,
        /// MonitorRealTimePatrol, SAF and SAFX are not in it. The indexes do not follow
        /// CInterfaceApplicationCode: FileServer has code 1, but its name "FileCatcher" sits at
        /// index 3, so an index here cannot stand in for an application code or the reverse.
        /// </summary>
        public static string[] List = new string[] { 
            "Config", //0
            "Log",    //1
            "Guardian",  //2
            "FileCatcher",    //3
            "FilePitcher",    //4
            "FileImport",     //5
            "ReportGen",      //6
            "Scheduler",      //7
            "Deployer",        //8
            "ProGolWin" , //9
            "Comm",       //10
            "XMLTranslator",  //11
            "TraxxerEngine",   //12
            "Tools",    
        
        };



    }

    /// <summary>
    /// One identifier string per process, each a GUID under the "Global\" prefix. When such a
    /// string names a Windows kernel object such as a mutex or event, that prefix places it in the
    /// namespace shared by all sessions. The verbatim @ string keeps the backslash literal.
    /// </summary>
    public class CProcessID
    {
        public const string ProcessConfig = @"Global\ff9d2a99-bf9a-4e23-9259-5ea54491387f";
        public const string GuardTourManager = @"Global\95b32fe2-660e-49f3-9820-a00f1506590f";
        public const string Guardian = @"Global\7704151f-7343-4842-8857-4520a13b4e9a";
        public const string FileServer = @"Global\852c8832-712b-45d7-b122-a63952fc06fe";
        public const string FileClient = @"Global\aec75fd8-d174-4883-b564-70d16d870828";
        public const string ImportDownload = @"Global\bcb959f7-37ee-4116-8119-cfef69ef06b7";
        public const string CreateReport = @"Global\fb72f80b-5406-4e44-a483-bde2d62126e3";
        public const string ProgramSchedule = @"Global\4ecee8dc-df22-47a2-aeb2-80fa989c323e";
        public const string Deployer = @"Global\e7fc6d8b-51f0-4b81-af9c-9dc8af028209";
        public const string GuardTour = @"Global\760f1a0f-8f84-4d0d-ba07-42c8a78ffc0b";
        public const string CommCenter = @"Global\711a8256-ab6e-4dcd-9ba2-6cfda79a26e7";
        public const string ConvertDownloadUpload = @"Global\67ac6206-080a-4427-b0f8-b7619e6abf5d";
        public const string RealTimePatrol = @"Global\46c6262a-570d-44d5-90ba-3b066fc25e3a";
        public const string Register = @"Global\01488691-ab3b-4c4e-a981-c202ee97e630";
        public const string MonitorRealTimePatrol = @"Global\ce18b611-5eca-4e5a-9e1c-a58fc968f6fd";
        public const string Tools = @"Global\da18bc04-6ecd-3d8b-1de1-58add208fdfd";
    }

    /// <summary>
    /// Directory name segments. Several entries repeat names from CProcessName, such as "Comm",
    /// "ProGolWin", "Guardian", "Log" and "TraxxerEngine", so those processes and their folders
    /// share a name.
    /// </summary>
    class CDirectoryStruct 
    {
        public const string File = "File";
        public const string TransferFile = "TransferFile";
        public const string DownloadXML = "DownloadXML";
        public const string ImportXML = "ImportXML";
        public const string Unlicenced = "Unlicenced";
        public const string CommCenter = "Comm";
        public const string Imported = "Imported";
        public const string Invalid = "Invalid";
        public const string Report = "Report";
        public const string Temp = "Temp";
        public const string Backup = "Backup";
        public const string Translator = "XMLTranslator";
        public const string Program = "Program";
        public const string Ext = "Ext";
        public const string Copy = "Copy";
        public const string Dump = "Dump";
        public const string Resources = "Resources";
        public const string Priteren = "Priteren";
        public const string TTX = "TTX";
        public const string GuardTour = "ProGolWin";
        public const string Guardian = "Guardian";
        public const string Deployer = "Deployer";
        public const string Tools = "Tools";
        public const string GuardTourManager = "Log";
        public const string MonitorRealTimePatrol = "TraxxerWin";
        public const string ProcessConfig = "Config";
        public const string RealTimePatrol = "TraxxerEngine";
        public const string Logs = "Logs";
    }

    /// <summary>
    /// File names and extensions. _EXE and _LOG carry the leading dot so they can be appended
    /// straight to a base name; for example, "Guardian" + _EXE gives "Guardian.EXE".
    /// </summary>
    class CFileName
    {
        public const string Config_XML = "Config.XML";
        public const string _EXE = ".EXE";
        public const string DataBase_SQL = "DataBase.SQL";
        public const string Log_TXT = "log.TXT";
        public const string Profile_XML = "Profile.xml";
        public const string _LOG = ".LOG";
    }


}
