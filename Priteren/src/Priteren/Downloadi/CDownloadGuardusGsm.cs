/*
 * Network download interface for GSM devices. Each socket passed to ProcessOnConnected becomes a
 * GuardusGsmProtocolHandle, built with the download, programming, invalid and copy paths from the
 * comm-center settings and with the listener given to the constructor. Handles stay in a locked
 * list until their finish event removes them. Close cancels whichever handles remain and then
 * closes the base. Open relabels the interface info as GolDroid before the base opens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;

using Priteren.Common;
using  Priteren.Protocol.Hardware.GuardusGsm;

namespace Priteren.Downloadi
{
    using Constants = Priteren.Common.Constants;
    public class CDownloadGuardusGsm : CDownloadNet
    {
        /// <summary>
        /// Shared by every handle this object creates.
        /// </summary>
        private GuardusGsmProtocolHandle.IListener m_listener;
        private List<GuardusGsmProtocolHandle> m_protocolList;        

        /// <summary>
        /// Read through to the application config on each access, so paths are taken fresh for
        /// every connection.
        /// </summary>
        protected ApplicationConfig.CConfigCommCenter Configuration
        {
            get
            {
                return DataModule.CDataModuleControl.GetApplicationConfig().CommCenter;
            }
        }
        protected string PathDownload
        {
            get
            {
                return Configuration.PathDownload;
            }
        }
        protected string PathProgramming
        {
            get
            {
                return Configuration.PathProgram;
            }
        }
        protected string PathInvalid
        {
            get
            {
                return Configuration.PathInvalid;
            }
        }

        public CDownloadGuardusGsm(GuardusGsmProtocolHandle.IListener listener)
           :base()
        {
            m_listener = listener;
            m_protocolList = new List<GuardusGsmProtocolHandle>();
        }

        protected override void ProcessOnConnected(ref Socket socket)
        {
            try
            {                                
                // Settings are read per connection, so a config change applies to the next device
                // that connects.
                string keyDirectory = Configuration.PathDownloadCopy;
                bool keepCopyDirectory = Configuration.MakeDownloadCopy;

                // If building the handle throws, the exception is swallowed and nothing is added
                // to the list.
                GuardusGsmProtocolHandle local = new GuardusGsmProtocolHandle(socket, PathDownload, PathProgramming, PathInvalid, keyDirectory, keepCopyDirectory, m_listener);
                local.Timeout = 1000;

                // The finish handler removes the handle from the list; the list is locked, since
                // Close iterates it.
                local.OnFinish += new EventHandler(handle_OnFinish);
                // Subscribes the handler current now; a later change to OnNotify does not reach
                // this handle.
                local.OnNotify += OnNotify;
                
                lock (m_protocolList)
                {
                    m_protocolList.Add(local);
                }
            }
            catch (Exception)
            {
            }
        }

        private void handle_OnFinish(object sender, EventArgs e)
        {
            try
            {
                lock (m_protocolList)
                {
                    m_protocolList.Remove((GuardusGsmProtocolHandle)sender);
                }
            }
            catch (Exception)
            {
            }
        }

        public override bool Open(int port, EventHandler onNotify)
        {
            // Set on the field before base.Open runs, so the GolDroid code and name are in place
            // when the base opens.
            m_interfaceInfo.DownloadInterfaceCode = Constants._InterfaceCode.GolDroid;
            m_interfaceInfo.InterfaceName = "GOL - Droid";

			bool ret = false;

			ret = base.Open(port, onNotify);

            return ret;
        }
        public override bool Close()
        {
            GuardusGsmProtocolHandle[] protocols;
            // The list is copied and cleared under the lock, and each handle is cancelled outside
            // it. handle_OnFinish takes the same lock, so that lock is not held while Cancel runs,
            // and the copy keeps a removal from changing the collection being looped over. After
            // Clear, such a removal finds nothing.
            lock (m_protocolList)
            {
                protocols = m_protocolList.ToArray();
                m_protocolList.Clear();
            }
            foreach (GuardusGsmProtocolHandle protocol in protocols)
			{
				protocol.Cancel();
			}
            
            // The base closes only after every tracked handle has been cancelled.
            return base.Close();
        }
    }
}
