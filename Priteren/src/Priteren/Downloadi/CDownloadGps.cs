/*
 * Accepts personal GPS tracker connections on the inherited network listener and passes each
 * socket to a CProcessGps task running on its own CBackGroundWorker. The workers are kept in a
 * list that is locked on every access. A worker's finish event removes it from the list and
 * disposes of it, and Close stops the listener before disposing of any workers still listed. Paths
 * are read from the application config for each new connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Priteren.Downloadi.ProcessCommunication;
using Priteren.Communication;
using Priteren.Communication.TCPIP;
using Priteren.Common;


namespace Priteren.Downloadi
{
    using Structs = Priteren.Common.Structs;
    using Constants = Priteren.Common.Constants;
    /// <summary>
    /// Serves personal GPS trackers, one background worker per connection.
    /// </summary>
    public class CDownloadGps : CDownloadNet
    {        
        /// <summary>
        /// Touched by connection threads, finish handlers and Close, so every access locks on the
        /// list itself.
        /// </summary>
        private List<CBackGroundWorker> m_backgroudWorkers;


        protected ApplicationConfig.CConfigCommCenter Configuration
        {
            get
            {
                // Fetched on each access, so config changes apply to the next connection rather
                // than to running ones.
                return DataModule.CDataModuleControl.GetApplicationConfig().CommCenter;
            }
        }

        public CDownloadGps()
            : base()
        {
            m_backgroudWorkers = new List<CBackGroundWorker>();

            // The identity is read into a local, edited, then assigned back through the setter so
            // the changes take effect.
            Structs._InterfaceId interfaceId = this.InterfaceId;
            interfaceId.AppFwVersion = new Priteren.Common.Structs._Version(0);
            interfaceId.HardwareId = Constants._InterfaceCode.PersonalTrackerGps;
            interfaceId.InterfaceName = "Personal Tracker GPS";
            interfaceId.MaxBufferSize = 0;
            interfaceId.MonFwVersion = new Priteren.Common.Structs._Version(0);
            interfaceId.SerialNumber = 0;
            this.InterfaceId = interfaceId;

            Structs._DownloadInterfaceInfo interfaceInfo = InterfaceInfo;
            // Read from the field, assuming the InterfaceId setter just stored the code there.
            interfaceInfo.DownloadInterfaceCode = m_interfaceId.HardwareId;
            interfaceInfo.InterfaceName = interfaceId.InterfaceName;
            interfaceInfo.IrSupport = false;
            interfaceInfo.Port = "0";
            interfaceInfo.Status = Common.Constants._CommStatus.Disconnected;
            this.InterfaceInfo = interfaceInfo;
        }

        protected void BackgroundWorkerAdd(CBackGroundWorker backgroundWorker)
        {
            try
            {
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
                    // Disposal happens while the lock is held; a finish handler that fires
                    // meanwhile waits, then finds its worker already cleared.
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
        /// <summary>
        /// Removes the worker from the list, then disposes of it, which ends its thread.
        /// </summary>
        protected void BackgroudWorkerFinished(object sender, EventArgs args)
        {
            try
            {
                lock (m_backgroudWorkers)
                {
                    // Only the removal is locked; Dispose runs after the lock is released.
                    m_backgroudWorkers.Remove((CBackGroundWorker)sender);
                }
                ((CBackGroundWorker)sender).Dispose();
            }
            catch
            {
            }
        }
        protected override void ProcessOnConnected(ref Socket socket)
        {            
            // Each connection gets its own process object, fully configured before it is queued.
            CProcessGps processGps = new CProcessGps(new CTCPClient(socket));
            processGps.PathDownload = this.Configuration.PathDownload;
            processGps.InterfaceName = this.InterfaceId.InterfaceName;
            processGps.OnNotify = this.OnNotify;
            
            // Here the task is queued before the finish handler is attached and before the worker
            // is added to the list.
            CBackGroundWorker bgWorker = new CBackGroundWorker();
            bgWorker.EnqueueTask(processGps);
            bgWorker.OnTaskFinished += new EventHandler(BackgroudWorkerFinished);           
            BackgroundWorkerAdd(bgWorker);
        }

        public override bool Close()
        {
            bool ret;

            // The listener is closed first, so no new workers join the list while the remaining
            // ones are disposed; only the listener's result is returned.
            ret = base.Close();
            this.BackgroudWorkerRemoveAll();
            return ret;
        }
    }
}
