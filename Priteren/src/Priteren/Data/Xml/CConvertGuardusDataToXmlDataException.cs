/*
 * Defines an exception type deriving from CExceptionLog; each of its constructors hands its
 * arguments unchanged to the matching base constructor and adds no state or behaviour of its own.
 */
using System;

using Priteren.Common;

namespace Priteren.Data.Xml
{
    /// <summary>
    /// Custom Exception for errors during conversion of Guardus data to XmlData format.
    /// </summary>
    public class CConvertGuardusDataToXmlDataException: CExceptionLog
    {
        // Constructors.
        public CConvertGuardusDataToXmlDataException() : base() {}
        public CConvertGuardusDataToXmlDataException(string message) : base(message) {}
        public CConvertGuardusDataToXmlDataException(string message, Exception innerException): base (message, innerException) {}

        /// <summary>
        /// These two overloads also pass an _ExceptionCode to the base, so a thrower can attach a
        /// code to the failure.
        /// </summary>
        public CConvertGuardusDataToXmlDataException(string message, _ExceptionCode exceptionCode): base(message, exceptionCode) {}
        public CConvertGuardusDataToXmlDataException(string message, Exception innerException, _ExceptionCode exceptionCode): base(message, innerException, exceptionCode) {}
    }
}
