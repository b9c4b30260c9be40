/*
 * Builds a collector download file in INI text form. Header values are kept in the inherited
 * m_iniData through the properties, while download and event records build up in an in-memory list
 * through the Add methods. SaveToFile writes the sections in a fixed order, with the records last
 * under P8. Empty clears both the list and the inherited data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Priteren.Common;
using Priteren.Common.IniFile;


namespace Priteren.Data.Collector
{
    public class CCollectorDownloadFile : CBasicIniFile
    {
        #region Variaveis globais
        private const String _COLLECTOR_NAME = "Collector";
        /// <summary>
        /// Written as the fileversion value in section P0 on every save, whatever m_iniData holds.
        /// </summary>
        private const String _COLLECTOR_FILE_VERSION = "200";

        /// <summary>
        /// Records are kept in insertion order; SaveToFile writes a reversed copy.
        /// </summary>
        private List<CollectorRecord> m_recordItens;

        private String _CATEGORY_P0 = "P0";
        private String _KEY_BATTERY = "battery";

        private String _KEY_FILE_VERSION = "fileversion";

        private String _CATEGORY_P1 = "P1";
        private String _KEY_ID = "Id";

        private String _CATEGORY_P8 = "P8";
        private String _CATEGORY_P9 = "P9";
        private String _KEY_DOWNLOAD_DATE_TIME = "Download";

        private String _CATEGORY_P10 = "P10";
        private String _KEY_SERIAL_NUMBER = "Dir";

        private String _CATEGORY_P13 = "P13";
        private String _KEY_FIRMWARE_VERSION = "firmware";
        #endregion

        #region Propriedades
        public UInt16 Battery
        {
            // Read as an integer from section P0 and cast to UInt16.
            get { return (UInt16)(m_iniData.GetValueI(_CATEGORY_P0, _KEY_BATTERY)); }
            set { m_iniData.SetValue(_CATEGORY_P0, _KEY_BATTERY, value.ToString()); }
        }
        public DateTime DownloadDateTime
        {
            // Kept as a Unix timestamp in decimal text; the setter's "d" format writes plain
            // decimal digits, e.g. 1600000000.
            get { return CDateTime.UnixTimeToDateTime((uint)(m_iniData.GetValueI(_CATEGORY_P9, _KEY_DOWNLOAD_DATE_TIME))); }
            set { m_iniData.SetValue(_CATEGORY_P9, _KEY_DOWNLOAD_DATE_TIME, CDateTime.DateTimeToUnixTime(value).ToString("d")); }
        }
        public String SerialNumber
        {
            get { return m_iniData.GetValue(_CATEGORY_P10, _KEY_SERIAL_NUMBER); }
            set { m_iniData.SetValue(_CATEGORY_P10, _KEY_SERIAL_NUMBER, value); }
        }
        public String FirmwareVersion
        {
            get {return m_iniData.GetValue(_CATEGORY_P13,_KEY_FIRMWARE_VERSION);} 
            set {m_iniData.SetValue(_CATEGORY_P13, _KEY_FIRMWARE_VERSION , value); }
        } 
        #endregion

        #region Metodos
        public CCollectorDownloadFile()
            : base()
        {
            m_recordItens = new List<CollectorRecord>();
        }

        /// <param name="downloadDateTime">Data e Hora da descarga</param>
        /// <param name="guardusDescription">Descrição do Guardus</param>
        public void AddGuardusDownloadRec(DateTime downloadDateTime, String guardusDescription)
        {
            m_recordItens.Add(new CollectorRecord(CollectorRecordType.GuardusDownload, downloadDateTime, guardusDescription));
        }

        /// <param name="downloadDateTime">Data e Hora da descarga</param>
        /// <param name="count">Número de versões com problemas</param>
        public void AddGuardusDownloadBad(DateTime downloadDateTime, uint count)
        {
            String str = "{0}\t{1}";
            // The value is the event code's number and the count joined by a tab. With count 3 the
            // saved line therefore ends in the record type, then the code, then 3, each separated
            // by a tab.
            String eventDescription = String.Format(str, ((Byte)CollectorEventCode.GuardusDownloadBad).ToString(), count.ToString());

            m_recordItens.Add(new CollectorRecord(CollectorRecordType.Event, downloadDateTime, eventDescription));
        }

        /// <param name="downloadDateTime">Data e Hora da descarga</param>
        /// <param name="count">Número de Falhas ao descarregar</param>
        public void AddGuardusDownloadError(DateTime downloadDateTime, uint count)
        {
            String str = "{0}\t{1}";
            String eventDescription = String.Format(str, ((Byte)CollectorEventCode.GuardusDownloadError).ToString(), count.ToString());

            m_recordItens.Add(new CollectorRecord(CollectorRecordType.Event, downloadDateTime, eventDescription));
        }

        /// <param name="eventDateTime">Data e Hora do evento</param>
        /// <param name="collectorEvent">Código do evento</param>
        public void AddEventRec(DateTime eventDateTime, CollectorEventCode collectorEvent)
        {
            // Unlike the other Add methods, the value here is the event code itself as a byte,
            // which is saved as its decimal number.
            m_recordItens.Add(new CollectorRecord(CollectorRecordType.Event, eventDateTime, (byte)collectorEvent));
        }

        private void WriteToFile(FileStream outputFile, String format, params Object[] args)
        {
            String saveBuffer = String.Format(format, args);

            // Writes every encoded byte of the text.
            byte[] bSaveBuffer = Encoding.Default.GetBytes(saveBuffer);
            outputFile.Write(bSaveBuffer, 0, bSaveBuffer.Length);
        }

        public override bool SaveToFile(String pathFileName)
        {
            try
            {
                // FileMode.Create replaces any existing file at this path.
                FileStream outputFile = new FileStream(pathFileName, FileMode.Create);

                // Every line after the first is written with a leading CRLF, so the file ends
                // without a trailing newline.
                WriteToFile(outputFile, "[{0}]", _CATEGORY_P0);
                WriteToFile(outputFile, "\r\n{0}={1}", _KEY_BATTERY,Battery.ToString());
                WriteToFile(outputFile, "\r\n{0}={1}", _KEY_FILE_VERSION,_COLLECTOR_FILE_VERSION);
                WriteToFile(outputFile, "\r\n[{0}]", _CATEGORY_P1);
                WriteToFile(outputFile, "\r\n{0}={1}", _KEY_ID,_COLLECTOR_NAME);
                WriteToFile(outputFile, "\r\n[{0}]", _CATEGORY_P9);
                // DownloadDateTime is turned back into a Unix timestamp for writing.
                WriteToFile(outputFile, "\r\n{0}={1}", _KEY_DOWNLOAD_DATE_TIME,CDateTime.DateTimeToUnixTime(DownloadDateTime));
                WriteToFile(outputFile,"\r\n[{0}]",_CATEGORY_P13);
                WriteToFile(outputFile,"\r\n{0}={1}",_KEY_FIRMWARE_VERSION,this.FirmwareVersion);
                WriteToFile(outputFile, "\r\n[{0}]", _CATEGORY_P10);
                WriteToFile(outputFile, "\r\n{0}={1}", _KEY_SERIAL_NUMBER,this.SerialNumber);
                WriteToFile(outputFile, "\r\n[{0}]", _CATEGORY_P8);

                //Inverte uma cópia da lista de modo que se possa gravar de forma cronologica
                List<CollectorRecord> records = new List<CollectorRecord>(m_recordItens);
                // Reversing the copy writes the most recently added record first, while
                // m_recordItens keeps its order.
                records.Reverse();

                foreach (CollectorRecord record in records)
                {
                    // Each record line is the timestamp, "=", the record type as a number, a tab,
                    // then the value's text.
                    WriteToFile(outputFile, "\r\n{0}={1}\t{2}", CDateTime.DateTimeToUnixTime(record.DateTime), (byte)(CollectorRecordType)(record.RecordType), record.Value);
                }

                outputFile.Close();
     

                return true;
            }
            catch (Exception)
            {
                // Any I/O or formatting failure is reported as false rather than thrown.
                return false;
            }
        }

        public override void Empty()
        {
            // Records live outside m_iniData, so they need clearing here in addition to
            // base.Empty.
            m_recordItens.Clear();

            base.Empty();
        }  
        #endregion
    }
}
