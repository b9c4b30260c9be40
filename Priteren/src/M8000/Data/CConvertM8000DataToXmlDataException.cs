/*
 * Adds no members of its own; each constructor passes its arguments unchanged to the matching
 * CExceptionLog constructor, so all logging and code handling lives in the base class.
 */
using Priteren.Common;
using System;

namespace M8000.data
{
    /// <summary>
    /// Exception for data conversion from M8000 to XML
    /// </summary>
    public class CConvertM8000DataToXmlDataException : CExceptionLog
    {
        /// <summary>
        /// Passes nothing to the base, so the message and code are whatever CExceptionLog's
        /// parameterless constructor sets.
        /// </summary>
        public CConvertM8000DataToXmlDataException()
        {

        }
        public CConvertM8000DataToXmlDataException(string message)
            : base(message)
        {

        }
        public CConvertM8000DataToXmlDataException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
        /// <summary>
        /// The _ExceptionCode overloads let callers tag a failure with a code, with or without an
        /// inner exception.
        /// </summary>
        public CConvertM8000DataToXmlDataException(string message, _ExceptionCode exceptionCode)
            : base(message, exceptionCode)
        {

        }
        public CConvertM8000DataToXmlDataException(string message, Exception innerException, _ExceptionCode exceptionCode)
            : base(message, innerException, exceptionCode)
        {

        }
    }
}
