/*
 * Declares an exception for failures while converting GuardusT data to XML, built on CExceptionLog
 * so it can carry an inner exception and an exception code. Each constructor passes its arguments
 * unchanged to the matching base constructor and adds no logic.
 */
using System;
using Priteren.Common;
using Priteren.Data.GuardusT;

namespace Priteren.Data.GuardusT {
    /// <summary>
    /// Exception thrown during conversion of GuardusT data to XML data.
    /// </summary>
    public class CConvertGuardusTDataToXmlDataException : CExceptionLog {
        public CConvertGuardusTDataToXmlDataException() : base() { }
        public CConvertGuardusTDataToXmlDataException(string message) : base(message) { }
        public CConvertGuardusTDataToXmlDataException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Overloads with a _ExceptionCode hand it to the base; the others leave the code to the
        /// base constructors.
        /// </summary>
        public CConvertGuardusTDataToXmlDataException(string message, CExceptionLog._ExceptionCode exceptionCode) : base(message, exceptionCode) { }
        public CConvertGuardusTDataToXmlDataException(string message, Exception innerException, CExceptionLog._ExceptionCode exceptionCode) : base(message, innerException, exceptionCode) { }
    }
}
