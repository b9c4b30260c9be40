/*
 * Runs one collector connection as a background task: it receives device files over TCP/IP through
 * a CCollectorGPRSProtocol, saves each one to disk, and may then send programming back. Execute
 * wires four protocol callbacks (header, block, end of file, end of transmission). These fill the
 * shared m_download data and raise progress through OnNotify. Execute then polls once a second
 * until end of transmission, cancellation or a closed connection. Each received file is reported
 * as its own download transaction, with a start and a finish notification. Programming is sent
 * only when the device model is not CollectorGPRS, and the connection is closed at the end.
 */
namespace Priteren.Downloadi.ProcessCommunication
{
    using CConstants = Priteren.Common.Constants;
    using Priteren.Common;
    using static Priteren.Common.CBackGroundWorker;
    using Priteren.Common.Constants;
    using Priteren.Common.Structs;
    using Priteren.Communication.TCPIP;
    using Priteren.Data.CollectorGprs;
    using Priteren.Protocol.Hardware.CollectorGprs;
    using Priteren.Protocol.Hardware.GuardusGx;
    using System;
    using System.IO;
    using System.Threading;

    internal class CProcessCollectorGprs : IBackGroundTask
    {
        /// <summary>
        /// Raised by both Notify overloads; the argument carries either the communication info or a
        /// transaction, plus the current transaction code.
        /// </summary>
        public EventHandler OnNotify;
        private CCollectorGprsData m_download;
        private CTCPClient m_communication;
        private CGxProtocol._GxErrorCode m_errorCode;
        private string m_pathDownload;
        private string m_pathProgram;
        private string m_pathInvalid;
        private string m_pathDownloadCopy;
        private bool m_makeDownloadCopy;
        /// <summary>
        /// Progress scale: TotalSteps is 50 × 100 = 5000, and each finished file moves CurrentStep
        /// to a multiple of 100.
        /// </summary>
        private static readonly int _MAX_FILES = 50;
        private static readonly int _MAX_BLOCKS_PEER_FILE = 100;
        /// <summary>
        /// Handed back to the protocol through ProcessEOF's out parameter for every file, even when
        /// saving fails.
        /// </summary>
        private CCollectorGPRSProtocol._OnEndOfFileParam m_onEndOfFileParam;
        private CBackGroundWorker.TaskState m_currentState;
        private _ProcessCommunicationInfo m_processCommunicationInfo;
        private _DownloadTransaction m_dwlTransaction;
        /// <summary>
        /// Set to zero by the header callback and raised by each end of file; a non-zero value
        /// makes the next file take a new transaction code.
        /// </summary>
        private int m_filesCount;
        private string m_interfaceName;
        /// <summary>
        /// Set by the end-of-transmission callback and polled by the wait loop in Execute.
        /// </summary>
        private bool m_endOfTransmitionReceived;

        public void Notify()
        {
            if (OnNotify != null)
            {
                OnNotify(this, new CNotifyArgs(this.ProcessCommunicationInfo, ProcessCommunicationInfo.TransactionCode));
            }
        }

        public void Notify(object sender)
        {
            if (OnNotify != null)
            {
                OnNotify(this, new CNotifyArgs(sender, ProcessCommunicationInfo.TransactionCode));
            }
        }

        public CTCPClient Communication
        {
            get { return m_communication; }
            set { m_communication = value; }
        }

        public bool MakeDownloadCopy
        {
            get { return m_makeDownloadCopy; }
            set { m_makeDownloadCopy = value; }
        }

        public string PathDownloadCopy
        {
            get { return m_pathDownloadCopy; }
            set { m_pathDownloadCopy = value; }
        }

        public CCollectorGPRSProtocol._OnEndOfFileParam ActionAfterDownload
        {
            get { return m_onEndOfFileParam; }
            set { m_onEndOfFileParam = value; }
        }

        public TaskState State
        {
            get { return m_currentState; }
            set { m_currentState = value; }
        }

        public _ProcessCommunicationInfo ProcessCommunicationInfo
        {
            get { return m_processCommunicationInfo; }
            set { m_processCommunicationInfo = value; }
        }

        public string InterfaceName
        {
            get { return m_interfaceName; }
            set { m_interfaceName = value; }
        }

        public String PathDownload
        {
            get { return m_pathDownload; }
            set { m_pathDownload = value; }
        }

        public String PathProgram
        {
            get { return m_pathProgram; }
            set { m_pathProgram = value; }
        }

        public String PathInvalid
        {
            get { return m_pathInvalid; }
            set { m_pathInvalid = value; }
        }

        /// <summary>
        /// Builds a fresh transaction from the current communication info. The reader code comes
        /// from m_download.GuardusId, so the header callback must have stored the device id first.
        /// </summary>
        protected void TransactionStarted()
        {
            m_dwlTransaction = new _DownloadTransaction();
            m_dwlTransaction.Reset();

            m_dwlTransaction.TransactionCode = m_processCommunicationInfo.TransactionCode;
            m_dwlTransaction.InterfaceCode = m_processCommunicationInfo.DownloadInterfaceCode;
            m_dwlTransaction.InterfacePort = m_processCommunicationInfo.PortNumber;
            m_dwlTransaction.Host = m_processCommunicationInfo.Host;
            m_dwlTransaction.Type = CConstants._DownloadTransactionType.Download;
            m_dwlTransaction.Status = CConstants._TransactionStatus.Started;
            m_dwlTransaction.ReaderCode = m_download.GuardusId.SerialNumber;

            Notify(m_dwlTransaction);
        }

        /// <summary>
        /// Completes the transaction object that TransactionStarted created for the same file;
        /// PercentCompleted is forced to 100 whatever the status.
        /// </summary>
        protected void TransactionFinished(CConstants._TransactionStatus status, string fileName)
        {
            m_dwlTransaction.FinishedDateTime = DateTime.Now;
            m_dwlTransaction.InterfaceName = InterfaceName;
            m_dwlTransaction.Status = status;
            m_dwlTransaction.PercentCompleted = 100;
            m_dwlTransaction.FileName = fileName;

            Notify(m_dwlTransaction);
        }

        /// <summary>
        /// Starts a new upload: it resets the file counter and progress, stores the device id, and
        /// returns Ok. A param that is not a _GuardusId makes the cast throw, and the method
        /// returns Failed.
        /// </summary>
        public CGxProtocol._GxErrorCode ProcessWriteDataHeader(object param)
        {
            try
            {
                m_filesCount = 0;

                m_processCommunicationInfo.CurrentStep = 0;
                m_processCommunicationInfo.Status = CConstants._CommStatus.ReceivingData;

                Notify();

                m_download.GuardusId = (_GuardusId)param;

                m_errorCode = CGxProtocol._GxErrorCode.Ok;
            }
            catch (Exception)
            {
                m_errorCode = CGxProtocol._GxErrorCode.Failed;
            }

            return m_errorCode;
        }
        
        /// <summary>
        /// On success m_errorCode is returned unchanged, so a Failed value from an earlier callback
        /// stays reported until the next header sets Ok.
        /// </summary>
        public CGxProtocol._GxErrorCode ProcessWriteDataBlock(object param)
        {
            try
            {
                // The block count is zero only for the first block of a file, because ProcessEOF
                // clears the blocks, so every file starts its transaction here. A file after the
                // first one gets a new transaction code; the first keeps the code set in Execute.
                if (m_download.DataBlocks.Count == 0)
                {
                    if (m_filesCount > 0)
                        m_processCommunicationInfo.TransactionCode = CProcessComunication.NewTransactionCode;
                    TransactionStarted();
                }

                m_download.DataBlocks.Add((_CollectorGPRSDataBlock)param);
                // Progress counts blocks within the current file; ProcessEOF then rounds it to the
                // file boundary.
                m_processCommunicationInfo.CurrentStep++;

                Notify();
            }
            catch (Exception)
            {
                m_errorCode = CGxProtocol._GxErrorCode.Failed;
            }

            return m_errorCode;
        }

        /// <summary>
        /// Serializes the blocks gathered for the file into memory and clears them, so the next
        /// block opens a new transaction. Then it saves, reports and optionally copies the file.
        /// Any exception sets Failed.
        /// </summary>
        public CGxProtocol._GxErrorCode ProcessEOF(out CCollectorGPRSProtocol._OnEndOfFileParam param)
        {
            param = m_onEndOfFileParam;

            try
            {
                byte[] buffer;
                string filePath;

                MemoryStream memStream = new MemoryStream();
                m_download.SaveTo(memStream);
                m_download.DataBlocks.Clear();
                memStream.Flush();
                buffer = memStream.ToArray();
                memStream.Close();

                bool confirmed = false;

                // Devices other than the CollectorGPRS model are saved as confirmed, with the
                // "~CTS" prefix; CollectorGPRS files get "~" and are left unconfirmed.
                if (m_download.GuardusId.Model != _GuardusType.CollectorGPRS)
                {
                    confirmed = true;
                }

                CUtil.SaveFile(buffer, buffer.Length, m_pathDownload, (confirmed) ? "~CTS" : "~", m_download.GuardusId.SerialNumber.ToString('F'), confirmed, out filePath);

                m_filesCount++;
                // Example: after the third file, CurrentStep becomes 3 × 100 = 300 of 5000,
                // whatever the number of blocks received.
                m_processCommunicationInfo.CurrentStep = (m_filesCount * _MAX_BLOCKS_PEER_FILE);

                Notify();

                TransactionFinished(CConstants._TransactionStatus.Completed, Path.GetFileName(filePath));

                // The copy reuses the same bytes, always with the "~" prefix and unconfirmed;
                // filePath is overwritten, but the transaction has already been reported with the
                // first name.
                if (MakeDownloadCopy)
                {
                    CUtil.SaveFile(buffer, buffer.Length, PathDownloadCopy, "~", m_download.GuardusId.SerialNumber.ToString('F'), false, out filePath);
                }
            }
            catch
            {
                m_errorCode = CGxProtocol._GxErrorCode.Failed;
            }

            return m_errorCode;
        }

        public CGxProtocol._GxErrorCode ProcessOnEndOfTransmition()
        {
            m_endOfTransmitionReceived = true;

            return CGxProtocol._GxErrorCode.Ok;
        }

        /// <summary>
        /// The client's socket must already be connected, because its remote endpoint text becomes
        /// the reported port.
        /// </summary>
        public CProcessCollectorGprs(CTCPClient communication)
        {
            m_communication = communication;

            m_download = new CCollectorGprsData();

            m_processCommunicationInfo = new _ProcessCommunicationInfo(_InterfaceCode.TcpIpServer);
            m_processCommunicationInfo.Status = _CommStatus.Connected;
            m_processCommunicationInfo.Port = communication.Socket.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// Only for models other than CollectorGPRS: it looks up a pending programming file for the
        /// device and sends it as one block. It then closes the transfer with a 30000 timeout. End
        /// of transmission is sent whether or not a file was found.
        /// </summary>
        public void SendProgramming(CCollectorGPRSProtocol protocol)
        {
            if (m_download.GuardusId.Model != _GuardusType.CollectorGPRS)
            {
                _ProgramSchedule programSchedule = new _ProgramSchedule();
                string path = CUtil.FindProgramming(m_download.GuardusId, PathProgram, PathInvalid, false, ref programSchedule);

                if (path != null)
                {
                    FileStream fileMemory = File.OpenRead(path);

                    // The file is read from ProgrammingOffset to its end; for example, a 1000-byte
                    // file with offset 64 gives a 936-byte buffer.
                    byte[] buffer = new byte[fileMemory.Length - programSchedule.ProgrammingOffset];

                    fileMemory.Position = programSchedule.ProgrammingOffset;
                    fileMemory.Read(buffer, 0, buffer.Length);

                    fileMemory.Close();

                    // Passed by ref to SendCloseDataBlock; the value left after the call decides
                    // whether the programming counts as accepted.
                    CCollectorGPRSProtocol._OnEndOfFileParam param = CCollectorGPRSProtocol._OnEndOfFileParam.DeleteFile;

                    protocol.SendWriteDataHeader(m_download.GuardusId);
                    protocol.SendWriteDataBlock(0, buffer, 0, buffer.Length);

                    if (protocol.SendCloseDataBlock(30000, ref param))
                    {
                        // Only a zero value records the programming time, writes a .prd schedule
                        // when a host is set, and deletes the source file. Otherwise the file
                        // stays for a later attempt.
                        if ((byte)param == 0)
                        {
                            programSchedule.DataTimeProgrammed = CDateTime.DateTimeToUnixTime(DateTime.Now);

                            if (programSchedule.Host != null)
                            {
                                programSchedule.Status = _ProgramSchedule._Status.Programmed;
                                programSchedule.SaveToFile(CUtil.GetNewFileName(PathProgram, "~", m_download.GuardusId.SerialNumber.ToString('F'), ".prd"));
                            }

                            File.Delete(path);
                        }
                    }
                }

                protocol.SendEndOfTransmition();
            }
        }

        #region IBackGroundTask Members

        public void Execute()
        {
            try
            {
                m_processCommunicationInfo.Status = CConstants._CommStatus.Connected;

                // The total assumes at most 50 files of 100 steps each; actual progress comes from
                // the callbacks.
                m_processCommunicationInfo.TotalSteps = _MAX_FILES * _MAX_BLOCKS_PEER_FILE;
                m_processCommunicationInfo.CurrentStep = 0;

                // The first file keeps this code; later files in the same session get new ones in
                // ProcessWriteDataBlock.
                m_processCommunicationInfo.TransactionCode = CProcessComunication.NewTransactionCode;

                Notify();

                m_errorCode = CGxProtocol._GxErrorCode.Ok;

                State = CBackGroundWorker.TaskState.Running;

                CCollectorGPRSProtocol protocol = new CCollectorGPRSProtocol(m_communication);

                protocol.OnWriteDataHeader = ProcessWriteDataHeader;
                protocol.OnWriteDataBlock = ProcessWriteDataBlock;
                protocol.OnEndOfFile = ProcessEOF;
                protocol.OnEndOfTransmition = ProcessOnEndOfTransmition;

                protocol.StartReceive();

                // The timeout handler closes the connection, which ends the wait loop through
                // IsOpen.
                protocol.OnTimeout += new EventHandler(protocol_OnTimeout);

                while ((!m_endOfTransmitionReceived) && (State == CBackGroundWorker.TaskState.Running) && (protocol.Communication.IsOpen()))
                {
                    Thread.Sleep(1000);
                }

                protocol.StopReceive();

                // A closed connection here means the upload did not end normally; throwing skips
                // programming and sets the Error state.
                if (protocol.Communication.IsOpen() == false)
                {
                    throw new Exception();
                }

                SendProgramming(protocol);

                // Forces progress to 100% however many files arrived.
                m_processCommunicationInfo.CurrentStep = m_processCommunicationInfo.TotalSteps;

                Notify();

                m_processCommunicationInfo.Status = CConstants._CommStatus.Restarting;

                Notify();

                protocol.Communication.Close();

                State = CBackGroundWorker.TaskState.Finished;

                Notify();
            }
            catch (Exception)
            {
                State = CBackGroundWorker.TaskState.Error;
            }

            // Runs on both success and error paths, so the connection is closed even when an
            // exception ended the task.
            m_communication.Close();
        }

        /// <summary>
        /// Closes the client on a protocol timeout; the wait loop in Execute then sees the
        /// connection closed and ends the task with an error.
        /// </summary>
        void protocol_OnTimeout(object sender, EventArgs e)
        {
            if (m_communication != null)
            {
                m_communication.Close();
            }
        }

        /// <summary>
        /// Setting Canceled stops the wait loop in Execute on its next check, and closing the
        /// client interrupts any transfer in progress.
        /// </summary>
        public void Cancel()
        {
            State = CBackGroundWorker.TaskState.Canceled;

            m_communication.Close();

            m_processCommunicationInfo.Status = CConstants._CommStatus.Disconnected;

            Notify();
        }
        #endregion
    }
}
