using System;
namespace Priteren.Common
{
	/// <summary>
	/// Zusätzliche Fehler
	/// </summary>
    public class CExceptionLog : Exception
    {
    	/// <summary>
    	/// Daten des Fehlers
    	/// </summary>
        public enum _ExceptionCode : ushort
        {
            /// <summary>
            /// unbekannter Fehlercode
            /// </summary>
            Unknown = 0
        }

        /// <summary>
        /// 0 is Unknown, so constructors that take no code report Unknown.
        /// </summary>
        private _ExceptionCode m_exceptionCode = 0;
        /// <summary>
        /// Fehlercode
        /// </summary>
        public _ExceptionCode ExceptionCode
        {
            get { return m_exceptionCode; }
            // Any ushort is accepted here, including values with no enum member.
            set { m_exceptionCode = value; }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CExceptionLog()
            :base()
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="message">Nachricht</param>
        public CExceptionLog(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="message">Nachricht</param>
        /// <param name="innerException">Fehler</param>
        public CExceptionLog(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="message">Nachricht</param>
        /// <param name="exceptionCode">Fehlercode</param>
        public CExceptionLog(string message, _ExceptionCode exceptionCode)
            : base(message)
        {
            m_exceptionCode = exceptionCode;
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="message">Nachricht</param>
        /// <param name="innerException">Fehler</param>
        /// <param name="exceptionCode">Fehlercode</param>
        public CExceptionLog(string message, Exception innerException, _ExceptionCode exceptionCode)
            : base(message, innerException)
        {
            // The base constructor has already stored message and innerException.
            m_exceptionCode = exceptionCode;
        }

        /// <summary>
        /// Ausgabetext des Fehlers
        /// </summary>
        public override string ToString()
        {
            // GetType gives the runtime type, so a derived class logs its own name here. Enum
            // ToString prints the member name, or the bare number for a value with no member, e.g.
            // "Priteren.Common.CExceptionLog::ExceptionCode = Unknown".
            return base.ToString() + string.Format("\r\n{0}::ExceptionCode = {1}", this.GetType().ToString(), this.ExceptionCode.ToString());
        }
    }
}
