/*
 * Holds a USB port number as an int, starting at 0, alongside the shared communication settings.
 */
namespace Priteren.Communication.USB
{
    public class CUSBConfiguration : CConfigCommunication
    {
        private int m_PortName;

        public int PortName
        {
            get { return m_PortName; }
            set
            {
                m_PortName = value;
            }
        }

        public CUSBConfiguration(): base()
        {
            m_PortName = 0;
        }

    }
}
