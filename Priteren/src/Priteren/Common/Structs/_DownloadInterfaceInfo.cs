using System;
using Priteren.Common;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// List of available Download Interfaces plugged in to the PC
    /// </summary>
    [Serializable]
    public struct _DownloadInterfaceInfo : IDataBufferItem, IComparable
    {
        #region Members
        /// <summary>
        /// The type of the interface this supports
        /// </summary>
        private _InterfaceCode m_code;

        /// <summary>
        /// The port the interface is connected to
        /// </summary>
        private string m_port;

        /// <summary>
        /// The state of the comm interface
        /// </summary>
        private _CommStatus m_status;

        /// <summary>
        /// Is the interface IR capable?
        /// </summary>
        private bool m_irSupport;

        /// <summary>
        /// Is the interface labelled by the version (or another string)
        /// </summary>
        private string m_interfaceName;
        #endregion

        /// <summary>
        /// Operator overloads - handy for sorting and this way its inherited everywhere
        /// </summary>
        public static bool operator >(_DownloadInterfaceInfo a, _DownloadInterfaceInfo b)
        {
            // Orders by hash code, not by any field, so the order is stable for sorting but has no
            // meaning. Unequal entries whose hashes collide compare as neither greater nor less.
            return a.GetHashCode() > b.GetHashCode();
        }

        public static bool operator <(_DownloadInterfaceInfo a, _DownloadInterfaceInfo b)
        {
            return a.GetHashCode() < b.GetHashCode();
        }

        public static bool operator ==(_DownloadInterfaceInfo a, _DownloadInterfaceInfo b)
        {
            bool isEqual = true;
            try
            {
                // IrSupport is left out of equality, as it is in GetHashCode; keep both in step so
                // equal entries hash alike.
                isEqual &= (a.DownloadInterfaceCode == b.DownloadInterfaceCode);
                isEqual &= (a.Port == b.Port);
                isEqual &= (a.Status == b.Status);
                // String == compares by value, and two null names count as equal.
                isEqual &= (a.InterfaceName == b.InterfaceName);
            }
            catch (Exception e)
            {
                isEqual = false;
            }
            return isEqual;
        }

        public static bool operator !=(_DownloadInterfaceInfo a, _DownloadInterfaceInfo b)
        {
            return !(a == b);
        }

        #region Accessors/Mutators
        /// <summary>
        /// Getter/Setter for the type of the interface this supports
        /// </summary>
        public _InterfaceCode DownloadInterfaceCode
        {
            get { return m_code; }
            set { m_code = value; }
        }

        /// <summary>
        /// Getter/Setter for the port the interface is connected to
        /// </summary>
        public string Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        /// <summary>
        /// Getter for the int port numer the interface is connected to
        /// </summary>
        public int PortNumber
        {
            get
            {
                int portNo;
                try
                {
                    // A plain number such as "12" parses here. Otherwise the trailing digits are
                    // taken, e.g. "COM3" gives 3.
                    if (!Int32.TryParse(m_port, out portNo))
                    {
                        int nonDigitIndex = (m_port.Length - 1);
                        // Stops at index 0, so an all-digit string that failed TryParse (overflow)
                        // drops its first digit before parsing.
                        while ((nonDigitIndex > 0) &&
                            (Char.IsDigit(m_port[nonDigitIndex])))
                        {
                            nonDigitIndex--;
                        }
                        // No trailing digits, as in "USB", leaves an empty substring. Parse then
                        // throws and the result falls to 0.
                        portNo = Int32.Parse(m_port.Substring(nonDigitIndex + 1, m_port.Length - nonDigitIndex - 1));
                    }
                }
                catch (Exception ex)
                {
                    // A null port also lands here, since TryParse fails and Length then throws.
                    portNo = 0;
                }
                return portNo;
            }
        }
        /// <summary>
        /// Getter/Setter for the state of the interface
        /// </summary>
        public _CommStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        /// <summary>
        /// Getter/Setter for whether the interface supports IR
        /// </summary>
        public bool IrSupport
        {
            get { return m_irSupport; }
            set { m_irSupport = value; }
        }

        /// <summary>
        /// Getter/Setter for the name of the interface
        /// </summary>
        public string InterfaceName
        {
            get { return m_interfaceName; }
            set { m_interfaceName = value; }
        }
        #endregion
        #region Common member functions
        /// <summary>
        /// Reset the info struct to its original state
        /// </summary>
        public void Reset()
        {
            // Only the status is reset; code, port, IR flag and name are kept.
            m_status = _CommStatus.unknown;
        }

        /// <summary>
        /// Empty this object
        /// </summary>
        public void Empty()
        {
            // 255 is the empty marker that IsEmpty checks. IrSupport and the name are not cleared.
            m_code = (_InterfaceCode)(ushort)255;
            m_port = "";
            Reset();
        }

        /// <summary>
        /// Empty? yes/no
        /// </summary>
        public bool IsEmpty()
        {
            // Either condition alone counts as empty, so a default struct with a null port is
            // empty.
            return
            (
                ((ushort)m_code == 255) |
                (m_port == null || m_port.Length == 0)
            );
        }
        #endregion

        #region Diagnostics
        /// <summary>
        /// ToString - how best to ToString a structure
        /// </summary>
        public override string ToString()
        {
            return string.Format("Interface: " + DownloadInterfaceCode.ToString() +
                " Port: " + Port + " Status: " + Status.ToString() +
                " IrSupport: " + IrSupport.ToString() + " Name: " + InterfaceName);
        }
        #endregion

        #region Common operator overloads
        /// <summary>
        /// Equals overloading
        /// </summary>
        public override bool Equals(object obj)
        {
            bool r = false;
            if (obj == null)
            {
                r = false;
            }
            else if (!(obj is _DownloadInterfaceInfo))
            {
                r = false;
            }
            else
            {
                // Equality follows the == operator, so IrSupport is ignored.
                r = (this == (_DownloadInterfaceInfo)obj);
            }
            return r;
        }
        /// <summary>
        /// Hash function overloading
        /// </summary>
        public override int GetHashCode()
        {
            int i = 0;
            try
            {
                i = m_code.GetHashCode();
                // A null port or name throws here, and the whole hash falls back to 0.
                i ^= m_port.GetHashCode();
                i ^= m_status.GetHashCode();
                i ^= m_interfaceName.GetHashCode();
            }
            catch (Exception e)
            {
                i = 0;
            }
            return i;
        }

        /// <summary>
        /// CompareTo overloading
        /// </summary>
        public int CompareTo(object value)
        {
            int r;
            // Anything that is not this type, null included, sorts before this entry.
            if (!(value is _DownloadInterfaceInfo))
                r = -1;
            else if (this < (_DownloadInterfaceInfo)value)
                r = -1;
            else if (this > (_DownloadInterfaceInfo)value)
                r = 1;
            else r = 0;
            return r;
        }
        #endregion

        #region IDataBufferItem Members
        /// <summary>
        /// Field order and widths must match GetFromBuffer: code as a 16-bit word, status as one
        /// byte.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((ushort)DownloadInterfaceCode);
            dataBuffer.AddData(Port);
            dataBuffer.AddData((byte)Status);
            dataBuffer.AddData(IrSupport);
            dataBuffer.AddData(InterfaceName);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            // Read in the same order AddToBuffer writes.
            DownloadInterfaceCode = (_InterfaceCode)dataBuffer.GetNextWord();
            Port = dataBuffer.GetNextString();
            Status = (_CommStatus)dataBuffer.GetNextByte();
            IrSupport = dataBuffer.GetNextBool();
            InterfaceName = dataBuffer.GetNextString();
        }
        #endregion
    }
}
