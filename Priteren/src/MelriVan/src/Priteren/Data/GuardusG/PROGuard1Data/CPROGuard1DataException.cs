using System;

namespace MelriVan.src.Priteren.Data.GuardusG.PROGuard1Data
{
    /// <summary>
    /// Exception class reserved for the CPROGuard1Data class.
    /// </summary>
    public class CPROGuard1DataException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the CPROGuard1DataException class.
        /// </summary>
        public CPROGuard1DataException()
        {

        }

        /// <summary>
        /// Initializes a new instance of the CPROGuard1DataException class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public CPROGuard1DataException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Initializes a new instance of the CPROGuard1DataException class
        /// with a specified error message and a reference to the inner exception
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public CPROGuard1DataException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
