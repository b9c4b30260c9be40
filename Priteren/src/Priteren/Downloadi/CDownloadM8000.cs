/*
 * Drives an M8000 probe reader through an M8000.Handler and reports each change of state to the
 * OnNotify callback. Open stores the callback and starts a port search. The handler answers
 * through the IEventListener methods, and a successful search starts a worker thread running Run.
 * Run polls the attached device's serial every 100 ms and, for an M8000, optionally corrects its
 * clock and then starts the data download. The download start and finish events build process,
 * transaction, history and statistics records under one transaction code, and a successful
 * download is saved to a file. Every notification carries an object[] of {info, transactionCode}.
 */
using System;
using System.IO;
using System.Threading;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using DataModule;
using ApplicationConfig;
using M8000;

namespace Priteren.Downloadi
{
	/// <summary>
	/// Summary description for CDownloadM8000.
	/// </summary>
	public class CDownloadM8000:M8000.Handler.IEventListener
	{
		private M8000.Handler m_m8000Handler;

		private Thread m_workThread;
                            
		private bool m_searching;
		
		public		System.EventHandler m_onNotify;
		
		protected _DownloadInterfaceInfo m_interfaceInfo;
		
		protected _DownloadTransaction dwlTransaction;
        
		private _ProcessCommunicationInfo m_processCommunicationInfo;
		
		/// <summary>
		/// The setter notifies only when the value actually changes. Exceptions from the listener
		/// are swallowed, so setting Status never throws to the worker thread or to the handler
		/// callbacks that assign it.
		/// </summary>
		public _CommStatus Status
		{
			get
			{
				return m_interfaceInfo.Status;
			}
			set
			{
				if( m_interfaceInfo.Status  != value )
				{
					m_interfaceInfo.Status = value;
					try
					{
						this.Notify(m_interfaceInfo, 0);
					}
					catch
					{}
				}
			}
		}		
		public _DownloadInterfaceInfo InterfaceInfo
		{			
			get
			{
				return m_interfaceInfo;
			}
		}
		protected CConfigCommCenter Configuration
		{
			get
			{
				return CDataModuleControl.GetApplicationConfig().CommCenter; 
			}
		} 		
		public System.EventHandler OnNotify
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
		/// Interface status notifications use transaction code 0. Download records use the code
		/// created in OnDownloadStarted.
		/// </summary>
		private void Notify( object info, ushort transactionCode )
		{
			if( OnNotify != null )
				OnNotify( this, new Priteren.Common.CNotifyArgs( new object[]{info, transactionCode} ) );
		}
		
		public CDownloadM8000()
		{
			m_m8000Handler = new M8000.Handler( this );
			
			m_interfaceInfo = new _DownloadInterfaceInfo();
			m_interfaceInfo.Reset();
			m_interfaceInfo.DownloadInterfaceCode = _InterfaceCode.M8000Std;
			// The port is read before any search has run. IsOpen treats a port of 0 as closed.
			m_interfaceInfo.Port = m_m8000Handler.Port.ToString();
			m_interfaceInfo.Status = _CommStatus.Inactive;
			m_interfaceInfo.IrSupport = false;
			m_interfaceInfo.InterfaceName = "DS9490R#";
			
			Notify( m_interfaceInfo, 0 );
              
			m_processCommunicationInfo = new _ProcessCommunicationInfo();
		}
		/// <summary>
		/// Refuses while a search is running or when the port is already open. The thrown exception
		/// falls into the catch, which returns IsOpen(), so calling Open on an already open reader
		/// returns true. Otherwise the result is SearchPort's, and the worker thread starts later
		/// from OnSearchFinished.
		/// </summary>
		public bool Open(System.EventHandler onNotify)
		{
			try
			{
				if( m_searching )
					throw new Exception("It is just is searching for interfaces");				
				if( IsOpen() )
					throw new Exception("It is already open");

				m_onNotify = onNotify;         
				
				return m_m8000Handler.SearchPort();
			}
			catch
			{
				return IsOpen();
			}
		}
		/// <summary>
		/// Cancels any running search before releasing the port. Any exception counts as failure,
		/// which ends in Error status instead of Disconnected.
		/// </summary>
		public bool Close()
		{
			bool b;
			
			try
			{
				if( m_searching )
					m_m8000Handler.CancelSearch();
				b = m_m8000Handler.ReleasePort();
			}
			catch
			{
				b = false;
			}
			
			if( b )
				Status = _CommStatus.Disconnected;
			else
				Status = _CommStatus.Error;

			return b;
		}
		/// <summary>
		/// An exception while reading the port counts as closed.
		/// </summary>
		public bool IsOpen()
		{
			try
			{
				return m_m8000Handler.Port != 0;						 
			}
			catch
			{
				return false;
			}
		}
		//*************************************************
		// 
		private void ProcessIButton( )
		{                      
			
		}
		/// <summary>
		/// With clock setting enabled, the device clock is rewritten only when it differs from the
		/// PC by more than 10 seconds in either direction. For example, device 12:00:15 and PC
		/// 12:00:00 give 15 s, so SetDateTime runs; a 5 s gap leaves the clock unchanged. The
		/// download runs whether or not the clock was read.
		/// </summary>
		private void ProcessProbe( )
		{
			if( Configuration.SetGuardusClock )
			{
				if( m_m8000Handler.ReadDateTime() )
				{
					DateTime cpuDateTime	= DateTime.Now;
					TimeSpan timeSpan		= TimeSpan.MinValue;
					// Subtracting the earlier time from the later one always yields a non-negative
					// span.
					if( m_m8000Handler.DateTime > cpuDateTime )
						timeSpan = m_m8000Handler.DateTime - cpuDateTime;
					else
						timeSpan = cpuDateTime - m_m8000Handler.DateTime;
				
					if( timeSpan.TotalSeconds > 10.0 )
						m_m8000Handler.SetDateTime();
				}
			}
			m_m8000Handler.DownloadData();
		}
			
		private void Run()                  
		{                                                                 
			DateTime? dt = null;
				
			try
			{					
				this.Status = _CommStatus.Ready;
				// The loop runs only while the handler reports a nonzero port.
				while( IsOpen() )
				{                                           
					Thread.Sleep(100);
															   				   
					// Serial read failures are tolerated for 5 seconds. The first failure sets a
					// deadline 5 s ahead, later failures throw only once it has passed, and any
					// successful read clears it. For example, failures at t=0 and t=5.1 s throw,
					// the catch releases the port, sets Error and the thread ends.
					if( !m_m8000Handler.ReadSerial() )
					{
						if( !dt.HasValue )
							dt = DateTime.Now.AddSeconds(5.0);
						else if( dt.Value.CompareTo(DateTime.Now) < 0	 ) 
							throw new Exception("Can not read serial number");

						continue;
					}
					dt = null;
					
					// When only the USB adapter itself answers, nothing is processed and polling
					// continues.
					if( m_m8000Handler.IsItUsbAdapter )
						continue;
					
					if( m_m8000Handler.IsItiButton )
						ProcessIButton();
					else if( m_m8000Handler.IsItM8000 )
						ProcessProbe();
				}				
			}
			catch
			{
				this.m_m8000Handler.ReleasePort();
				this.Status = _CommStatus.Error;
			}

		}
		
		/// <summary>
		/// Casts the handler to M8000Data, serializes it into a CG1Buffer and writes it under
		/// PathDownload, with the device serial number as the name. Returns the full path, or null
		/// on any failure.
		/// </summary>
		private string SaveFile()
		{
			string fileName = null;
	
			try
			{
				M8000.Data.bin.M8000Data m8000Schip5Data = (M8000.Data.bin.M8000Data)this.m_m8000Handler;
								
				Priteren.Common.CG1Buffer buffer = new Priteren.Common.CG1Buffer();                                                      
				buffer.Reset();
				m8000Schip5Data.AddToBuffer(buffer);
				buffer.Close();
				
				if( !Priteren.Common.CUtil.SaveFile(buffer.DataBuffer, buffer.DataLen, this.Configuration.PathDownload, "~cts", m8000Schip5Data.Id.SerialNumber.ToString(), true, out fileName ) )
					throw new Exception("\tErro gravando arquivo.");
			}
			catch
			{
				fileName = null;
			}

			return fileName;
		}                     		

		#region M8000.Handler.IEventListener Members

		void M8000.Handler.IEventListener.OnPortFound(object sender, M8000.Handler.EventArgsInt e)
		{
		}

		/// <summary>
		/// lock(this) serializes m_searching and Status updates with the other handler callbacks.
		/// </summary>
		void M8000.Handler.IEventListener.OnSearchStarted(object sender, EventArgs e)
		{
			lock(this)
			{
				this.Status = _CommStatus.Starting;
				this.m_searching = true;
			}
		}

		/// <summary>
		/// On success the worker thread is started before Status is set to Ready. Run also sets
		/// Ready as its first step.
		/// </summary>
		void M8000.Handler.IEventListener.OnSearchFinished(object sender, M8000.Handler.EventArgsBool e)
		{
			lock(this)
			{
				this.m_searching = false;
				if( e.Value )
				{
					this.m_workThread = new Thread( new ThreadStart(Run) );
					this.m_workThread.Start();
					this.Status = _CommStatus.Ready;
				}
				else
				{
					this.Status = _CommStatus.Error;
				}
			}
		}

		/// <summary>
		/// Progress steps that arrive during a port search are dropped. Only download progress is
		/// forwarded.
		/// </summary>
		void M8000.Handler.IEventListener.OnProgressStepIt(object sender, M8000.Handler.EventArgsInt e)
		{                       
			lock(this)
			{
				if( !this.m_searching )
				{
					this.Status = _CommStatus.ReceivingData;
					this.m_processCommunicationInfo.Status = this.Status;
					this.m_processCommunicationInfo.SetStep( e.Value );
					this.Notify( this.m_processCommunicationInfo, this.m_processCommunicationInfo.TransactionCode );
				}
			}
		}

		/// <summary>
		/// A new transaction code is shared by the process info, the transaction record and the
		/// statistics notification. The process info is reset and filled first because the
		/// transaction record copies its port and host from it.
		/// </summary>
		void M8000.Handler.IEventListener.OnDownloadStarted(object sender, EventArgs e)
		{
			lock(this)
			{
				this.Status = _CommStatus.Connected;

				this.m_processCommunicationInfo.Reset();
				this.m_processCommunicationInfo.DownloadInterfaceCode = this.m_interfaceInfo.DownloadInterfaceCode;
				this.m_processCommunicationInfo.Port = this.m_interfaceInfo.Port;
				this.m_processCommunicationInfo.Status = this.Status;
				this.m_processCommunicationInfo.TotalSteps = 100;
				this.m_processCommunicationInfo.TransactionCode = Priteren.Downloadi.ProcessCommunication.CProcessComunication.NewTransactionCode;			
				this.Notify( this.m_processCommunicationInfo, this.m_processCommunicationInfo.TransactionCode );

				this.dwlTransaction.Reset();
				this.dwlTransaction.TransactionCode = this.m_processCommunicationInfo.TransactionCode;
				this.dwlTransaction.InterfaceCode = this.m_processCommunicationInfo.DownloadInterfaceCode;
				this.dwlTransaction.InterfacePort = this.m_processCommunicationInfo.PortNumber;
				this.dwlTransaction.Host = this.m_processCommunicationInfo.Host;                      
				this.dwlTransaction.Type = _DownloadTransactionType.Download;
				this.dwlTransaction.Status = _TransactionStatus.Started;
				this.dwlTransaction.ReaderCode = (_IdentifierCode)this.m_m8000Handler.Serial;
				this.Notify( this.dwlTransaction, this.m_processCommunicationInfo.TransactionCode );

				CDownloadStatistics statistics = new CDownloadStatistics();
				statistics.StartedInc();
				this.Notify( statistics, this.m_processCommunicationInfo.TransactionCode );
			}
		}
		
			
		void M8000.Handler.IEventListener.OnDownloadFinished(object sender, M8000.Handler.EventArgsBool e)
		{
			string file = null;

			lock(this)
			{
				this.Status = _CommStatus.Restarting;
				this.m_processCommunicationInfo.Status = this.Status;
				this.Notify( this.m_processCommunicationInfo, this.m_processCommunicationInfo.TransactionCode );
						
				// A file is saved only for a successful download; a canceled one leaves file null.
				if( e.Value )
				{
					file = this.SaveFile();
					if( file != null && this.Configuration.ClearGuardusData)
					{
						// Clearing is tried at most 10 times, with 50 ms between tries, until
						// RecordCount reaches 0. It runs only when the file was saved, so device
						// data is erased only after it has been written to disk.
						for(int i=0; i<10; i++)
						{
							this.m_m8000Handler.ClearData();
							if( this.m_m8000Handler.RecordCount == 0 )
								break;
							System.Threading.Thread.Sleep(50);
						}
					}
				}

				this.dwlTransaction.FinishedDateTime = DateTime.Now;
				this.dwlTransaction.ReaderCode = (_IdentifierCode)this.m_m8000Handler.Serial;
				this.dwlTransaction.InterfaceName = this.m_interfaceInfo.InterfaceName;
				this.dwlTransaction.Status = e.Value? _TransactionStatus.Completed: _TransactionStatus.Canceled;
				this.dwlTransaction.PercentCompleted = this.m_processCommunicationInfo.Percentage;
				// Path.GetFileName returns null for a null path, so failed or canceled downloads
				// record no file name.
				this.dwlTransaction.FileName = Path.GetFileName( file );
				this.Notify( this.dwlTransaction, this.m_processCommunicationInfo.TransactionCode );
                          
				_DownloadHistoryInfo hst = new _DownloadHistoryInfo();
				hst.DownloadInterfaceCode	= this.m_interfaceInfo.DownloadInterfaceCode;
				hst.Port					= this.m_processCommunicationInfo.Port;
				hst.DownloadDateTime		= DateTime.Now;
				hst.DeviceType				= _DeviceType.Detex;
				hst.DeviceInternalCode		= (_IdentifierCode)this.m_m8000Handler.Serial;
				hst.DownloadDuration		= this.m_processCommunicationInfo.ElapseTime;
				hst.InterfaceName			= this.m_interfaceInfo.InterfaceName;
				this.Notify( hst, this.m_processCommunicationInfo.TransactionCode );

				CDownloadStatistics statistics = new CDownloadStatistics();
				if( e.Value )
					statistics.CompletedInc();
				else
					statistics.CanceledInc();
				this.Notify( statistics, this.m_processCommunicationInfo.TransactionCode );

				// The lock is held while sleeping, so Status stays Restarting for 5 seconds and
				// other callbacks wait before Ready is set.
				Thread.Sleep(5000);
			
				this.Status = _CommStatus.Ready;
			}
			

		}
		#endregion
	}
}                            
