/*
 * Exception subclass of CExceptionLog that adds no logic of its own; each constructor passes its
 * message, inner exception and _ExceptionCode straight to the matching base constructor.
 */
using Priteren.Common;
using System;

namespace Priteren.Data.Mobile
{
    public class CConvertGuardusMobileToXmlDataException : CExceptionLog
    {
        public CConvertGuardusMobileToXmlDataException() : base() { }

        public CConvertGuardusMobileToXmlDataException(string message)
            : base(message) { }

        public CConvertGuardusMobileToXmlDataException(string message,
            System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// This overload attaches an _ExceptionCode without an inner exception, and the next one
        /// carries both.
        /// </summary>
        public CConvertGuardusMobileToXmlDataException(string message,
            _ExceptionCode exceptionCode)
            : base(message, exceptionCode) { }

        public CConvertGuardusMobileToXmlDataException(string message,
            System.Exception innerException, _ExceptionCode exceptionCode)
            : base(message, innerException, exceptionCode) { }
    }
}
