/*
 * Connects SDK commands from a CCommCenterCommunicationProtocol to one download interface
 * (IDownloadi) and the Guardus device it reaches, and returns a protocol status code for each
 * command. The host supplies delegates that open, look up and release interfaces. Every Process
 * method turns a CSDKServerException into its carried status and most other exceptions into
 * ErrUnknown. Most device commands are serialized through a one-slot semaphore guarded by a
 * tick-based lock code, and long work runs on background threads that poll about once a second,
 * watch the shared cancel flag and release the lock with their own code when they end. Interface
 * events become notifications or start a background programming job, and disconnect callbacks
 * release the interface.
 */
using System;
using System.Collections.Generic;
using Priteren.Protocol.Application;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Common.Structs;
using Priteren.Common.Constants;
using System.IO;
using Microsoft.Win32;
using Priteren.Downloadi;
using System.Threading;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Firmware;
using Priteren.Protocol.Hardware;

namespace Priteren.Pelnevik.SDK
{
    /// <summary>
    /// The listener methods near the end of the class (connection lost, disconnected, programming
    /// confirmation and cancel) are how the protocol object calls back into this server once the
    /// Protocol setter has registered it.
    /// </summary>
    public class CSDKServer : CCommCenterCommunicationProtocol.IEventListener, CBaseProtocol.IEventListener
    {
        /// <summary>
        /// Besides receiving commands, its Communication.IsOpen() is polled by the dump and tools
        /// loops to decide whether to keep retrying or to release the interface.
        /// </summary>
        private CCommCenterCommunicationProtocol m_protocol;
        /// <summary>
        /// Command that last took the lock; it is only read to build the busy message when Lock
        /// times out.
        /// </summary>
        private CCommCenterCommunicationProtocol._Command m_commandRunning;
        /// <summary>
        /// Token of the current lock holder, set by Lock from DateTime.Now.Ticks; Unlock(Int64)
        /// releases the semaphore only when its argument equals this value.
        /// </summary>
        private Int64 m_lockCode;
        /// <summary>
        /// Binary semaphore (maximum count 1) that keeps locked commands from overlapping; the
        /// constructor leaves it free.
        /// </summary>
        private Semaphore m_lockToRunCommand;
        /// <summary>
        /// Carries the test parameters from ProcessRunToolsCmd to the ProcessRunTools thread; it is
        /// written before that thread starts.
        /// </summary>
        private CGuardusTools._ToolsTestParams m_toolsParam;        
        /// <summary>
        /// Interface currently in use, set by ProcessOpenNewInterfaceCmd or ProcessGetInterfaceCmd
        /// and set to null by ProcessReleaseInterfaceCmd; most commands use it without a null
        /// check, so with no interface they end in a NullReferenceException mapped to ErrUnknown.
        /// </summary>
        private IDownloadi m_dowloadi;
        /// <summary>
        /// Stop flag shared with the background loops: each loop thread sets it to false when it
        /// starts, and ProcessCancelCmd sets it to true so the loop exits at its next check.
        /// </summary>
        private Boolean m_cancel;
        /// <summary>
        /// Second listener that receives programming confirmation and cancel calls; when it is null
        /// those calls answer ErrFail.
        /// </summary>
        private CCommCenterCommunicationProtocol.IEventListener m_eventListener;
        /// <summary>
        /// Handler chained onto each CProcessGuardus created in ProcessDevice, so host code
        /// receives that job's notifications.
        /// </summary>
        private event EventHandler m_onNotify;

        public CCommCenterCommunicationProtocol Protocol
        {
            get
            {
                return m_protocol;
            }
            set
            {
                m_protocol = value;
                // Assigning a protocol also registers this server as its event listener; assigning
                // null throws here.
                m_protocol.EventListener = this;
            }
        }

        /// <summary>
        /// Host callback that returns the already known interface for a code, or null when there is
        /// none.
        /// </summary>
        public delegate Priteren.Downloadi.IDownloadi OnGetInterfaceCmdDelegate(Priteren.Common.Constants._InterfaceCode interfaceCode);
        public OnOpenNewInterfaceCmdDelegate OnOpenNewInterfaceCmd;
        public OnGetInterfaceCmdDelegate OnGetInterfaceCmd;

        /// <summary>
        /// Host callback that opens an interface on a port; only whether it returns null is
        /// checked, and the interface actually kept is fetched again through OnGetInterfaceCmd.
        /// </summary>
        public delegate Priteren.Downloadi.IDownloadi OnOpenNewInterfaceCmdDelegate(Priteren.Common.Constants._InterfaceCode interfaceCode, int port);

        /// <summary>
        /// Host callback given the interface when it is released; ProcessReleaseInterfaceCmd
        /// requires it to be set.
        /// </summary>
        public delegate void OnReleasedInterfaceDelegate(Priteren.Downloadi.IDownloadi processComm);
        public OnReleasedInterfaceDelegate OnReleasedInterface;

        public string GetFirmwareRepositoryPath()
        {
            // Install path from HKLM\Software\Priteren\Common Files\SAF32\Setup, value InstallDir; a
            // missing key gives a null reference and an exception.
            string str1 = (string)(Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Priteren").OpenSubKey("Common Files").OpenSubKey("SAF32").OpenSubKey("Setup").GetValue("InstallDir"));
            // Worked value: with InstallDir "C:\App" on Windows the result is "C:\App\Firmware\",
            // and the trailing separator comes from this string.
            string str2 = "Firmware" + Path.DirectorySeparatorChar;
            return Path.Combine(str1, str2);

        }

        /// <summary>
        /// Returns the field directly; the class uses this property and m_dowloadi interchangeably.
        /// </summary>
        public IDownloadi Downloadi
        {
            get { return m_dowloadi; }
        }

        public CSDKServer()
        {
            // Created with count 0 and maximum 1, then released once, so the lock starts free; a
            // further Release while it is free throws SemaphoreFullException.
            m_lockToRunCommand = new Semaphore(0, 1);
            m_lockToRunCommand.Release();
        }

        /// <summary>
        /// Runs the default constructor first so the semaphore exists before the protocol setter
        /// registers this object as listener.
        /// </summary>
        public CSDKServer(CCommCenterCommunicationProtocol protocol, CCommCenterCommunicationProtocol.IEventListener eventListener)
            : this()
        {
            this.Protocol = protocol;
            m_eventListener = eventListener;
        }

        public EventHandler OnNotify
        {
            get
            {
                return m_onNotify;
            }
            set
            {
                m_onNotify = value;
            }
        }

        /// <summary>
        /// Background body of ProcessDumpCmd: it announces Starting, then Ready, and calls
        /// MemoryDump each second until it returns true, the cancel flag is set or the link closes;
        /// at the end it announces Suspended and frees the lock it was started with.
        /// </summary>
        private void ProcessMemoryDump(object param)
        {
            // The lock code arrives boxed as object because it is passed through
            // Thread.Start(object).
            Int64 lockCode = (Int64)param;
            _ProcessCommunicationInfo uploadInfo = new _ProcessCommunicationInfo();
            uploadInfo.Empty();
            try
            {
                m_cancel = false;
                _InterfaceId interfaceId = new _InterfaceId();

                // Reads the interface id with a 1000 timeout so the notifications carry the
                // hardware id and port of this interface.
                Downloadi.GetInterfaceId(ref interfaceId, 1000);
                uploadInfo.DownloadInterfaceCode = interfaceId.HardwareId;
                uploadInfo.Port = Downloadi.GetCommPort();
                // A single new transaction code is used for every notification of this dump, so
                // listeners can group Starting, Ready and Suspended together.
                uploadInfo.TransactionCode = CProcessComunication.NewTransactionCode;
                
                uploadInfo.Status = _CommStatus.Starting;
                Downloadi.ProcessCommunication.Notify(uploadInfo, uploadInfo.TransactionCode);
                while (!m_cancel)
                {
                    // Ready is sent on the first pass only; if MemoryDump changes the status
                    // through its ref parameter, the next pass sends Ready again.
                    if (uploadInfo.Status != _CommStatus.Ready)
                    {
                        uploadInfo.Status = _CommStatus.Ready;
                        Downloadi.ProcessCommunication.Notify(uploadInfo, uploadInfo.TransactionCode);
                    }
                    if (Downloadi.ProcessCommunication.MemoryDump(ref uploadInfo))
                        break;
                    // While the link is open the loop waits a second and retries; once it is
                    // closed the interface is released, which also sets the cancel flag and frees
                    // the lock through ProcessCancelCmd.
                    if (m_protocol.Communication.IsOpen())
                        System.Threading.Thread.Sleep(1000);
                    else
                    {
                        ProcessReleaseInterfaceCmd();
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Suspended is only announced when the status has left _CommStatus.unknown, that
                // is when the notifications got at least as far as setting Starting.
                if (uploadInfo.Status != _CommStatus.unknown)
                {
                    // Downloadi can be null here because a release during the loop sets m_dowloadi
                    // to null.
                    if (Downloadi != null && Downloadi.ProcessCommunication != null)
                    {
                        uploadInfo.Status = _CommStatus.Suspended;
                        Downloadi.ProcessCommunication.Notify(uploadInfo, uploadInfo.TransactionCode);
                    }
                }
                // Frees the lock with this thread's own code; if a cancel has already released it,
                // the extra Release is absorbed by Unlock's catch.
                Unlock(lockCode);
            }
        }

        /// <summary>
        /// Handler for the interface's OnIdentifierRead event: it wraps the identifier with the
        /// interface code and the local read time and sends it as a notification under a fresh
        /// transaction code; any exception, such as a missing interface after release, is dropped.
        /// </summary>
        public void OnIdentifierRead(_IdentifierCode identifier)
        {
            try
            {
                _EventIdentifierRead eventIdentifier = new _EventIdentifierRead();
                eventIdentifier.Identifier = identifier;
                eventIdentifier.ReadOn = this.Downloadi.ProcessCommunication.InterfaceInfo.DownloadInterfaceCode;
                eventIdentifier.ReadAt = System.DateTime.Now;
                Downloadi.ProcessCommunication.Notify(eventIdentifier, CProcessComunication.NewTransactionCode);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Background body of ProcessStartIdentifyProbeCmd: it calls IdentifyProbe once a second
        /// until it returns OK or the cancel flag is set, then sends the id and frees the lock.
        /// </summary>
        private void IdentifyProbeThread(object param)
        {
            Int64 lockCode = (Int64)param;
            try
            {
                m_cancel = false;
                _GuardusId guardusId = new _GuardusId();

                while (!m_cancel)
                {
                    if (IdentifyProbe(ref guardusId) == CCommCenterCommunicationProtocol._Status.OK)
                    {
                        // The device id is sent with transaction code 0 instead of a new
                        // transaction code.
                        Downloadi.ProcessCommunication.Notify(guardusId, 0);
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                Unlock(lockCode);
            }
        }

        /// <summary>
        /// Background body of ProcessRunToolsCmd: it retries RunTools with m_toolsParam once a
        /// second until it returns true, the cancel flag is set or the link closes, in which case
        /// the interface is released.
        /// </summary>
        private void ProcessRunTools(object param)
        {
            Int64 lockCode = (Int64)param;
            try
            {
                m_cancel = false;
                while (!m_cancel)
                {
                    if (this.Downloadi.ProcessCommunication.RunTools(m_toolsParam))
                        break;
                    if (m_protocol.Communication.IsOpen())
                        System.Threading.Thread.Sleep(1000);
                    else
                    {
                        ProcessReleaseInterfaceCmd();
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            // The lock is released after the try block; the catch does not throw, so this line is
            // always reached.
            Unlock(lockCode);
        }

        /// <summary>
        /// Releases whichever command currently holds the lock, because it passes the current
        /// m_lockCode; ProcessCancelCmd uses it to free a lock it did not take.
        /// </summary>
        private void Unlock()
        {
            Unlock(m_lockCode);
        }

        /// <summary>
        /// Releases the semaphore only for the caller holding the current token, and swallows any
        /// failure such as releasing an already free semaphore.
        /// </summary>
        private void Unlock(Int64 lockCode)
        {
            try
            {
                // Example: a command locked with token 638000000000000000 and a later command then
                // locked with a new token; the first command's late Unlock no longer matches, so
                // it cannot free the second command's lock. The -1 and 0 defaults used when Lock
                // throws do not match a tick value once one has been stored.
                if (m_lockCode == lockCode)
                    m_lockToRunCommand.Release();
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Takes the command lock or fails fast; on success it records the command and returns a
        /// new token that must be passed back to Unlock.
        /// </summary>
        private Int64 Lock(CCommCenterCommunicationProtocol._Command command)
        {
            // Waits at most 1000 ms; when another command still holds the lock, this throws a
            // CSDKServerException with status ErrIdentifingProbe whose message names the running
            // command.
            if (m_lockToRunCommand.WaitOne(1000, false))
                m_commandRunning = command;
            else
                throw new CSDKServerException(String.Format("Commando em execução: {0}", m_commandRunning.ToString()), CCommCenterCommunicationProtocol._Status.ErrIdentifingProbe);

            // Ticks count 100-nanosecond units, so two locks taken at different moments get
            // different tokens.
            m_lockCode = System.DateTime.Now.Ticks;
            return m_lockCode;
        }

        /// <summary>
        /// Keeps the lock taken by program, download and read-button commands until the interface
        /// closes or its communication process stops, checking once a second; any exception simply
        /// ends the wait.
        /// </summary>
        private void WaitProcessRunning(object param)
        {
            Int64 lockCode = (Int64)param;
            try
            {
                while ((Downloadi.IsOpen()) && (Downloadi.ProcessCommunication.IsRunning()))
                    System.Threading.Thread.Sleep(1000);
            }
            catch { }
            Unlock(lockCode);
        }

        /// <summary>
        /// OnHandshake handler: when raised by a CProcessComunication, it starts a background
        /// Guardus job on that sender's interface in SDK programming mode and forwards the job's
        /// notifications to OnNotify.
        /// </summary>
        protected void ProcessDevice(object sender, EventArgs args)
        {
            if (sender is CProcessComunication)
            {
                IDownloadi downloadi = ((CProcessComunication)sender).Downloadi;
                CProcessGuardus process = new CProcessGuardus();
                // Delegate.Combine keeps any handler the new process already has and adds
                // OnNotify; when either side is null the other is used as is.
                process.OnNotify = (EventHandler)Delegate.Combine(process.OnNotify, OnNotify);
                process.SDKProgramming = true;
                process.DownloadBg(downloadi);
            }
        }

        /// <summary>
        /// Opens an interface through the host and makes it current: it adds the handshake modes to
        /// try, attaches this server's identifier and handshake handlers and sets
        /// StopAfterComplete; it returns OK or the failure status.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessOpenNewInterfaceCmd(_InterfaceCode interfaceCode, Int32 port)
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                // A null result means the host could not open the interface; a missing
                // OnOpenNewInterfaceCmd delegate throws a NullReferenceException here, which maps
                // to ErrUnknown.
                if (OnOpenNewInterfaceCmd.Invoke(interfaceCode, port) == null)
                    throw new CSDKServerException("Download-i não encontrada.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);

                m_dowloadi = OnGetInterfaceCmd.Invoke(interfaceCode);
                if (m_dowloadi == null)
                    throw new CSDKServerException("Download-i não encontrada.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);
                // Touch and 1-Wire handshakes are always added, and IR only when the interface
                // reports IrSupport; each entry is given the value 650.
                m_dowloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.ApplicationTouch, 650));
                m_dowloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.Application1Wire, 650));
                if (Downloadi.IrSupport)
                    Downloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.ApplicationIr, 650));
                // Each handler is removed before it is added, so calling this again on the same
                // interface leaves one subscription per handler, not two.
                m_dowloadi.ProcessCommunication.OnIdentifierRead -= new OnIdentifierReadDelegate(OnIdentifierRead);
                m_dowloadi.ProcessCommunication.OnHandshake -= new EventHandler(ProcessDevice);
                m_dowloadi.ProcessCommunication.OnIdentifierRead += new OnIdentifierReadDelegate(OnIdentifierRead);
                m_dowloadi.ProcessCommunication.OnHandshake += new EventHandler(ProcessDevice);
                m_dowloadi.ProcessCommunication.StopAfterComplete = true;                
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = Priteren.Protocol.Application.CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            return status;
        }

        /// <summary>
        /// Makes the host's interface for the code current without opening it: a held interface
        /// with a different code is released first, the host is asked only when none is held, and
        /// handlers are attached as in ProcessOpenNewInterfaceCmd but without adding handshake
        /// modes.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessGetInterfaceCmd(_InterfaceCode interfaceCode)
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                if (Downloadi != null)
                {
                    // Example: a held touch interface and a request for another code cause a
                    // release, after which Downloadi is null and the host lookup below runs.
                    if (Downloadi.ProcessCommunication.InterfaceInfo.DownloadInterfaceCode != interfaceCode)
                        ProcessReleaseInterfaceCmd();
                }
                if (Downloadi == null)
                    m_dowloadi = OnGetInterfaceCmd.Invoke(interfaceCode);
                if (Downloadi == null)
                    throw new CSDKServerException("Download-i não encontrada.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);

                Downloadi.ProcessCommunication.OnIdentifierRead -= new OnIdentifierReadDelegate(OnIdentifierRead);
                Downloadi.ProcessCommunication.OnHandshake -= new EventHandler(ProcessDevice);
                Downloadi.ProcessCommunication.OnIdentifierRead += new OnIdentifierReadDelegate(OnIdentifierRead);
                Downloadi.ProcessCommunication.OnHandshake += new EventHandler(ProcessDevice);
                Downloadi.ProcessCommunication.StopAfterComplete = true;                
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                // On failure the interface is released, so no half-configured interface stays
                // current.
                ProcessReleaseInterfaceCmd();
            }
            catch (System.Exception)
            {
                status = Priteren.Protocol.Application.CCommCenterCommunicationProtocol._Status.ErrUnknown;
                ProcessReleaseInterfaceCmd();
            }
            return status;
        }


        /// <summary>
        /// Cancels running work, restores the interface's default reading settings, detaches this
        /// server's handlers, hands the interface to the host's release callback and forgets it.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessReleaseInterfaceCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                // Cancelling first sets the stop flag and stops the process, so background loops
                // end before their interface is handed back.
                ProcessCancelCmd();
                if (Downloadi != null)
                {
                    Downloadi.ProcessCommunication.OnIdentifierRead -= new OnIdentifierReadDelegate(OnIdentifierRead);
                    Downloadi.ProcessCommunication.OnHandshake -= new EventHandler(ProcessDevice);
                    // Both reading modes are turned back on and StopAfterComplete is cleared,
                    // undoing the narrowing done by the SDK commands.
                    Downloadi.ProcessCommunication.TryToReadButton = true;
                    Downloadi.ProcessCommunication.TryToReadGuardus = true;
                    Downloadi.ProcessCommunication.StopAfterComplete = false;

                    // Without a release callback it returns ErrInvalidHandle, and m_dowloadi is
                    // then not cleared.
                    if (OnReleasedInterface == null)
                        throw new CSDKServerException("Handle inválido", CCommCenterCommunicationProtocol._Status.ErrInvalidHandle);

                    
                }

                // With no interface held, the callback is invoked with null, and the call still
                // returns OK.
                OnReleasedInterface.Invoke(this.Downloadi);
                m_dowloadi = null;
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = Priteren.Protocol.Application.CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            return status;
        }

        /// <summary>
        /// Starts the device communication process for Guardus only (button reading off) and
        /// returns OK as soon as it starts; the lock stays taken by a WaitProcessRunning thread
        /// until the process stops.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessProgramCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            Int64 lockCode = -1;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.SendProgram);

                Downloadi.ProcessCommunication.TryToReadButton = false;
                Downloadi.ProcessCommunication.TryToReadGuardus = true;
                if (!Downloadi.ProcessCommunication.Start())
                    throw new CSDKServerException("Erro iniciando programação do Guardus", CCommCenterCommunicationProtocol._Status.ErrClosingInterface);
                status = CCommCenterCommunicationProtocol._Status.OK;
                // The waiter thread owns the lock from here on; this method does not unlock on
                // success.
                new System.Threading.Thread(WaitProcessRunning).Start(lockCode);
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                // On failure the lock is freed with this call's own token; if Lock itself threw,
                // the token is still -1.
                Unlock(lockCode);
            }
            catch(System.Exception)
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Takes the Download command lock and then starts the process exactly like
        /// ProcessProgramCmd, with reading narrowed to Guardus and a waiter thread holding the lock
        /// until the process stops.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessDownloadCmd(uint downloaderId)
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            Int64 lockCode = -1;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.Download);

                Downloadi.ProcessCommunication.TryToReadButton = false;
                Downloadi.ProcessCommunication.TryToReadGuardus = true;
                if (!Downloadi.ProcessCommunication.Start())
                    throw new CSDKServerException("Erro iniciando programação do Guardus", CCommCenterCommunicationProtocol._Status.ErrClosingInterface);
                status = CCommCenterCommunicationProtocol._Status.OK;
                new System.Threading.Thread(WaitProcessRunning).Start(lockCode);
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                Unlock(lockCode);
            }
            catch (System.Exception)
            {
                Unlock(lockCode);
            }
            return status;
        }


        /// <summary>
        /// Stops all work: sets the cancel flag, stops the communication process and frees the lock
        /// whoever holds it. With no interface, Stop throws before Unlock, so the result is
        /// ErrUnknown and the lock is left as it is.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessCancelCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;

            try
            {
                // The flag is set before Stop so that polling threads see it at their next check.
                m_cancel = true;
                this.Downloadi.ProcessCommunication.Stop();
                Unlock();
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (System.Exception)
            {
            }
            return status;
        }

        /// <summary>
        /// Asks the interface to continue a tools run; it takes no lock and so can be used while
        /// ProcessRunTools holds it.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessContinueCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;

            try
            {
                this.Downloadi.ProcessCommunication.ContinueTools();
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (System.Exception)
            {
            }
            return status;
        }


        /// <summary>
        /// Takes the Dump lock, stops any running communication process and hands the lock to a
        /// ProcessMemoryDump thread; OK means the dump was started, not finished.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessDumpCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            Int64 lockCode = -1;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.Dump);

                if (Downloadi.ProcessCommunication.IsRunning())
                    Downloadi.ProcessCommunication.Stop();

                new System.Threading.Thread(ProcessMemoryDump).Start(lockCode);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                Unlock(lockCode);
            }
            catch (System.Exception)
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Reads one identifier directly from the interface with a 1000 timeout; it takes no lock
        /// and does not touch the communication process.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessGenericReadButtonCmd(ref _IdentifierCode identifier)
        {
            try
            {
                if (Downloadi.TBFirst(ref identifier, 1000))
                    return CCommCenterCommunicationProtocol._Status.OK;
                else
                    return CCommCenterCommunicationProtocol._Status.ErrFail;

            }
            catch (CSDKServerException e)
            {
                return e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                return CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
        }

        /// <summary>
        /// Narrows reading to buttons only and makes sure the process is running; a
        /// WaitProcessRunning thread then holds the lock until the process stops.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessReadButtonCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            Int64 lockCode = -1;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.StartReadButton);

                Downloadi.ProcessCommunication.TryToReadButton = true;
                Downloadi.ProcessCommunication.TryToReadGuardus = false;
                // An already running process counts as success. If Start returns false the status
                // stays ErrUnknown, yet the waiter is still started and finds the process not
                // running, so it frees the lock almost at once.
                if (Downloadi.ProcessCommunication.IsRunning())
                    status = CCommCenterCommunicationProtocol._Status.OK;
                else if (Downloadi.ProcessCommunication.Start())
                    status = CCommCenterCommunicationProtocol._Status.OK;

                new System.Threading.Thread(WaitProcessRunning).Start(lockCode);
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                Unlock(lockCode);
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Handshakes with the device, sends the learning mode on behalf of the SDK process and,
        /// whether or not that worked, resets the device with SleepClear before freeing the lock.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessSetLearningModeCmd(_LearningMode learningMode)
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            IGuardusAppProtocol guardusAppProtocol = null;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.SetLearnMode);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Priteren.Protocol.Hardware.Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);
                
                guardusAppProtocol = Downloadi.GetGuardusAppProtocol();

                // A false result from the device becomes ErrFail; a failed handshake has already
                // given ProbeNotFound.
                if (!guardusAppProtocol.TPSetLearningMode(_DownloaderProcess.SDK, learningMode, 1000))
                    throw new CSDKServerException("Erro enviando comando de modo aprender", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception){}
            finally
            {
                // The reset runs in finally, so it also follows a failed set, but only once the
                // app protocol object was obtained.
                if(guardusAppProtocol != null)
                    guardusAppProtocol.TPReset(_GxResetFlags.SleepClear, 1000);
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Cancels pending work and closes the interface, returning ErrInterfaceNotFound when none
        /// is held; the interface stays current, so it can be reopened with
        /// ProcessOpenInterfaceCmd.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessCloseInterfaceCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.OK;

            try
            {
                if (Downloadi == null)
                    throw new CSDKServerException("Processo de comunicação não encontrado.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);

                // Cancelling also frees the command lock, so a command still running loses it
                // before the interface closes.
                if (ProcessCancelCmd() != CCommCenterCommunicationProtocol._Status.OK)
                    throw new CSDKServerException("Erro encerrando processos pendentes.", CCommCenterCommunicationProtocol._Status.ErrUnknown);


                if (!Downloadi.Close())
                    throw new CSDKServerException("Erro fechado interface de download.", CCommCenterCommunicationProtocol._Status.ErrClosingInterface);

            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            return status;
        }

        /// <summary>
        /// Reopens the current interface; no command lock is taken.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessOpenInterfaceCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.OK;
            try
            {
                if (Downloadi == null)
                    throw new CSDKServerException("Processo de comunicação não encontrado.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);

                if (!Downloadi.Open())
                    throw new CSDKServerException("Erro fechado interface de download.", CCommCenterCommunicationProtocol._Status.ErrClosingInterface);
                // After a successful Open the communication process is stopped, so nothing runs
                // until a later command starts it.
                this.Downloadi.ProcessCommunication.Stop();
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            return status;
        }


        /// <summary>
        /// Checks that an interface is held, takes the lock, stops any running process and starts
        /// IdentifyProbeThread, which keeps the lock until the device answers or a cancel arrives.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessStartIdentifyProbeCmd()
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                if (Downloadi == null)
                    throw new CSDKServerException("Interface não encontrada.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);

                // The token is scoped to the try block, so the busy exception from Lock is
                // returned as its status without any unlock.
                Int64 lockCode = Lock(CCommCenterCommunicationProtocol._Command.StartIdentifyProbe);

                if (Downloadi.ProcessCommunication.IsRunning())
                    Downloadi.ProcessCommunication.Stop();

                new System.Threading.Thread(IdentifyProbeThread).Start(lockCode);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            return status;
        }

        /// <summary>
        /// Handshakes, reads the device id with a 1000 timeout and puts the device to sleep; it
        /// takes no lock, and callers hold it.
        /// </summary>
        private CCommCenterCommunicationProtocol._Status IdentifyProbe(ref _GuardusId guardusId)
        {
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;

            try
            {
                if (Downloadi == null)
                    throw new CSDKServerException("Interface não encontrada.", CCommCenterCommunicationProtocol._Status.ErrInterfaceNotFound);
                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Erro identificando Guardus.", CCommCenterCommunicationProtocol._Status.ProbeNotFound);
                if (!Downloadi.GetGuardusAppProtocol().TPReadGuardusId(ref guardusId, 1000))
                    throw new CSDKServerException("Erro identificando Guardus.", CCommCenterCommunicationProtocol._Status.ErrIdentifingProbe);
                // A second GetGuardusAppProtocol call is made for the reset after the id has been
                // read.
                this.Downloadi.GetGuardusAppProtocol().TPReset(_GxResetFlags.Sleep, 1000);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch 
            {
                // Any failure, including the CSDKServerExceptions thrown above with their own
                // statuses, is reduced to ErrFail, so callers cannot tell a missing interface from
                // a missing device.
                status = CCommCenterCommunicationProtocol._Status.ErrFail;
            }
            return status;
        }

        /// <summary>
        /// Locked one-shot form of IdentifyProbe; the finally block frees the lock even though the
        /// result is returned from inside the try.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessIdentifyProbeCmd(ref _GuardusId guardusId)
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;

            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.IdentifyProbe);
                return IdentifyProbe(ref guardusId);
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Appends an entry (device type, hardware version, firmware version) to the caller's list
        /// for each file in the firmware folder that either loader accepts; the list is not cleared
        /// first and must not be null.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessGetFirmwareVersionListCmd(ref List<CCommCenterCommunicationProtocol._FirmVersionListElement> firmwareVersionList)
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.OK;
            try
            {
                CGuardusAppFirmware guardusAppFirmware = null;
                
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.GetFirmwareVersionList);

                // The folder comes from the registry; a missing key or folder throws and the call
                // returns ErrUnknown, with nothing appended.
                string[] files = Directory.GetFiles(GetFirmwareRepositoryPath());
                // One instance of each loader is reused for every file, and the G loader is tried
                // before the Gx loader.
                CGuardusGAppFirmware gAppFirmware = new CGuardusGAppFirmware();
                CGuardusGxAppFirmware gxAppFirmware = new CGuardusGxAppFirmware();

                foreach (string file in files)
                {
                    // Files that neither loader accepts are skipped.
                    if (gAppFirmware.LoadFrom(file))
                        guardusAppFirmware = gAppFirmware;
                    else if (gxAppFirmware.LoadFrom(file))
                        guardusAppFirmware = gxAppFirmware;
                    else
                        guardusAppFirmware = null;
                    if (guardusAppFirmware != null)
                    {
                        firmwareVersionList.Add(
                            new CCommCenterCommunicationProtocol._FirmVersionListElement()
                            {
                                GuardusType = guardusAppFirmware.DeviceType,
                                HardwareVersion = guardusAppFirmware.HardwareVersion,
                                FirmwareVersion = guardusAppFirmware.FirmwareVersion
                            }
                        );
                    }
                }
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Stops any running process, stores the test parameters and starts ProcessRunTools, which
        /// keeps the lock until the tools run completes, is cancelled or the link closes.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessRunToolsCmd(CGuardusTools._ToolsTestParams toolsTesParam)
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.RunTools);

                if (Downloadi.ProcessCommunication.IsRunning())
                    Downloadi.ProcessCommunication.Stop();

                // The parameters are stored before the thread starts, because the thread reads
                // them from this field and not from its argument.
                m_toolsParam = toolsTesParam;

                new System.Threading.Thread(ProcessRunTools).Start(lockCode);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
                Unlock(lockCode);
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Reads the device's learning mode into on after a handshake, with a 3000 timeout; on any
        /// failure on stays false.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessGetLearnMode(out bool on)
        {
            Int64 lockCode = 0;
            on = false;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.GetLearnMode);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Priteren.Protocol.Hardware.Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                // A false return from the device becomes ErrFail; the exception message text is
                // shared with the password methods.
                if (!Downloadi.GetGuardusAppProtocol().TPGetLearningMode(out on, 3000))
                    throw new CSDKServerException("Erro verificando learning mode", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Asks the device whether a password is set; passwordProtected stays false unless the
        /// query succeeds.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessIsPasswordProtected(out bool passwordProtected)
        {
            Int64 lockCode = 0;
            passwordProtected = false;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.IsPasswordProtected);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Priteren.Protocol.Hardware.Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                if (!Downloadi.GetGuardusAppProtocol().IsPasswordProtected(out passwordProtected, 3000))
                    throw new CSDKServerException("Erro verificando learning mode", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Checks a password against the device and sets ok from its answer; the password is
        /// upper-cased first, so comparison ignores letter case on this side.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessCheckPassword(string password, out bool ok)
        {
            // A null password throws here, before the try block, so the exception reaches the
            // caller instead of becoming a status.
            password = password.ToUpper();
            Int64 lockCode = 0;
            ok = false;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.CheckPassword);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Priteren.Protocol.Hardware.Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                if (!Downloadi.GetGuardusAppProtocol().TPCheckPassword(password, out ok, 3000))
                    throw new CSDKServerException("Erro verificando learning mode", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Writes a new password, upper-cased the same way as in ProcessCheckPassword so a later
        /// check with any letter case matches.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessSetPassword(string password)
        {
            // As in ProcessCheckPassword, a null password throws before the try block and reaches
            // the caller.
            password = password.ToUpper();
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.SetPassword);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Priteren.Protocol.Hardware.Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                if (!Downloadi.GetGuardusAppProtocol().TPSetPassword(password, 3000))
                    throw new CSDKServerException("Erro verificando learning mode", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Clears the device's stored data by resetting it with SleepClear and a 3000 timeout,
        /// after a handshake.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessClearGuardusData()
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.ClearGuardusData);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                // The same SleepClear reset also ends ProcessSetLearningModeCmd, there with a 1000
                // timeout.
                if (!Downloadi.GetGuardusAppProtocol().TPReset(_GxResetFlags.SleepClear, 3000))
                    throw new CSDKServerException("Erro apagendo dados da memória do Guardus", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Reads the total shock counter, two bytes at a fixed device address; it is only supported
        /// when the app protocol is a CGxFwAppProtocol, otherwise the result is ErrInvalidProbe.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessShockTotalCountRead(out ushort value)
        {
            Int64 lockCode = 0;
            value = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.ShockTotalCountRead);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                IGuardusAppProtocol gxAppProtocol = Downloadi.GetGuardusAppProtocol();
                // The type test makes devices on the other firmware protocol fail early, before
                // any read is attempted.
                if (!(gxAppProtocol is CGxFwAppProtocol))
                    throw new CSDKServerException("O Guardus não suporta o comando para leitura do contador de impactos", CCommCenterCommunicationProtocol._Status.ErrInvalidProbe);

                byte[] buffer = new byte[2];
                // Reads 2 bytes into buffer starting at offset 0, with a 3000 timeout.
                if (!gxAppProtocol.TPRead(0x03000100u, ref buffer, 0, 2, 3000))
                    throw new CSDKServerException("Erro lendo contador total de impactos", CCommCenterCommunicationProtocol._Status.ErrFail);
                // The bytes are combined in the machine's byte order; on a little-endian machine
                // bytes 0x05, 0x01 give 0x0105 = 261.
                value = BitConverter.ToUInt16(buffer, 0);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Reads the partial shock counter the same way as the total one, from a different fixed
        /// address, with the same protocol type check.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessShockPartialCountRead(out ushort value)
        {
            Int64 lockCode = 0;
            value = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.ShockPartialCountRead);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                IGuardusAppProtocol gxAppProtocol = Downloadi.GetGuardusAppProtocol();
                if (!(gxAppProtocol is CGxFwAppProtocol))
                    throw new CSDKServerException("O Guardus não suporta o comando para leitura do contador de impactos", CCommCenterCommunicationProtocol._Status.ErrInvalidProbe);

                byte[] buffer = new byte[2];
                // The error text here still names the total counter even though this reads the
                // partial one.
                if (!gxAppProtocol.TPRead(0x030000FEu, ref buffer, 0, 2, 3000))
                    throw new CSDKServerException("Erro lendo contador total de impactos", CCommCenterCommunicationProtocol._Status.ErrFail);
                value = BitConverter.ToUInt16(buffer, 0);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Resets the partial shock counter by writing two bytes to the same address
        /// ProcessShockPartialCountRead reads from.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessShockPartialCountReset()
        {
            Int64 lockCode = 0;
            CCommCenterCommunicationProtocol._Status status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            IGuardusAppProtocol gxAppProtocol = null;
            try
            {
                lockCode = Lock(CCommCenterCommunicationProtocol._Command.ShockPartialCountReset);

                if (!Downloadi.ProcessCommunication.ProcessHandshake())
                    throw new CSDKServerException("Guardus não encontrado", CCommCenterCommunicationProtocol._Status.ProbeNotFound);

                gxAppProtocol = Downloadi.GetGuardusAppProtocol();
                if (!(gxAppProtocol is CGxFwAppProtocol))
                    throw new CSDKServerException("O Guardus não suporta o comando para zerar o contador de impactos", CCommCenterCommunicationProtocol._Status.ErrInvalidProbe);

                // A new byte array is zero-filled, so the write stores 0 in both bytes.
                byte[] buffer = new byte[2];
                if (!gxAppProtocol.TPWrite(0x030000FEu, buffer, 0, 2, 3000))
                    throw new CSDKServerException("Erro lendo contador total de impactos", CCommCenterCommunicationProtocol._Status.ErrFail);
                status = CCommCenterCommunicationProtocol._Status.OK;
            }
            catch (CSDKServerException e)
            {
                status = e.ProtocolStatus;
            }
            catch (System.Exception)
            {
                status = CCommCenterCommunicationProtocol._Status.ErrUnknown;
            }
            finally
            {
                Unlock(lockCode);
            }
            return status;
        }

        /// <summary>
        /// Treats a lost connection the same way as a disconnection.
        /// </summary>
        public void ConnectionLosted(object sender)
        {
            Disconnected(sender);
        }

        /// <summary>
        /// Any disconnection releases the interface, which also cancels work and frees the command
        /// lock.
        /// </summary>
        public void Disconnected(object sender)
        {
            ProcessReleaseInterfaceCmd();
        }

        /// <summary>
        /// Forwards the programming confirmation to the second listener and returns its status, or
        /// ErrFail when none was given.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessProgrammingConfirmation(_ProgramSchedule programSchedule)
        {
            CCommCenterCommunicationProtocol._Status status;
            if (m_eventListener != null)
                status = m_eventListener.ProcessProgrammingConfirmation(programSchedule);
            else
                status = CCommCenterCommunicationProtocol._Status.ErrFail;

            return status;
        }

        /// <summary>
        /// Forwards the programming cancel to the second listener and returns its status, or
        /// ErrFail when none was given.
        /// </summary>
        public CCommCenterCommunicationProtocol._Status ProcessProgrammingCancel(_ProgramSchedule programSchedule)
        {
            CCommCenterCommunicationProtocol._Status status;
            if (m_eventListener != null)
                status = m_eventListener.ProcessProgrammingCancel(programSchedule);
            else
                status = CCommCenterCommunicationProtocol._Status.ErrFail;

            return status;
        }
    }
}
