/*
 * Network download interface for GPRS collectors. The constructor labels the interface and caps
 * its buffer at 240 bytes. Each socket passed to ProcessOnConnected gets a CProcessCollectorGprs,
 * configured from the application's comm-center settings and queued on its own CBackGroundWorker.
 * Workers are tracked in a list guarded by locking the list itself: a worker is disposed and
 * removed when its task finishes, and Close disposes whatever remains after the base class closes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;


using Priteren.Downloadi.ProcessCommunication;
using Priteren.Communication;
using Priteren.Communication.TCPIP;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Common;


namespace Priteren.Downloadi
{
    using Structs = Priteren.Common.Structs;
    using Constants = Priteren.Common.Constants;
    public class CDownloadCollectorGPRS : CDownloadNet
    {
        /// <summary>
        /// Reported as MaxBufferSize in the interface id.
        /// </summary>
        protected const int _MAX_DATA_LEN_TO_RECV = 240;


        /// <summary>
        /// Read through to the application config on every access, so each new connection uses the
        /// settings current at that moment.
        /// </summary>
        protected ApplicationConfig.CConfigCommCenter Configuration
        {
            get
            {
                return DataModule.CDataModuleControl.GetApplicationConfig().CommCenter;
            }
        }

        /// <summary>
        /// Workers not yet finished; every access locks this list so adds, finish-time removals and
        /// Close do not interleave.
        /// </summary>
        private List<CBackGroundWorker> m_backgroudWorkers;

        public CDownloadCollectorGPRS()
            : base()
        {   
            m_backgroudWorkers = new List<CBackGroundWorker>();

            Structs._InterfaceId interfaceId = this.InterfaceId;
            interfaceId.AppFwVersion        = new Priteren.Common.Structs._Version(0);
            interfaceId.HardwareId          = Constants._InterfaceCode.CollectorGPRS;
            interfaceId.InterfaceName       = "Download GPRS";
            interfaceId.MaxBufferSize       = _MAX_DATA_LEN_TO_RECV;
            interfaceId.MonFwVersion        = new Priteren.Common.Structs._Version(0);
            interfaceId.SerialNumber        = 0;
            this.InterfaceId = interfaceId;

            Structs._DownloadInterfaceInfo    interfaceInfo                     = InterfaceInfo;
            interfaceInfo.DownloadInterfaceCode                                 = m_interfaceId.HardwareId;
            interfaceInfo.InterfaceName                                         = interfaceId.InterfaceName;
            interfaceInfo.IrSupport                                             = false;
            interfaceInfo.Port                                                  = "0";
            interfaceInfo.Status                                                = Common.Constants._CommStatus.Disconnected;
            this.InterfaceInfo                                                  = interfaceInfo;
        }

        protected void BackgroundWorkerAdd(CBackGroundWorker backgroundWorker)
        {
            try
            {
                // Any exception is swallowed, so a failed add leaves the worker untracked, though
                // the caller still queues its task.
                lock (m_backgroudWorkers)
                {
                    m_backgroudWorkers.Add(backgroundWorker);
                }
            }
            catch
            {
            }
        }
        public void BackgroudWorkerRemoveAll()
        {
            try
            {
                lock (m_backgroudWorkers)
                {
                    // A worker finishing during this loop waits on the lock, then finds itself
                    // already gone; List.Remove then returns false instead of throwing.
                    foreach (CBackGroundWorker bgWorker in m_backgroudWorkers)
                    {
                        bgWorker.Dispose();
                    }
                    m_backgroudWorkers.Clear();
                }
            }
            catch
            {
            }
        }
        protected void BackgroudWorkerFinished(object sender, EventArgs args)
        {
			try
            {
                lock (m_backgroudWorkers)
                {                    
                    ((CBackGroundWorker)sender).Dispose();
                    // Disposal and removal happen in one locked step, so Close never sees a worker
                    // that is half removed.
                    m_backgroudWorkers.Remove((CBackGroundWorker)sender);
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void ProcessOnConnected(ref Socket socket)
        {          
            CProcessCollectorGprs processCollectorGprs = new CProcessCollectorGprs(new CTCPClient(socket));

            // DownloadCollectorNetClearData selects DeleteFile, otherwise HoldFile, as the
            // end-of-file action.
            processCollectorGprs.ActionAfterDownload    = this.Configuration.DownloadCollectorNetClearData ? CCollectorGPRSProtocol._OnEndOfFileParam.DeleteFile : CCollectorGPRSProtocol._OnEndOfFileParam.HoldFile;
            processCollectorGprs.InterfaceName          = this.InterfaceId.InterfaceName;            
            processCollectorGprs.MakeDownloadCopy       = this.Configuration.MakeDownloadCopy;
            // The process gets the notify handler current at connect time; a handler set later
            // does not reach this connection.
            processCollectorGprs.OnNotify               = this.OnNotify;
            processCollectorGprs.PathDownload           = this.Configuration.PathDownload;            
            processCollectorGprs.PathDownloadCopy       = this.Configuration.PathDownloadCopy;
            processCollectorGprs.PathInvalid            = this.Configuration.PathInvalid;            
            processCollectorGprs.PathProgram            = this.Configuration.PathProgram;

            CBackGroundWorker bgWorker = new CBackGroundWorker();
            // Added to the list before the finish handler is attached and the task queued, so the
            // worker is tracked before it can finish and remove itself.
            BackgroundWorkerAdd(bgWorker);
            bgWorker.OnTaskFinished += new EventHandler(BackgroudWorkerFinished);
            bgWorker.EnqueueTask(processCollectorGprs);
        }

        public override bool Close()
        {           
            bool ret;

            // The base result is what Close returns; disposing the workers does not change it.
            ret = base.Close();
            this.BackgroudWorkerRemoveAll();

            return ret;
        }
    }
}
