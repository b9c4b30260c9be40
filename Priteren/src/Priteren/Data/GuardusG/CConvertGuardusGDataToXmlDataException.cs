using System;
using Priteren.Common;

namespace Priteren.Data.GuardusG
{
    /// <summary>
    /// Conversion failures between a Guardus G image and the XML data; passed on unchanged to
    /// CExceptionLog.
    /// </summary>
    public class CConvertGuardusGDataToXmlDataException : CExceptionLog
    {
        public CConvertGuardusGDataToXmlDataException() : base() { }
        public CConvertGuardusGDataToXmlDataException(string message) : base(message) { }
        public CConvertGuardusGDataToXmlDataException(string message, Exception innerException) : base(message, innerException) { }
    }
}
