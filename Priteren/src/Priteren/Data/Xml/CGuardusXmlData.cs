/*
 * Reads and writes the programming definition as XML through one shared XmlSerializer, whose root
 * element is named after the base Data type. The constructor pre-fills one file record and one
 * empty download record. The file record gets the format version and the current time from
 * GetFileAttributes. The load methods deserialize with DTDs prohibited and no resolver, and the
 * save methods omit the default namespace declarations. All four load and save methods take the
 * same lock, and the path overloads read and write ISO-8859-1 text.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using Priteren.Common;

namespace Priteren.Data.Xml
{
    /// <summary>
    /// Classe que retorna o arquivo XML de definição de programação.
    /// </summary>
    public class CGuardusXmlData : Data
    {
        #region Serializaton
        /// <summary>
        /// Written into the Version attribute of each new file record.
        /// </summary>
        public static readonly string _FILE_VERSION = "1.8";

        static object s_serializing = new object();
        /// <summary>
        /// The root element is "Data" rather than the derived class name, so this class reads and
        /// writes documents whose root matches the base Data type.
        /// </summary>
        static XmlRootAttribute s_xmlRoot = new XmlRootAttribute(typeof(Data).Name);
        static XmlSerializer s_serializerGS = new XmlSerializer(typeof(CGuardusXmlData), s_xmlRoot);

        public CGuardusXmlData()
            : base()
        {
            // GetFileAttributes is virtual and is called from this constructor, so an override
            // runs before a further-derived class's constructor body has run.
            File = new FileAttributesRec[1] { this.GetFileAttributes() };
            Download = new DownloadAttributesRec[1] { new DownloadAttributesRec() };
        }

        public virtual FileAttributesRec GetFileAttributes()
        {
            FileAttributesRec fileAttributesRec = null;

            CConvetToHexString convetNum = new CConvetToHexString();

            try
            {
                fileAttributesRec = new FileAttributesRec();
                fileAttributesRec.Version = _FILE_VERSION;
                // Formatting goes through CConvetToHexString as the IFormatProvider with format
                // "4", and the resulting text is stored as it is.
                fileAttributesRec.DateTime = string.Format(convetNum, "{0:4}", DateTime.Now);
            }
            catch (Exception ex)
            {
                // Any failure while building the record is wrapped, so the constructor then throws
                // CGuardusXmlDataException.
                throw new CGuardusXmlDataException("Erro criando atributos do arquivo (FileAttributesRec).", ex);
            }

            return fileAttributesRec;
        }

        static XmlReaderSettings CreateSafeReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // A document containing a DTD makes the reader throw instead of processing it, and
            // with no resolver no external resources are fetched.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }

        /// <summary>
        /// Carrega o arquivo de programação.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Retorna o arquivo carregado.</returns>
        public static CGuardusXmlData LoadFrom(Stream stream)
        {
            CGuardusXmlData data = null;
            lock (s_serializing)
            {
                // Unlike the path overload, errors here reach the caller unwrapped, and the stream
                // is not closed here.
                data = (CGuardusXmlData)s_serializerGS.Deserialize(XmlReader.Create(stream, CreateSafeReaderSettings()));
            }
            return data;
        }

        /// <summary>
        /// Carrega o arquivo de programação.
        /// </summary>
        /// <param name="pathFileName">Arquivo</param>
        /// <returns>Retorna o arquivo carregado.</returns>
        public static CGuardusXmlData LoadFrom(string pathFileName)
        {
            try
            {
                CGuardusXmlData data = null;
                // The file is decoded as ISO-8859-1 through this TextReader before the XML reader
                // sees it.
                using (TextReader readerGS = new StreamReader(pathFileName, Encoding.GetEncoding("ISO-8859-1")))
                {
                    lock (s_serializing)
                    {
                        data = (CGuardusXmlData)s_serializerGS.Deserialize(XmlReader.Create(readerGS, CreateSafeReaderSettings()));
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                throw new CGuardusXmlDataException("Erro lendo xml de programação do Guardus", ex);
            }
        }

        /// <summary>
        /// Salva o arquivo de programação.
        /// </summary>
        /// <param name="stream">Stream de saída para o arquivo</param>
        /// <returns>Se ocorreu sucesso</returns>
        public Boolean SaveTo(Stream stream)
        {
            Boolean bSaveToGS = true;
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer emitting
                // xsi and xsd declarations on the root.
                ns.Add(string.Empty, string.Empty);
                lock (s_serializing)
                {
                    s_serializerGS.Serialize(stream, this, ns);
                }
            }
            catch (Exception)
            {
                // Failures are reported only through the false return, and the exception itself is
                // discarded.
                bSaveToGS = false;
            }

            return bSaveToGS;

        }

        /// <summary>
        /// Salva o arquivo de programação.
        /// </summary>
        /// <param name="pathFileName">Arquivo de saída</param>
        /// <returns>Se ocorreu sucesso</returns>
        public Boolean SaveTo(string pathFileName)
        {
            Boolean bSaveToGS = true;
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
                // Passing false overwrites any existing file instead of appending to it.
                TextWriter writerGS = new StreamWriter(pathFileName, false, Encoding.GetEncoding("ISO-8859-1"));
                lock (s_serializing)
                {
                    s_serializerGS.Serialize(writerGS, this, ns);
                }
                // Closing flushes the buffered text out to the file.
                writerGS.Close();
            }
            catch (Exception)
            {
                bSaveToGS = false;
            }

            return bSaveToGS;

        }
        #endregion

    }
}
