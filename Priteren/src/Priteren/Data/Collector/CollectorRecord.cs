/*
 * Holds one collector file entry: a record type, its timestamp and an untyped value.
 * CCollectorDownloadFile.SaveToFile formats the value with String.Format, so its text form is what
 * reaches the file.
 */
using System;

namespace Priteren.Data.Collector
{
    internal struct CollectorRecord
    {
        CollectorRecordType m_recordType;
        DateTime m_dateTime;
        Object m_value;

        public CollectorRecordType RecordType
        {
            get { return m_recordType; }
            set { m_recordType = value; }
        }
        public DateTime DateTime
        {
            get { return m_dateTime; }
            set { m_dateTime = value; }
        }
        public Object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public CollectorRecord(CollectorRecordType recordType, DateTime dateTime, Object value)
        {
            m_recordType = recordType;
            m_dateTime = dateTime;
            m_value = value;
        }
    }
}
