/*
 * Turns an M8000 reading into the Guardus XML model. The stream overload deserializes an M8000Data
 * from a CG1Buffer, and ConvertToXml(data, ref xmlData) then builds a fresh CGuardusXmlData from
 * it. A footer with a fixed enterprise code and the current time as Unix time feeds the inherited
 * download and enterprise builders. GetReaderAttributes fills the reader section with one
 * information entry and one full-report entry per stored record. Failures inside the builders are
 * rethrown as CConvertM8000DataToXmlDataException with the original as inner exception. The
 * reverse direction and GuardusId throw NotSupportedException.
 */
using System;
using System.IO;
using Priteren.Common;
using Priteren.Data;
using Priteren.Data.Xml;
using M8000.Data.bin;

namespace M8000.data
{
    #region CConvertM8000ToXmlData

    public class CConvertM8000ToXmlData : Priteren.Data.Xml.CConvertGuardusDataToXmlData
    {
        #region Propriedades - Dados de Sele

        public override Priteren.Common.Structs._GuardusId GuardusId
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region Get Attributes
        /// <summary>
        /// Splits each stored record string into an identifier and a trailing 8-character
        /// date-time. For example, the record "ABCD12345678" gives identifier "ABCD" and date-time
        /// "12345678". With no records it returns null rather than an empty array, so
        /// Reader.FullReport is then null.
        /// </summary>
        public FullReportRec[] GetReaderFullReportAttributes(M8000Data data)
        {
            FullReportRec[] attr = null;
            try
            {
                string strDateTime;
                Priteren.Common.Structs._IdentifierCode idc;
                Priteren.Common.CConvetToHexString hexStringConvert = new CConvetToHexString();
                if (data.RecordCount > 0)
                {
                    attr = new FullReportRec[data.RecordCount];
                    int indexResetEvents = 0;
                    foreach(string item in data.RecordsList)
                    {
                        // A record shorter than 8 characters makes Substring throw, and the catch
                        // below wraps it. The prefix is converted to _IdentifierCode and back with
                        // ToString before being stored.
                        idc = item.Substring(0,item.Length - 8);
                        strDateTime = item.Substring(item.Length - 8);

                        attr[indexResetEvents] = new Priteren.Data.Xml.FullReportRec();
                        attr[indexResetEvents].Type = string.Format(hexStringConvert, "{0:2}", (byte)0x4A);
                        attr[indexResetEvents].SubType = string.Format(hexStringConvert, "{0:2}", (byte)0x00);
                        attr[indexResetEvents].Identifier = idc.ToString();
                        attr[indexResetEvents].DateTime = strDateTime;

                        ++indexResetEvents;

                    }
                }
                return attr;
            }
            catch (Exception ex)
            {
                throw new CConvertM8000DataToXmlDataException("Erro criando ReaderFullReportAttributes", ex);
            }
        }
        public virtual InformationAttributesRec GetReaderInformationAtributes(M8000Data data)
        {
            InformationAttributesRec attr = null;
            try
            {
                Priteren.Common.CConvetToHexString hexStringConvert = new CConvetToHexString();
                
                attr = new InformationAttributesRec();
                // X12 writes the serial as uppercase hex padded to 12 digits; for example, 255
                // becomes 0000000000FF.
                attr.SerialNumber = data.Id.SerialNumber.ToString("X12");
                attr.Model = string.Format(hexStringConvert, "{0:4}", (ushort)data.Id.Model);
            }
            catch (Exception ex)
            {
                throw new CConvertM8000DataToXmlDataException("Erro criando InformationAttributesRec", ex);
            }
            return attr;
        }
        public Priteren.Data.Xml.Reader GetReaderAttributes(M8000Data data)
        {
            try
            {
                Priteren.Data.Xml.Reader readerAttributes = new Priteren.Data.Xml.Reader();
                readerAttributes.Information = new InformationAttributesRec[1];

                readerAttributes.Information[0] = GetReaderInformationAtributes(data);
                readerAttributes.FullReport = GetReaderFullReportAttributes(data);

                return readerAttributes;
            }
            catch (Exception ex)
            {
                throw new CConvertM8000DataToXmlDataException("Erro Criando ReaderAttributes", ex);
            }
        }
        #endregion
        #region ConvertToXml
        public void ConvertToXml(M8000Data data,ref CGuardusXmlData xmlData)
        {
            try
            {
                // This exception is thrown inside the try, so the catch below wraps it again under
                // the outer message.
                if (data == null) throw new CConvertM8000DataToXmlDataException("Origem de dados inválida.");
                // The ref argument is replaced with a new object and whatever the caller passed is
                // discarded. If a later step throws, the caller's variable already points to this
                // partly filled instance.
                xmlData = new CGuardusXmlData();
                xmlData.Download = new DownloadAttributesRec[1];

                CConvetToHexString hexStringConvert = new CConvetToHexString();
                //Criação dos Dados de Term
                Priteren.Data.CDataFooter footer = new CDataFooter();
                footer.Enterprise = new DownloadInfoEnterprise() { Code = string.Format(hexStringConvert, "{0:2}", 0x01) };
                // The download timestamp is the moment of conversion, not the reading's own
                // DateTime, so converting the same data twice gives different output.
                footer.Download = new DownloadInfoDownload() { Interface = new DownloadInfoDownloadInterface() { DateTime = string.Format(hexStringConvert, "{0:4}", Priteren.Common.CDateTime.DateTimeToUnixTime(System.DateTime.Now)), Code = string.Format(hexStringConvert, "{0:2}", 0x10u) } };
                // GetDownloadAttributes and GetEnterpriseAttributes are inherited and read only
                // the footer built above.
                xmlData.Download[0] = this.GetDownloadAttributes(footer);
                xmlData.Enterprise = this.GetEnterpriseAttributes(footer);
                xmlData.Reader = this.GetReaderAttributes(data);
            }
            catch (Exception ex)
            {
                throw new CConvertM8000DataToXmlDataException("Erro convertendo CGuardusMobileData para CGuardusXmlData.", ex);
            }

        }
        public override void ConvertToGuardusData(System.IO.Stream srcStream, System.IO.Stream dstStream)
        {
            throw new NotSupportedException();
        }
        public override void ConvertToGuardusData(CGuardusXmlData guardusXmlData, Priteren.Data.IGuardusData guardusData)
        {
            throw new NotSupportedException();
        }

        public override void ConvertToXml(System.IO.Stream srcStream, System.IO.Stream dstStream)
        {
            // This overload has no try, so buffer-read errors propagate unwrapped, including the
            // model and version checks in GetFromBuffer.
            Priteren.Common.CG1Buffer dataHolder = new Priteren.Common.CG1Buffer(srcStream);
            global::M8000.Data.bin.M8000Data  data = new global::M8000.Data.bin.M8000Data();
            data.GetFromBuffer(dataHolder);
            if (data == null) throw new CConvertM8000DataToXmlDataException("Active Guard Packet inválido.");
            CGuardusXmlData guardusXmlData = new CGuardusXmlData();
            this.ConvertToXml(data, ref guardusXmlData);
            guardusXmlData.SaveTo(dstStream);
            return;
        }
        #endregion
    }

    #endregion
}
