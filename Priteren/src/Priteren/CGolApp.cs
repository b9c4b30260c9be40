/*
 * Abstract base for a single-instance server process: the constructor claims a named mutex, and
 * Start launches a watchdog thread that wakes every 5 seconds until the Exit event is set. Each
 * tick reloads configuration when the config file has changed, checks the licence, keeps the
 * database connection and the log-sending thread alive, and keeps the TCP listener and its
 * protocol list up to date. Incoming sockets are first identified through a base protocol
 * handshake, then rebuilt as Event or Guardian protocols, which the subclass may accept into the
 * shared protocol list. Notify fans items out to every Event protocol. Log events queued in
 * m_logEventList are written to the database by a second thread, and Stop sets Exit before joining
 * both threads.
 */
using System;
using System.IO;
using Priteren.Common;
using System.Net.Sockets;
using Priteren.Common.Constants;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Threading;
using ApplicationConfig;
using Priteren.Protocol.Application;
using System.Collections.Generic;
using DataModule;
using Ionic.Zip;
using ErrorControl;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net;
using System.Windows.Forms;
using Licence;
using Priteren.Common.Log;
using System.Data;
using Priteren.Communication.TCPIP;
using CustomFunction;
using Priteren.Common.Structs;
	

namespace Priteren
{
	public abstract class CGolApp
	{
		#region MutexSecurity

		/// <summary>
		/// Grants the world SID full control, so a process running under any account can open the
		/// same named mutex and see that an instance already exists.
		/// </summary>
		public static MutexSecurity CreateMutexSecurity()
		{
			MutexSecurity mutexSecurity = new MutexSecurity();
			
			MutexAccessRule rule = new MutexAccessRule(
				new SecurityIdentifier(WellKnownSidType.WorldSid, null),
				MutexRights.FullControl,
				AccessControlType.Allow);
			mutexSecurity.AddAccessRule(rule);
			
			return mutexSecurity;
		}
		
		#endregion
		
		#region Attributes
	
		/// <summary>
		/// The Unix epoch; a licence module whose Register equals this value is treated as never
		/// expiring in UpdateLicentia.
		/// </summary>
		private static DateTime 							m_dateTimeFree = new DateTime(1970,1,1,0,0,0);
		/// <summary>
		/// Created with initial ownership in the constructor and kept for the lifetime of the
		/// process, so the name stays taken while it runs.
		/// </summary>
		private static Mutex 								s_mutex = null;
		
		/// <summary>
		/// Shared stop signal for the watchdog and log threads; created lazily through the Exit
		/// property, so code should go through Exit rather than this field.
		/// </summary>
		public ManualResetEvent 							m_exit = null;
		
		/// <summary>
		/// Queue drained from the front by SendLogEventList; only _DownloadTransaction and
		/// _DownloadInterfaceInfo items lead to a database write. Cleared whenever the database is
		/// configured inactive.
		/// </summary>
		protected List<object>								m_logEventList = new List<object>();
		
		protected List<CBaseProtocol>						m_baseProtocolList = new List<CBaseProtocol>();
		
		private Thread 										m_watchDogThread = null;

        /// <summary>
        /// Set by the config file watcher and consumed by the watchdog; it stays true while
        /// reloading keeps failing, so the reload is retried on each tick.
        /// </summary>
        private bool                                        m_reloadConfig = false;

        private object                                      m_reloadConfigLock = new object();

		private FileSystemWatcher							m_configWatcher = null;

		protected CDataModuleLogEvent						m_logEventManager = null;

		private CTCPServer									m_listener = new CTCPServer();
	
		private Thread 										m_sendLogEvent = null;
		
		private _ApplicationCode							m_applicationCode;
		
		private int											m_dataBaseLastError;

		private CLicence									m_licence = null;

		private CLicenceApplicationModule					m_licenceApplicationModule;

		private bool										m_updateLicentia = true;
	
		#endregion
	    
		#region Properties
		public abstract string BackupDirectory
		{
		    get;
		}

		protected List<CBaseProtocol> ProtocolList
		{
			get{return this.m_baseProtocolList;}
		}
		
		public CConfigGDB ConfigGDB
		{
		    get { return CDataModuleControl.GetApplicationConfig().GDB;}
		}

	    /// <summary>
	    /// True only while the watchdog thread has been started and is still alive.
	    /// </summary>
	    public bool IsRunning
		{
			get
			{
				if(this.m_watchDogThread == null)
				{
					return false;
				}
				return this.m_watchDogThread.IsAlive;
			}	
		}

		public ManualResetEvent Exit
		{
			get
			{
				if(this.m_exit == null)
				{
					this.m_exit = new ManualResetEvent(false);
				}
				return this.m_exit;
			}
		}

		public abstract int ServerProcessPort
		{
		    get;
		}

		protected CLicence Licence
		{
			get
			{
				if(this.m_licence == null)
				{
					this.m_licence = new CLicence();
				}
				return this.m_licence;
			}
		}
		
		#endregion

		#region Event
		
		protected event EventHandler OnWatchDog;
		
		#endregion
		
		/// <summary>
		/// Throws if another process already holds a mutex with the same processId. Both threads
		/// are only created here; StartWatchDog and UpdateDataModuleControl start them.
		/// </summary>
		public CGolApp(string processId, _ApplicationCode applicationCode)
		{					
			bool createdNew;

			s_mutex = new System.Threading.Mutex(true, processId, out createdNew, CGolApp.CreateMutexSecurity());

			if(!createdNew)
			{
				throw(new Exception(this.GetResourceString("errAlreadyRunning")));
			}

			this.m_watchDogThread = new Thread(this.WatchDog);
			this.m_sendLogEvent = new Thread(this.SendLogEventList);
			this.m_applicationCode = applicationCode;
		}

		#region Protected Methods

		/// <summary>
		/// Called with the identified protocol; returning true adds it to ProtocolList, where
		/// Notify and the stop logic can reach it.
		/// </summary>
		public abstract bool OnCommunicationConnectReceive(ref CBaseProtocol protocol);

		protected abstract string GetResourceString(string name);

		/// <summary>
		/// Args[0] must be an IDataBufferItem and Args[1] a ushort transaction code, as built by
		/// Notify. Any exception, including a bad cast, is swallowed.
		/// </summary>
		protected virtual void ProcessOnNotify(object sender, EventArgs args)
		{
			try
			{
				IDataBufferItem item = (IDataBufferItem)((CNotifyArgs)args).Args[0];
				ushort transactionCode = (ushort)((CNotifyArgs)args).Args[1]; 

				lock(m_baseProtocolList)
				{
				    for (int i = 0; i < m_baseProtocolList.Count; i++)
				    {
				        if(m_baseProtocolList[i].ProtocolType == _ProtocolType.Event)
				        {
				            ((CEventsProtocol)m_baseProtocolList[i]).AddToSend(item, transactionCode);
				        }
				    }
				} 
			}
			catch(Exception e)
			{
			}    
		}

		protected virtual void Notify(object info, ushort transactionCode)
		{
			try
			{
				this.ProcessOnNotify(this,new CNotifyArgs(new object[]{info, transactionCode}));
			}
			catch(Exception e)
			{
			}
		}
		
		#endregion
		
		#region Private Methods

		/// <summary>
		/// When the configured port differs from the one the active listener uses, everything is
		/// stopped first, so StartProtocols then reopens the listener on the new port.
		/// </summary>
		private bool UpdateProtocol()
		{
			if(this.m_listener.Port != this.ServerProcessPort && this.m_listener.Actived)
			{
				this.StopProtocols();
			}
			return this.StartProtocols();
		}

		/// <summary>
		/// Handles one accepted socket: a CBaseProtocol reads the first message to learn the
		/// protocol type, then a typed protocol is built on the same client. A type other than
		/// Event or Guardian leaves the base protocol in place for the subclass to judge. If the
		/// first receive fails or its status is not OK, the client is closed.
		/// </summary>
		private void OnCommunicationConnectReceive(ref Socket socket)
		{            
			try
			{
				CBaseProtocol protocol = null;
				CTCPClient client = new CTCPClient();
				client.Socket = socket;
				// Applies to the client for the whole connection, the handshake included.
				client.SetTimeout(10000);

				/* Primeiro protocolo, reconhecimento de protocolos */
				protocol = new CBaseProtocol();
				protocol.Communication = client;

				if(protocol.Receive() && protocol.ProtocolStatus == _BaseProtocolStatus.OK)
				{
					protocol.ProcessCommand();

					if(protocol.ProtocolStatus == _BaseProtocolStatus.OK)
					{
						switch(protocol.ProtocolType)
						{
							case _ProtocolType.Event:
								protocol = new CEventsProtocol();
								((CEventsProtocol)protocol).ApplicationCode = _ApplicationCode.CommCenter;
								protocol.Communication = client;
								protocol.StartReceive();
								break;

							case _ProtocolType.Guardian:
								protocol = new CGuardianProtocol();
								((CGuardianProtocol)protocol).OnIsAlive = this.OnIsAlive;
								((CGuardianProtocol)protocol).OnStop = this.ProcessOnStop;
								protocol.Communication = client;
								protocol.StartReceive();
								break;

						}
						
						// Whether the connection is kept is left to the subclass override.
						if(this.OnCommunicationConnectReceive(ref protocol))
						{
							lock(this.ProtocolList)
							{
								this.ProtocolList.Add(protocol);	
							}
						}
					}
				}
				else
				{
					protocol.Communication.Close();
					protocol = null;
				}

			}
			catch(Exception e)
			{
			}
		}
		
		/// <summary>
		/// Opens the file, reads it line by line to the end and closes it.
		/// </summary>
		private void SendLogFile(string fileName)
		{
			StreamReader sr = File.OpenText(fileName);
			while(!sr.EndOfStream)
			{
				sr.ReadLine();
			}
			sr.Close();
		}
		
		/// <summary>
		/// Runs on m_sendLogEvent and returns at once when the database is configured inactive.
		/// Error text from failed writes goes to sql.txt next to the executable. That file is
		/// rotated once it reaches 1 MiB (1048576 bytes), and emptied after each successful write.
		/// </summary>
		private void SendLogEventList()
		{
			if(!this.ConfigGDB.Active) return;

			string Ex = "";
			int res = 0;
			object args = null;
			
			string currentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
			string fileName = Path.Combine(currentDirectory, "sql.txt");
			
			StreamWriter sw;
			//If do not exist create file				
			if(File.Exists(fileName))
			{
				FileInfo fileInfo = new FileInfo(fileName);
	            if (fileInfo.Length >= (1024 * 1024))
				{
	                string fileNew = Path.Combine(Path.GetDirectoryName(fileName),
				        DateTime.Now.ToString("ddMMMyyyyHHmmss") + Path.GetFileName(fileName));
			        File.Move(fileName, fileNew);
	                sw = File.CreateText(fileName);
				}
				else
				{
	                sw = File.AppendText(fileName);
				}
			}
			else
			{
				sw = File.CreateText(fileName);
			}

			sw.AutoFlush = true;

			/* Log application start. */

			try
			{
				if (this.m_applicationCode != _ApplicationCode.Undefined)
				{
					// Records the start with the first address the host name resolves to.
					this.m_logEventManager.ApplicationStart(
						(int)this.m_applicationCode,
						0,
						Dns.GetHostAddresses(Dns.GetHostName())[0].ToString(),
						this.ServerProcessPort,
						DateTime.Now,
						Application.ExecutablePath);
				}
			}
			catch
			{

			}

			// Polls Exit with a 1 ms wait. One iteration only dequeues an item, and the next one
			// writes it to the database.
			while (!this.Exit.WaitOne(1))
			{
				try
				{
					if(args == null)//If comparation not made
					{
						// Count is read outside the lock; an empty queue idles for one second
						// before checking again.
						if(this.m_logEventList.Count == 0)
						{
							Thread.Sleep(1000);
							continue;
						}
						lock(this.m_logEventList)
						{
							args = this.m_logEventList[0];
							this.m_logEventList.RemoveAt(0);
						}
						continue;
					}
					
					if (args is _DownloadTransaction)
					{
						_DownloadTransaction transaction = (_DownloadTransaction)args;
						if (transaction.Status == _TransactionStatus.Started)
						{
							res = this.m_logEventManager.CommCenterAddEventStartTransaction(
									transaction.StartedDateTime,
									transaction.TransactionCode,
									4, // event code
									(byte)(ushort)transaction.InterfaceCode,
									transaction.Host,
									transaction.InterfacePort,
									ref Ex,
									(byte)transaction.Type
								);
						}
						else
						{
							res = this.m_logEventManager.CommCenterAddEventEndTransaction(
									transaction.StartedDateTime,
									transaction.FinishedDateTime,
									transaction.TransactionCode,
									(byte)transaction.Status,
									transaction.ReaderCode.ToString("X12"),
									transaction.PercentCompleted,
									transaction.InterfaceName,
									ref Ex,
									transaction.FileName,
									(byte)transaction.Type
								);
						}
					}
					else if (args is _DownloadInterfaceInfo)
					{
						_DownloadInterfaceInfo info = (_DownloadInterfaceInfo)args;
						res = this.m_logEventManager.CommCenterAddStartInterface(
							(byte)(ushort)info.DownloadInterfaceCode,
							info.PortNumber, 
							(byte)info.Status);
					}
	

					// A non-zero result means the data module reported an error, whose text is in
					// Ex.
					if (res != 0)
					{
						throw (new Exception("Erro gravando no banco."));
					}						
					
					// After a successful write, sql.txt is closed, read through and recreated
					// empty. Error text is therefore only kept until the next successful write.
					if (sw.BaseStream.Length > 0)
					{
						sw.Flush();
						sw.Close();
						SendLogFile(fileName);
						sw = File.CreateText(fileName); sw.AutoFlush = true;
					}

					args = null;

				}
				catch (Exception e)
				{
					//If an error occur, zero arg to reread from list
					args = null;

					if(Ex.Length > 0)
					{
						sw.WriteLine(Ex);
						Ex = "";
					}
				}
			}
			sw.Flush();
			sw.Close();
			// UpdateDataModuleControl creates a fresh manager when it reconnects.
			this.m_logEventManager = null;
		}

		private _GuardianProtocolStatus OnIsAlive()
		{
			return _GuardianProtocolStatus.OK;
		}

		/// <summary>
		/// Invoked by a Guardian protocol. It calls the private overload below, which runs Stop,
		/// and then reports OK back to the guardian.
		/// </summary>
		protected _GuardianProtocolStatus ProcessOnStop()
		{
			EventHandler ev = new EventHandler(ProcessOnStop);
			
			if(ev != null)
			{
				ev(this, null);
			}

			return _GuardianProtocolStatus.OK;
		}
		

		private void ProcessOnStop(object sender, EventArgs args)
		{
			this.Stop();
		}

		protected virtual void ProcessOnGUIConnected(CEventsProtocol protocol)
		{
			// Sends a fresh statistics object with transaction code 0.
			protocol.AddToSend(new CDownloadStatistics(), 0);
		}

		private bool StartProtocols()
		{
			bool res = true;
			
			if(!this.m_listener.Actived)
			{
				// Removing before adding keeps exactly one handler attached across repeated
				// starts.
				this.m_listener.OnConnect -= this.OnCommunicationConnectReceive;
				this.m_listener.OnConnect += this.OnCommunicationConnectReceive;
				res = this.m_listener.Active(this.ServerProcessPort);
			}

			return res;
		}

		/// <summary>
		/// True only when the listener deactivates and every protocol stops; an exception gives
		/// false.
		/// </summary>
		private bool StopProtocols()
		{        
		    bool res = false;
			try
			{
				this.m_listener.OnConnect -= this.OnCommunicationConnectReceive;
                res = this.m_listener.Deactive();
                res &= this.StopProtocolList();
			}
			catch(Exception e)
			{
			}

			return res;
		}
		
		/// <summary>
		/// The licence XML is loaded only on the first call. Load code 0 picks the module whose
		/// code matches the application code, and the last match wins. Any other code sets Exit.
		/// Every call then sets Exit when no module matched, or when Register is neither the epoch
		/// nor later than now.
		/// </summary>
		private void UpdateLicentia()
		{
			if(this.m_updateLicentia)
			{
				switch(this.Licence.LicenceXML.Load())
				{
					case 0:
						if(this.Licence.CheckInstall())
						{
							foreach (CLicenceApplicationModule licenceApplicationModule in this.Licence.LicenceXML.LicenceApplicationModuleList)
							{
								if ((int)this.m_applicationCode == licenceApplicationModule.Code)	
								{
									this.m_licenceApplicationModule = licenceApplicationModule;
								}
							}

							foreach (CLicenceOperation licenceOperation in this.Licence.LicenceXML.LicenceOperationList)
							{
							}
							
							string ret = "Descargas Remotas:\r\n";
							foreach (CLicenceRemoteDownload licenceRemoteDownload in this.Licence.LicenceXML.LicenceRemoteDownloadList)
							{
								if (licenceRemoteDownload.Enabled)
								{
									ret += "\t" + ((_GuardusType)(ushort)licenceRemoteDownload.ReaderTypeCode).ToString() + "\r\n";
								}
							}
							CAppLog.LogMessage(this, ret);

						}
						
						break;
    
					case 1:
						this.Exit.Set();
						break;

					case 2:
						this.Exit.Set();
						break;
	
				    default:
				        this.Exit.Set();
				        break;
				}

				// Cleared even after a failed load, so the module selection is never redone.
				this.m_updateLicentia = false;
			}

			if (this.m_licenceApplicationModule == null)
			{
				CAppLog.LogMessage(this, "Módulo não licenciado.");
				this.Exit.Set();
			}
			else if (this.m_licenceApplicationModule.Register != m_dateTimeFree && 
					 this.m_licenceApplicationModule.Register < DateTime.Now)
			{
				CAppLog.LogMessage(this, "Licença expirada.");
				this.Exit.Set();
			}

		}

		/// <summary>
		/// With the database inactive, pending log events are dropped and the connection closed.
		/// When it is active but not open, it reconnects, builds a new log manager and makes sure
		/// the log thread runs. It returns false on any failure.
		/// </summary>
		private bool UpdateDataModuleControl()
		{
			try
			{
				if(!CDataModuleControl.GetApplicationConfig().GDB.Active)
				{
					this.m_logEventList.Clear();
					if(CDataModuleControl.GetConnection() != null)CDataModuleControl.GetConnection().Close();
				}
				else if(CDataModuleControl.GetConnection()==null ||
					CDataModuleControl.GetConnection().State != ConnectionState.Open)
				{
					CDataModuleControl.Start();  
					CDataModuleControl.LoadConfig();
					if(!CDataModuleControl.OpenDatabase())
					{
						while(CErrorList.Next()!=null)
						{
							// Only logs an error code that differs from the last one logged, so a
							// database that stays down does not repeat the same message every
							// tick.
							if(this.m_dataBaseLastError != CErrorList.Error.Code)
							{
								this.m_dataBaseLastError = CErrorList.Error.Code;
								CAppLog.LogMessage(null, CErrorList.Error.Message);
							}
						}

						CAppLog.LogMessage(null, this.GetResourceString("errOnDataBaseConnecting"));
						throw(new Exception());
					}

					CAppLog.LogMessage(null, "Conectado com banco de dados.");
					CDataModuleGolComm.CreateInstance();

					this.m_logEventManager = new CDataModuleLogEvent();
					CDataModuleControl.SetConnectionTo(this.m_logEventManager);
					
					if(!this.m_sendLogEvent.IsAlive)
					{
						// A thread that has run once cannot be started again, so it is replaced
						// when its Unstarted bit is clear.
						if((this.m_sendLogEvent.ThreadState & ThreadState.Unstarted) == 0)
						{
							this.m_sendLogEvent = new Thread(this.SendLogEventList);
						}
						this.m_sendLogEvent.Start();
					}
				}
				
				return true;
			}
			catch(Exception e)
			{
				return false;
			}
		}

		/// <summary>
		/// Runs on a watcher thread; it only raises the flag, and the reload happens on the next
		/// watchdog tick.
		/// </summary>
		private void ProcessOnConfigFileChanged(object sender, FileSystemEventArgs e)
		{
		    lock (this.m_reloadConfigLock)
			{
				m_reloadConfig = true;
			}
		}

		private bool UpdateFileWatcher()
		{
			try
			{
				// The watcher is created only on the first call and afterwards left as it is.
				if(this.m_configWatcher == null)
				{
					this.m_configWatcher = new FileSystemWatcher();
					this.m_configWatcher.Path = Path.Combine(CCustomFunction.GetProgramDataPath(),"Config");
					this.m_configWatcher.Filter = "Config.XML";
					this.m_configWatcher.Changed += this.ProcessOnConfigFileChanged;
					
					this.m_configWatcher.EnableRaisingEvents = true;
				}
				
			    return true;
			}
			catch
			{
			    return false;
			}
		}
		
		/// <summary>
		/// Returns false and logs the message when loading throws or yields no application config.
		/// </summary>
		private bool UpdateConfigConfig()
		{
			bool ret = true;
			try
			{
 				CDataModuleControl.LoadConfig();
				if(CDataModuleControl.GetApplicationConfig()==null)
				{
					throw (new Exception("Error loading Application Settings"));
				}
			}
			catch(Exception e)
			{
				CAppLog.LogMessage(this, e.Message);
				ret = false;
			}
		    
			return ret;
		}

		private void ClearProtocolList()
		{
			try
			{
				lock(m_baseProtocolList)
				{
				    for (int i = 0; i < m_baseProtocolList.Count; i++)
				    {
				        if(!m_baseProtocolList[i].Communication.IsOpen())
				        {
				            // Decrementing i after RemoveAt makes the loop check the element that
				            // moved into slot i.
				            m_baseProtocolList.RemoveAt(i--);
				        }
				    }
				}
			}
			catch
			{
			    
			}
		}

		/// <summary>
		/// Stops receiving and closes every protocol, then ClearProtocolList removes the now-closed
		/// entries.
		/// </summary>
		private bool StopProtocolList()
		{
			bool ret = false;
			try
			{
				lock(m_baseProtocolList)
				{
				    for (int i = 0; i < m_baseProtocolList.Count; i++)
				    {
				        m_baseProtocolList[i].StopReceive();
				        m_baseProtocolList[i].Communication.Close();
				    }
				}
				this.ClearProtocolList();
				ret = true;
			}
			catch
			{
			    ret = false;
			}
		    
			return ret;
		}

		/// <summary>
		/// Once the backup directory holds more than 10000 files, it is moved aside, replaced by an
		/// empty one, zipped and deleted. Failures are swallowed.
		/// </summary>
		private void CheckBackupFiles()
		{
			try
			{
				string backupDirectory = this.BackupDirectory;
				
				if(Directory.GetFiles(backupDirectory).Length > 10000)
				{
				    DateTime now = DateTime.Now;
					
					// An underscore plus the current Unix time as 8 hex digits; for example,
					// 1000000000 seconds gives "_3B9ACA00".
					String dateString = "_" + CDateTime.DateTimeToUnixTime(now).ToString("X8");
					
					// Built from Path.GetDirectoryName(backupDirectory) with that suffix; the zip
					// file gets the same name plus ".zip".
					string backupOldDirectory = Path.GetDirectoryName(backupDirectory)+dateString;
					string backupFileName = backupOldDirectory + ".zip";
				
					Directory.Move(backupDirectory, backupOldDirectory);
					Directory.CreateDirectory(backupDirectory);

					ZipFile zip = new ZipFile();
					zip.AddDirectory(backupOldDirectory);
					zip.Save(backupFileName);
						
				    Directory.Delete(backupOldDirectory, true);
				}
			}
			catch(Exception e)
			{
			}

		}

		private void WatchDog()
		{
		    // Each iteration waits up to 5 seconds on Exit, so Stop ends the loop within one wait.
		    while(!this.Exit.WaitOne(5000))
		    {
				if (this.m_reloadConfig)
				{
					lock (this.m_reloadConfigLock)
					{
						this.m_reloadConfig = !this.UpdateConfigConfig();
					}
					CAppLog.LogMessage(this, "=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*\r\n" +
						"Configuração\r\n" + this.ToString() + "\r\n" +
						"=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*=*");
				}

				this.UpdateLicentia();
				// UpdateLicentia may have set Exit; breaking here skips reconnecting and reopening
				// the listener for an unlicensed module.
				if(this.Exit.WaitOne(0)) break;
				this.UpdateDataModuleControl();	
				this.UpdateFileWatcher();

				this.UpdateProtocol();
				this.ClearProtocolList();

				this.CheckBackupFiles();

				if(this.OnWatchDog != null)
				{
					this.OnWatchDog(this, null);
				}
			}
			
		   	System.Threading.Thread.Sleep(1000);
		}

		/// <summary>
		/// Replaces the thread if it has been started before, so Start can be called again after
		/// Stop.
		/// </summary>
		private bool StartWatchDog()
		{
			if((this.m_watchDogThread.ThreadState & ThreadState.Unstarted) == 0)
			{
				this.m_watchDogThread = new Thread(this.WatchDog);
			}
			this.m_watchDogThread.Start();
			return this.m_watchDogThread.IsAlive;
		}

		/// <summary>
		/// Waits at most one second; the Join result is not checked, so true means only that no
		/// exception occurred.
		/// </summary>
		private bool StopWatchDog()
		{
			try
			{
				this.m_watchDogThread.Join(1000);
				return true;
			}
			catch
			{
			    return false;
			}
		}
		#endregion
		
		#region Public Methods

		public virtual bool Start()
		{
			try
			{
				CDataModuleControl.Start();
				this.UpdateConfigConfig();

				// Clears a previous Stop, otherwise the new threads would see Exit set and end at
				// once.
				this.Exit.Reset();
				
			    new CDownloadStatistics(
			        this.GetType().Assembly.GetName().Name, 
			        _DeviceType.Undefined);
				
				// Makes the first watchdog tick reload the config and log it.
				this.m_reloadConfig = true;
				
				if(!this.StartWatchDog())
				{
					throw(new Exception(this.GetResourceString("errStarting")));
				}
				
				return true;
			}
			catch(Exception e)
			{
				CAppLog.LogMessage(this, e.Message);
				this.Stop();
				return false;
			}
		}

		/// <summary>
		/// Exit is set first so both thread loops finish. Each later step runs even if an earlier
		/// one failed, and any failure makes the result false. The log thread is aborted if it has
		/// not ended within one second.
		/// </summary>
		public virtual bool Stop()
		{			
		    bool ret = true;
			this.Exit.Set();
			try
			{
			    ret &= this.StopWatchDog();
			}
			catch(Exception e)
			{
			    ret = false;
			}
					
			try
			{
			    ret &= this.StopProtocols();
			}
			catch(Exception e)
			{
			    ret = false;
			}
			
			try
			{
				if(!this.m_sendLogEvent.Join(1000))
				{
					this.m_sendLogEvent.Abort();
				}
			}
			catch(Exception e)
			{
			    ret = false;
			}

			if(!ret)
			{
				CAppLog.LogMessage(this, this.GetResourceString("errStopping"));
			}
		    
			return ret;
		}

		/// <summary>
		/// Lists the database settings one per line; if reading them throws, the exception message
		/// is appended instead.
		/// </summary>
		public override string ToString()
		{
			string ret = "";

			try
			{    
				ret += string.Format("Host {0}", ConfigGDB.Host.ToString());
				ret += string.Format("\r\nPort {0}", ConfigGDB.Port.ToString());
				ret += string.Format("\r\nAlias {0}", ConfigGDB.Alias.ToString());
				ret += string.Format("\r\nUser {0}", ConfigGDB.User.ToString());
				ret += string.Format("\r\nDriver {0}", ConfigGDB.Driver.ToString());
				ret += string.Format("\r\nActive {0}", ConfigGDB.Active.ToString());
			}
			catch(Exception e)
			{
				ret += "\r\n" + e.Message + "\r\n";
			}    
		    
			return ret;
		}
		
		#endregion

	}
}
