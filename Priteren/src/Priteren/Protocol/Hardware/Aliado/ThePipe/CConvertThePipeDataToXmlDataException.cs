/*
 * Exception type derived from CExceptionLog that adds no state or behaviour of its own; each
 * constructor passes its arguments unchanged to the base constructor with the same parameters.
 */
using Priteren.Common;
using System;

namespace Priteren.Protocol.Hardware.Aliado.ThePipe
{
    public class CConvertThePipeDataToXmlDataException : CExceptionLog
    {
        public CConvertThePipeDataToXmlDataException()
            : base()
        { }
        public CConvertThePipeDataToXmlDataException(string message)
            : base(message)
        { }
        public CConvertThePipeDataToXmlDataException(string message, System.Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Overloads taking an _ExceptionCode hand the code to the base class along with the
        /// message.
        /// </summary>
        public CConvertThePipeDataToXmlDataException(string message, Priteren.Common.CExceptionLog._ExceptionCode exceptionCode)
            : base(message, exceptionCode)
        { }

        /// <summary>
        /// Here _ExceptionCode resolves without qualification because it is a nested type inherited
        /// from CExceptionLog.
        /// </summary>
        public CConvertThePipeDataToXmlDataException(string message, Exception innerException, _ExceptionCode exceptionCode) : base(message, innerException, exceptionCode)
        {
        }
    }
}
