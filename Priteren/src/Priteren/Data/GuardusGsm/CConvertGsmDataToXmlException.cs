/*
 * Defines an exception that carries a message and, optionally, the underlying exception that
 * caused it.
 */
namespace Priteren.Data.GuardusGsm
{
    using System;

    public class CConvertGsmDataToXmlException : Exception
    {
        public CConvertGsmDataToXmlException(string message) : base(message)
        {
        }

        /// <summary>
        /// Stores the causing exception as InnerException, so its details stay available to
        /// handlers.
        /// </summary>
        public CConvertGsmDataToXmlException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
