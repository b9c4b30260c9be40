using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Data.GuardusG.PROGuard1Data;

namespace Priteren.Data.Xml
{
    /// <summary>
    /// Base of the converters between a reader's data and the XML "Data" document. It builds the
    /// parts every converter shares: the download and enterprise records from the footer, and the
    /// modem and network interface records of a programming.
    /// </summary>
    public abstract class CConvertGuardusDataToXmlData
    {
        /// <summary>
        /// Reader id of the converted data; converters that do not know it override the getter.
        /// </summary>
        public virtual _GuardusId GuardusId
        {
            // Returns the field, which starts as a new _GuardusId.
            get { return m_guardusId; }
        }
        protected _GuardusId m_guardusId = new _GuardusId();

        public abstract void ConvertToXml(Stream srcStream, Stream dstStream);
        public abstract void ConvertToGuardusData(Stream srcStream, Stream dstStream);
        public abstract void ConvertToGuardusData(CGuardusXmlData guardusXmlData, IGuardusData guardusData);

        private static CConvetToHexString s_conv = new CConvetToHexString();

        /// <summary>
        /// digits becomes the format string handed to CConvetToHexString, e.g. Hex(4, v) uses
        /// "{0:4}".
        /// </summary>
        private static string Hex(int digits, object value)
        {
            return string.Format(s_conv, "{0:" + digits + "}", value);
        }

        /// <summary>
        /// Null, empty or non-hex text gives defaultValue. NumberStyles.HexNumber takes no "0x"
        /// prefix, and more than 8 digits overflows uint, so both fall back to the default.
        /// </summary>
        private static uint ParseHex(string text, uint defaultValue)
        {
            uint value;
            return (text != null && uint.TryParse(text, NumberStyles.HexNumber, null, out value)) ? value : defaultValue;
        }

        /// <summary>
        /// Download record from the footer's interface, with the version of this software:
        /// SoftwareVersion as hex (major, minor), ModuleVersion as decimal.
        /// </summary>
        public DownloadAttributesRec GetDownloadAttributes(CDataFooter dataFooter)
        {
            DownloadAttributesRec rec = new DownloadAttributesRec();
            // When the footer has no download interface, DateTime and both interface fields stay
            // null.
            if (dataFooter != null && dataFooter.Download != null && dataFooter.Download.Interface != null)
            {
                rec.DateTime = dataFooter.Download.Interface.DateTime;
                rec.InterfaceCode = dataFooter.Download.Interface.Code;
                rec.InterfaceDescription = dataFooter.Download.Interface.Descrition;
            }
            // GetEntryAssembly can return null, for example under some hosts, so this assembly is
            // used instead.
            AssemblyName module = (Assembly.GetEntryAssembly() ?? typeof(CConvertGuardusDataToXmlData).Assembly).GetName();
            // Major in the high byte and the low 8 bits of Minor in the low byte: version 2.5
            // gives 0x0205, written as hex in SoftwareVersion and as "517" in ModuleVersion. A
            // Major above 255 is cut by the ushort cast.
            ushort version = (ushort)((module.Version.Major << 8) | (module.Version.Minor & 0xFF));
            rec.SoftwareVersion = Hex(4, version);
            rec.ModuleName = module.Name;
            rec.ModuleVersion = version.ToString();
            return rec;
        }

        public EnterpriseAttributesRec[] GetEnterpriseAttributes(CDataFooter dataFooter)
        {
            EnterpriseAttributesRec rec = new EnterpriseAttributesRec();
            if (dataFooter != null && dataFooter.Enterprise != null)
                rec.Code = dataFooter.Enterprise.Code;
            // Always one record; Code stays null when the footer has no enterprise.
            return new EnterpriseAttributesRec[] { rec };
        }

        public void SetNetworkProgramming(NetworkRec network, ref CRiISPProg riISPProg)
        {
            // Empty first, so anything not set below keeps its default.
            riISPProg.Empty();
            riISPProg.ISPProgId = STRUCTS_ID.ISPProg;
            riISPProg.Version = CRiISPProg.CurrentVersion;
            // A missing or non-hex InterfaceCode falls back to RemoteiISP.
            riISPProg.InterfaceCode = (_RemoteTypes)ParseHex(network.InterfaceCode, (uint)_RemoteTypes.RemoteiISP);
            riISPProg.Description = network.Description;
            riISPProg.Host = network.Host;
            // Port is hex text: "1F90" gives 8080. The ushort cast keeps only the low 16 bits, so
            // "10000" gives 0.
            riISPProg.Port = (ushort)ParseHex(network.Port, 0);
        }

        public NetworkRec GetReaderProgramInterfaceNetworkAttributes(CRiISPProg riISPProg)
        {
            NetworkRec rec = new NetworkRec();
            rec.InterfaceCode = Hex(2, (int)riISPProg.InterfaceCode);
            rec.Description = riISPProg.Description;
            rec.Host = riISPProg.Host;
            rec.Port = Hex(4, riISPProg.Port);
            return rec;
        }

        public void SetModemProgramming(ModemRec modem, ref CModemProg modemProg)
        {
            modemProg.Empty();
            modemProg.ModemProgId = STRUCTS_ID.ModemProg;
            modemProg.Version = CModemProg.CurrentVersion;
            modemProg.ModemId = modem.ModemId;
            modemProg.PhoneNumber = modem.PhoneNumber;
            modemProg.AreaCode = modem.AreaCode;
            // Flags are hex text; any nonzero value is true, and missing or bad text is false.
            modemProg.UseAreaCode = ParseHex(modem.UseAreaCode, 0) != 0;
            // After Empty, the current values serve as defaults for missing or bad text.
            modemProg.CountryId = ParseHex(modem.CountryId, modemProg.CountryId);
            modemProg.CountryCode = ParseHex(modem.CountryCode, modemProg.CountryCode);
            // A missing prefix is stored as -1, and the reverse mapping then writes no attribute,
            // so its absence round-trips. Text that is present but not hex gives 0, not -1.
            modemProg.PrefixPhoneNumber = modem.PrefixPhoneNumber == null ? -1 : (int)ParseHex(modem.PrefixPhoneNumber, 0);
            modemProg.Speed = (Common.ModemDrv.BaudRate)ParseHex(modem.Speed, (uint)modemProg.Speed);
            modemProg.RetryCount = (byte)ParseHex(modem.RetryCount, modemProg.RetryCount);
            modemProg.RetryInterval = (ushort)ParseHex(modem.RetryInterval, modemProg.RetryInterval);
            modemProg.CommandTimeout = (ushort)ParseHex(modem.CommandTimeout, modemProg.CommandTimeout);
            modemProg.TonePulse = (Common.ModemDrv.TonePulseDial)ParseHex(modem.TonePulse, (uint)Common.ModemDrv.TonePulseDial.ToneDial);
            modemProg.SpeakerVolume = (Common.ModemDrv.SpeakerVolumeLevels)ParseHex(modem.SpeakerVolume, (uint)Common.ModemDrv.SpeakerVolumeLevels.Medium);
            modemProg.WaitSignalBeforeDial = ParseHex(modem.WaitSignalBeforeDial, 0) != 0;
            modemProg.TimeCancelCallNotConnected = (ushort)ParseHex(modem.TimeCancelCallNotConnected, 0);
            modemProg.TimeCancelCallIdle = (ushort)ParseHex(modem.TimeCancelCallIdle, 0);
            modemProg.UseErrorControl = ParseHex(modem.UseErrorControl, 0) != 0;
            modemProg.UseErrorControlRequestToConnection = ParseHex(modem.UseErrorControlRequestToConnection, 0) != 0;
            modemProg.UseErrorControlCompactData = ParseHex(modem.UseErrorControlCompactData, 0) != 0;
            modemProg.UseErrorControlCellularProtocol = ParseHex(modem.UseErrorControlCellularProtocol, 0) != 0;
            modemProg.ModulationType = (Common.ModemDrv.ModulationTypes)ParseHex(modem.ModulationType, (uint)Common.ModemDrv.ModulationTypes.Standard);
            modemProg.ExtraConfiguration = modem.ExtraConfiguration;
            modemProg.UpdateStrings();
        }

        public ModemRec GetReaderProgramInterfaceModemAttributes(CModemProg modemProg)
        {
            ModemRec rec = new ModemRec();
            rec.InterfaceCode = Hex(2, (int)modemProg.InterfaceCode);
            // The description comes from the interface enum, not from stored text.
            rec.Description = CUtil.GetEnumValueDescription(modemProg.InterfaceCode);
            rec.ModemId = modemProg.ModemId;
            rec.PhoneNumber = modemProg.PhoneNumber;
            rec.AreaCode = modemProg.AreaCode;
            rec.UseAreaCode = Hex(2, modemProg.UseAreaCode);
            rec.CountryId = Hex(8, modemProg.CountryId);
            rec.CountryCode = Hex(8, modemProg.CountryCode);
            // With -1, PrefixPhoneNumber stays null and XmlSerializer writes no attribute.
            if (modemProg.PrefixPhoneNumber != -1)
                rec.PrefixPhoneNumber = Hex(2, modemProg.PrefixPhoneNumber);
            rec.Speed = Hex(8, (int)modemProg.Speed);
            rec.RetryCount = Hex(2, modemProg.RetryCount);
            rec.RetryInterval = Hex(4, modemProg.RetryInterval);
            rec.CommandTimeout = Hex(4, modemProg.CommandTimeout);
            rec.TonePulse = Hex(2, (byte)modemProg.TonePulse);
            rec.SpeakerVolume = Hex(2, (int)modemProg.SpeakerVolume);
            rec.WaitSignalBeforeDial = Hex(2, modemProg.WaitSignalBeforeDial);
            rec.TimeCancelCallNotConnected = Hex(4, modemProg.TimeCancelCallNotConnected);
            rec.TimeCancelCallIdle = Hex(4, modemProg.TimeCancelCallIdle);
            rec.UseErrorControl = Hex(2, modemProg.UseErrorControl);
            rec.UseErrorControlRequestToConnection = Hex(2, modemProg.UseErrorControlRequestToConnection);
            rec.UseErrorControlCompactData = Hex(2, modemProg.UseErrorControlCompactData);
            rec.UseErrorControlCellularProtocol = Hex(2, modemProg.UseErrorControlCellularProtocol);
            rec.ModulationType = Hex(2, (int)modemProg.ModulationType);
            rec.ExtraConfiguration = modemProg.ExtraConfiguration;
            return rec;
        }
    }
}
