using System;
using Priteren.Common;

namespace Priteren.Data.Xml
{
    /// <summary>
    /// Load and save failures of CGuardusXmlData.
    /// </summary>
    public class CGuardusXmlDataException : CExceptionLog
    {
        public CGuardusXmlDataException(string message, Exception innerException) : base(message, innerException) { }
    }
}
