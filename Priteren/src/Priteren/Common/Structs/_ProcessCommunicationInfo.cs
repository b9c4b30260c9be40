using System;
using Priteren.Common;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Progress of a transfer through a download interface, sent to the GUI as an event item.
    /// </summary>
    [Serializable]
    public struct _ProcessCommunicationInfo : IDataBufferItem
    {
        #region Members
        /// <summary>
        /// Interface code, port and status of the transfer
        /// </summary>
        private _DownloadInterfaceInfo m_interface;
        private ushort m_transactionCode;
        private int m_totalSteps;
        private int m_currentStep;
        private int m_percentage;
        private string m_host;
        private TimeSpan m_elapseTime;
        #endregion

        /// <summary>
        /// this() zeroes every field first. A struct constructor must do this before it can assign
        /// a member of m_interface.
        /// </summary>
        public _ProcessCommunicationInfo(_InterfaceCode interfaceCode) : this()
        {
            m_interface.DownloadInterfaceCode = interfaceCode;
        }

        #region Accessors/Mutators
        public _InterfaceCode DownloadInterfaceCode
        {
            get { return m_interface.DownloadInterfaceCode; }
            set { m_interface.DownloadInterfaceCode = value; }
        }

        public string Port
        {
            get { return m_interface.Port; }
            set { m_interface.Port = value; }
        }

        /// <summary>
        /// Derived by the interface info, so it cannot be set here.
        /// </summary>
        public int PortNumber { get { return m_interface.PortNumber; } }

        public _CommStatus Status
        {
            get { return m_interface.Status; }
            set { m_interface.Status = value; }
        }

        public ushort TransactionCode { get { return m_transactionCode; } set { m_transactionCode = value; } }
        public int TotalSteps { get { return m_totalSteps; } set { m_totalSteps = value; } }
        public int CurrentStep { get { return m_currentStep; } set { m_currentStep = value; } }
        public string Host { get { return m_host; } set { m_host = value; } }
        public TimeSpan ElapseTime { get { return m_elapseTime; } set { m_elapseTime = value; } }

        /// <summary>
        /// CurrentStep of TotalSteps in percent, at most 100; while TotalSteps is 0, the value
        /// last set.
        /// </summary>
        public int Percentage
        {
            // The division is integer: step 3 of 8 gives 37. CurrentStep * 100 must stay within
            // int.
            get { return (m_totalSteps > 0) ? Math.Min(100, m_currentStep * 100 / m_totalSteps) : m_percentage; }
            set { m_percentage = value; }
        }
        #endregion

        #region Common member functions
        public void StepIt()
        {
            // There is no upper bound here; Percentage caps the reported value at 100.
            m_currentStep++;
        }

        public void SetStep(int step)
        {
            m_currentStep = step;
        }

        /// <summary>
        /// Clears the progress and the transaction; the interface code and port are kept.
        /// </summary>
        public void Reset()
        {
            m_interface.Reset();
            m_transactionCode = 0;
            m_totalSteps = 0;
            m_currentStep = 0;
            m_percentage = 0;
            m_host = null;
            m_elapseTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Reset for a transfer of totalSteps steps.
        /// </summary>
        public void Reset(int totalSteps)
        {
            Reset();
            m_totalSteps = totalSteps;
        }

        /// <summary>
        /// Unlike Reset, this clears the interface code and port as well.
        /// </summary>
        public void Empty()
        {
            m_interface.Empty();
            Reset();
        }

        /// <summary>
        /// Empty while no interface (code or port) is set, as a default value is.
        /// </summary>
        public bool IsEmpty()
        {
            return m_interface.IsEmpty();
        }

        public override string ToString()
        {
            return string.Format("{0} Transaction: {1} Step: {2}/{3} ({4}%)", m_interface, m_transactionCode, m_currentStep, m_totalSteps, Percentage);
        }
        #endregion

        public int CompareTo(object value)
        {
            return (value is _ProcessCommunicationInfo && Equals(value)) ? 0 : -1;
        }

        #region IDataBufferItem Members
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((ushort)DownloadInterfaceCode);
            // A null port is written as "", so it comes back as "".
            dataBuffer.AddData(Port ?? "");
            dataBuffer.AddData((byte)Status);
            dataBuffer.AddData(m_transactionCode);
            dataBuffer.AddData((uint)m_totalSteps);
            dataBuffer.AddData((uint)m_currentStep);
            // The computed percentage is written as one byte. When read back with TotalSteps above
            // 0, the getter computes it again from the steps.
            dataBuffer.AddData((byte)Percentage);
            dataBuffer.AddData(m_host ?? "");
            dataBuffer.AddData(m_elapseTime);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            // These go through the properties, so the values land in m_interface.
            DownloadInterfaceCode = (_InterfaceCode)dataBuffer.GetNextWord();
            Port = dataBuffer.GetNextString();
            Status = (_CommStatus)dataBuffer.GetNextByte();
            m_transactionCode = dataBuffer.GetNextWord();
            m_totalSteps = (int)dataBuffer.GetNextDWord();
            m_currentStep = (int)dataBuffer.GetNextDWord();
            m_percentage = dataBuffer.GetNextByte();
            m_host = dataBuffer.GetNextString();
            m_elapseTime = dataBuffer.GetNextTimeSpan();
        }
        #endregion
    }
}
