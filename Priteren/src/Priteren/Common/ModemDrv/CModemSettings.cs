using System;
using System.Collections.Generic;
using System.Text;
using Priteren.Common.Constants;

namespace Priteren.Common.ModemDrv
{
    /// <summary>
    /// Turns the modem settings of a programming into the AT command strings the reader sends
    /// (init and dial), and reads those strings back into settings. The command for each setting
    /// comes from the modem driver's settings table (the usual modem INF keys).
    /// </summary>
    public class CModemSettings
    {
        /// <summary>
        /// Each value counts only while its Specified flag is true. A value whose flag is false is
        /// not written into the command strings. When the strings are read back, that flag stays
        /// false.
        /// </summary>
        public class CModemSettingsData
        {
            public int PrefixPhoneNumber; public bool PrefixPhoneNumberSpecified;
            public TonePulseDial TonePulse; public bool TonePulseSpecified;
            public SpeakerVolumeLevels SpeakerVolume; public bool SpeakerVolumeSpecified;
            public bool WaitSignalBeforeDial; public bool WaitSignalBeforeDialSpecified;
            public ushort TimeCancelCallNotConnected; public bool TimeCancelCallNotConnectedSpecified;
            public ushort TimeCancelCallIdle; public bool TimeCancelCallIdleSpecified;
            public bool UseErrorControl; public bool UseErrorControlSpecified;
            public bool UseErrorControlRequestToConnection; public bool UseErrorControlRequestToConnectionSpecified;
            public bool UseErrorControlCompactData; public bool UseErrorControlCompactDataSpecified;
            public bool UseErrorControlCellularProtocol; public bool UseErrorControlCellularProtocolSpecified;
            public ModulationTypes ModulationType; public bool ModulationTypeSpecified;
            public string ExtraConfiguration; public bool ExtraConfigurationSpecified;
        }

        /// <summary>
        /// Only these types are known. GetModemType returns Unknown for any other id, and
        /// GetModemDrv then returns null.
        /// </summary>
        private static readonly _RemoteTypes[] s_modemTypes = { _RemoteTypes.RIModemTypeInternal, _RemoteTypes.RIModemTypePCCable,
            _RemoteTypes.RIModemTypeGeneric, _RemoteTypes.USRobotics, _RemoteTypes.CellPhone };

        public static string GetModemDesc(_RemoteTypes modemType)
        {
            return CUtil.GetEnumValueDescription(modemType);
        }

        public static _RemoteTypes GetModemType(string modemId)
        {
            // The id must equal the description exactly, with case counted.
            foreach (_RemoteTypes type in s_modemTypes)
                if (GetModemDesc(type) == modemId)
                    return type;
            return _RemoteTypes.Unknown;
        }

        /// <summary>
        /// Driver of a known modem; null for an unknown id. All known modems take the standard
        /// AT set of the generic driver.
        /// </summary>
        public static IModemDrv GetModemDrv(string modemId)
        {
            return GetModemType(modemId) == _RemoteTypes.Unknown ? null : new CGenericModemDrv();
        }

        /// <summary>
        /// Looks the key up in the driver's table first. It falls back to the generic table when
        /// the driver or its table is null, or when the driver lacks the key. A key found in
        /// neither table gives "". Appending "" writes nothing, and Take and TakeNumber never match
        /// "".
        /// </summary>
        private static string Cmd(IModemDrv modem, string key)
        {
            string value = null;
            if (modem == null || modem.ModemDriverSettings == null || !modem.ModemDriverSettings.TryGetValue(key, out value))
                CGenericModemDrv.Settings.TryGetValue(key, out value);
            return value ?? "";
        }

        private static readonly string[] s_speakerKeys = { "SpeakerMode_Off", "SpeakerVolume_Low", "SpeakerVolume_Med", "SpeakerVolume_High" };

        public void CreateATCommands(IModemDrv modem, CModemSettingsData data, string phoneNumber, out string initString, out string dialString)
        {
            StringBuilder init = new StringBuilder(Cmd(modem, "Prefix"));
            if (data.SpeakerVolumeSpecified)
                init.Append(Cmd(modem, s_speakerKeys[(int)data.SpeakerVolume & 3]));
            if (data.WaitSignalBeforeDialSpecified)
                init.Append(Cmd(modem, data.WaitSignalBeforeDial ? "Blind_Off" : "Blind_On"));
            if (data.TimeCancelCallNotConnectedSpecified)
                init.Append(Cmd(modem, "CallSetupFailTimer").Replace("<#>", data.TimeCancelCallNotConnected.ToString()));
            if (data.TimeCancelCallIdleSpecified)
                init.Append(Cmd(modem, "InactivityTimeout").Replace("<#>", data.TimeCancelCallIdle.ToString()));
            if (data.UseErrorControlSpecified)
            {
                // Off wins over everything, then cellular, then forced. Only one error-control
                // command is written. The two sub-options count only when their own Specified
                // flags are set.
                string key = !data.UseErrorControl ? "ErrorControl_Off" :
                             (data.UseErrorControlCellularProtocolSpecified && data.UseErrorControlCellularProtocol) ? "ErrorControl_Cellular" :
                             (data.UseErrorControlRequestToConnectionSpecified && data.UseErrorControlRequestToConnection) ? "ErrorControl_Forced" : "ErrorControl_On";
                init.Append(Cmd(modem, key));
            }
            if (data.UseErrorControlCompactDataSpecified)
                init.Append(Cmd(modem, data.UseErrorControlCompactData ? "Compression_On" : "Compression_Off"));
            if (data.ModulationTypeSpecified)
                init.Append(Cmd(modem, data.ModulationType == ModulationTypes.NonStandard ? "Modulation_Bell" : "Modulation_CCITT"));
            // The extra configuration goes last and is written as given. Reading back, whatever no
            // known command matches becomes this field again.
            if (data.ExtraConfigurationSpecified && !string.IsNullOrEmpty(data.ExtraConfiguration))
                init.Append(data.ExtraConfiguration);
            initString = init.ToString();

            // The dial string is a separate command line, so it repeats the Prefix.
            StringBuilder dial = new StringBuilder(Cmd(modem, "Prefix") + Cmd(modem, "DialPrefix"));
            // Tone is written unless pulse is specified. A dial string therefore always holds a
            // tone or pulse command, and reading it back marks TonePulse as specified.
            dial.Append(Cmd(modem, (data.TonePulseSpecified && data.TonePulse == TonePulseDial.PulseDial) ? "Pulse" : "Tone"));
            // A negative prefix means none. A prefix is followed by a comma, the Hayes dial pause:
            // 9 and "5551234" give "9,5551234".
            if (data.PrefixPhoneNumberSpecified && data.PrefixPhoneNumber >= 0)
                dial.Append(data.PrefixPhoneNumber).Append(',');
            dial.Append(phoneNumber);
            dialString = dial.ToString();
        }

        /// <summary>
        /// Reads the settings back from the strings CreateATCommands makes; what the strings do not
        /// hold stays not specified, and what is left of the init string is the extra
        /// configuration.
        /// </summary>
        public void TranslateModemSettings(IModemDrv modem, string initString, string dialString, string phoneNumber, out CModemSettingsData data)
        {
            data = new CModemSettingsData();
            string init = initString ?? "";
            string prefix = Cmd(modem, "Prefix");
            // The prefix is removed only at the start of the string, and only once.
            if (prefix.Length > 0 && init.StartsWith(prefix))
                init = init.Substring(prefix.Length);

            // All four levels are tried and each match is removed, so the last one found sets the
            // volume.
            for (int level = 0; level < s_speakerKeys.Length; level++)
                if (Take(ref init, Cmd(modem, s_speakerKeys[level])))
                {
                    data.SpeakerVolume = (SpeakerVolumeLevels)level;
                    data.SpeakerVolumeSpecified = true;
                }
            if (Take(ref init, Cmd(modem, "Blind_Off")))
                data.WaitSignalBeforeDial = data.WaitSignalBeforeDialSpecified = true;
            else if (Take(ref init, Cmd(modem, "Blind_On")))
                data.WaitSignalBeforeDialSpecified = true;
            data.TimeCancelCallNotConnectedSpecified = TakeNumber(ref init, Cmd(modem, "CallSetupFailTimer"), out data.TimeCancelCallNotConnected);
            data.TimeCancelCallIdleSpecified = TakeNumber(ref init, Cmd(modem, "InactivityTimeout"), out data.TimeCancelCallIdle);
            // Checked in this order, and only the first match is taken. Any further error-control
            // command stays in the leftover text. A match marks the two sub-options as specified
            // too.
            foreach (string key in new string[] { "ErrorControl_Cellular", "ErrorControl_Forced", "ErrorControl_On", "ErrorControl_Off" })
                if (Take(ref init, Cmd(modem, key)))
                {
                    data.UseErrorControlSpecified = data.UseErrorControlRequestToConnectionSpecified = data.UseErrorControlCellularProtocolSpecified = true;
                    data.UseErrorControl = key != "ErrorControl_Off";
                    data.UseErrorControlCellularProtocol = key == "ErrorControl_Cellular";
                    data.UseErrorControlRequestToConnection = key == "ErrorControl_Forced";
                    break;
                }
            // Take matches case-insensitive substrings anywhere in what is left. A short command
            // such as "%C0" or "B1" inside the extra configuration is read as that setting.
            if (Take(ref init, Cmd(modem, "Compression_On")))
                data.UseErrorControlCompactData = data.UseErrorControlCompactDataSpecified = true;
            else if (Take(ref init, Cmd(modem, "Compression_Off")))
                data.UseErrorControlCompactDataSpecified = true;
            if (Take(ref init, Cmd(modem, "Modulation_Bell")))
            {
                data.ModulationType = ModulationTypes.NonStandard;
                data.ModulationTypeSpecified = true;
            }
            else if (Take(ref init, Cmd(modem, "Modulation_CCITT")))
            {
                data.ModulationType = ModulationTypes.Standard;
                data.ModulationTypeSpecified = true;
            }
            // Whatever no known command took is kept as the extra configuration.
            if (init.Length > 0)
            {
                data.ExtraConfiguration = init;
                data.ExtraConfigurationSpecified = true;
            }

            string dial = dialString ?? "";
            string dialPrefix = Cmd(modem, "Prefix") + Cmd(modem, "DialPrefix");
            if (dial.StartsWith(dialPrefix))
                dial = dial.Substring(dialPrefix.Length);
            // Only a command directly after the dial prefix counts, so a "P" or "T" later in the
            // number is not taken.
            if (Take(ref dial, Cmd(modem, "Pulse"), true))
            {
                data.TonePulse = TonePulseDial.PulseDial;
                data.TonePulseSpecified = true;
            }
            else if (Take(ref dial, Cmd(modem, "Tone"), true))
            {
                data.TonePulse = TonePulseDial.ToneDial;
                data.TonePulseSpecified = true;
            }
            // Digits before the first comma are read as the prefix: "9,5551234" gives 9. A leading
            // comma or a non-numeric part leaves the prefix not specified.
            int comma = dial.IndexOf(',');
            data.PrefixPhoneNumberSpecified = comma > 0 && int.TryParse(dial.Substring(0, comma), out data.PrefixPhoneNumber);
        }

        /// <summary>
        /// Removes the first occurrence of command (or only a leading one) from text.
        /// </summary>
        private static bool Take(ref string text, string command, bool leading = false)
        {
            // An empty command never matches; IndexOf would find "" at 0.
            int index = command.Length == 0 ? -1 : text.IndexOf(command, StringComparison.OrdinalIgnoreCase);
            if (index < 0 || (leading && index != 0))
                return false;
            text = text.Remove(index, command.Length);
            return true;
        }

        /// <summary>
        /// Finds a register command ("S7=&lt;#&gt;") with its number and removes it from text.
        /// </summary>
        private static bool TakeNumber(ref string text, string command, out ushort value)
        {
            value = 0;
            // "S7=<#>" gives the head "S7=", and the digits that follow it are the value.
            string head = command.Replace("<#>", "");
            int index = head.Length == 0 ? -1 : text.IndexOf(head, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return false;
            int end = index + head.Length;
            while (end < text.Length && char.IsDigit(text[end]))
                end++;
            // With no digits, or a value above 65535, the parse fails and the text is left
            // unchanged.
            if (!ushort.TryParse(text.Substring(index + head.Length, end - index - head.Length), out value))
                return false;
            text = text.Remove(index, end - index);
            return true;
        }
    }

    /// <summary>
    /// Driver of a standard Hayes-compatible modem: the AT commands of the usual modem INF keys.
    /// </summary>
    public class CGenericModemDrv : IModemDrv
    {
        /// <summary>
        /// The keys are the ones CModemSettings looks up. Its Cmd falls back to this table for any
        /// key a driver lacks.
        /// </summary>
        internal static readonly Dictionary<string, string> Settings = new Dictionary<string, string>()
        {
            {"Prefix", "AT"}, {"DialPrefix", "D"}, {"Tone", "T"}, {"Pulse", "P"},
            {"SpeakerMode_Off", "M0"}, {"SpeakerVolume_Low", "L1"}, {"SpeakerVolume_Med", "L2"}, {"SpeakerVolume_High", "L3"},
            {"Blind_Off", "X4"}, {"Blind_On", "X3"}, {"CallSetupFailTimer", "S7=<#>"}, {"InactivityTimeout", "S30=<#>"},
            {"ErrorControl_On", "&Q5"}, {"ErrorControl_Off", "&Q6"}, {"ErrorControl_Forced", "\\N2"}, {"ErrorControl_Cellular", "\\N3-K1"},
            {"Compression_On", "%C1"}, {"Compression_Off", "%C0"}, {"Modulation_CCITT", "B0"}, {"Modulation_Bell", "B1"}
        };

        public bool SplitInitCommand { get { return false; } }
        public int MaxCommandLineLength { get { return 60; } }
        public string FriendlyDriver { get { return "Serial.vxd"; } }
        public string DevLoader { get { return "*vcomm"; } }
        public byte PortSubClass { get { return 2; } }
        public string ConfigDialog { get { return "modemui.dll"; } }
        public string EnumPropPages { get { return "modemui.dll,EnumPropPages"; } }
        public string Reset { get { return "ATZ"; } }
        /// <summary>
        /// Each call returns a new empty array.
        /// </summary>
        public byte[] Properties { get { return new byte[0]; } }
        public byte[] DCB { get { return new byte[0]; } }
        public byte DeviceType { get { return 1; } }
        public string InfPath { get { return "mdmgen.inf"; } }
        public string InfSection { get { return "Gen"; } }
        public string ProviderName { get { return "Generic"; } }
        public string DriverDate { get { return ""; } }
        public string DriverDesc { get { return CModemSettings.GetModemDesc(_RemoteTypes.RIModemTypeGeneric); } }
        public string AttachedTo { get { return ""; } }
        public string Manufacturer { get { return "Generic"; } }
        /// <summary>
        /// Model is the same text as DriverDesc.
        /// </summary>
        public string Model { get { return DriverDesc; } }
        public byte[] ID { get { return new byte[0]; } }
        public string LoggingPath { get { return ""; } }
        public byte[] Default { get { return new byte[0]; } }
        public string[] ModemDriverAnswer { get { return new string[] { "ATA" }; } }
        public string[] ModemDriverHangup { get { return new string[] { "ATH" }; } }
        public string[] ModemDriverInit { get { return new string[] { "AT&F", "ATE0V1" }; } }
        public string[] ModemDriverMonitor { get { return new string[] { "ATS0=0" }; } }
        public IDictionary<string, string> ModemDriverSettings { get { return Settings; } }
    }
}
