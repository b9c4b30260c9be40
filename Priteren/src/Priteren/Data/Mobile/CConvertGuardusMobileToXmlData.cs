/*
 * Converts between the mobile reader's data model (CGuardusMobileData) and the XML model
 * (CGuardusXmlData), in both directions. The stream overload of ConvertToXml loads the mobile data
 * and builds the Download, Enterprise and Reader sections. Reader is assembled from the device
 * information, the event table, the full record report and the programming, and numbers are turned
 * into strings through OldCConvetToHexString. ConvertToGuardusData runs the other way: it reads
 * only the Reader section back into a config and an event table, parses numeric strings as
 * hexadecimal and fills defaults for missing values, then saves the mobile data.
 * CGuardusMobileTable is the list type for mobile tables and writes itself to a data buffer as a
 * 16-bit count followed by each item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Priteren.Common;
using OldCConvetToHexString=Priteren.Common.CConvetToHexString;
using Priteren.Data.Xml;
using Priteren.Common.Constants;
using Structs = Priteren.Common.Structs;

namespace Priteren.Data.Mobile
{
    /// <summary>
    /// Mobile variant of the converter base class. It keeps no state of its own, so each method
    /// creates its own formatter and result objects.
    /// </summary>
    public class CConvertGuardusMobileToXmlData : CConvertGuardusDataToXmlData
    {
        #region Propriedades

        /// <summary>
        /// Not supported for this variant: any read throws NotSupportedException, so callers must
        /// not rely on this identifier.
        /// </summary>
        public override Common.Structs._GuardusId GuardusId
        {
            get { throw new NotSupportedException(); }
        }
        #endregion //Propriedades

        #region Métodos Privados

        /// <summary>
        /// Copies each event item into an XML record. Description is copied as is, the event code
        /// goes through the formatter with the "4" format, and the parameter is copied to Unit only
        /// when ThereIsParam is set. Returns null for a null or empty table, and also when any step
        /// throws, so callers never get a partial array.
        /// </summary>
        public EventTableRec[] GetEventTable(CGuardusMobileTable<CGuardusMobileEventItem> eventTable)
        {
            EventTableRec[] result = null;
            try
            {
                if ((eventTable != null) && (eventTable.Count > 0))
                {
                    // Used as the format provider of each string.Format call below, so it decides
                    // how the text after the colon is applied.
                    OldCConvetToHexString convetToHexString = new OldCConvetToHexString();

                    result = new EventTableRec[eventTable.Count];

                    for (int cnt = 0; cnt < eventTable.Count; cnt++)
                    {
                        result[cnt] = new EventTableRec();
                        result[cnt].Description = eventTable[cnt].Description;
                        result[cnt].Code = string.Format(convetToHexString, "{0:4}", eventTable[cnt].EventCode);
                        if (eventTable[cnt].ThereIsParam)
                        {
                            result[cnt].Unit = eventTable[cnt].Param;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return (result);
        }

        /// <summary>
        /// Builds one FullReportRec per row of DataTable, in row order. Each row's Code is the key
        /// used to look up the identifier, event code, parameter, image and reader record in
        /// guardusData. A row whose conversion throws is passed over by the inner catch, so its
        /// entry keeps whatever was set before the failure. Returns null when the table is empty.
        /// </summary>
        public FullReportRec[] GetReaderFullReportAttributes(CGuardusMobileData guardusData)
        {
            try
            {
                FullReportRec[] result = null;
                // A null guardusData or DataTable fails here, and the outer catch rethrows it as
                // CConvertGuardusMobileToXmlDataException.
                int length = guardusData.DataTable.Count;
                if (length > 0)
                {
                    result = new FullReportRec[length];

                    OldCConvetToHexString convetToHexString = new OldCConvetToHexString();

                    for (int cnt = 0; cnt < length; cnt++)
                    {
                        try
                        {
                            result[cnt] = new FullReportRec();
                            // Type is an enum cast to byte before formatting, and it uses the "2"
                            // format, while codes and values use "4".
                            result[cnt].Type = string.Format(convetToHexString, "{0:2}", (byte)guardusData.DataTable[cnt].Type);
                            result[cnt].SubType = string.Format(convetToHexString, "{0:2}",
                                                                guardusData.DataTable[cnt].SubType);
                            result[cnt].DateTime = string.Format(convetToHexString, "{0:2}", guardusData.DataTable[cnt].UnixDateTime);
                            Structs._IdentifierCode identifier = guardusData.GetIdentifier(guardusData.DataTable[cnt].Code);
                            // Identifier is set only when IsValid succeeds; otherwise it stays
                            // unset in the record.
                            if (identifier.IsValid())
                            {
                                result[cnt].Identifier = identifier.ToString();
                            }
                            // Only keypad records carry an event code, a parameter and an image;
                            // other record types skip this block.
                            if (guardusData.DataTable[cnt].Type == _RecordTypes.Keypad)
                            {
                                int eventCode = guardusData.GetEventCode(guardusData.DataTable[cnt].Code);
                                result[cnt].EventCode = string.Format(convetToHexString, "{0:4}", eventCode);
                                string param = guardusData.GetEventParam(guardusData.DataTable[cnt].Code);
                                if (param != null)
                                {
                                    result[cnt].Value = string.Format(convetToHexString, "{0:4}", param);
                                }
                                else
                                {
                                    result[cnt].Value = null;
                                }

                                CGuardusMobileImageItem imageItem = guardusData.GetImageItem(guardusData.DataTable[cnt].Code);
                                if (imageItem != null)
                                {
                                    result[cnt].Image = imageItem.RawImage;
                                }
                            }
                            // Any record type may have a reader record. When one is found, its
                            // model and serial are added, with the serial as 12 uppercase hex
                            // digits through the standard X12 format, e.g. 0x1A2B becomes
                            // "000000001A2B".
                            CReaderRecord readerRedord = guardusData.GetReaderRecord(guardusData.DataTable[cnt].Code);
                            if (readerRedord != null)
                            {
                                result[cnt].ReaderModel = string.Format(convetToHexString, "{0:4}", readerRedord.Model);
                                result[cnt].ReaderSerialNumber = readerRedord.ReaderCode.ToString("X12");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return (result);
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro criando ReaderFullReportAttributes", ex);
            }
        }

        /// <summary>
        /// Fills one device information record from DataFooter.GuardusId and BatteryInfo. It is
        /// virtual so a subclass can replace it. Description and SerialNumber both come from the
        /// same SerialNumber: the first through the default ToString(), the second as 12 hex
        /// digits. Battery is set only when BatteryInfo.Value is above zero.
        /// </summary>
        public virtual InformationAttributesRec GetReaderInformationAtributes(CGuardusMobileData guardusData)
        {
            InformationAttributesRec result = null;
            try
            {
                OldCConvetToHexString convetToHexString = new OldCConvetToHexString();

                result = new InformationAttributesRec();
                result.Description = guardusData.DataFooter.GuardusId.SerialNumber.ToString();
                if (guardusData.DataFooter.BatteryInfo.Value > 0)
                {
                    result.Battery = string.Format(convetToHexString, "{0:4}", (int)guardusData.DataFooter.BatteryInfo.Value);
                }
                result.FirmwareVersion = guardusData.DataFooter.GuardusId.ApplicationFirmwareVersion.ToString();
                result.SerialNumber = guardusData.DataFooter.GuardusId.SerialNumber.ToString("X12");
                // Model is cast to ushort before formatting.
                result.Model = string.Format(convetToHexString, "{0:4}", (ushort)guardusData.DataFooter.GuardusId.Model);
            }
            catch (Exception ex)
            {
                // Wrapped in CConvertGuardusDataToXmlDataException, unlike the other methods here,
                // which throw CConvertGuardusMobileToXmlDataException.
                throw new CConvertGuardusDataToXmlDataException("Erro criando InformationAttributesRec", ex);
            }
            return (result);
        }

        /// <summary>
        /// Describes the single remote interface: one NetworkRec of type CellPhone with the enum's
        /// description, plus host and port from config. GetConfigAttributes reads Network[0] back
        /// and parses Port as hex.
        /// </summary>
        public Interface GetInterfaceProgram(CGuardusMobileConfig config)
        {
            Interface result;
            try
            {
                OldCConvetToHexString convetToHexString = new OldCConvetToHexString();
                result = new Interface();
                result.Network = new NetworkRec[1];
                result.Network[0] = new NetworkRec();
                result.Network[0].InterfaceCode = string.Format(convetToHexString, "{0:2}",
                                                                (byte)_RemoteTypes.CellPhone);
                result.Network[0].Description = CUtil.GetEnumValueDescription(_RemoteTypes.CellPhone);
                result.Network[0].Host = config.ServerAddress;
                result.Network[0].Port = string.Format(convetToHexString, "{0:4}", config.ServerPort);
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro na configuração de interface remota", ex);
            }
            return (result);
        }

        /// <summary>
        /// Writes the config into one ParametersProgramAttributesRec and attaches the interface
        /// from GetInterfaceProgram. Each numeric field here has a matching hex parse in
        /// GetConfigAttributes, so a new field needs both. Language is not written, so reading this
        /// output back gives the default language.
        /// </summary>
        public Program GetGuardusProgramming(CGuardusMobileConfig config)
        {
            Program result = new Program();
            try
            {
                OldCConvetToHexString convetToHexString = new OldCConvetToHexString();

                result.ParametersProgram = new ParametersProgramAttributesRec[1];
                result.ParametersProgram[0] = new ParametersProgramAttributesRec();
                result.ParametersProgram[0].ReceiveTimeout = string.Format(convetToHexString, "{0:4}",
                                                                            config.ReadTimeout);
                result.ParametersProgram[0].RecordsToSend = string.Format(convetToHexString, "{0:4}",
                                                                          config.MinRecordCountToSend);
                result.ParametersProgram[0].SendTimeout = string.Format(convetToHexString, "{0:4}", config.WriteTimeout);
                result.ParametersProgram[0].TimeToCheck = string.Format(convetToHexString, "{0:4}", config.TimeToCheck);
                result.ParametersProgram[0].Volume = string.Format(convetToHexString, "{0:2}", config.Volume);
                // DateTimeProgrammed is converted to Unix time first. On the way back,
                // GetConfigAttributes ignores this field and uses DateTime.Now.
                result.ParametersProgram[0].DateTimeProgram = string.Format(convetToHexString, "{0:2}", CDateTime.DateTimeToUnixTime(config.DateTimeProgrammed));
                // Booleans are written with bool.ToString ("True" or "False"), which bool.TryParse
                // accepts on the way back.
                result.ParametersProgram[0].NTPServerEnabled = config.NTPServerEnabled.ToString();
                result.ParametersProgram[0].NTPServerAddress = config.NTPServerAddress;
                result.ParametersProgram[0].NTPServerPort = string.Format(convetToHexString, "{0:4}", config.NTPServerPort);
                result.ParametersProgram[0].TimeZoneOffset = string.Format(convetToHexString, "{0:4}", config.TimeZoneOffset);
                result.ParametersProgram[0].UserName = config.UserName;
                // Password is held as a number and formatted like the other numeric fields;
                // GetConfigAttributes parses it back as hex.
                result.ParametersProgram[0].Password = string.Format(convetToHexString, "{0:4}", config.Password);
                result.ParametersProgram[0].PlayRemoteSignaling = config.PlayRemoteSignaling.ToString();

                result.Interface = GetInterfaceProgram(config);
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro na programação", ex);
            }
            return (result);
        }

        /// <summary>
        /// Assembles the Reader section from one information record, the event table, the full
        /// report and the programming. A null or empty event table gives a null EventTable rather
        /// than an exception. Any other failure is wrapped.
        /// </summary>
        public Reader GetReaderAttributes(CGuardusMobileData guardusData)
        {
            try
            {
                Reader result = new Reader();
                result.Information = new InformationAttributesRec[1];
                result.Information[0] = GetReaderInformationAtributes(guardusData);
                result.EventTable = null;
                result.EventTable = GetEventTable(guardusData.EventTable);
                result.FullReport = GetReaderFullReportAttributes(guardusData);
                result.Program = null;
                result.Program = GetGuardusProgramming(guardusData.Config);

                return (result);
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro Criando ReaderAttributes", ex);
            }
        }

        /// <summary>
        /// Fills the ref target with the Download, Enterprise and Reader sections and creates the
        /// target when it is null, so the caller gets the new instance through ref. Because the
        /// null check on guardusXmlData comes first, a null source still leaves the caller holding
        /// a new, empty object when the exception is thrown. Download and Enterprise are built from
        /// DataFooter only.
        /// </summary>
        public void ConvertToXml(CGuardusMobileData guardusData, ref CGuardusXmlData guardusXmlData)
        {
            try
            {
                if (guardusXmlData == null)
                {
                    guardusXmlData = new CGuardusXmlData();
                }
                if (guardusData == null)
                {
                    throw new CConvertGuardusMobileToXmlDataException("Origem de dados inválida.");
                }
                guardusXmlData.Download = new DownloadAttributesRec[1];
                guardusXmlData.Download[0] = GetDownloadAttributes(guardusData.DataFooter);
                guardusXmlData.Enterprise = GetEnterpriseAttributes(guardusData.DataFooter);
                guardusXmlData.Reader = GetReaderAttributes(guardusData);
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro convertendo CGuardusMobileData para CGuardusXmlData.", ex);
            }
        }
        #endregion //Métodos Privados

        #region Métodos Públicos

        /// <summary>
        /// Mobile-to-XML entry point: load, convert, save. A false result from LoadFrom or SaveTo
        /// and any other exception all end in one exception naming this object's runtime type, with
        /// the cause kept as the inner exception.
        /// </summary>
        public override void ConvertToXml(Stream srcStream, Stream dstStream)
        {
            try
            {
                CGuardusMobileData guardusData = new CGuardusMobileData();
                CGuardusXmlData guardusXmlData = new CGuardusXmlData();
                if (!guardusData.LoadFrom(srcStream))
                {
                    throw new CConvertGuardusMobileToXmlDataException(string.Format("Erro lendo origem de dados."));
                }
                ConvertToXml(guardusData, ref guardusXmlData);

                if (!guardusXmlData.SaveTo(dstStream))
                {
                    throw new CConvertGuardusMobileToXmlDataException(string.Format("Erro gravando dados no destino."));
                }
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException(string.Format("Erro convertendo {0} para CGuardusXmlData.", this.GetType().Name), ex);
            }
        }









        /// <summary>
        /// Reverse of the array overload: rebuilds the mobile event table from XML records. Code
        /// must be hex text, e.g. "001A" parses to 26; a code that isn't hex throws and is wrapped.
        /// A null array gives an empty table, not null.
        /// </summary>
        public CGuardusMobileTable<CGuardusMobileEventItem> GetEventTable(EventTableRec[] eventTable)
        {
            CGuardusMobileTable<CGuardusMobileEventItem> result = new CGuardusMobileTable<CGuardusMobileEventItem>();
            try
            {
                if (eventTable != null)
                {
                    for (int cnt = 0; cnt < eventTable.Length; cnt++)
                    {
                        CGuardusMobileEventItem item = new CGuardusMobileEventItem();
                        item.Description = eventTable[cnt].Description;
                        item.EventCode = Int32.Parse(eventTable[cnt].Code, System.Globalization.NumberStyles.HexNumber);
                        if (eventTable[cnt].Unit != null)
                        {
                            item.Param = eventTable[cnt].Unit;
                        }
                        result.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro na tabela de eventos", ex);
            }
            return (result);
        }

        /// <summary>
        /// Rebuilds the device config from the Reader section. InstallCode comes from
        /// Information[0].SerialNumber. Each program field is parsed as hex or bool and is replaced
        /// by a fixed default when it is missing or can't be parsed. Information[0] and
        /// ParametersProgram[0] must exist, or the access throws and is wrapped as an invalid
        /// configuration. Interface is optional and is read only when present.
        /// </summary>
        public CGuardusMobileConfig GetConfigAttributes(Reader param)
        {
            CGuardusMobileConfig result = new CGuardusMobileConfig();
            Program program = param.Program;
            try
            {
                Int32 value;
                bool valueBool;

                {
                    Structs._IdentifierCode installCode = new Structs._IdentifierCode();
                    // SerialNumber is read as hex byte pairs, e.g. "0A0B0C" gives 0A, 0B, 0C. The
                    // integer division drops an odd last character.
                    Byte[] key = new byte[param.Information[0].SerialNumber.Length / 2];
                    installCode.Type = _ProcessCode.ProcessEntry;
                    for (int j = 0; j < key.Length; j++)
                    {
                        key[j] = Byte.Parse(param.Information[0].SerialNumber.Substring(j * 2, 2), System.Globalization.NumberStyles.HexNumber);
                    }
                    // Reversed so the last hex pair becomes the first byte, e.g. 0A, 0B, 0C
                    // becomes 0C, 0B, 0A. The CRC is computed only after Type and Identifier are
                    // set.
                    Array.Reverse(key);
                    installCode.Identifier = key;
                    installCode.CRC = installCode.ProcessCRC();
                    result.InstallCode = installCode;
                }
                result.DateTimeProgrammed = DateTime.Now;
                // Only Network[0] is checked. When Interface is absent, host and port keep
                // whatever a new CGuardusMobileConfig holds. A port that is present but isn't hex
                // throws, unlike the TryParse fields below.
                if ((program.Interface != null) && (program.Interface.Network != null) &&
                    (program.Interface.Network[0] != null))
                {
                    result.ServerAddress = program.Interface.Network[0].Host;
                    result.ServerPort = Int32.Parse(program.Interface.Network[0].Port, System.Globalization.NumberStyles.HexNumber);
                }
                // Each TryParse below uses hex: "3A98" gives 15000, while decimal text such as
                // "15000" would parse as 0x15000 = 86016.
                if (!Int32.TryParse(program.ParametersProgram[0].ReceiveTimeout, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 15000;
                }
                result.ReadTimeout = value;
                if (!Int32.TryParse(program.ParametersProgram[0].SendTimeout, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 15000;
                }
                result.WriteTimeout = value;
                if (!Int32.TryParse(program.ParametersProgram[0].RecordsToSend, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 1;
                }
                result.MinRecordCountToSend = value;
                if (!Int32.TryParse(program.ParametersProgram[0].TimeToCheck, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 5;
                }
                result.TimeToCheck = value;
                if (!Int32.TryParse(program.ParametersProgram[0].Volume, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 50;
                }
                // Volume is truncated to a byte, e.g. "1F4" (500) becomes 244.
                result.Volume = (byte)value;
                if (!bool.TryParse(program.ParametersProgram[0].NTPServerEnabled, out valueBool))
                {
                    valueBool = false;
                }
                result.NTPServerEnabled = valueBool;
                if (program.ParametersProgram[0].NTPServerAddress != null)
                {
                    result.NTPServerAddress = program.ParametersProgram[0].NTPServerAddress;
                }
                else
                {
                    result.NTPServerAddress = "time-a.nist.gov";
                }
                if (!Int32.TryParse(program.ParametersProgram[0].NTPServerPort, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 123;
                }
                result.NTPServerPort = value;
                if (!Int32.TryParse(program.ParametersProgram[0].TimeZoneOffset, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = 0;
                }
                result.TimeZoneOffset = value;
                if (program.ParametersProgram[0].UserName != null)
                {
                    result.UserName = program.ParametersProgram[0].UserName;
                }
                else
                {
                    result.UserName = "gol";
                }
                // Without a parsable password, the value is a CRC32 over the uppercase user name
                // bytes in Encoding.Default, seeded with 0xFFFFFFFF and taking UserName.Length
                // bytes. The user name, or its default, therefore decides it.
                if (!Int32.TryParse(program.ParametersProgram[0].Password, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    value = (int)CRC.CCRC32.Calc(0xFFFFFFFF, Encoding.Default.GetBytes(result.UserName.ToUpper()), result.UserName.Length);
                }
                result.Password = value;
                if (bool.TryParse(program.ParametersProgram[0].PlayRemoteSignaling, out valueBool))
                {
                    result.PlayRemoteSignaling = valueBool;
                }
                else
                {
                    result.PlayRemoteSignaling = false;
                }
                if (program.ParametersProgram[0].Language != null)
                {
                    result.Language = program.ParametersProgram[0].Language;
                }
                else
                {
                    result.Language = "en-EN";
                }

                // The CRC is computed last, after every field has been set.
                result.CRC = result.CalcCRC();
            }
            catch (Exception ex)
            {
                result = null;
                throw new CConvertGuardusMobileToXmlDataException("Configuração inválida", ex);
            }
            return (result);

        }


        /// <summary>
        /// Only the Reader section is read; Download and Enterprise are ignored. Config is set
        /// before EventTable. A null Reader fails in GetConfigAttributes before its try block, so
        /// the NullReferenceException comes out unwrapped.
        /// </summary>
        public void ConvertToGuardusData(CGuardusXmlData guardusXmlData, CGuardusMobileData guardusData)
        {
            guardusData.Config = GetConfigAttributes(guardusXmlData.Reader);
            guardusData.EventTable = GetEventTable(guardusXmlData.Reader.EventTable);
        }

        /// <summary>
        /// XML-to-mobile entry point: load the XML, convert into a new CGuardusMobileData, then
        /// save it. Only a false SaveTo is turned into a converter exception here; load and
        /// conversion errors pass through as thrown.
        /// </summary>
        public override void ConvertToGuardusData(Stream srcStream, Stream dstStream)
        {
            CGuardusXmlData guardusXmlData = CGuardusXmlData.LoadFrom(srcStream);
            CGuardusMobileData guardusData = new CGuardusMobileData();
            ConvertToGuardusData(guardusXmlData, guardusData);
            if (!guardusData.SaveTo(dstStream))
            {
                throw new CConvertGuardusMobileToXmlDataException("Erro gravando dados do Guardus");
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when guardusData is not a CGuardusMobileData.
        /// </summary>
        public override void ConvertToGuardusData(CGuardusXmlData guardusXmlData, IGuardusData guardusData)
        {
            ConvertToGuardusData(guardusXmlData, (CGuardusMobileData)guardusData);
        }
        #endregion
    }

    /// <summary>
    /// A list of buffer items that is itself a buffer item, so a table can be written inside a data
    /// buffer. T needs a parameterless constructor so GetFromBuffer can create each item before
    /// filling it.
    /// </summary>
    public class CGuardusMobileTable<T> : List<T>, IDataBufferItem, IComparable
      where T : IDataBufferItem, new()
    {
        #region Métodos Públicos
        /// <summary>
        /// Returns null for an empty table or when any step throws; otherwise returns an array
        /// holding the items in list order.
        /// </summary>
        public static explicit operator IDataBufferItem[](CGuardusMobileTable<T> value)
        {
            IDataBufferItem[] result = null;
            try
            {
                if (value.Count > 0)
                {
                    result = new CGuardusMobileEventItem[value.Count];
                    for (int cnt = 0; cnt < value.Count; cnt++)
                    {
                        result[cnt] = (IDataBufferItem)value[cnt];
                    }
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns one line per item, each ended by CRLF. An empty table gives an empty string, and
        /// an exception gives its message as the text.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            try
            {
                foreach (IDataBufferItem t in this)
                {
                    result += t.ToString() + "\r\n";
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return (result);
        }

        /// <summary>
        /// Orders by hash code only, so two tables compare equal whenever their hash codes match. A
        /// null obj throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            return (this.GetHashCode().CompareTo(obj.GetHashCode()));
        }

        /// <summary>
        /// Writes the count as a UInt16, then each item in order; GetFromBuffer reads the same
        /// layout back. A count above 65535 wraps when cast.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((UInt16)Count);
            for (int cnt = 0; cnt < this.Count; cnt++)
            {
                ((IDataBufferItem)this[cnt]).AddToBuffer(dataBuffer);
            }
        }

        /// <summary>
        /// Appends to the existing list without clearing it, so reading into a non-empty table
        /// keeps the old items first.
        /// </summary>
        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            ushort itemsCount = dataBuffer.GetNextWord();
            for (int cnt = 0; cnt < itemsCount; cnt++)
            {
                IDataBufferItem newItem = new T();
                newItem.GetFromBuffer(dataBuffer);
                Add((T)newItem);
            }
        }

        #endregion

    }

}
