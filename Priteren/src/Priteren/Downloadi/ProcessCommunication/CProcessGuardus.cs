namespace Priteren.Downloadi.ProcessCommunication
{
    using DataModule;
    using Priteren.Common;
    using Priteren.Common.Constants;
    using Priteren.Common.Structs;
    using Priteren.Protocol.C0C1Protocol;
    using Priteren.Protocol.Hardware.GuardusGx;
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Downloads a reader that answers on an interface: reads its data memory into a file of the
    /// download folder, sends a pending programming and ends the session on the interface.
    /// </summary>
    public class CProcessGuardus
    {
        private const int _TIMEOUT = 1000;
        public EventHandler OnNotify;
        /// <summary>
        /// Selects the programming files made by the SDK instead of the application's own.
        /// </summary>
        public bool SDKProgramming;
        /// <summary>
        /// Shared by Download and Notify, so one instance runs one download at a time.
        /// </summary>
        private _ProcessCommunicationInfo m_info;

        protected ApplicationConfig.CConfigCommCenter Configuration
        {
            get { return CDataModuleControl.GetApplicationConfig().CommCenter; }
        }

        private void Notify(object info)
        {
            if (OnNotify != null)
                OnNotify(this, new CNotifyArgs(new object[] { info, m_info.TransactionCode }));
        }

        public void DownloadBg(IDownloadi downloadi)
        {
            // A background thread, so it does not keep the process alive. The result of Download
            // is only visible through OnNotify.
            Thread thread = new Thread(() => Download(downloadi));
            thread.IsBackground = true;
            thread.Start();
        }

        public bool Download(IDownloadi downloadi)
        {
            bool ok = false;
            string file = null;
            _GuardusId guardusId = new _GuardusId();
            _InterfaceId interfaceId = new _InterfaceId();
            _DownloadTransaction trans = new _DownloadTransaction();
            CDownloadStatistics statistics = new CDownloadStatistics();
            trans.Reset();
            downloadi.GetInterfaceId(ref interfaceId, _TIMEOUT);
            m_info = new _ProcessCommunicationInfo(interfaceId.HardwareId);
            m_info.Port = downloadi.GetCommPort();
            m_info.TransactionCode = CProcessComunication.NewTransactionCode;
            m_info.Status = _CommStatus.Connected;
            Notify(m_info);
            DateTime started = DateTime.Now;
            try
            {
                IGuardusAppProtocol protocol = downloadi.GetGuardusAppProtocol();
                // The reader must answer TPQuery within 500; otherwise the interface handshake is
                // tried before the session fails.
                if ((protocol == null || !protocol.TPQuery(500))
                    && (downloadi.ProcessCommunication == null || !downloadi.ProcessCommunication.ProcessHandshake()))
                    throw new Exception("Erro iniciando comunicação com o Guardus.");
                // Fetched again because the first call may have returned null before the handshake
                // succeeded.
                protocol = downloadi.GetGuardusAppProtocol();
                if (protocol == null || !protocol.TPReadGuardusId(ref guardusId, _TIMEOUT))
                    throw new Exception("Erro identificando o Guardus.");
                trans.TransactionCode = m_info.TransactionCode;
                trans.InterfaceCode = m_info.DownloadInterfaceCode;
                trans.InterfacePort = m_info.PortNumber;
                trans.Host = m_info.Host;
                trans.Type = _DownloadTransactionType.Download;
                trans.Status = _TransactionStatus.Started;
                trans.ReaderCode = guardusId.SerialNumber;
                trans.StartedDateTime = started;
                Notify(trans);
                statistics.StartedInc();
                Notify(statistics);

                // The file holds the data header (memory size, parameter) and the memory read.
                uint length = protocol.GetDataMemoryLenght();
                // Four header bytes come before the memory image, and TPRead fills from offset 4.
                // Both the read and the header carry the length as 16 bits, so the data memory
                // must not exceed 65535 bytes.
                byte[] data = new byte[4 + length];
                // This is integer division: 8192 bytes at 240 per packet give 34 steps, and the
                // last partial packet is not counted.
                m_info.TotalSteps = (int)(length / protocol.MaxDataLenToReceive);
                m_info.Status = _CommStatus.ReceivingData;
                Notify(m_info);
                if (!protocol.TPRead(protocol.GetDataMemoryAddr(), ref data, 4, (UInt16)length, _TIMEOUT, ref m_info))
                    throw new Exception("Erro lendo a memória do guardus.");
                // Bytes 0 and 1 get the memory size, low byte first; for example, 0x2000 is stored
                // as 00 20.
                CUtil.EncodeWordLSB(data, (ushort)length, 0);
                string prefix = (guardusId.Model == _GuardusType.GuardusT) ? "~T1" : "~G1";
                string serial = guardusId.SerialNumber.ToString('F');
                if (!CUtil.SaveFile(data, data.Length, Configuration.PathDownload, prefix, serial, out file))
                    throw new Exception("Erro gravando o arquivo de download.");
                // A failed copy is ignored and does not fail the download.
                if (Configuration.MakeDownloadCopy)
                {
                    string copy;
                    CUtil.SaveFile(data, data.Length, Configuration.PathDownloadCopy, prefix, serial, out copy);
                }
                // Programming is sent only after the download file is saved. If writing it fails,
                // the session is reported canceled and the reader is not reset, but the saved file
                // stays.
                SendProgramming(protocol, guardusId);
                // Clearing runs only after the memory was saved and the programming written. The
                // reset result is not checked.
                protocol.TPReset(Configuration.ClearGuardusData ? _GxResetFlags.SleepClear : _GxResetFlags.Sleep, _TIMEOUT);
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            m_info.Status = _CommStatus.Restarting;
            m_info.ElapseTime = DateTime.Now - started;
            Notify(m_info);
            // Type becomes Download only after the reader is identified. A session that fails
            // earlier therefore reports no transaction, history or statistics.
            if (trans.Type != _DownloadTransactionType.Undefined)
            {
                trans.FinishedDateTime = DateTime.Now;
                trans.Status = ok ? _TransactionStatus.Completed : _TransactionStatus.Canceled;
                trans.PercentCompleted = m_info.Percentage;
                trans.InterfaceName = interfaceId.InterfaceName;
                // file is still null when the session fails before saving, and GetFileName then
                // yields null.
                trans.FileName = Path.GetFileName(file);
                Notify(trans);
                _DownloadHistoryInfo hst = new _DownloadHistoryInfo();
                hst.DownloadInterfaceCode = m_info.DownloadInterfaceCode;
                hst.Port = m_info.Port;
                hst.DownloadDateTime = DateTime.Now;
                hst.DeviceType = (guardusId.Model == _GuardusType.GuardusT) ? _DeviceType.GuardusT : _DeviceType.GuardusG;
                hst.DeviceInternalCode = guardusId.SerialNumber;
                hst.DownloadDuration = m_info.ElapseTime;
                hst.InterfaceName = interfaceId.InterfaceName;
                Notify(hst);
                if (ok)
                    statistics.CompletedInc();
                else
                    statistics.CanceledInc();
                Notify(statistics);
            }
            // Tells the interface how the session ended; a Remote-i closes its connection here.
            downloadi.ResetInterface(ok ? CHardwareProtocol._ErrorCode.OK : CHardwareProtocol._ErrorCode.CommandFailed, _TIMEOUT);
            return ok;
        }

        /// <summary>
        /// Writes the newest programming scheduled for this reader and records it as programmed.
        /// </summary>
        private void SendProgramming(IGuardusAppProtocol protocol, _GuardusId guardusId)
        {
            _ProgramSchedule schedule = new _ProgramSchedule();
            string path = CUtil.FindProgramming(guardusId, Configuration.PathProgram, Configuration.PathInvalid, SDKProgramming, ref schedule);
            if (path == null)
                return;
            byte[] all = File.ReadAllBytes(path);
            // The first ProgrammingOffset bytes of the file are skipped, and only the rest is
            // written.
            byte[] buffer = new byte[all.Length - schedule.ProgrammingOffset];
            Array.Copy(all, schedule.ProgrammingOffset, buffer, 0, buffer.Length);
            if (!protocol.TPWrite(protocol.GetProgrammingStartAddress(), buffer, 0, (UInt16)buffer.Length, _TIMEOUT))
                throw new Exception("Erro gravando programação no guardus.");
            schedule.DataTimeProgrammed = CDateTime.DateTimeToUnixTime(DateTime.Now);
            schedule.Status = _ProgramSchedule._Status.Programmed;
            // The schedule is saved as .prd beside the source before the source is deleted, so a
            // failure in between leaves the source file in place.
            schedule.SaveToFile(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".prd"));
            File.Delete(path);
        }
    }
}
