using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Priteren.Common;
using Priteren.Common.IniFile;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Common.Constants;
using System.Net;
using System.Collections.Specialized;

namespace Priteren.Protocol.Hardware.CollectorGprs
{
    using _GxAppCommand = CGxFwAppProtocol._Command;

    /// <summary>
    /// Every request method writes into the same send buffer and reads from the same receive buffer
    /// inherited from the base class, so two requests on one instance must not overlap, or their
    /// frames and replies would mix.
    /// </summary>
    public class CCollectorGPRSProtocol : CGxFwAppProtocol, IGuardusAppProtocol
    {
        #region Enums e Structs

        // Tamanho mínimo da resposta esperada por SendCommand
        private const int SendOnly = 0, Response = 1, SendAndReceive = 2;

        #region _ControlChar
        /// <summary>
        /// Byte values of terminal control characters; in this class only CR is used, when
        /// SendAtCommand appends a carriage return to an AT command.
        /// </summary>
        public enum _ControlChar : byte
        {
            CR = 0x0D,      // Carriege Return
            LF = 0x0A,      // Line Feed
            CTRL_Z = 0x1A,  // Control Z
            ESC = 0x1B      // Escape
        }        
        #endregion

        #region _GPRSAppCommand
        /// <summary>
        /// Command bytes written first in each frame by the client methods and matched in
        /// ProcessCommand; any byte not listed here falls through to the base protocol's handler.
        /// </summary>
        public enum _GPRSAppCommand : byte
        {
            [Description("Lê informações de identificação do módulo GSM/GPRS.")]
            GetIdentification = 0x90,

            [Description("Lê informação de conexão do módulo GSM/GPRS.")]
            GetGPRSConnectionInfo = 0x91,

            [Description("Grava informação de conexão no módulo GSM/GPRS.")]
            SetGPRSConnectionInfo = 0x92,

            [Description("Lê uma entrada na tabela de APNs cadastradas.")]
            GetApn = 0x93,

            [Description("Adiciona/Remove uma entrada na tabela de APNs cadastradas.")]
            SetApn = 0x94,

            [Description("Comando que indica o fim da transmissão.")]
            EndOfTransmition = 0xBD,

            [Description("Grava o cabeçalho de dados do Collector GPRS.")]
            WriteDataHeader = 0xBE,

            [Description("Grava um bloco de dados do Collector GPRS.")]
            WriteDataBlock = 0xBF,

            [Description("Envia um comando AT para o Módulo GPRS.")]
            SendAtCommand = 0xDA,
        }
        #endregion

        #region Enum _OnEndOfFileParam
        /// <summary>
        /// Reply byte that follows a closing data block: SendCloseDataBlock reads it from the
        /// device, and ProcessWriteDataBlock gets it from OnEndOfFile and sends it back.
        /// </summary>
        public enum _OnEndOfFileParam : byte
        {
            DeleteFile = 0x00,
            RetransmitFile = 0x01,
            HoldFile = 0x02
        }
        #endregion

        #region _GPRSIdentification
        /// <summary>
        /// Value type holding the module's identification. GetGPRSIdentification takes it by ref so
        /// that the parsed fields reach the caller's copy; a copy passed by value would lose them.
        /// </summary>
        public struct _GPRSIdentification
        {
            #region Constantes utilizadas na persistência do objeto
            /// <summary>
            /// Section name and key names under which LoadFromIniFile and SaveToIniFile store each
            /// field; renaming any of them leaves files written earlier unreadable for that field.
            /// </summary>
            private static string _CATEGORY_GPRS_ID = "GPRSIdentification";

            private static string _KEY_BAND = "Band";

            private static string _KEY_BATTERY = "Battery";

            private static string _KEY_MANUFACTURE = "Manufacture";

            private static string _KEY_MODEL = "Model";

            private static string _KEY_VERSION = "Version";

            private static string _KEY_IMEI = "IMEI";

            private static string _KEY_IMSI = "IMSI";

            private static string _KEY_SIM = "SIM";

            private static string _KEY_OP_NAME = "OpName";

            private static string _KEY_OP_CODE = "OpCode";
            #endregion
            #region Membros
            /// <summary>
            /// Band flags for the module; Band1 and Band2 are two views over this single field, not
            /// separate storage.
            /// </summary>
            private _GPRSBand m_band;
            private UInt16 m_battery;
            private String m_manufacture, m_model, m_version;
            private String m_imeiCode, m_imsiCode, m_simCode;
            private String m_opName, m_opCode;
            #endregion
            #region Propriedades
            /// <summary>
            /// Raw access to all band flags at once; this is the value sent to and parsed from the
            /// device and stored in the INI file as a byte.
            /// </summary>
            public _GPRSBand Bands
            {
                get { return m_band; }
                set { m_band = value; }
            }
            /// <summary>
            /// First band present, chosen by fixed priority: 900, then 1800, then 1900, then 850
            /// MHz. For flags GSM1800MHz | GSM850MHz the getter returns GSM1800MHz, and Band2 then
            /// yields GSM850MHz.
            /// </summary>
            public _GPRSBand Band1
            {
                get
                {
                    // Each test masks a single flag, so the order of these branches decides which
                    // band counts as first whenever several flags are set.
                    if ((m_band & _GPRSBand.GSM900MHz) == _GPRSBand.GSM900MHz)
                        return _GPRSBand.GSM900MHz;

                    else if ((m_band & _GPRSBand.GSM1800MHz) == _GPRSBand.GSM1800MHz)
                        return _GPRSBand.GSM1800MHz;

                    else if ((m_band & _GPRSBand.GSM1900MHz) == _GPRSBand.GSM1900MHz)
                        return _GPRSBand.GSM1900MHz;

                    else if ((m_band & _GPRSBand.GSM850MHz) == _GPRSBand.GSM850MHz)
                        return _GPRSBand.GSM850MHz;

                    else
                        return _GPRSBand.None;
                }
                set
                {
                    // Band2 is computed from the current flags before the assignment, so the old
                    // first band is dropped and the new value is merged with the rest. With
                    // 900|1800 stored, setting GSM850MHz gives 1800|850.
                    m_band = this.Band2 | value;
                }
            }
            public _GPRSBand Band2
            {
                // Removes the Band1 flag from the stored flags by masking with its bitwise
                // complement at byte width; whatever remains, possibly several flags, is returned.
                get { return (_GPRSBand)(((byte)m_band) & (~(byte)this.Band1)); }
                // Band1 is read before the assignment, so the first band is kept and only the rest
                // is replaced by the given value.
                set { m_band = this.Band1 | value; }
            }
            public UInt16 Battery
            {
                get { return m_battery; }
                set { m_battery = value; }
            }
            public String Manufacture
            {
                get { return m_manufacture; }
                set { m_manufacture = value; }
            }
            public String Model
            {
                get { return m_model; }
                set { m_model = value; }
            }
            public String Version
            {
                get { return m_version; }
                set { m_version = value; }
            }
            public String IMEI
            {
                get { return m_imeiCode; }
                set { m_imeiCode = value; }
            }
            public String IMSI
            {
                get { return m_imsiCode; }
                set { m_imsiCode = value; }
            }
            public String SIM
            {
                get { return m_simCode; }
                set { m_simCode = value; }
            }
            public String OpName
            {
                get { return m_opName; }
                set { m_opName = value; }
            }
            public String OpCode
            {
                get { return m_opCode; }
                set { m_opCode = value; }
            }
            #endregion
            #region Métodos Públicos
            #region LoadFromIniFile
            /// <summary>
            /// Returns true only when the file loads and every key converts. If a conversion
            /// throws, the method returns false, but the fields assigned before the failure keep
            /// their new values.
            /// </summary>
            public bool LoadFromIniFile(String fileName)
            {

                try
                {
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê as informações do arquivo de inicialização
                    // caso alguma informação esteja faltando o método
                    // retorna false
                    if (iniFile.LoadFromFile(fileName))
                    {
                        // The integer read from the file is narrowed to a byte before becoming
                        // band flags, which matches how SaveToIniFile writes the flags as a byte.
                        this.Bands = (_GPRSBand)((byte)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_BAND));
                        this.Battery = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_BATTERY);
                        this.Manufacture = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_MANUFACTURE);
                        this.Model = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_MODEL);
                        this.Version = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_VERSION);
                        this.IMEI = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_IMEI);
                        this.IMSI = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_IMSI);
                        this.SIM = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_SIM);
                        this.OpName = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_OP_NAME);
                        this.OpCode = iniFile.Data.GetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_OP_CODE);

                        return true;
                    }
                    else
                        return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region SaveToIniFile
            /// <summary>
            /// Returns the result of SaveToFile, or false if anything throws while the values are
            /// set; writing the keys and saving depends on none of the previous file contents.
            /// </summary>
            public bool SaveToIniFile(String fileName)
            {
                try
                {
                    // Instancia um objeto para armazenar as informações
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê o arquivo de ini antes de regravar pois o arquivo sempre regrava
                    // todas as informações, e se o arquivo já existir e possuir informações
                    // de um tipo de arquivo que não seja este elas serão perdidas caso o método
                    // não leia as informações antes de regravar o arquivo
                    // Se as informações não forem lidas o arquivo será criado 
                    iniFile.LoadFromFile(fileName);

                    // Bands is written as the numeric byte, not as enum names, so LoadFromIniFile
                    // can read it back with GetValueI.
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_BAND, ((byte)this.Bands).ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_BATTERY, this.Battery.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_MANUFACTURE, this.Manufacture);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_MODEL, this.Model);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_VERSION, this.Version);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_IMEI, this.IMEI);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_IMSI, this.IMSI);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_SIM, this.SIM);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_OP_NAME, this.OpName);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSIdentification._CATEGORY_GPRS_ID, CCollectorGPRSProtocol._GPRSIdentification._KEY_OP_CODE, this.OpCode);

                    // Only this call puts the merged sections on disk; everything before it
                    // changes the in-memory copy only.
                    return iniFile.SaveToFile(fileName);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region Empty
            /// <summary>
            /// Resets every field to a known state: Bands to None, Battery to 0 and strings to
            /// empty rather than null, so ToString and SaveToIniFile get a value for each field.
            /// </summary>
            public void Empty()
            {
                this.Bands = _GPRSBand.None;
                this.Battery = (UInt16)0;
                this.Manufacture = "";
                this.Model = "";
                this.Version = "";
                this.IMEI = "";
                this.IMSI = "";
                this.SIM = "";
                this.OpName = "";
                this.OpCode = "";                
            }
            #endregion
            #region ToString
            /// <summary>
            /// Tab-separated single-line text; Bands is shown with the enum's ToString, so combined
            /// flags appear as their names.
            /// </summary>
            public override string ToString()
            {
                return String.Format("Band: {0}\tBattery: {1}\tManufacture: {2}\tModel: {3}\tVersion: {4}\tIMEI: {5}\tIMSI: {6}\tSIM: {7}\tOpName: {8}\tOpCode: {9}"
                                    , this.Bands.ToString(), this.Battery.ToString(), this.Manufacture, this.Model, this.Version, this.IMEI, this.IMSI, this.SIM, this.OpName, this.OpCode);
            }
            #endregion
            #endregion
        }
        #endregion
        #region CApnInfo
        /// <summary>
        /// APN settings shared by CGPRSConnectionInfo and CApnTableEntry; its INI methods and Empty
        /// are virtual so each subclass first handles these four fields through base and then adds
        /// its own section.
        /// </summary>
        public class CApnInfo
        {
            #region Constantes

            /// <summary>
            /// All four APN fields go under this section. A subclass that saves to the same file
            /// therefore shares it, and one file holds a single APN block.
            /// </summary>
            private static String _CATEGORY_APN_CONFIG = "APN";

            private static String _KEY_AUTHENTIC = "Authentic";

            private static String _KEY_USER_NAME = "ApnUserName";

            private static String _KEY_PASSWORD = "ApnPassword";

            private static String _KEY_ACCESS_POINT_NAME = "AccessPointName";
                       
            #endregion

            #region Membros
            private String m_authenticMode;
            private String m_apnUserName;
            private String m_apnPassword;
            private String m_accessPointName;
            #endregion
            #region Propriedades
            public String AuthenticMode
            {
                get { return m_authenticMode; }
                set { m_authenticMode = value; }
            }
            public String ApnUserName
            {
                get { return m_apnUserName; }
                set { m_apnUserName = value; }
            }
            public String ApnPassword
            {
                get { return m_apnPassword; }
                set { m_apnPassword = value; }
            }
            public String AccessPointName
            {
                get { return m_accessPointName; }
                set { m_accessPointName = value; }
            }
            #endregion
            #region Métodos Públicos
            #region LoadFromIniFile
            /// <summary>
            /// Reads the four APN strings from the APN section. Returns false when the file fails
            /// to load or when reading throws, and true otherwise.
            /// </summary>
            public virtual bool LoadFromIniFile(String fileName)
            {
                try
                {
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê as informações do arquivo de inicialização
                    // caso alguma informação esteja faltando o método
                    // retorna false
                    if (iniFile.LoadFromFile(fileName))
                    {
                        this.AuthenticMode = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_AUTHENTIC);
                        this.ApnUserName   = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_USER_NAME);
                        this.ApnPassword   = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_PASSWORD);
                        this.AccessPointName = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_ACCESS_POINT_NAME);

                        return true;
                    }
                    else
                        return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region SaveToIniFile
            /// <summary>
            /// Merges the APN section into whatever the file already holds and writes it back;
            /// subclasses call this first and then add their own section to the same file.
            /// </summary>
            public virtual bool SaveToIniFile(String fileName)
            {
                try
                {
                    // Instancia um objeto para armazenar as informações
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê o arquivo de ini antes de regravar pois o arquivo sempre regrava
                    // todas as informações, e se o arquivo já existir e possuir informações
                    // de um tipo de arquivo que não seja este elas serão perdidas caso o método
                    // não leia as informações antes de regravar o arquivo
                    // Se as informações não forem lidas o arquivo será criado 
                    iniFile.LoadFromFile(fileName);

                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_AUTHENTIC, this.AuthenticMode);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_USER_NAME, this.ApnUserName);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_PASSWORD, this.ApnPassword);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnInfo._CATEGORY_APN_CONFIG, CCollectorGPRSProtocol.CApnInfo._KEY_ACCESS_POINT_NAME, this.AccessPointName);

                    return iniFile.SaveToFile(fileName);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region Empty
            /// <summary>
            /// Strings are set to empty rather than null so SaveToIniFile and ToString get a value
            /// for each field; subclasses extend this and call it first.
            /// </summary>
            public virtual void Empty()
            {
                this.AuthenticMode = "";
                this.ApnUserName = "";
                this.ApnPassword = "";
                this.AccessPointName = "";
            }
            #endregion
            #region ToString
            /// <summary>
            /// Tab-joined in field order: authentication mode, user name, password, access point
            /// name. CApnTableEntry.ToString places this after MCC and MNC, so it also feeds
            /// CompareTo.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}\t{1}\t{2}\t{3}",
                                    this.AuthenticMode, this.ApnUserName, this.ApnPassword, this.AccessPointName);  
            }
            #endregion            
            #endregion
        }
        #endregion
        #region CGPRSConnectionInfo
        /// <summary>
        /// Connection settings exchanged with the device by GetGPRSConnectionInfo and
        /// SetGPRSConnectionInfo: the APN fields plus DNS servers, download address and port, and a
        /// clear-data flag.
        /// </summary>
        public class CGPRSConnectionInfo : CCollectorGPRSProtocol.CApnInfo
        {
            #region Constantes
            private static String _CATEGORY_CONNECTION_CONFIG = "ConnectionConfig";

            private static String _KEY_PRIMARY_DNS = "PrimaryDNS";

            private static String _KEY_SECUNDARY_DNS = "SecondaryDNS";

            private static String _KEY_DOWNLOAD_ADDRESS = "DownloadAddress";

            private static String _KEY_DOWNLOAD_PORT = "DownloadPort";

            private static String _KEY_CLEAR_GUARDUS_DATA = "ClearGuardusData";

            #endregion
            #region Membros            
            /// <summary>
            /// These hold null until set; Empty sets them to IPAddress.Any so ToString,
            /// SaveToIniFile and GetAddressBytes have an address to work with.
            /// </summary>
            private IPAddress m_primaryDNS;            
            private IPAddress m_secundaryDNS;            
            private String m_downloadAddress;
            private UInt16 m_downloadPort;
            private Boolean m_clearGuardusData;
            #endregion
            #region Propriedades
            public IPAddress PrimaryDNS
            {
                get { return m_primaryDNS; }
                set { m_primaryDNS = value; }
            }
            public IPAddress SecundaryDNS
            {
                get { return m_secundaryDNS; }
                set { m_secundaryDNS = value; }
            }
            public String DownloadAddress
            {
                get { return m_downloadAddress; }
                set { m_downloadAddress = value; }
            }
            public UInt16 DownloadPort
            {
                get { return m_downloadPort; }
                set { m_downloadPort = value; }
            }
            public Boolean ClearGuardusData
            {
                get { return m_clearGuardusData; }
                set { m_clearGuardusData = value; }
            }
            #endregion
            #region Métodos Públicos
            #region LoadFromIniFile
            /// <summary>
            /// Loads the APN section through base, ignoring its result, then loads the file again
            /// for the connection section; both calls read the same file name.
            /// </summary>
            public override bool LoadFromIniFile(String fileName)
            {
              
                try
                {
                    // If this returns false the connection fields below are still read, so the APN
                    // fields may keep older values while the method returns true.
                    base.LoadFromIniFile(fileName);

                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê as informações do arquivo de inicialização
                    // caso alguma informação esteja faltando o método
                    // retorna false
                    if (iniFile.LoadFromFile(fileName))
                    {                        
                        // IPAddress.Parse throws on text it cannot parse, so a missing or invalid
                        // DNS entry sends control to the catch and returns false after the APN
                        // fields are already loaded.
                        this.PrimaryDNS = IPAddress.Parse(iniFile.Data.GetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_PRIMARY_DNS));
                        this.SecundaryDNS = IPAddress.Parse(iniFile.Data.GetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_SECUNDARY_DNS));
                        this.DownloadAddress = iniFile.Data.GetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_DOWNLOAD_ADDRESS);
                        // The port is read as an integer and narrowed to 16 bits to match
                        // DownloadPort.
                        this.DownloadPort = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_DOWNLOAD_PORT);
                        this.ClearGuardusData = iniFile.Data.GetValueB(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_CLEAR_GUARDUS_DATA);                       

                        return true;
                    }
                    else
                        return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region SaveToIniFile
            /// <summary>
            /// Order matters: base writes the APN section to disk first, then this method reloads
            /// that file and adds its own section, so both sections end up in one file.
            /// </summary>
            public override bool SaveToIniFile(String fileName)
            {
                try
                {
                    // The base method's result is ignored; a failure there only shows up if the
                    // second save below also fails.
                    base.SaveToIniFile(fileName);

                    // Instancia um objeto para armazenar as informações
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê o arquivo de ini antes de regravar pois o arquivo sempre regrava
                    // todas as informações, e se o arquivo já existir e possuir informações
                    // de um tipo de arquivo que não seja este elas serão perdidas caso o método
                    // não leia as informações antes de regravar o arquivo
                    // Se as informações não forem lidas o arquivo será criado 
                    iniFile.LoadFromFile(fileName);

                    // ToString on a null DNS address throws, which the catch turns into false;
                    // calling Empty first avoids this.
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_PRIMARY_DNS, this.PrimaryDNS.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_SECUNDARY_DNS, this.SecundaryDNS.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_DOWNLOAD_ADDRESS, this.DownloadAddress);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_DOWNLOAD_PORT, this.DownloadPort.ToString());
                    // ClearGuardusData goes through a SetValue overload that takes the Boolean
                    // itself, unlike the numeric fields, which are turned into text first;
                    // GetValueB reads it back.
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CGPRSConnectionInfo._CATEGORY_CONNECTION_CONFIG, CCollectorGPRSProtocol.CGPRSConnectionInfo._KEY_CLEAR_GUARDUS_DATA, this.ClearGuardusData);                    

                    return iniFile.SaveToFile(fileName);
                }
                catch (System.Exception)
                {
                    return false;
                }
             }
            #endregion
            #region Empty
            /// <summary>
            /// base.Empty clears the APN fields first; the DNS fields become IPAddress.Any instead
            /// of null so later serialization does not fail on them.
            /// </summary>
            public override void Empty()
            {
                base.Empty();

                this.PrimaryDNS = IPAddress.Any;
                this.SecundaryDNS = IPAddress.Any;
                this.DownloadAddress = "";
                this.DownloadPort = 0;
                this.ClearGuardusData = false;
            }
            #endregion
            #region ToString
            /// <summary>
            /// Starts with the APN text from base, then labels each connection field; the IP
            /// addresses appear in their usual text form.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}\tPrimaryDNS: {1}\tSecundaryDNS: {2}\tDownloadAddress: {3}\tDownloadPort: {4}"+
                                      "\tClearGuardusData: {5}",base.ToString(),this.PrimaryDNS, this.SecundaryDNS, this.DownloadAddress,
                                      this.DownloadPort,this.ClearGuardusData);
            }
            #endregion            
            #endregion
        }
        #endregion
        #region _GPRSGuardusConfig
        /// <summary>
        /// Value type for connection-policy settings. ProcessGetConfiguration and
        /// ProcessSetConfiguration move it to and from the wire in this field order: four words,
        /// ControlByte1, two bytes, a word, a byte.
        /// </summary>
        public struct _GPRSGuardusConfig
        {
            #region Constantes
            private static String _CATEGORY_GUARDUS_GPRS_CONFIG = "GuardusGPRS";

            private static String _KEY_TIME_TO_CONNECT_AFTER_READ = "TimeToConnectAfterRead";            
                        
            private static String _KEY_TAGS_TO_READ_BEFORE_CONNECT = "TagsToReadBeforeConnect";            
                        
            private static String _KEY_MAX_TIME_WITHOUT_CONNECTION = "MaxTimeWithoutConnection";            
                                  
            private static String _KEY_MIN_TIME_BETWEEN_CONECTION = "MinTimeBetweenConnection";
                       
            private static String _KEY_CONNEC_WITHOUT_DATA = "ConnectWithoutData";
                        
            private static String _KEY_CONNECTION_LINGER = "ConnectionLinger";
                       
            private static String _KEY_CONNECTION_RETRIES = "ConnectionRetries";
                                    
            private static String _KEY_CONNECTION_RETRY_TIME = "ConnectionRetryTime";
                       
            private static String _KEY_MAX_REG_BEFORE_CONNECT = "MaxRegBeforeConnect";
            #endregion
            #region Membros
            private UInt16 m_timeToConnectAfterRead;            
            private UInt16 m_tagsCountBeforeConnect;            
            private UInt16 m_maxTimeWithoutConnection;            
            private UInt16 m_minTimeBetweenConnection;
            /// <summary>
            /// Bit field sent as one byte; the flag behind ConnecWithoutData lives in its lowest
            /// bit.
            /// </summary>
            private Byte m_controlByte1;            
            private Byte m_connectionLinger;
            private Byte m_connectionRetries;            
            private UInt16 m_connectionRetryTime;
            private Byte m_maxRegCountBeforeConnection;
            #endregion
            #region Membros Estáticos
            /// <summary>
            /// CreateSection(1) makes a one-bit section at offset 0, so the flag it selects is bit
            /// 0 of ControlByte1.
            /// </summary>
            private static readonly BitVector32.Section fConnectionWithoutData = BitVector32.CreateSection(1);
            #endregion
            #region Propriedades
            public UInt16 TimeToConnectAfterRead
            {
                get { return m_timeToConnectAfterRead; }
                set { m_timeToConnectAfterRead = value; }
            }            
            public UInt16 TagsToReadBeforeConnect
            {
                get { return m_tagsCountBeforeConnect; }
                set { m_tagsCountBeforeConnect = value; }
            }
            public UInt16 MaxTimeWithoutConnection
            {
                get { return m_maxTimeWithoutConnection; }
                set { m_maxTimeWithoutConnection = value; }
            }
            public UInt16 MinTimeBetweenConnection
            {
                get { return m_minTimeBetweenConnection; }
                set { m_minTimeBetweenConnection = value; }
            }
            public Byte ControlByte1
            {
                get { return m_controlByte1; }
                set { m_controlByte1 = value; }
            }
            /// <summary>
            /// Reads and writes bit 0 of ControlByte1 and leaves the other bits unchanged. With
            /// ControlByte1 = 6, setting true gives 7 and setting false keeps 6; with 7 the getter
            /// returns true.
            /// </summary>
            public Boolean ConnecWithoutData
            {
                get
                {
                    // The byte is widened into a BitVector32 only so the section indexer can be
                    // used; nothing is stored in the vector itself.
                    BitVector32 bits = new BitVector32(this.m_controlByte1);

                    return bits[fConnectionWithoutData] == 1;
                }
                set 
                {
                    BitVector32 bits = new BitVector32(this.m_controlByte1);

                    // Because the section is one bit wide, the only values written are 1 and 0.
                    bits[fConnectionWithoutData] = (value)?1:0;

                    // Narrowing back to a byte is lossless here, since the section sits inside the
                    // low 8 bits that came from the byte.
                    this.m_controlByte1 = (Byte)bits.Data;
                }                  
            }
            public Byte ConnectionLinger
            {
                get { return m_connectionLinger; }
                set { m_connectionLinger = value; }
            }
            public Byte ConnectionRetries
            {
                get { return m_connectionRetries; }
                set { m_connectionRetries = value; }
            }
            public UInt16 ConnectionRetryTime
            {
                get { return m_connectionRetryTime; }
                set { m_connectionRetryTime = value; }
            }
            public Byte MaxRegBeforeConnect
            {
                get { return m_maxRegCountBeforeConnection; }
                set { m_maxRegCountBeforeConnection = value; }
            }
            #endregion
            #region Métodos Públicos
            #region LoadFromIniFile
            /// <summary>
            /// Fills every field from the GuardusGPRS section. Returns false when the file fails to
            /// load or a read throws, and true otherwise; fields set before a failure keep their
            /// values.
            /// </summary>
            public bool LoadFromIniFile(String fileName)
            {                

                try
                {
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê as informações do arquivo de inicialização
                    // caso alguma informação esteja faltando o método
                    // retorna false
                    if (iniFile.LoadFromFile(fileName))
                    {
                        this.TimeToConnectAfterRead = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_TIME_TO_CONNECT_AFTER_READ);
                        this.TagsToReadBeforeConnect = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_TAGS_TO_READ_BEFORE_CONNECT);
                        this.MaxTimeWithoutConnection = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MAX_TIME_WITHOUT_CONNECTION);
                        this.MinTimeBetweenConnection = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MIN_TIME_BETWEEN_CONECTION);
                        // Only the flag bit is loaded from the file, so the other bits of
                        // ControlByte1 keep whatever value the struct already had.
                        this.ConnecWithoutData = iniFile.Data.GetValueB(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNEC_WITHOUT_DATA);
                        this.ConnectionLinger = (Byte)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_LINGER);
                        this.ConnectionRetries = (Byte)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_RETRIES);
                        this.ConnectionRetryTime = (UInt16)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_RETRY_TIME);
                        this.MaxRegBeforeConnect = (Byte)iniFile.Data.GetValueI(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MAX_REG_BEFORE_CONNECT);

                        return true;
                    }
                    else
                        return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region SaveToIniFile
            /// <summary>
            /// Merges the GuardusGPRS section into the existing file contents and writes the file
            /// back, returning the save result or false if anything throws.
            /// </summary>
            public bool SaveToIniFile(String fileName)
            {
                try
                {
                    // Instancia um objeto para armazenar as informações
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê o arquivo de ini antes de regravar pois o arquivo sempre regrava
                    // todas as informações, e se o arquivo já existir e possuir informações
                    // de um tipo de arquivo que não seja este elas serão perdidas caso o método
                    // não leia as informações antes de regravar o arquivo
                    // Se as informações não forem lidas o arquivo será criado 
                    iniFile.LoadFromFile(fileName);


                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_TIME_TO_CONNECT_AFTER_READ, this.TimeToConnectAfterRead.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_TAGS_TO_READ_BEFORE_CONNECT, this.TagsToReadBeforeConnect.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MAX_TIME_WITHOUT_CONNECTION, this.MaxTimeWithoutConnection.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MIN_TIME_BETWEEN_CONECTION, this.MinTimeBetweenConnection.ToString());
                    // Only bit 0 of ControlByte1 is persisted, as a Boolean; other bits of that
                    // byte are not written to the file.
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNEC_WITHOUT_DATA, this.ConnecWithoutData);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_LINGER, this.ConnectionLinger.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_RETRIES, this.ConnectionRetries.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_CONNECTION_RETRY_TIME, this.ConnectionRetryTime.ToString());
                    iniFile.Data.SetValue(CCollectorGPRSProtocol._GPRSGuardusConfig._CATEGORY_GUARDUS_GPRS_CONFIG, CCollectorGPRSProtocol._GPRSGuardusConfig._KEY_MAX_REG_BEFORE_CONNECT, this.MaxRegBeforeConnect.ToString());

                    return iniFile.SaveToFile(fileName);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region Empty
            /// <summary>
            /// Zeroes all numeric fields; setting ControlByte1 to 0 also clears ConnecWithoutData.
            /// </summary>
            public void Empty()
            {
                this.TimeToConnectAfterRead = 0;
                this.TagsToReadBeforeConnect = 0;
                this.MaxTimeWithoutConnection = 0;
                this.MinTimeBetweenConnection = 0;
                this.ControlByte1 = (Byte)0;
                this.ConnectionLinger = (Byte)0;
                this.ConnectionRetries = (Byte)0;
                this.ConnectionRetryTime = 0;
                this.MaxRegBeforeConnect = (Byte)0;
            }
            #endregion
            #region ToString
            /// <summary>
            /// One "name: value" pair per line, CRLF-separated, with a trailing CRLF;
            /// ConnecWithoutData is shown as the decoded flag rather than the raw ControlByte1.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}: {1}\r\n{2}: {3}\r\n{4}: {5}\r\n{6}: {7}\r\n{8}: {9}\r\n{10}: {11}" +
                                     "\r\n{12}: {13}\r\n{14}: {15}\r\n{16}: {17}\r\n", "TimeToConnectAfterRead", this.TimeToConnectAfterRead.ToString(),
                                     "TagsToReadBeforeConnect",this.TagsToReadBeforeConnect.ToString(),"MaxTimeWithoutConnection",this.MaxTimeWithoutConnection.ToString(),
                                     "MinTimeBetweenConnection",this.MinTimeBetweenConnection.ToString(),"ConnecWithoutData",this.ConnecWithoutData.ToString(),
                                     "ConnectionLinger",this.ConnectionLinger.ToString(),"ConnectionRetries",this.ConnectionRetries.ToString(),
                                     "ConnectionRetryTime",this.ConnectionRetryTime.ToString(),"MaxRegBeforeConnect",this.MaxRegBeforeConnect.ToString());
            }
            #endregion            
            #endregion
        }
        #endregion

        #region CApnTableEntry
        /// <summary>
        /// APN table row keyed by MCC and MNC. On the wire both codes travel as one concatenated
        /// string: GetApn splits it after three characters, and SetApn checks lengths before
        /// joining them.
        /// </summary>
        public class CApnTableEntry : CApnInfo, IComparable
        {
            #region Constantes

            /// <summary>
            /// MCC and MNC are stored in their own section, next to the APN section written by the
            /// base class in the same file.
            /// </summary>
            private static String _CATEGORY = "MCC/MNC";

            private static String _KEY_MCC = "MCC";

            private static String _KEY_MNC = "MNC";            
            
            
            #endregion
            #region Membros
            private String m_mcc;
            private String m_mnc;
            #endregion
            #region Propriedades
            public String MCC
            {
                get { return m_mcc; }
                set { m_mcc = value; }
            }
            public String MNC
            {
                get { return m_mnc; }
                set { m_mnc = value; }
            }
            #endregion
            #region Métodos Públicos
            #region implicit explicit operators       
                
            /// <summary>
            /// Builds an entry from a semicolon-separated string in the order
            /// MCC;MNC;auth;user;password;APN. "123;45;a;u;p;apn" fills all six fields; fewer than
            /// six fields throws IndexOutOfRangeException, and extra fields are ignored.
            /// </summary>
            public static implicit operator CApnTableEntry(String value)
            {
                CApnTableEntry entry = new CApnTableEntry();
                // String.Split keeps empty fields, so "123;45;;;;apn" still yields six items, with
                // the middle four empty.
                String[] valueArray = value.Split(';');

                entry.MCC = valueArray[0];
                entry.MNC = valueArray[1];
                entry.AuthenticMode = valueArray[2];
                entry.ApnUserName = valueArray[3];
                entry.ApnPassword = valueArray[4];
                entry.AccessPointName = valueArray[5];

                return entry;
            }
            #endregion
            #region LoadFromIniFile
            /// <summary>
            /// Loads the APN fields through base, ignoring its result, then reads MCC and MNC from
            /// their own section of the same file.
            /// </summary>
            public override bool LoadFromIniFile(String fileName)
            {
                try
                {
                    base.LoadFromIniFile(fileName);

                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê as informações do arquivo de inicialização
                    // caso alguma informação esteja faltando o método
                    // retorna false
                    if (iniFile.LoadFromFile(fileName))
                    {
                        // The backing fields are set directly; the property setters do the same
                        // thing, so the result is the same.
                        this.m_mcc = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnTableEntry._CATEGORY, CCollectorGPRSProtocol.CApnTableEntry._KEY_MCC);
                        this.m_mnc = iniFile.Data.GetValue(CCollectorGPRSProtocol.CApnTableEntry._CATEGORY, CCollectorGPRSProtocol.CApnTableEntry._KEY_MNC);
                         
                        return true;
                    }
                    else
                        return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region SaveToIniFile
            /// <summary>
            /// base writes the APN section to disk first; this method then reloads the file and
            /// adds the MCC/MNC section before saving again.
            /// </summary>
            public override bool SaveToIniFile(String fileName)
            {
                try
                {
                    base.SaveToIniFile(fileName);

                    // Instancia um objeto para armazenar as informações
                    CBasicIniFile iniFile = new CBasicIniFile();

                    // Lê o arquivo de ini antes de regravar pois o arquivo sempre regrava
                    // todas as informações, e se o arquivo já existir e possuir informações
                    // de um tipo de arquivo que não seja este elas serão perdidas caso o método
                    // não leia as informações antes de regravar o arquivo
                    // Se as informações não forem lidas o arquivo será criado 
                    iniFile.LoadFromFile(fileName);

                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnTableEntry._CATEGORY, CCollectorGPRSProtocol.CApnTableEntry._KEY_MCC, this.m_mcc);
                    iniFile.Data.SetValue(CCollectorGPRSProtocol.CApnTableEntry._CATEGORY, CCollectorGPRSProtocol.CApnTableEntry._KEY_MNC, this.m_mnc);

                    return iniFile.SaveToFile(fileName);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            #endregion
            #region Empty
            /// <summary>
            /// Clears the APN fields through base, then sets MCC and MNC to empty strings. GetApn
            /// relies on this, so an entry whose reply code is too short ends up with empty codes,
            /// not null.
            /// </summary>
            public override void Empty()
            {
                base.Empty();

                this.m_mcc = "";
                this.m_mnc = "";
            }
            #endregion
            #region ToString
            /// <summary>
            /// MCC and MNC come first, so a sort with CompareTo orders rows by this text before the
            /// APN fields.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}\t{1}\t{2}", this.m_mcc, this.m_mnc, base.ToString());
            }
            #endregion            
            #endregion

            #region IComparable Members

            /// <summary>
            /// Compares the ToString text of both objects with String.CompareTo, which is
            /// culture-aware; entries whose six fields all match compare as 0. obj must not be
            /// null.
            /// </summary>
            public int CompareTo(object obj)
            {
               return this.ToString().CompareTo(obj.ToString());
            }

            #endregion
        }
        #endregion
        #endregion
        #region Delegates
        /// <summary>
        /// Delegate types for the responder side. Each returns the error code that the Process
        /// methods put in the reply; ref and out parameters carry the data to send back.
        /// </summary>
        public delegate _GxErrorCode OnGetGPRSIdentificationDelegate(ref _GPRSIdentification identification);
        public delegate _GxErrorCode OnGetGPRSConnectionInfoDelegate(ref CGPRSConnectionInfo connectionInfo);
        public delegate _GxErrorCode OnSetGPRSConnectionInfoDelegate(CGPRSConnectionInfo connectionInfo, ref String gprsError);
        public delegate _GxErrorCode OnGetConfigurationDelegate(ref _GPRSGuardusConfig guardusConfig);
        public delegate _GxErrorCode OnSetConfigurationDelegate(_GPRSGuardusConfig guardusConfig);
        public delegate _GxErrorCode OnWriteDataDelegate(Object param);
        public delegate _GxErrorCode OnEndOfFileDelegate(out _OnEndOfFileParam param);
        public delegate _GxErrorCode NoParamDelegate();
        #endregion
        #region Eventos
        /// <summary>
        /// Public delegate fields, not events, so assigning one replaces any earlier handler. Each
        /// Process method checks its own field before calling it and replies InternalError when it
        /// is null.
        /// </summary>
        public OnGetGPRSIdentificationDelegate OnGetGPRSIdentification;
        public OnGetGPRSConnectionInfoDelegate OnGetGPRSConnectionInfo;
        public OnSetGPRSConnectionInfoDelegate OnSetGPRSConnectionInfo;
        public OnGetConfigurationDelegate OnGetConfiguration;
        public OnSetConfigurationDelegate OnSetConfiguration;
        /// <summary>
        /// OnWriteDataHeader and OnWriteDataBlock share one delegate type and receive the decoded
        /// _GuardusId or _CollectorGPRSDataBlock boxed as Object.
        /// </summary>
        public OnWriteDataDelegate OnWriteDataHeader;
        public OnWriteDataDelegate OnWriteDataBlock;
        /// <summary>
        /// ProcessWriteDataBlock calls this for a closing block (address 0, empty buffer), and the
        /// param it returns is sent back as the reply's single data byte.
        /// </summary>
        public OnEndOfFileDelegate OnEndOfFile;
        public NoParamDelegate OnEndOfTransmition;
        #endregion

        #region Membros
        /// <summary>
        /// Identifier from the last WriteDataHeader, whether sent by SendWriteDataHeader or
        /// received by ProcessWriteDataHeader. ProcessWriteDataBlock reads its Model to pick the
        /// block layout, so a header must come before the blocks it describes.
        /// </summary>
        private _GuardusId m_guardusId;
        /// <summary>
        /// Defaults to true, so SendAtCommand adds a CR unless the caller turns it off or the
        /// command already holds one.
        /// </summary>
        private bool m_autoCarrierReturn = true;
        #endregion

        #region Propriedades
        /// <summary>
        /// Define se o <code>\r</code> será <c>anexado</c> automaticamente ao final do comando.
        /// </summary>
        public bool AutoCarrierReturn
        {
            get
            {
                return m_autoCarrierReturn;
            }

            set
            {
                m_autoCarrierReturn = value;
            }
        }

        /// <summary>
        /// Reads the base class's current command as this protocol's command enum; a byte with no
        /// matching member still casts and falls to the default branch in ProcessCommand.
        /// </summary>
        protected _GPRSAppCommand Command
        {
            get { return (_GPRSAppCommand)base.Command; }
        }
        #endregion

        #region Construtor
        /// <summary>
        /// All transport and framing state lives in the base class, which receives the
        /// communication object.
        /// </summary>
        public CCollectorGPRSProtocol(IDownloadiCommunication communication) : base(communication)
        {
            // Nada a fazer
        }
        #endregion

        #region TagProtocol specific ///////////////////////////////////////////
        #region GetGPRSIdentification
        /// <summary>
        /// Obtém a identificação do módulo GPRS.
        /// </summary>
        /// <param name="identification">Informações sobre o módulo.</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public Boolean GetGPRSIdentification(ref _GPRSIdentification identification, int timeout)
        {
            // Success starts as true but is set on every path below, so the value returned always
            // comes from the outcome of the send.
            Boolean Success = true;

            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.GetIdentification);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.Close();


                if (SendCommand(timeout))
                {                    
                    // Empty runs before the parse so that no field keeps a stale value if parsing
                    // stops part-way through.
                    identification.Empty();
                    
                    // Field order must match ProcessOnGetIdentification on the responder side:
                    // band byte, battery word, then eight strings from Manufacture to OpCode.
                    identification.Bands = (_GPRSBand)InfraredBufferReceived.GetNextByte();
                    identification.Battery = InfraredBufferReceived.GetNextWord();
                    identification.Manufacture = InfraredBufferReceived.GetNextString();
                    identification.Model = InfraredBufferReceived.GetNextString();
                    identification.Version = InfraredBufferReceived.GetNextString();
                    identification.IMEI = InfraredBufferReceived.GetNextString();
                    identification.IMSI = InfraredBufferReceived.GetNextString();
                    identification.SIM = InfraredBufferReceived.GetNextString();
                    identification.OpName = InfraredBufferReceived.GetNextString();
                    identification.OpCode = InfraredBufferReceived.GetNextString();                       

                    
                    Success = true;
                }
                else
                {
                    Success = false;                    
                }
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region GetGPRSConnectionInfo
        /// <summary>
        /// Obtém as informações de conexão do coletor/módulo GPRS.
        /// </summary>
        /// <param name="connectionInfo">Informações de conexão do módulo/coletor.</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public Boolean GetGPRSConnectionInfo(ref CGPRSConnectionInfo connectionInfo, int timeout)
        {
            Boolean Success = true;

            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.GetGPRSConnectionInfo);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.Close();


                // connectionInfo must already be an object; a null reference throws inside this
                // block and the method returns false.
                if (SendCommand(timeout))
                {
                    // Reply layout, mirrored by ProcessGetGPRSConnectionInfo: four APN strings,
                    // two 4-byte IPv4 addresses, download address string, port word, then a
                    // Boolean.
                    connectionInfo.AuthenticMode = InfraredBufferReceived.GetNextString();
                    connectionInfo.ApnUserName = InfraredBufferReceived.GetNextString();
                    connectionInfo.ApnPassword = InfraredBufferReceived.GetNextString();
                    connectionInfo.AccessPointName = InfraredBufferReceived.GetNextString();
                    // Each DNS address is built from exactly four bytes, so this reply can only
                    // carry IPv4 addresses.
                    connectionInfo.PrimaryDNS = new IPAddress(InfraredBufferReceived.GetNextBlock(4));
                    connectionInfo.SecundaryDNS = new IPAddress(InfraredBufferReceived.GetNextBlock(4));
                    connectionInfo.DownloadAddress = InfraredBufferReceived.GetNextString();
                    connectionInfo.DownloadPort = InfraredBufferReceived.GetNextWord();                    
                    connectionInfo.ClearGuardusData = InfraredBufferReceived.GetNextBool();                                       
                                      
                    Success = true;
                }
                else
                {
                    Success = false;
                }
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region SetGPRSConnectionInfo        
        /// <summary>
        /// Configura uma entrada de conexão no coletor e no módulo GPRS. O coletor verifica o código da operadora (MCC, MNC) do cartão SIM inserido
        /// e se este código corresponder a alguma entrada da tabela de APNs as configurações serão válidas para o módulo na próxima inicialização
        /// </summary>
        /// <param name="connectionInfo">Informações de conexão.</param>
        /// <param name="gprsError">Informações relacionadas com os erros encontrados na configuração</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public Boolean SetGPRSConnectionInfo(CGPRSConnectionInfo connectionInfo, ref String gprsError, int timeout)
        {
            // The request carries the full connection record; the only reply data is a text field
            // in which the device reports configuration errors.
            Boolean Success = true;

            try
            {                
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.SetGPRSConnectionInfo);
                InfraredBufferToSend.AddData(Sequence);                
                InfraredBufferToSend.AddData(connectionInfo.AuthenticMode);
                InfraredBufferToSend.AddData(connectionInfo.ApnUserName);
                InfraredBufferToSend.AddData(connectionInfo.ApnPassword);
                InfraredBufferToSend.AddData(connectionInfo.AccessPointName);
                // AddBlock is given a length of 4 to match the IPv4 field; GetAddressBytes on an
                // IPv6 address yields 16 bytes.
                InfraredBufferToSend.AddBlock(connectionInfo.PrimaryDNS.GetAddressBytes(), 4);
                InfraredBufferToSend.AddBlock(connectionInfo.SecundaryDNS.GetAddressBytes(), 4);
                InfraredBufferToSend.AddData(connectionInfo.DownloadAddress);
                InfraredBufferToSend.AddData(connectionInfo.DownloadPort);
                InfraredBufferToSend.AddData(connectionInfo.ClearGuardusData);
                InfraredBufferToSend.Close();
                
                if (SendCommand(timeout))
                {
                    // gprsError is only overwritten when the send succeeds; on failure the
                    // caller's string is left as it was.
                    gprsError = InfraredBufferReceived.GetNextString();
                    
                    Success = true;
                }
                else
                {
                    Success = false;
                }
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }        
        #endregion
        #region GetApnTable
        /// <summary>
        /// Obtém informações da tabela de APNs do coletor GPRS
        /// </summary>
        /// <param name="apnTable">APNs da tabela do Coletor</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool GetApnTable(out List<CApnTableEntry> apnTable, int timeout)
        {
            // The out list exists on every path except the catch, which sets it to null; the Clear
            // on a new list has no effect.
            apnTable = new List<CApnTableEntry>();
            apnTable.Clear();
            CApnTableEntry apn = null;
            try
            {
                // i is passed by ref and overwritten with the index the device returns, so the
                // loop goes on from one past the last returned row. If request 0 returns index 3,
                // the next request asks for 4. The loop stops at the first failed GetApn.
                for (ushort i = 0; i < ushort.MaxValue; i++ )
                {
                    // A failed read, from timeout or the end of the table, ends the scan but not
                    // the method: it still returns true with the rows gathered so far.
                    if (!this.GetApn(out apn, ref i, timeout))
                        break;

                    // On success GetApn always creates an entry, so this check only skips results
                    // from the failure path.
                    if (apn != null)
                    {
                        apnTable.Add(apn);
                    }
                }                                

                return true;
            }
            catch (System.Exception)
            {
                apnTable.Clear();
                apnTable = null;
                return false;
            }
        }
        #endregion
        #region GetApn        
        /// <summary>
        /// Obtém informações da tabela de APNs do coletor GPRS
        /// </summary>
        /// <param name="apnTableEntry">APN do Coletor</param>
        /// <param name="index">Índice da APN na tabela</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool GetApn(out CApnTableEntry apnTableEntry, ref ushort index, int timeout)
        {
            // Passes null MCC and MNC, which makes the request carry an empty code string so the
            // device selects the row by index alone.
            return this.GetApn(out apnTableEntry, ref index,null,null, timeout);
        }
        /// <summary>
        /// Looks up a row by operator code, starting from index 0; the index the device returns is
        /// not passed back to the caller.
        /// </summary>
        public bool GetApn(out CApnTableEntry apnTableEntry, String mcc, String mnc, int timeout)
        {
            UInt16 index = 0;
            return this.GetApn(out apnTableEntry, ref index, mcc, mnc, timeout);
        }
        /// <summary>
        /// On success index holds the table position the device replied with. apnTableEntry is null
        /// unless the reply was parsed fully.
        /// </summary>
        public bool GetApn(out CApnTableEntry apnTableEntry, ref ushort index, String mcc, String mnc, int timeout)
        {
            bool Success = true;            
            apnTableEntry = null;

            try
            {
                // Only when both parts are given are they joined into one code ("123" + "45" gives
                // "12345"); otherwise an empty string is sent.
                String mccmnc = (mcc != null && mnc != null) ? mcc + mnc : "";

                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.GetApn);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(index);
                InfraredBufferToSend.AddData(mccmnc);                
                InfraredBufferToSend.Close();


                if (SendCommand(timeout))
                {
                    // The device's reply replaces the caller's index, which is what lets
                    // GetApnTable move forward through a sparse table.
                    index = InfraredBufferReceived.GetNextWord();
                    mccmnc = InfraredBufferReceived.GetNextString();

                    apnTableEntry = new CApnTableEntry();
                    apnTableEntry.Empty();

                    // Codes shorter than five characters leave MCC and MNC empty from Empty.
                    // "12345" splits into "123" and "45", and "123456" into "123" and "456".
                    if (mccmnc.Length >= 5)
                    {
                        apnTableEntry.MCC = mccmnc.Substring(0, 3);
                        apnTableEntry.MNC = mccmnc.Substring(3, mccmnc.Length - 3);
                    }

                    apnTableEntry.AuthenticMode = InfraredBufferReceived.GetNextString();
                    apnTableEntry.ApnUserName = InfraredBufferReceived.GetNextString();
                    apnTableEntry.ApnPassword = InfraredBufferReceived.GetNextString();
                    apnTableEntry.AccessPointName = InfraredBufferReceived.GetNextString();                    

                    Success = true;                    
                }
                else
                {
                    Success = false;
                }
            }
            catch (System.Exception)
            {
                apnTableEntry = null;
                Success = false;
            }

            return Success;
        }
        #endregion
        #region SetApn
        /// <summary>
        /// Configura uma entrada da tabela de APNs do coletor GPRS
        /// </summary>
        /// <param name="apnTableEntry">APN da tabela do Coletor</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool SetApn(CApnTableEntry apnTableEntry, int timeout)
        {
            // Validates the codes before building the frame: MCC must be exactly 3 characters and
            // MNC 2 or 3. Anything else throws, and the catch turns that into false without
            // touching the device.
            Boolean Success = true;

            try
            {
                if (apnTableEntry.MCC == null || apnTableEntry.MNC == null
                    || apnTableEntry.MCC.Length != 3 || apnTableEntry.MNC.Length < 2 || apnTableEntry.MNC.Length > 3)
                {
                    throw new System.Exception();
                }

                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.SetApn);
                InfraredBufferToSend.AddData(Sequence);
                // The two codes go as one string, the same form GetApn receives and splits after
                // three characters.
                InfraredBufferToSend.AddData(apnTableEntry.MCC + apnTableEntry.MNC);
                InfraredBufferToSend.AddData(apnTableEntry.AuthenticMode);
                InfraredBufferToSend.AddData(apnTableEntry.ApnUserName);
                InfraredBufferToSend.AddData(apnTableEntry.ApnPassword);
                InfraredBufferToSend.AddData(apnTableEntry.AccessPointName);
                InfraredBufferToSend.Close();

                Success = this.SendCommand(timeout);
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region SetApn List
        /// <summary>
        /// Configura uma entrada da tabela de APNs do coletor GPRS
        /// </summary>
        /// <param name="apnTable">Lista de APNs</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool SetApn(List<CApnTableEntry> apnTable, int timeout)
        {
            // Sends each entry with the single-entry SetApn. Per-entry results are not checked, so
            // this returns true unless the loop itself throws, for example on a null list.
            Boolean Success = true;

            try
            {
                foreach (CApnTableEntry apn in apnTable)
                {
                    this.SetApn(apn, timeout);
                }
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region DeleteApn
        /// <summary>
        /// Exclui entradas da tabela de APNs do coletor GPRS
        /// </summary>
        /// <param name="apnTable">APNs a serem removidas da tabela do Coletor</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool DeleteApn(List<CApnTableEntry> apnTable, int timeout)
        {
            Boolean Success = true;

            try
            {
                // An entry is removed by sending it with empty APN fields; the entries in the
                // caller's list are changed in place and keep those empty values.
                foreach (CApnTableEntry apn in apnTable)
                {
                    apn.AuthenticMode = "";
                    apn.ApnUserName = "";
                    apn.ApnPassword = "";
                    apn.AccessPointName = "";

                    this.SetApn(apn, timeout);
                }
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }        
        #endregion
        #endregion
        #region Guardus CG commands

        #region CGQuery -  Query Global
        /// <summary>
        /// Obtém a quantidade de dados armazenados no M8000
        /// </summary>
        /// <param name="imageCount">Número de imagens</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool CGQuery(out UInt16 imageCount,int timeout)
        {
            // imageCount is 0 unless the reply is read fully.
            imageCount = 0;

            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GxAppCommand.CGQuery);
                InfraredBufferToSend.AddData(Sequence);               
                InfraredBufferToSend.Close();


                // SendAndReceive is passed as the minimum reply length, which matches the single
                // word read from the reply below.
                if (!SendCommand(SendAndReceive,timeout))
                {
                    throw new System.Exception("Erro enviando comando CGQuery");
                }

                imageCount = InfraredBufferReceived.GetNextWord();
                
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion
        #region CGSelect
        /// <summary>
        /// Utilizado para selecionar um dado no M8000
        /// </summary>
        /// <param name="index">Índice da informação do Guardus</param>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool CGSelect(UInt16 index, int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GxAppCommand.CGSelect);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(index);
                InfraredBufferToSend.Close();


                // SendOnly means no minimum reply length, so success depends only on the send and
                // its acknowledgement.
                if (!SendCommand(SendOnly,timeout))
                {
                    throw new System.Exception("Erro enviando comando CGSelect");
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion
        #region CGDelete
        /// <summary>
        /// Utilizado para excluir os dados no M8000
        /// </summary>
        /// <param name="timeout">Time-out da transação.</param>
        /// <returns>Sucesso/Falha.</returns>
        public bool CGDelete(int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GxAppCommand.CGDelete);
                InfraredBufferToSend.AddData(Sequence);               
                InfraredBufferToSend.Close();


                if (!SendCommand(SendOnly,timeout))
                {
                    throw new System.Exception("Erro enviando comando CGSelect");
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion
        #region CGRead
        /// <summary>
        /// Utilizada para ler um dado no M8000
        /// </summary>
        /// <param name="address">Endereço inicial da memória que será lida</param>
        /// <param name="dataLen">Tamanho do bloco de memória que será lido. Em bytes</param>
        /// <param name="dataBuffer">Buffer de recepção de dados</param>
        /// <param name="dataOffset">Offset para colocar os dados no buffer de recepção</param>
        /// <param name="timeout">Time-out da transação</param>
        /// <param name="bytesReceived">Número de bytes recebidos</param>
        /// <param name="info">Informações sobre o processamento da comunicacao</param>
        /// <returns>Sucesso/Falha</returns>
        public bool CGRead(UInt32 address, UInt16 dataLen, Byte[] dataBuffer, int dataOffset, int timeout, out int bytesReceived, ref _ProcessCommunicationInfo info)
        {
            // Reads dataLen bytes in requests of at most MaxDataLenToReceive bytes, writing each
            // reply into dataBuffer after what has already arrived. bytesReceived gives the total
            // copied, which can be less than dataLen if the device stops early.
            Boolean Success = false;
            bytesReceived = 0;            
            Int32 retryCount = 0;
            Int32 maxRetries = 5;
            UInt16 dataLenCurrent = dataLen;
            UInt16 blockLen = 0;
            // Starting at -5 makes the first step notify at any percentage of 0 or more.
            int lastPercent = -5;

            
            try
            {
                // Each pass either consumes a reply or counts a failed try. A success resets
                // retryCount, so up to six failed sends in a row are allowed before the exception
                // below.
                while (dataLenCurrent > 0)
                {

                    // Requests no more than remain and no more than the transport can carry. With
                    // dataLen 300 and a limit of 128, the requests ask for 128, 128 and 44.
                    blockLen = (UInt16)Math.Min(dataLenCurrent, MaxDataLenToReceive);

                    InfraredBufferToSend.Reset();
                    InfraredBufferToSend.AddData((Byte)_GxAppCommand.CGRead);
                    InfraredBufferToSend.AddData(Sequence);
                    // The device address moves forward by the bytes already received, so each
                    // request continues where the last reply ended.
                    InfraredBufferToSend.AddData((UInt32)(address + bytesReceived));
                    InfraredBufferToSend.AddData(blockLen);
                    InfraredBufferToSend.Close();

                    if (SendCommand(SendOnly, timeout))
                    {                                                
                        // The actual block size comes from the reply, not from the request: a
                        // reply with DataLen 131 gives 128 data bytes.
                        blockLen = (UInt16)(InfraredBufferReceived.DataLen - 3);        //  Três bytes referentes ao Sequence e ao tamanho no campo Extended

                        Array.Copy(InfraredBufferReceived.GetNextBlock(blockLen), 0, dataBuffer, dataOffset + bytesReceived, blockLen);
                        dataLenCurrent -= blockLen;
                        retryCount = 0;
                        bytesReceived += blockLen;

                        // Progress is reported only when the caller passed a non-empty info.
                        // Notify fires once the percentage has risen at least 5 points since the
                        // last report, or reaches 100; with steps 3, 7 and 12 it fires at 3 and
                        // 12.
                        if (!info.IsEmpty())
                        {
                            info.StepIt();
                            if (info.Percentage >= (lastPercent + 5) || info.Percentage == 100)
                            {
                                Notify(info, info.TransactionCode);

                                lastPercent = info.Percentage;
                            }
                        }

                        // A ResponseLength error from the last exchange ends the read even though
                        // a block was copied, as does a reply with no data below; either way
                        // Success is still true.
                        if (LastError == _GxErrorCode.ResponseLength)
                        {
                            break;
                        }
                        else
                        {
                            if (blockLen == 0)
                                break;
                            else
                                continue;
                        }
                    }

                    // Reached only after a failed send; when the retry count is already 5 the
                    // exception ends the loop and the method returns false.
                    if (retryCount >= maxRetries)
                    {
                        throw new System.Exception("Número de tentativas exedido.");
                    }

                    retryCount++;
                }

                Success = true;
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion

        #endregion        
        #region CPAP Commands

        /// <summary>
        /// The requested read goes to CGRead; cmdRead is not used, and dataBuffer is passed on as
        /// the same array reference.
        /// </summary>
        protected override bool TPRead(byte cmdRead, UInt32 address, ref Byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout, out int bytesReceived, ref _ProcessCommunicationInfo info)
        {
            // Nesta implementação para a leitura da memória do Coletor é utilizado o comando CG,
            // se esta interface for utilizada em outro protocolo que não seja do Coletor deve alterar
            // esta implementação, não esquecendo de criar uma nova implementação do método Guardus Because sem utilizar esta.
            return this.CGRead(address, dataLen, dataBuffer, dataOffset, timeout, out bytesReceived, ref info);
        }

        #region SendAtCommand
        /// <summary>
        /// timeout serves both as the wait for the reply and, in whole seconds, as a byte in the
        /// request. On failure response is null.
        /// </summary>
        public Boolean SendAtCommand(String command, out String response,int timeout)
        {
            Boolean Success = false;            

            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.SendAtCommand);
                InfraredBufferToSend.AddData(Sequence);
                // Milliseconds are converted to whole seconds by integer division: 5000 gives 5,
                // and anything under 1000 gives 0.
                InfraredBufferToSend.AddData((byte)(timeout / 1000));
                // ASCII encoding gives one byte per character, so command.Length equals the byte
                // count here.
                InfraredBufferToSend.AddBlock(Encoding.ASCII.GetBytes(command), command.Length);

                // Any CR inside the command stops the append, not only one at the end. "AT+CSQ" is
                // sent as 7 bytes, with CR last.
                if (m_autoCarrierReturn && command.IndexOf('\r') == -1)
                {
                    InfraredBufferToSend.AddData((Byte)_ControlChar.CR);
                }

                InfraredBufferToSend.Close();
             
                if (!SendCommand(timeout))
                {
                    throw new Exception(String.Format("Erro enviando comando AT [{0}]",command));
                }

                // A zero byte is written just past the received data, and the read position is
                // then put back, so the reply text read by GetNextString is followed by a zero
                // byte.
                long currentPosition = InfraredBufferReceived.Stream.Position;
                InfraredBufferReceived.Stream.Position = InfraredBufferReceived.DataLen;
                InfraredBufferReceived.AddData((Byte)0);
                InfraredBufferReceived.Stream.Position = currentPosition;
                response = InfraredBufferReceived.GetNextString();

                Success = true;
            }
            catch (System.Exception)
            {
                Success = false;
                response = null;
            }

            return Success;
        }
        #endregion

        #region SendWriteDataHeader
        /// <summary>
        /// Stores guardusId in m_guardusId before sending, so blocks processed afterwards are
        /// decoded for this model even when the send fails.
        /// </summary>
        public Boolean SendWriteDataHeader(_GuardusId guardusId)
        {
            Boolean Success = false;
                        
            try
            {
                // Salva as informações do Guardus para serem utilizadas ao processar o comando WriteDataBlock
                m_guardusId = guardusId;


                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.WriteDataHeader);
                InfraredBufferToSend.AddData(Sequence);

                InfraredBufferToSend.AddData(guardusId.HardwareVersion);
                // Model goes as a single byte; ProcessWriteDataHeader reads it back with
                // GetNextByte.
                InfraredBufferToSend.AddData((byte)(UInt16)guardusId.Model);
                InfraredBufferToSend.AddData((UInt16)guardusId.MonitorFirmwareVersion);
                InfraredBufferToSend.AddData((UInt16)guardusId.ApplicationFirmwareVersion);
                InfraredBufferToSend.AddData(guardusId.RegionCode);
                
                // Trataemnto especial para o coletor.
                // O software deve enviar no formato LITTLE ENDIAN porém o protocolo Guardus define o BIG ENDIAN como padrão e o driver armazena as
                // informações da seguinte forma
                // O Número de Série de um Collector Driver é _DADOS_SECUNDARIOS.NSERIE_COLETOR = 1921277701;
                // O número de serie de um Guardus é _DADOS_SECUNDARIOS.NUMERO_SERIE_TP = 1921277700;
                // Somente o Coletor pode ter negação, a elaboração da negação para o coletor é diferente podendo gerar uma divergência entre
                // o código gerado por um software qualquer e o código validado pelo driver do coletor.
                if (guardusId.Model == _GuardusType.CollectorGPRS)
                {                   
                    // For the collector model, bytes 1 through 6 of the serial are reversed in
                    // place and the whole array is sent: [b0,b1,b2,b3,b4,b5,b6,b7] goes out as
                    // [b0,b6,b5,b4,b3,b2,b1,b7].
                    Byte[] array = (Byte[])guardusId.SerialNumber;
                    Array.Reverse(array, 1, 6);					
                    InfraredBufferToSend.AddBlock(array, array.Length);
                }
                else
                {                    
                    // Other models write their serial with the identifier's own buffer method;
                    // ProcessWriteDataHeader reads that form with GetNextBuffer.
                    guardusId.SerialNumber.AddToBuffer(InfraredBufferToSend);
                }
                
                InfraredBufferToSend.Close();


                if (!SendCommand(0, 0, false))
                {
                    throw new System.Exception("Erro enviando WriteDataHeader");
                }
                
                Success = true;
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region SendCloseDataBlock
        /* Inclusão do close data block, o comportamento deste método e do método que envia um bloco normal é o mesmo
         * a única diferença entre estes métodos é a estrutura do buffer. No close data block coloca o DataBlockAddress = 0 e o Buffer de dados
         * com comprimento 0, no caso de uma transferência de um bloco normal estes valores não são 0
         */
        public Boolean SendCloseDataBlock(int timeout, ref CCollectorGPRSProtocol._OnEndOfFileParam param)
        {
            // Sends the closing block that ProcessWriteDataBlock detects on the other side:
            // address 0 and an empty buffer. The one-byte reply tells whether the file is deleted,
            // retransmitted or held.
            Boolean Success = false;

            try
            {
                _CollectorGPRSDataBlock dataBlock = new _CollectorGPRSDataBlock();

                dataBlock.DataBlockAddress = (UInt16)0;
                dataBlock.DataBuffer = new Byte[0];

                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.WriteDataBlock);
                InfraredBufferToSend.AddData(Sequence);
                dataBlock.AddToBuffer(InfraredBufferToSend);
                InfraredBufferToSend.Close();


                // Response asks for at least one reply byte, which is the _OnEndOfFileParam read
                // next.
                if (!SendCommand(Response,timeout))
                {
                    throw new System.Exception("Erro enviando WriteDataHeader");
                }

                // param is set only after a successful exchange; on failure the caller's value
                // stays unchanged.
                param = (_OnEndOfFileParam)InfraredBufferReceived.GetNextByte();

                Success = true;
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;
        }
        #endregion
        #region SendWriteDataBlock
        /// <summary>
        /// Método que será chamado quando for necessário fragmentar o data buffer do bloco de dados.
        /// Este método deve subdividir o bloco de dados em blocos que possam se encaixar no tamanho
        /// máximo de dados suportado pelo WriteDataBlock.
        /// </summary>
        /// <param name="address">Endereço de gravação.</param>
        /// <param name="data">Buffer de dados a ser gravado no remoto.</param>
        /// <param name="offset">Offset do bloco a ser gravado.</param>
        /// <param name="dataLength">Length do bloco a ser gravado.</param>
        public Boolean SendWriteDataBlock(UInt16 address, Byte[] data, Int32 offset, Int32 dataLength)
        {
            // Splits the range offset to offset + dataLength into chunks of at most 65535 bytes
            // and stops at the first chunk that fails; a dataLength of 0 or less sends nothing and
            // returns true.
            Boolean success = true;
                
            try
            {
                int written = 0;
                int writeCount = 0;
                Byte[] dataToSend = new Byte[0];
                
                while (written < dataLength && success == true)
                {
                    // Chunk size is capped by UInt16.MaxValue. 70000 bytes go as 65535 and then
                    // 4465.
                    writeCount = Math.Min((int)UInt16.MaxValue, (int)(dataLength - written));

                    // One array is reused for every chunk and resized to each chunk's length, so
                    // the last, shorter chunk is sent without extra bytes.
                    Array.Resize(ref dataToSend, writeCount);

                    Array.Copy(data, offset + written, dataToSend, 0, writeCount);

                    // Each chunk's address is the starting address plus the bytes already written,
                    // with the cast keeping only the low 16 bits of that sum.
                    success = this.SendWriteDataBlock((UInt16)(address + written), dataToSend);
                    
                    written += writeCount;
                }
            }
            catch (System.Exception)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Este método faz o envio de um bloco normal de dados. Nenhum fragmento de blocos é feito neste método, cuidados devem ser tomados ao chamar
        /// este método para que os blocos enviados estejam de acordo com o tamanho máximo permitido pelo data buffer do WriteDataBlock
        /// </summary>
        /// <param name="address">Endereço de gravação.</param>
        /// <param name="data">Buffer de dados a ser gravado no remoto.</param>
        /* Inclusão do close data block, o comportamento deste método e do método que envia um bloco de close é o mesmo
         * a única diferença entre estes métodos é a estrutura do buffer. No close data block coloca o DataBlockAddress = 0 e o Buffer de dados
         * com comprimento 0, no caso de uma transferência de um bloco normal estes valores não são 0
         */
        protected Boolean SendWriteDataBlock(UInt16 address, Byte[] data)
        {
            // Wraps the address and data in a _CollectorGPRSDataBlock and sends it as is; the
            // caller must keep data within what one WriteDataBlock frame can carry.
            Boolean Success = false;

            try
            {
                _CollectorGPRSDataBlock dataBlock = new _CollectorGPRSDataBlock();

                dataBlock.DataBlockAddress = address;
                dataBlock.DataBuffer = data;

                Success = this.SendWriteDataBlock(dataBlock);
            }
            catch (System.Exception)
            {
                Success = false;
            }

            return Success;

        }

        /// <summary>
        /// Serializes the block after the command byte and Sequence using the block's own
        /// AddToBuffer, the same layout SendCloseDataBlock uses.
        /// </summary>
        public Boolean SendWriteDataBlock(_CollectorGPRSDataBlock dataBlock)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.WriteDataBlock);
                InfraredBufferToSend.AddData(Sequence);
                dataBlock.AddToBuffer(InfraredBufferToSend);
                InfraredBufferToSend.Close();

                // The block is sent with the (0, 0, false) form of SendCommand, the same form used
                // for the header and end-of-transmission frames.
                if (!SendCommand(0,0, false))
                {
                    throw new System.Exception("Erro enviando WriteDataHeader");
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion
        #region SendEndOfTransmition
        /// <summary>
        /// Last frame of a transfer, after the closing block; it carries only the command byte and
        /// Sequence.
        /// </summary>
        public Boolean SendEndOfTransmition()
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((Byte)_GPRSAppCommand.EndOfTransmition);                
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.Close();


                if (!SendCommand(0,0,false))
                {
                    throw new System.Exception("Erro enviando WriteDataHeader");
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        #endregion
        #endregion
        #region ProcessCommand
        /// <summary>
        /// Runs for each received command. Any exception while a handler runs, including a payload
        /// that fails to decode, is answered with InternalError instead of being passed on.
        /// </summary>
        protected override void ProcessCommand()
        {
            try
            {
                // Only the six commands listed are handled here; every other byte, including
                // GetApn, SetApn and SendAtCommand, goes to the base protocol.
                switch (Command)
                {
                    
                    case _GPRSAppCommand.GetIdentification:
                        this.ProcessOnGetIdentification();
                        break;

                    case _GPRSAppCommand.GetGPRSConnectionInfo:
                        this.ProcessGetGPRSConnectionInfo();
                        break;

                    case _GPRSAppCommand.SetGPRSConnectionInfo:
                        this.ProcessSetGPRSConnectionInfo();
                        break;

                    case _GPRSAppCommand.WriteDataHeader:
                        this.ProcessWriteDataHeader();
                        break;

                    case _GPRSAppCommand.WriteDataBlock:
                        this.ProcessWriteDataBlock();
                        break;

                    case _GPRSAppCommand.EndOfTransmition:
                        this.ProcessEndOfTransmition();
                        break;                        

                    default:
                        base.ProcessCommand();
                        break;
                }
            }
            #region Catch
            catch (System.Exception)
            {
                SendResponse(_GxErrorCode.InternalError);
            }
            #endregion
        }
        #region ProcessOnGetIdentification
        /// <summary>
        /// Builds a fresh identification, lets the handler fill it, and replies with the handler's
        /// error code followed by the fields in the order GetGPRSIdentification parses them.
        /// </summary>
        protected void ProcessOnGetIdentification()
        {
            if (OnGetGPRSIdentification != null)
            {
                _GPRSIdentification identification;
                identification = new _GPRSIdentification();

                _GxErrorCode errorCode;

                errorCode = OnGetGPRSIdentification(ref identification);

                // Bands is sent as a byte to match GetNextByte on the requesting side; the
                // handler's error code is sent even when it reports failure, together with
                // whatever fields it filled.
                this.SendResponse(errorCode, (Byte)identification.Bands, identification.Battery,
                                identification.Manufacture, identification.Model,
                                identification.Version, identification.IMEI,
                                identification.IMSI, identification.SIM, identification.OpName, identification.OpCode);
            }
            else
                this.SendResponse(_GxErrorCode.InternalError);
        }
        #endregion
        #region ProcessGetGPRSConnectionInfo
        /// <summary>
        /// The handler gets a new, non-Empty object, so any DNS field it leaves unset is still null
        /// when the reply is built.
        /// </summary>
        protected void ProcessGetGPRSConnectionInfo()
        {
            if (OnGetGPRSConnectionInfo != null)
            {
                CGPRSConnectionInfo connectionInfo;
                connectionInfo = new CGPRSConnectionInfo();

                _GxErrorCode errorCode;

                errorCode = OnGetGPRSConnectionInfo(ref connectionInfo);

                this.SendResponse(errorCode, connectionInfo.AuthenticMode, connectionInfo.ApnUserName,
                                             connectionInfo.ApnPassword, connectionInfo.AccessPointName,
                                             connectionInfo.PrimaryDNS, connectionInfo.SecundaryDNS,
                                             connectionInfo.DownloadAddress, connectionInfo.DownloadPort,
                                             connectionInfo.ClearGuardusData);
            }
            else
                this.SendResponse(_GxErrorCode.InternalError);
        }
        #endregion
        #region ProcessSetGPRSConnectionInfo
        /// <summary>
        /// Decodes the connection record in the order SetGPRSConnectionInfo writes it, then replies
        /// with the handler's code and the error text it returns through gprsError.
        /// </summary>
        protected void ProcessSetGPRSConnectionInfo()
        {
            if (OnSetGPRSConnectionInfo != null)
            {
                // gprsError starts empty, so a handler that does not set it still sends an empty
                // string.
                String gprsError = "";
                CGPRSConnectionInfo connectionInfo;
                connectionInfo = new CGPRSConnectionInfo();

                connectionInfo.AuthenticMode = InfraredBufferReceived.GetNextString();
                connectionInfo.ApnUserName = InfraredBufferReceived.GetNextString();
                connectionInfo.ApnPassword = InfraredBufferReceived.GetNextString();
                connectionInfo.AccessPointName = InfraredBufferReceived.GetNextString();
                connectionInfo.PrimaryDNS = InfraredBufferReceived.GetNextIpAddress();
                connectionInfo.SecundaryDNS = InfraredBufferReceived.GetNextIpAddress();
                connectionInfo.DownloadAddress = InfraredBufferReceived.GetNextString();
                connectionInfo.DownloadPort = InfraredBufferReceived.GetNextWord();                
                connectionInfo.ClearGuardusData = InfraredBufferReceived.GetNextBool();
                
                this.SendResponse(OnSetGPRSConnectionInfo(connectionInfo,ref gprsError),gprsError);
            }
            else
                this.SendResponse(_GxErrorCode.InternalError);
        }
        #endregion
        #region ProcessGetConfiguration
        /// <summary>
        /// Replies with the policy fields in wire order; ControlByte1 is sent whole, including the
        /// ConnecWithoutData bit.
        /// </summary>
        protected void ProcessGetConfiguration()
        {
            if (OnGetConfiguration != null)
            {
                _GPRSGuardusConfig guardusGPRSConfig;
                guardusGPRSConfig = new _GPRSGuardusConfig();

                _GxErrorCode errorCode;

                errorCode = OnGetConfiguration(ref guardusGPRSConfig);

                this.SendResponse(errorCode, guardusGPRSConfig.TimeToConnectAfterRead, guardusGPRSConfig.TagsToReadBeforeConnect,
                                             guardusGPRSConfig.MaxTimeWithoutConnection, guardusGPRSConfig.MinTimeBetweenConnection,
                                             guardusGPRSConfig.ControlByte1, guardusGPRSConfig.ConnectionLinger, guardusGPRSConfig.ConnectionRetries,
                                             guardusGPRSConfig.ConnectionRetryTime, guardusGPRSConfig.MaxRegBeforeConnect);
            }
            else
                this.SendResponse(_GxErrorCode.InternalError);
        }
        #endregion
        #region ProcessSetConfiguration
        /// <summary>
        /// Decodes the fields in the same order ProcessGetConfiguration sends them; Empty first
        /// gives a known zero base, although every field is overwritten here.
        /// </summary>
        protected void ProcessSetConfiguration()
        {
            if (OnSetConfiguration != null)
            {
                _GPRSGuardusConfig guardusGPRSConfig;
                guardusGPRSConfig = new _GPRSGuardusConfig();

                guardusGPRSConfig.Empty();                

                guardusGPRSConfig.TimeToConnectAfterRead = InfraredBufferReceived.GetNextWord();
                guardusGPRSConfig.TagsToReadBeforeConnect = InfraredBufferReceived.GetNextWord();
                guardusGPRSConfig.MaxTimeWithoutConnection = InfraredBufferReceived.GetNextWord();
                guardusGPRSConfig.MinTimeBetweenConnection = InfraredBufferReceived.GetNextWord();
                guardusGPRSConfig.ControlByte1 = InfraredBufferReceived.GetNextByte();
                guardusGPRSConfig.ConnectionLinger = InfraredBufferReceived.GetNextByte();
                guardusGPRSConfig.ConnectionRetries = InfraredBufferReceived.GetNextByte();
                guardusGPRSConfig.ConnectionRetryTime = InfraredBufferReceived.GetNextWord();
                guardusGPRSConfig.MaxRegBeforeConnect = InfraredBufferReceived.GetNextByte();

                this.SendResponse(OnSetConfiguration(guardusGPRSConfig));
            }
            else
                this.SendResponse(_GxErrorCode.InternalError);
        }
        #endregion
        #region ProcessWriteDataHeader
        /// <summary>
        /// Decodes a header, keeps it in m_guardusId so the following blocks are parsed for its
        /// model, and passes it to OnWriteDataHeader; this method does not send a reply.
        /// </summary>
        protected void ProcessWriteDataHeader()
        {
            if (OnWriteDataHeader != null)
            {
                _GuardusId guardusId;
                guardusId = new _GuardusId();

                guardusId.HardwareVersion = InfraredBufferReceived.GetNextByte();
                guardusId.Model = (_GuardusType)InfraredBufferReceived.GetNextByte();
                guardusId.MonitorFirmwareVersion = (_Version)InfraredBufferReceived.GetNextWord();
                guardusId.ApplicationFirmwareVersion = (_Version)InfraredBufferReceived.GetNextWord();
                guardusId.RegionCode = InfraredBufferReceived.GetNextWord();
                
                // Trataemnto especial para o coletor.
                // O software deve enviar no formato LITTLE ENDIAN porém o protocolo Guardus define o BIG ENDIAN como padrão e o driver armazena as
                // informações da seguinte forma
                // O Número de Série de um Collector Driver é _DADOS_SECUNDARIOS.NSERIE_COLETOR = 1921277701;
                // O número de serie de um Guardus é _DADOS_SECUNDARIOS.NUMERO_SERIE_TP = 1921277700;
                // Somente o Coletor pode ter negação, a elaboração da negação para o coletor é diferente podendo gerar uma divergência entre
                // o código gerado por um software qualquer e o código validado pelo driver do coletor.
                if (guardusId.Model == _GuardusType.CollectorGPRS)
                {                            
                    // The collector serial is a fixed 8-byte block. The last byte is complemented
                    // and bytes 1 through 6 are reversed: [b0,b1,b2,b3,b4,b5,b6,b7] becomes
                    // [b0,b6,b5,b4,b3,b2,b1,~b7].
                    Byte[] array = InfraredBufferReceived.GetNextBlock(8);
                    // Aplica a negação
                    array[7] = (Byte)~(array[7]); ;
                    Array.Reverse(array, 1, 6);
                    guardusId.SerialNumber = (_IdentifierCode)array;
                }
                else
                {              
                    // Other models carry the serial with GetNextBuffer, the counterpart of
                    // AddToBuffer on the sending side.
                    Byte[] array = InfraredBufferReceived.GetNextBuffer();                    
                    guardusId.SerialNumber = (_IdentifierCode)array;                   
                }

                // Sava as informações do Guardus para serem utilizadas ao processar o comando WriteDataBlock
                m_guardusId = guardusId;

                // The handler gets the identifier boxed as Object.
                this.OnWriteDataHeader(guardusId);
            }
        }
        #endregion
        #region ProcessWriteDataBlock
        /// <summary>
        /// Picks the block layout from the model of the last stored header, then either treats the
        /// block as end of file or passes it to OnWriteDataBlock.
        /// </summary>
        protected void ProcessWriteDataBlock()
        {
            if (OnWriteDataBlock != null)
            {
                _CollectorGPRSDataBlock dataBlock;
                dataBlock = new _CollectorGPRSDataBlock();                                
                
                // O coletor Guardus não utiliza a estrutura de DataBlock do Guardus, por isso
                // foi necessário fazer o tratamento aqui no driver
                // Ao se projetar para as o -Collector-ARM será necessário criar uma rotina de 
                // pegar do buffer utilizando a estrutura de DataBlock do Guardus para tornar o driver
                // compatível com pelo menos 2 projetos diferentes do ARM ou utilizar a estrutura de 
                // DataBlock do Guardus nas duas versões.
                if (m_guardusId.Model == _GuardusType.CollectorGPRS)
                {
                    // Collector layout: address word, length word, then exactly that many data
                    // bytes. A zero length gives an empty buffer, which the closing-block test
                    // below relies on.
                    dataBlock.DataBlockAddress = this.InfraredBufferReceived.GetNextWord();
                    UInt16 blockLen = this.InfraredBufferReceived.GetNextWord();
                    dataBlock.DataBuffer = this.InfraredBufferReceived.GetNextBlock(blockLen);
                }
                else
                {
                    dataBlock.GetFromBuffer(InfraredBufferReceived);
                }


                /* Tratamento para o fechamento do bloco.
                 * O bloco de fechamento deve ter o Address igual a zero e o buffer de dados igual a zero 
                 * esta verificação é feita aqui, e o comando OnEndOfFile é chamado
                 * Se o model for Collector deve sempre ter o retorno de 3 bytes para enviar o retorno para a visual, caso
                 * Se o Model não for o collector o retorno de 2 virá do retorno do valor retornado pelo OnEndOfFile para permitir
                 * o retorno de 2 opções, zero para fechar o backup de dados, e 2 para continuar recebendo os dados.
                 * se for necessário, para permitir o uso de um Guardus para fazer o download de dados
                 */

                if (dataBlock.DataBlockAddress == 0 && (dataBlock.DataBuffer == null || dataBlock.DataBuffer.Length == 0))
                {
                    // A closing block is answered with the OnEndOfFile result as the error code
                    // and param as one data byte, the byte SendCloseDataBlock reads on the other
                    // side.
                    _OnEndOfFileParam param;
                    this.SendResponse(this.OnEndOfFile(out param), new Object[] { (Byte)param });
                }
                else
                    this.OnWriteDataBlock(dataBlock);
            }
        }
        #endregion
        #region ProcessEndOfTransmition
        /// <summary>
        /// Calls the handler when one is set; its returned error code is not used, and no reply is
        /// sent from here.
        /// </summary>
        protected void ProcessEndOfTransmition()
        {
            if (this.OnEndOfTransmition != null)
            {
                this.OnEndOfTransmition();
            }
        }
        #endregion
        #endregion
        #region TagProtocol specific

        /// <summary>
        /// Fixed value returned to the base protocol as the start of data memory.
        /// </summary>
        public override UInt32 GetDataMemoryAddr()
        {
            return 4;
        }

        #region Métodos nao utilizados
        /// <summary>
        /// These overrides do not touch the device. Beep, signaling, learning mode, download
        /// record, engage and impact counts report false; the clock calls report true and leave
        /// their arguments unchanged.
        /// </summary>
        public override Boolean TPBeep(Boolean ledOn, int timeout)
        {
            return false;
        }
        public override Boolean TPSignaling(Boolean ledOn, _GX_2007_NOTES[] notesToPlay, int timeout)
        {
            return false;
        }
        public override Boolean TPSetClock(DateTime value, int timeout)
        {            
            return true;
        }
        public override Boolean TPSetClock(DateTime value, _RestDay restDay, int timeout)
        {            
            return true;
        }
        public override Boolean TPGetClock(ref DateTime value, int timeout)
        {            
            return true;
        }
        public override Boolean TPSetLearningMode(_DownloaderProcess downloaderProcess, _LearningMode mode, int timeout)
        {
            return false;
        }
        public override Boolean TPGetLearningMode(out Boolean on, int timeout)
        {
            // The out parameter must be assigned before returning, so it is set to false together
            // with the false result.
            on = false;
            return false;
        }
        public override Boolean TPRecordDownload(_DownloaderProcess downloaderProcess, UInt32 deviceID, int timeout)
        {
            return false;
        }
        public override Boolean TPEngage(int timeout)
        {
            return false;
        }
        public override Boolean TPReadImpactCountTotal(ref UInt16 count, int timeout)
        {
            return false;
        }
        public override Boolean TPReadImpactCountPartial(ref UInt16 count, int timeout)
        {
            return false;
        }
        #endregion
        #endregion
    }
}
