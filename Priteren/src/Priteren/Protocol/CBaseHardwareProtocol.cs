using System;
using System.Linq;
using System.Threading;

namespace Priteren.Protocol
{
    /// <summary>
    /// Classe base para trocas de dados com hardware. Esta classe apenas implementa
    /// rotinas para processar os dados recebidos por um dos canais (serial ou dados) de comunicação.
    /// </summary>
    public abstract class CBaseHardwareProtocol
    {
        #region protected variables
        /// <summary>
        /// Set by StopReceive and only read by the OnStartReceive loop of a derived class; it is
        /// not volatile and no lock guards it.
        /// </summary>
        protected bool m_stopReceive;
        protected Thread m_workThread;
        #endregion

        #region protected routines
        protected abstract void OnStartReceive();
        #endregion

        #region public routines
        /// <summary>
        /// Inicia o recebimento de dados
        /// </summary>
        public void StartReceive()
        {
            m_stopReceive = false;
            // Each call starts a new thread and overwrites m_workThread, so a second StartReceive
            // without StopReceive leaves the earlier thread running with no reference to it.
            m_workThread = (new Thread(OnStartReceive));
            m_workThread.Start();
        }
        /// <summary>
        /// Interrompe o recebimento de dados
        /// </summary>
        public void StopReceive()
        {
            StopReceive(true);
        }
        /// <summary>
        /// Interrompe rotina de recebimento.
        /// </summary>
        /// <param name="force">Força uma paralização caso ela não aconteça normalmente.</param>
        public void StopReceive(bool force)
        {
            m_stopReceive = true;
            if (force)
            {
                try
                {
                    // Waits up to one second for the receive loop to see m_stopReceive and exit
                    // before aborting it.
                    if (m_workThread.Join(1000) == false)
                    {
                        m_workThread.Abort();
                    }
                    // Any exception, including a null m_workThread when StopReceive runs twice, is
                    // swallowed, and then the reference is not cleared.
                    m_workThread = null;
                }
                catch (Exception)
                {
                }

            }
        }
        #endregion
    }
}
