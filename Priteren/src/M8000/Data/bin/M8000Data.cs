/*
 * Holds one M8000 download in memory and moves it to and from a Priteren IDataBuffer: battery and
 * model strings, a timestamp, the device id and a list of raw record strings. AddToBuffer and
 * GetFromBuffer must keep the same field order: id, version, battery, model, date-time, a 32-bit
 * record count, then each record. The stream and file LoadFrom/SaveTo wrappers wrap the stream in
 * a CG1Buffer and return false on failure instead of throwing. An implicit conversion builds an
 * instance from a Handler and yields null if reading the handler fails.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace M8000.Data.bin
{

    #region M8000Data

    public class M8000Data : Priteren.Common.IDataBufferItem, IComparable
    {
        #region members
        private string m_battery;
        private DateTime m_dateTime;
        private Priteren.Common.Structs._GuardusId m_id;
        private string m_model;

        public string Battery
        {
            get { return m_battery; }
        }
        public DateTime DateTime
        {
            get { return m_dateTime; }
        }
        public Priteren.Common.Structs._GuardusId Id
        {
            get { return m_id; }
        }
        public string Modelo
        {
            get { return m_model; }
        }
        public int RecordCount
        {
            get { return m_recordsList.Count; }
        }
        /// <summary>
        /// RecordsList hands out this live list, so changes made by callers alter RecordCount and
        /// what AddToBuffer writes.
        /// </summary>
        private List<string> m_recordsList = new List<string>();
        public List<string> RecordsList
        {
            get { return m_recordsList; }
        }
        public Priteren.Common.Structs._Version Version
        { get { return s_version; } }
        #endregion

        #region Implement Interface

        public void AddToBuffer(Priteren.Common.IDataBuffer dataBuffer)
        {
            m_id.AddToBuffer(dataBuffer);
            // Version returns the static s_version, so every instance writes the same version that
            // GetFromBuffer requires.
            dataBuffer.AddData(Version);
            dataBuffer.AddData(Battery);
            dataBuffer.AddData(Modelo);
            dataBuffer.AddData(DateTime);
            dataBuffer.AddData((UInt32)RecordCount);
            foreach (string item in m_recordsList)
            {
                dataBuffer.AddData(item);
            }
        }
        public void GetFromBuffer(Priteren.Common.IDataBuffer dataBuffer)
        {
            // If a check or read below throws, fields already read keep their new values, so the
            // object can be left partly loaded.
            m_id.GetFromBuffer(dataBuffer);
            if (this.Id.Model != Priteren.Common.Constants._GuardusType.M8000)  throw new Exception("Invalid file type");
            if (dataBuffer.GetNextVersion() != this.Version) throw new Exception("Invalid file version");
            m_battery = dataBuffer.GetNextString();
            m_model = dataBuffer.GetNextString();
            m_dateTime = dataBuffer.GetNextDateTime();
            // The count is read as an unsigned 32-bit word and cast to int. The list is cleared
            // first so that a reload replaces the records instead of appending to them.
            int recordCount = (int)dataBuffer.GetNextDWord();
            m_recordsList.Clear();
            for (int i = 0; i < recordCount; ++i)
            {
                m_recordsList.Add(dataBuffer.GetNextString());
            }
        }
        public virtual bool LoadFrom(Stream stream)
        {
            bool res = true;
            try
            {
                Priteren.Common.CG1Buffer dataBuffer = new Priteren.Common.CG1Buffer(stream);
                GetFromBuffer(dataBuffer);
            }
            catch
            {
                res = false;
            }
            return res;
        }
        public virtual bool LoadFrom(string pathFileName)
        {
            bool res = true;
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(pathFileName, FileMode.Open, FileAccess.Read);
                // Any exception from opening or reading gives false. If the stream was opened, it
                // is closed afterwards in either case.
                res = this.LoadFrom(fileStream);
            }
            catch
            {
                res = false;
            }
            if (fileStream != null)
            {
                fileStream.Close();
            }
            return res;
        }
        public static implicit operator M8000Data(Handler m8000Handler)
        {
            M8000Data m8000Data = null;
            try
            {
                m8000Data = new M8000Data();
                // The id is copied into a local, set to the M8000 model and the handler's serial,
                // then stored back. This lets the object pass GetFromBuffer's model check after it
                // is saved and reloaded.
                Priteren.Common.Structs._GuardusId id = m8000Data.m_id;
                id.Model = Priteren.Common.Constants._GuardusType.M8000;
                id.SerialNumber = m8000Handler.Serial;
                m8000Data.m_id = id;

                m8000Data.m_battery = m8000Handler.Battery;
                m8000Data.m_model = m8000Handler.Modelo;
                m8000Data.m_dateTime = m8000Handler.DateTime;
                m8000Data.m_recordsList.AddRange(m8000Handler.Data);
            }
            catch (Exception)
            {
                m8000Data = null;
            }
            return m8000Data;
        }
        public virtual bool SaveTo(Stream stream)
        {
            bool res = true;
            try
            {
                Priteren.Common.CG1Buffer dataBuffer = new Priteren.Common.CG1Buffer(stream);
                this.AddToBuffer(dataBuffer);
            }
            catch
            {
                res = false;
            }
            return res;
        }
        public virtual bool SaveTo(string pathFileName)
        {
            bool res = true;
            try
            {
                FileStream fileStream = new FileStream(pathFileName, FileMode.Create, FileAccess.ReadWrite);
                // The file is truncated on open, so saving to an existing file replaces its
                // contents. LoadFrom reads from the start of the file.
                res = this.SaveTo(fileStream);
                fileStream.Close();
            }
            catch
            {
                res = false;
            }
            return res;
        }
        #endregion

        #region Implements IComparable

        int IComparable.CompareTo(object obj)
        {
            // Instances are ordered by hash code, not by content, and a null obj throws.
            return GetHashCode().CompareTo(obj.GetHashCode());
        }
        #endregion
        /// <summary>
        /// Version 1.0.0.0. If it is changed, files written with the old value fail the version
        /// check in GetFromBuffer.
        /// </summary>
        private static readonly Priteren.Common.Structs._Version s_version = new Priteren.Common.Structs._Version((byte)1, (byte)0, (byte)0, (byte)0);
    }

    #endregion
}
