namespace Priteren.Downloadi.ProcessCommunication
{
    using Priteren.Common;
    using Priteren.Common.Constants;
    using Priteren.Common.Structs;
    using Priteren.Communication.TCPIP;
    using System;
    using static Priteren.Common.CBackGroundWorker;

    /// <summary>
    /// A connection of a personal GPS tracker. The tracker's protocol is not in this code base:
    /// the connection is reported and closed, and the task ends in Error with nothing read.
    /// </summary>
    internal class CProcessGps : IBackGroundTask
    {
        public EventHandler OnNotify;
        public string PathDownload;
        public string InterfaceName;
        private CTCPClient m_communication;
        private _ProcessCommunicationInfo m_info;

        public TaskState State { get; set; }

        public CProcessGps(CTCPClient communication)
        {
            m_communication = communication;
            m_info = new _ProcessCommunicationInfo(_InterfaceCode.PersonalTrackerGps);
            m_info.Port = communication.Socket.RemoteEndPoint.ToString();
        }

        private void Notify()
        {
            if (OnNotify != null)
                OnNotify(this, new CNotifyArgs(new object[] { m_info, m_info.TransactionCode }));
        }

        public void Execute()
        {
            m_info.TransactionCode = CProcessComunication.NewTransactionCode;
            m_info.Status = _CommStatus.Connected;
            Notify();
            Cancel();
            State = TaskState.Error;
        }

        public void Cancel()
        {
            m_communication.Close();
            m_info.Status = _CommStatus.Disconnected;
            Notify();
        }
    }
}
