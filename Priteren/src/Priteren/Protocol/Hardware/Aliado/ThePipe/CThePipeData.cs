/*
 * Reads The Pipe data files into memory. CThePipeRecord holds one downloaded record: a control
 * byte, a date/time and an 8-byte identifier, read from and written to an IDataBuffer in that
 * fixed order. CThePipeData is a list of these records plus the header and footer. LoadFrom reads
 * everything through a single CG1Buffer positioned on the stream, in this order: a GuardusId whose
 * model must be ThePipe, the header, exactly as many records as the header's ParamCommcenter
 * count, and then the footer. Load failures return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using Priteren.Common;
using Priteren.Data;

namespace Priteren.Protocol.Hardware.Aliado.ThePipe
{
    using Constants = Priteren.Common.Constants;
    using Structs = Priteren.Common.Structs;
    /// <summary>
    /// One record keeps the same field order both when it is read from a buffer and when it is
    /// written to one.
    /// </summary>
    public class CThePipeRecord : IDataBufferItem, IComparable
    {
        #region Public methods
        private byte m_control;
        public byte Control
        {
            get { return m_control; }
            set { m_control = value; }
        }
        private DateTime m_dateTime;
        public DateTime DateTime
        {
            get { return m_dateTime; }
            set { m_dateTime = value; }
        }
        private Structs._IdentifierCode m_identifier;
        public Structs._IdentifierCode Identifier
        {
            get { return m_identifier; }
            set { m_identifier = value; }
        }
        /// <summary>
        /// Records are ordered by comparing hash codes. A null obj raises NullReferenceException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            return (GetHashCode().CompareTo(obj.GetHashCode()));
        }
        #endregion
        #region IGDataBufferItem implementation
        //-----------------------
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            // The write order must match GetFromBuffer exactly: control byte, date/time, then the
            // 8-byte identifier block. Changing one side without the other breaks the round trip.
            dataBuffer.AddData(m_control);
            dataBuffer.AddData(m_dateTime);
            dataBuffer.AddBlock(m_identifier, 8);
        }
        //-----------------------
        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            m_control    = dataBuffer.GetNextByte();
            m_dateTime   = dataBuffer.GetNextDateTime();
            // Exactly 8 bytes are taken for the identifier, which matches the block size used in
            // AddToBuffer.
            m_identifier = (Structs._IdentifierCode)dataBuffer.GetNextBlock(8);
        }
        #endregion
    }

    /// <summary>
    /// Because the type derives from List, callers can reach records by index, as the converter's
    /// guardusData[i] does.
    /// </summary>
    public class CThePipeData : List<CThePipeRecord>, IGuardusData
    {
        #region Private members
        protected Structs._DATAHEADER m_dataHeader;
        public Structs._DATAHEADER DataHeader
        {
            get { return m_dataHeader; }
            set { m_dataHeader = value; }
        }
        /// <summary>
        /// The footer object exists from construction, so LoadFrom can fill it in place.
        /// </summary>
        protected CDataFooter m_dataFooter = new CDataFooter();
        public CDataFooter DataFooter
        {
            get { return m_dataFooter; }
            set { m_dataFooter = value; }
        }
        /// <summary>
        /// Each call creates a new record, so list entries never share an instance.
        /// </summary>
        private CThePipeRecord LoadRecord(CG1Buffer g1Buffer)
        {
            CThePipeRecord record = new CThePipeRecord();
            record.GetFromBuffer(g1Buffer);
            return record;
        }
        private bool LoadData(Structs._DATAHEADER header, CG1Buffer g1Buffer)
        {
            bool ok;

            try
            {
                // The list is cleared first so a reload replaces earlier records. If reading fails
                // partway, the records already read stay in the list and the method returns false.
                Clear();
                // The loop count comes from the header, so the header must already have been read
                // from the same buffer.
                for (int i=0;i<header.ParamCommcenter;i++)
                {
                    Add(LoadRecord(g1Buffer));
                }
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        #endregion
        #region Public methods
        //-----------------------
        /*
         * Carrega um arquivo de dados no objeto, indentificando se o arquivo é
         * do The Pipe
         */
        public bool LoadFrom(String fileName)
        {
            bool ok;
            // The handle is declared outside the try so it can be closed after the catch.
            System.IO.FileStream fileStream = null;
            try
            {
                // Open the file
                fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                ok = this.LoadFrom(fileStream);
                fileStream.Close();
            }
            catch (Exception)
            {
                ok = false;
            }
            // This closes the file when an exception skipped the close inside the try. Closing a
            // FileStream that is already closed has no effect.
            if (fileStream != null)
            {
                fileStream.Close();
            }
            return ok;
        }
        //-----------------------
        /*
         * Carrega o arquivo de dados do The Pipe para o objeto.
         */
        public bool LoadFrom(System.IO.Stream dataStream)
        {
            bool ok;
            try
            {
                // One buffer wraps the stream, so the id, header, records and footer are read one
                // after another from the stream's current position.
                CG1Buffer g1Buffer = new CG1Buffer();
                g1Buffer.Stream = dataStream;
                Structs._GuardusId guardusId = new Priteren.Common.Structs._GuardusId();
                guardusId.GetFromBuffer(g1Buffer);
                // Files from any other device model are rejected before the header is read.
                if (guardusId.Model != Constants._GuardusType.ThePipe)
                {
                    throw (new Exception("Erro identificando arquivo de dados do The Pipe"));
                }

                // The header is read into the field before the records because it supplies their
                // count.
                m_dataHeader.GetFromBuffer(g1Buffer);
                if (!LoadData(m_dataHeader, g1Buffer))
                {
                    throw (new Exception("Erro lendo registros do arquivo"));
                }

                // The footer follows the last record in the stream.
                m_dataFooter.GetFromBuffer(g1Buffer);
                ok = true;
            }
            catch (Exception)
            {
                // Any exception, including the two thrown above, becomes false. The object may
                // then hold a partly loaded header, list or footer.
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool SaveTo(String pathFilename)
        {
            throw (new Exception("Não impletmentado"));
        }
        //-----------------------
        public bool SaveTo(System.IO.Stream dataStream)
        {       
            throw (new Exception("Não impletmentado"));
        }
        #endregion
    }
}
