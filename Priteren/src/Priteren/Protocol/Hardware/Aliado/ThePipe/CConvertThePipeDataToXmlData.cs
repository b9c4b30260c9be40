/*
 * Converts a loaded The Pipe download into the XML document model, and can also run the whole
 * conversion from one stream to another. The stream-to-stream ConvertToXml loads a CThePipeData
 * from the source stream and passes it to the object-level ConvertToXml. That method fills
 * Download and Enterprise from the data footer using the base class helpers, and fills Reader
 * through GetReaderAttributes. GetReaderAttributes joins device information taken from the
 * footer's GuardusId with one full-report entry per record. Each step catches any exception and
 * rethrows it wrapped with a Portuguese message, so one failure can arrive nested several levels
 * deep.
 */
using System;
using Priteren.Common;
using Priteren.Data.Xml;

namespace Priteren.Protocol.Hardware.Aliado.ThePipe
{
    public class CConvertThePipeDataToXmlData : CConvertGuardusDataToXmlData
    {
        #region Report attributes - Atributos do report

        //-----------------------
        public FullReportRec[] GetReaderFullReportAttributes(CThePipeData guardusData)
        {
            try
            {
                FullReportRec[] attributes = null;

                // The record count comes from the header's ParamCommcenter, not from the list's
                // Count. LoadFrom reads exactly that many records, so the two agree after a
                // successful load. A header count larger than the list makes the indexer throw,
                // and the catch below wraps that exception.
                int recordCount = guardusData.DataHeader.ParamCommcenter;
                // A count of zero or less returns null, not an empty array, and
                // GetReaderAttributes stores that null in FullReport.
                if (recordCount > 0)
                {
                    attributes = new FullReportRec[recordCount];

                    // One formatter instance serves every entry. It is passed to string.Format as
                    // the format provider, so it decides what the "{0:2}" specifiers produce.
                    CConvetToHexString hexStr = new CConvetToHexString();
                    for (int i = 0; i < recordCount; i++)
                    {
                        attributes[i] = new FullReportRec();
                        // Every entry gets the same fixed Type byte, and SubType carries that
                        // record's control byte.
                        attributes[i].Type = string.Format(hexStr, "{0:2}", (byte)74);
                        attributes[i].SubType = string.Format(hexStr, "{0:2}", guardusData[i].Control);
                        attributes[i].DateTime = string.Format(hexStr, "{0:2}", guardusData[i].DateTime);
                        // The identifier is copied only when IsValid accepts it. Otherwise the
                        // entry's Identifier keeps whatever default FullReportRec gives it.
                        if (guardusData[i].Identifier.IsValid())
                        {
                            attributes[i].Identifier = guardusData[i].Identifier.ToString();
                        }
                    }
                }

                return attributes;
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so the root cause
                // survives the rewrap.
                throw (new CConvertThePipeDataToXmlDataException("Erro criando ReaderFullReportAttributes", e));
            }
        }
        #endregion
        #region Reader attributes - Atributos do leitor
        //-----------------------
        public virtual InformationAttributesRec GetReaderInformationAtributes(CThePipeData guardusData)
        {
            // It is declared outside the try so the value can be returned after the try ends.
            InformationAttributesRec informationAttributes = null;
            try
            {
                CConvetToHexString hexStr = new CConvetToHexString();
                // Reader atributes information
                informationAttributes = new InformationAttributesRec();
                // Description and SerialNumber both come from the same serial number. Description
                // uses the plain ToString, while SerialNumber passes the "X12" format to ToString.
                informationAttributes.Description = guardusData.DataFooter.GuardusId.SerialNumber.ToString();
                informationAttributes.FirmwareVersion = guardusData.DataFooter.GuardusId.ApplicationFirmwareVersion.ToString();
                informationAttributes.SerialNumber = guardusData.DataFooter.GuardusId.SerialNumber.ToString("X12");
                // The model enum is cast to ushort before the hex formatter applies its four-digit
                // specifier.
                informationAttributes.Model = string.Format(hexStr, "{0:4}", (ushort)guardusData.DataFooter.GuardusId.Model);

            }
            catch (Exception e)
            {
                // Failures here are wrapped in CConvertGuardusDataToXmlDataException, and
                // GetReaderAttributes then wraps that exception again in its own type.
                throw (new CConvertGuardusDataToXmlDataException("Erro criando InformationAttributesRec", e));
            }
            return informationAttributes;
        }
        //-----------------------
        public Reader GetReaderAttributes(CThePipeData guardusData)
        {
            try
            {
                Reader reader = new Reader();
                // The reader always carries exactly one information entry.
                reader.Information = new InformationAttributesRec[1];

                // Information is built before the full report, and an exception from either step
                // aborts both.
                reader.Information[0] = GetReaderInformationAtributes(guardusData);
                reader.FullReport = GetReaderFullReportAttributes(guardusData);
                
                return reader;
            }
            catch (Exception e)
            {
                throw (new CConvertThePipeDataToXmlDataException("Erro Criando ReaderAttributes", e));
            }
        }
        #endregion
        #region Public methods
        //-----------------------
        /* 
         * Converte um data block do GuardusGx para um documento XML.
         */    
        public void ConvertToXml(CThePipeData guardusData, ref CGuardusXmlData guardusXmlData)
        {
            try
            {
                // A null target is replaced with a new instance, and the ref parameter hands it
                // back to the caller.
                if (guardusXmlData == null)
                {
                    guardusXmlData = new CGuardusXmlData();
                }

                // The target is created before this check, so the caller's reference already holds
                // an empty document when a null source throws. The catch below then wraps that
                // exception inside the general conversion error.
                if (guardusData == null)
                {
                    throw (new CConvertThePipeDataToXmlDataException("Origem de dados inválida."));
                }
                // Download and Enterprise are built from the footer alone, and Download is a
                // one-element array.
                guardusXmlData.Download    = new DownloadAttributesRec[1];
                guardusXmlData.Download[0] = GetDownloadAttributes(guardusData.DataFooter);
                guardusXmlData.Enterprise  = GetEnterpriseAttributes(guardusData.DataFooter);
                guardusXmlData.Reader      = GetReaderAttributes(guardusData);
            }
            catch (Exception e)
            {
                throw (new CConvertThePipeDataToXmlDataException("Erro convertendo CGuardusMobileData para CGuardusXmlData.", e));
            }
        }
        //-----------------------
        /*
         * Converte os dados origem, o arquivo de dados .gmobile, em dados de 
         * destino, o arquivo XML (.gxg).
         */
        public override void ConvertToXml(System.IO.Stream srcStream, System.IO.Stream dstStream)
        {
            try
            {
                CThePipeData guardusMobileData = new CThePipeData();
                CGuardusXmlData guardusGxData = new CGuardusXmlData();

                // LoadFrom reports failure by returning false rather than throwing, so the failure
                // is turned into an exception here.
                if (!guardusMobileData.LoadFrom(srcStream))
                {
                    throw (new CConvertThePipeDataToXmlDataException(string.Format("Erro lendo origem de dados.")));
                }

                ConvertToXml(guardusMobileData, ref guardusGxData);
                // SaveTo also signals failure with false, which is turned into an exception the
                // same way.
                if (!guardusGxData.SaveTo(dstStream))
                {
                    throw (new CConvertThePipeDataToXmlDataException(string.Format("Erro gravando dados no destino.")));
                }
            }
            catch (Exception e)
            {
                // GetType().Name reports the runtime type, so a derived converter names itself in
                // the message.
                throw (new CConvertThePipeDataToXmlDataException(string.Format("Erro convertendo {0} para CGuardusXmlData.", GetType().Name), e));
            }
        }
        #endregion
        #region CConvertGuardusDataToXmlData Members

        public override void ConvertToGuardusData(System.IO.Stream srcStream, System.IO.Stream dstStream)
        {
            throw (new CConvertThePipeDataToXmlDataException("Não implementado"));
        }

        public override void ConvertToGuardusData(CGuardusXmlData guardusXmlData, Priteren.Data.IGuardusData guardusData)
        {
            throw (new CConvertThePipeDataToXmlDataException("Não implementado"));
        }

        #endregion
    }
}
