/*
 * Bundles a handshake mode with an integer timeout in a mutable value type, filled by the
 * constructor or by the two read-write properties.
 */
namespace Priteren.Downloadi
{
    public struct _handshakeParm
    {
        
        private _HandshakeMode m_mode;
        private int m_timeout;

        public _HandshakeMode Mode
        {
            get{return m_mode;}
            set{m_mode = value;}
        }

        public int Timeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        /// <summary>
        /// Being a struct, each copy keeps its own mode and timeout, so setting a property on one
        /// copy leaves the others unchanged.
        /// </summary>
        public _handshakeParm(_HandshakeMode mode, int timeout)
        {
            m_mode = mode;
            m_timeout = timeout;
        }
       

        
    }
}
