/*
 * Writes timestamped log lines over TCP to a listener on the local machine at port 2000, through
 * one shared instance. The constructor connects and wraps the socket stream in a writer; if that
 * fails, the writer stays null and every Log call returns without output. Log labels each line
 * with the sender's type name, blanks the label when the sender type repeats, and writes under a
 * lock on the writer. Dispose closes the writer, and the finalizer closes both the writer and the
 * socket.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace AppDebugNamespace
{
    public class AppDebug : IDisposable
    {
        private TcpClient m_tcpClient;
        
        /// <summary>
        /// Created on the first getInstance call; createInstance replaces any existing instance.
        /// </summary>
        private static AppDebug m_instance = null;

        private StreamWriter m_streamWriter;

        /// <summary>
        /// Padded label of the previous line, read and changed only inside the lock.
        /// </summary>
        private string m_lastObjectName;

        public static void createInstance() 
        {
            m_instance = new AppDebug();
        }

        public static AppDebug getInstance()
        {
            if (m_instance == null)
            {
                createInstance();
            }
            return m_instance;
        }

        public AppDebug()
        {
            try
            {
                m_tcpClient = new TcpClient();
                // On failure the writer is never assigned, which disables logging.
                m_tcpClient.Connect("127.0.0.1", 2000);
                m_streamWriter = new StreamWriter(m_tcpClient.GetStream());
            }
            catch
            {
                //Ignora excecoes, pois o programa pode ser iniciado no automatico e nao possuir recursos.
            }
        }

        ~AppDebug()
        {
            try
            {
                m_streamWriter.Close();
            }
            catch
            {
                //Desnecessario
            }
 
            try
            {
                m_tcpClient.Close();
            }
            catch
            {
                //Desnecessario
            }
        }

        public void Log(object sender, String message)
        {
            if (m_streamWriter == null)
            {
                return;
            }

            try
            {
                String objectName;
                
                if (sender != null)
                {
                    // Padding to 25 characters lines up the message column; longer names are not
                    // cut.
                    objectName = sender.GetType().Name.PadRight(25);
                }
                else
                {
                    objectName = "NULL".PadRight(25);
                }
                
                lock (m_streamWriter)
                {
                    if (objectName == m_lastObjectName)
                    {
                        objectName = "".PadRight(25);
                    }
                    else
                    {
                        m_lastObjectName = objectName;
                    }

                    StringBuilder strBuilder = new StringBuilder();

                    // Example: 45 ms formats as "045", giving "14:03:07.045" followed by the label
                    // and message.
                    strBuilder.AppendFormat("{0}.{1} {2}: {3}", DateTime.Now.ToString("HH:mm:ss"), DateTime.Now.Millisecond.ToString("d3"), objectName, message);

                    m_streamWriter.WriteLine(strBuilder.ToString());
                    // Flushing each line sends it right away instead of holding it in the buffer.
                    m_streamWriter.Flush();
                }
            }
            catch
            {

            }
        }
        public void Dispose()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Close();
            }
        }
    }
}
