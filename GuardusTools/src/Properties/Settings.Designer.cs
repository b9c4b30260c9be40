namespace GuardusTools.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TestTxRxPathToFiles {
            get {
                return ((string)(this["TestTxRxPathToFiles"]));
            }
            set {
                this["TestTxRxPathToFiles"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InterfaceSelected {
            get {
                return ((string)(this["InterfaceSelected"]));
            }
            set {
                this["InterfaceSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Arquivos de programas\\Priteren\\PROGuard\\RX")]
        public string PathToDumpFiles {
            get {
                return ((string)(this["PathToDumpFiles"]));
            }
            set {
                this["PathToDumpFiles"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DecoderAutoOpen {
            get {
                return ((bool)(this["DecoderAutoOpen"]));
            }
            set {
                this["DecoderAutoOpen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Arquivos de programas\\Priteren\\util\\Decoder\\decoder.exe")]
        public string DecoderPath {
            get {
                return ((string)(this["DecoderPath"]));
            }
            set {
                this["DecoderPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Arquivos de programas\\Priteren\\PROGuard\\RX")]
        public string DecoderLastFilePath {
            get {
                return ((string)(this["DecoderLastFilePath"]));
            }
            set {
                this["DecoderLastFilePath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PathBootloaderFirmwareFile
        {
            get
            {
                return ((string)(this["PathBootloaderFirmwareFile"]));
            }
            set
            {
                this["PathBootloaderFirmwareFile"] = value;
            }
        }
    }
}
