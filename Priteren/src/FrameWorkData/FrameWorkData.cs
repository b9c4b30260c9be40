/*
 * Base record type; subclasses override RecordToObject to fill themselves from a DataRow,
 * returning 0 by default.
 */
using System.Data;
namespace FrameWorkData
{
    public class CCustomDataRecord {
        public virtual int RecordToObject(System.Data.DataRow Record) { return 0; }
    }
    class CErrorCustomDataRecord {
        public const int NoError = 0;
    }
}
