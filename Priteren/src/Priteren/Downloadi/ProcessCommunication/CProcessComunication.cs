/*
 * Runs a background polling loop over an IDownloadi link that either reads a button identifier or
 * completes a protocol handshake with a Guardus device, then raises the matching callback. It also
 * offers two blocking operations: MemoryDump, which copies the device data memory to a file, and
 * RunTools, which runs a sequence of optional device tests. Results and progress leave the class
 * through OnNotify as CNotifyArgs, each tagged with a transaction code. Start launches the loop
 * thread and Stop ends it; m_exit is the flag they share with the loop. The Status setter sends a
 * notification only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Priteren.Common;
using System.IO;
using Priteren.Protocol.Hardware.GuardusGx;

using Priteren.Common.Structs;
using DataModule;
using Priteren.Common.Constants;

namespace Priteren.Downloadi.ProcessCommunication
{
	public class CProcessComunication
	{
		#region internal attributes
		private bool m_tryToReadButton = true;
		private bool m_tryToReadGuardus = true;
		/// <summary>
		/// Shared by every instance and advanced only through NewTransactionCode under
		/// g_transactionLock, so concurrent callers never get the same value until the ushort
		/// wraps.
		/// </summary>
		protected static ushort g_transactioncode = 1;
		private static readonly object g_transactionLock = new object();
		/// <summary>
		/// Pause in milliseconds at the start of each polling iteration, before any read is tried.
		/// </summary>
		protected int m_breakInterval = 500;
		/// <summary>
		/// Handshake attempts in the order ProcessHandshake tries them; an empty list makes every
		/// handshake fail.
		/// </summary>
		private List<_handshakeParm> m_handshakeParams;
		private IDownloadi m_downloadi;
		/// <summary>
		/// Backs both StopAfterHandshake and StopAfterComplete, so setting either one sets the
		/// other. When true, the loop exits after its first successful button read or handshake.
		/// </summary>
		private bool m_stopAfterComplete;
		#endregion internal attributes
		#region protected attributes
		/// <summary>
		/// Set by Stop, by a stop-after-complete success, or by an error in the loop;
		/// ProcessCommunication checks it before each iteration and before each read attempt.
		/// </summary>
		protected bool m_exit;
		protected _DownloadInterfaceInfo m_interfaceInfo;
		protected Thread m_mainThread;
		#endregion protected attributes
		#region public attributes
		public OnIdentifierReadDelegate OnIdentifierRead
		{
			get { return (m_onIdentifierRead); }
			set { m_onIdentifierRead = value; }
		}
		public EventHandler OnHandshake
		{
			get { return (m_onHandshake); }
			set { m_onHandshake = value; }
		}
		public IDownloadi Downloadi
		{
			get { return m_downloadi; }
		}
		public List<_handshakeParm> HandshakeParams { get { return m_handshakeParams; } set { m_handshakeParams = value; } }
		/// <summary>
		/// Same field as StopAfterComplete.
		/// </summary>
		public bool StopAfterHandshake { get { return m_stopAfterComplete; } set { m_stopAfterComplete = value; } }
		public EventHandler OnNotify
		{
			get { return (m_onNotify); }
			set { m_onNotify = value; }
		}
		protected event EventHandler m_onHandshake;
		protected event OnIdentifierReadDelegate m_onIdentifierRead;
		protected event EventHandler m_onNotify;

		/// <summary>
		/// The NewTransactionCode method returns the next  transaction code to be used on commnications.
		/// </summary>
		static public ushort NewTransactionCode
		{
			get
			{
				lock (g_transactionLock)
				{
					// Returns the value before the increment, so the first code handed out is 1;
					// in an unchecked context 65535 is followed by 0.
					return (g_transactioncode++);
				}
			}
		}

		public _DownloadInterfaceInfo InterfaceInfo
		{
			get
			{
				// Each read queries the device again with a 1000 ms timeout and refreshes the
				// cached code, port, IR support and name before returning them.
				_InterfaceId iid = new _InterfaceId();
				Downloadi.GetInterfaceId(ref iid, 1000);
				m_interfaceInfo.DownloadInterfaceCode = iid.HardwareId;
				m_interfaceInfo.Port = Downloadi.GetCommPort();
				m_interfaceInfo.IrSupport = Downloadi.IrSupport;
				m_interfaceInfo.InterfaceName = iid.InterfaceName;
				return m_interfaceInfo;
			}
		}

		public _CommStatus Status
		{
			get
			{
				return m_interfaceInfo.Status;
			}
			set
			{
				// The comparison suppresses duplicate notifications. For example, Stop sets
				// Suspended and the loop sets Suspended again on exit, but only the first
				// assignment notifies.
				if (m_interfaceInfo.Status != value)
				{
					m_interfaceInfo.Status = value;
					try
					{
						// Sends the refreshed interface info with transaction code 0. Any
						// exception from the device query or from a handler is swallowed, so
						// assigning Status never throws.
						Notify(InterfaceInfo, 0);
					}
					catch
					{
					}
				}
			}
		}
		public bool TryToReadButton
		{
			get
			{
				return m_tryToReadButton;
			}
			set
			{
				m_tryToReadButton = value;
			}
		}

		public bool TryToReadGuardus
		{
			get
			{
				return m_tryToReadGuardus;
			}
			set
			{
				m_tryToReadGuardus = value;
			}
		}
		public bool StopAfterComplete
		{
			get
			{
				return m_stopAfterComplete;
			}
			set
			{
				m_stopAfterComplete = value;
			}
		}
		#endregion

		public CProcessComunication(IDownloadi dwl)
		{
			m_downloadi = dwl;
			m_handshakeParams = new List<_handshakeParm>();
			m_interfaceInfo = new _DownloadInterfaceInfo();
			m_interfaceInfo.Reset();
			m_interfaceInfo.Port = Downloadi.GetCommPort();
			m_interfaceInfo.Status = _CommStatus.Starting;
			m_interfaceInfo.IrSupport = Downloadi.IrSupport;
			_InterfaceId ifc = new _InterfaceId();
			// Uses a longer 5000 ms timeout than the InterfaceInfo getter. If the id cannot be
			// read, the code and name keep the values left by Reset.
			if (dwl.GetInterfaceId(ref ifc, 5000))
			{
				m_interfaceInfo.DownloadInterfaceCode = ifc.HardwareId;
				m_interfaceInfo.InterfaceName = ifc.InterfaceName;
			}
		}

		public void Notify(object info, ushort transactionCode)
		{
			// Handlers run on the calling thread, which is the worker thread when the call comes
			// from ProcessCommunication.
			if (OnNotify != null)
			{
				OnNotify(this, new Common.CNotifyArgs(info, transactionCode));
			}
		}
		protected ApplicationConfig.CConfigCommCenter Configuration
		{
			get { return CDataModuleControl.GetApplicationConfig().CommCenter; }
		}

		protected void Notify(_IdentifierCode[] value, DateTime DateTimeRead, _InterfaceCode interfaceCode, ushort transactionCode)
		{
			_EventIdentifierRead ei;
			// Sends one notification per identifier, all with the same transaction code; an empty
			// array sends nothing.
			foreach (_IdentifierCode id in value)
			{
				ei = new _EventIdentifierRead();
				ei.Identifier = id;
				ei.ReadAt = DateTime.Now;
				ei.ReadOn = interfaceCode;
				Notify(ei, transactionCode);
			}
		}

		/// <summary>
		/// RunTools subscribes CGuardusTools.SetContinue to OnContinue only for the length of a
		/// run, so this call reaches the tools object only while RunTools is executing.
		/// </summary>
		public void ContinueTools()
		{
			if (OnContinue != null)
			{
				OnContinue(this, null);
			}
		}
		public event EventHandler OnContinue;
		public event EventHandler OnCanceled;
		public bool IsRunningDownloadThread()
		{
			return IsRunning();
		}
		/// <summary>
		/// Returns false instead of throwing on any error. The caller's info struct is updated in
		/// place and reported as Connected and then ReceivingData.
		/// </summary>
		public bool MemoryDump(ref _ProcessCommunicationInfo processCommunicationInfo)
		{
			bool ret = false;
			_DownloadTransaction trans = new _DownloadTransaction();
			trans.Reset();
			try
			{
				// Refused while the polling loop runs, because both would drive the same Downloadi
				// link.
				if (IsRunningDownloadThread())
				{
					throw new Exception("Não é possível fazer um dump enquando a thread de download estiver rodando.");
				}
				// An existing session is reused if it answers TPQuery within 500 ms; otherwise a
				// fresh handshake is attempted.
				if (Downloadi.GetGuardusAppProtocol() == null || Downloadi.GetGuardusAppProtocol().TPQuery(500) == false)
				{
					if (ProcessHandshake() == false)
					{
						throw new Exception("Erro iniciando comunicação com o Guardus.");
					}
				}
				IGuardusAppProtocol protocol = Downloadi.GetGuardusAppProtocol();
				byte[] data = new byte[protocol.GetDataMemoryLenght()];
				protocol.TPSignaling(true, _GxNotes.Bip3, _GxNotes.Bip3.Length, 500);
				// Integer division, so a partial last block is not counted. For example, 8192
				// bytes at 256 per block gives 32 steps, and 1000 bytes gives 3.
				processCommunicationInfo.TotalSteps = (int)(protocol.GetDataMemoryLenght() / protocol.MaxDataLenToReceive);
				processCommunicationInfo.Status = _CommStatus.Connected;
				Notify(processCommunicationInfo, processCommunicationInfo.TransactionCode);
				processCommunicationInfo.Status = _CommStatus.ReceivingData;
				Notify(processCommunicationInfo, processCommunicationInfo.TransactionCode);
				// Read guardus ID
				_GuardusId guardusId = new _GuardusId();
				if (protocol.TPReadGuardusId(ref guardusId, 1000) == false)
				{
					throw new Exception("Erro identificando o Guardus");
				}
				trans.TransactionCode = processCommunicationInfo.TransactionCode;
				trans.InterfaceCode = processCommunicationInfo.DownloadInterfaceCode;
				trans.InterfacePort = processCommunicationInfo.PortNumber;
				trans.Host = processCommunicationInfo.Host;
				// Type is set only after the device id has been read. A failure before this point
				// leaves Type unchanged, and the finally block then sends no closing transaction.
				trans.Type = _DownloadTransactionType.Download;
				trans.Status = _TransactionStatus.Started;
				trans.ReaderCode = guardusId.SerialNumber;
				Notify(trans, trans.TransactionCode);
				// Read gx memory
				if (protocol.TPRead(protocol.GetDataMemoryAddr(), ref data, 0, (UInt16)protocol.GetDataMemoryLenght(), 1000, ref processCommunicationInfo) == false)
				{
					throw new Exception("Erro lendo a memória do guardus.");
				}
				// The device is sent to sleep before the file is written, so a file error still
				// leaves it asleep but marks the transaction Canceled.
				protocol.TPReset(_GxResetFlags.Sleep, 500);
				string dumpFileName = Path.Combine(Configuration.PathDump, string.Format("{0}.dmp", guardusId.SerialNumber.ToString()));
				// FileMode.Create replaces any earlier dump with the same serial number.
				FileStream fileDump = new FileStream(dumpFileName, FileMode.Create, FileAccess.ReadWrite);
				fileDump.Write(data, 0, data.Length);
				fileDump.Close();
				trans.Status = _TransactionStatus.Completed;
				trans.FileName = Path.GetFileName(dumpFileName);
				ret = true;
			}
			catch (Exception)
			{
				trans.Status = _TransactionStatus.Canceled;
				ret = false;
			}
			finally
			{
				// Sends the final Completed or Canceled record with its finish time, but only if
				// the transaction was started above.
				if (trans.Type != _DownloadTransactionType.Undefined)
				{
					trans.FinishedDateTime = DateTime.Now;
					Notify(trans, trans.TransactionCode);
				}
			}
			return ret;
		}
		/// <summary>
		/// Every step follows the same pattern: set status.TestCode, notify Running if the step is
		/// enabled, run it, then notify Ok or Ignored. Because TestCode always names the current
		/// step, the catch block can report Fail for exactly that step. The transaction record goi
		/// is notified at the start and again at the end on both success and failure.
		/// </summary>
		public bool RunTools(CGuardusTools._ToolsTestParams param)
		{
			bool ret;
			int timeout = 1000;
			CGuardusTools Tools = null;
			_IdentifierCode IdentifierCode;
			_EventIdentifierRead EventIdentifierRead;
			_GuardusId guardusId = new _GuardusId();
			_GuardusToolsTransactionInfo goti = new _GuardusToolsTransactionInfo();
			goti.TransactionCode = NewTransactionCode;
			goti.Status = _TransactionStatus.Started;
			goti.InterfaceCode = InterfaceInfo.DownloadInterfaceCode;
			goti.Port = InterfaceInfo.PortNumber;
			goti.TransactionDateTime = DateTime.Now;
			Notify(goti, goti.TransactionCode);
			_GuardusToolsStatusInfo status = new _GuardusToolsStatusInfo();
			status.TestCode = _GuardusToolsTestCode.NoTest;
			status.Status = _GuardusToolsStatus.Ok;

			try
			{
				// With communication disabled, nothing else runs and the method returns true; only
				// the Ignored status for the communication step is sent.
				if (param.Communication == false)
				{
					status.TestCode = _GuardusToolsTestCode.Communication;
					status.Status = _GuardusToolsStatus.Ignored;
					Notify(status, goti.TransactionCode);
					ret = true;
				}
				else
				{
					IdentifierCode = new _IdentifierCode();
					Tools = new CGuardusTools();
					Tools.GuardusToolsTransactionInfo = goti;
					// The handlers are removed after the run so that later OnContinue or
					// OnCanceled events do not reach this tools object.
					this.OnCanceled += new EventHandler(Tools.SetCancel);
					this.OnContinue += new EventHandler(Tools.SetContinue);
					// Tools shares the same subscribers, so its own notifications reach the same
					// listeners as this class's.
					Tools.OnNotify = this.OnNotify;
					#region Communication
					// Comunication --------------------------------------------
					status.TestCode = _GuardusToolsTestCode.Communication;
					status.Status = _GuardusToolsStatus.Running;
					Notify(status, goti.TransactionCode);
					if (ProcessHandshake() == false)
					{
						throw new Exception("Erro comunicando com o Guardus");
					}
					Tools.ApplicationProtocol = Downloadi.GetGuardusAppProtocol();
					if (Tools.ApplicationProtocol == null)
					{
						status.Status = _GuardusToolsStatus.InconpatibleProbe;
						Notify(status, goti.TransactionCode);
						throw new Exception("Equipamento incompatível");
					}
					if (Tools.ApplicationProtocol.TPReadGuardusId(ref guardusId, timeout) == false)
					{
						throw new Exception("Erro comunicando com o Guardus");
					}
					// G3, G5, G7 and Gi pass directly. Unknown passes only with firmware 0.6.0.0.
					// Any other known model, such as GuardusT, passes without a firmware check.
					if (guardusId.Model != _GuardusType.GuardusG3 && guardusId.Model != _GuardusType.GuardusG5 && guardusId.Model != _GuardusType.GuardusG7 && guardusId.Model != _GuardusType.GuardusGi)
					{
						if (guardusId.Model == _GuardusType.Unknown)
						{
							if (guardusId.ApplicationFirmwareVersion.Equals(new _Version(0, 6, 0, 0)) == false)
							{
								status.Status = _GuardusToolsStatus.InconpatibleProbe;
								Notify(status, goti.TransactionCode);
								throw new Exception("Equipamento incompatível");
							}
						}
					}
					Tools.ApplicationProtocol.TPSignaling(true, _GxNotes.Bip3, _GxNotes.Bip3.Length, timeout);
					status.Status = _GuardusToolsStatus.Ok;
					Notify(status, goti.TransactionCode);
					#endregion
					#region Internal Code Validation
					// Internal Code Validation --------------------------------
					status.TestCode = _GuardusToolsTestCode.InternalCodeValidate;
					if (param.InternalCodeValidate == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						if (Tools.CheckInternalCode(ref IdentifierCode) == false)
						{
							throw new Exception("Erro validando código interno.");
						}
						EventIdentifierRead = new _EventIdentifierRead();
						EventIdentifierRead.Identifier = IdentifierCode;
						EventIdentifierRead.ReadAt = DateTime.Now;
						EventIdentifierRead.ReadOn = goti.InterfaceCode;
						Notify(EventIdentifierRead, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Clock Adjustment
					// Clock Adjustment ----------------------------------------
					status.TestCode = _GuardusToolsTestCode.ClockAdjustment;
					if (param.ClockAdjustment == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);

						DateTime oldClock = DateTime.MinValue;
						if (Tools.ApplicationProtocol.TPGetClock(ref oldClock, timeout) == false)
						{
							throw new Exception("Erro lendo relógio do Guardus.");
						}
						// The clock is read before it is set so the report can show both values.
						// NewDateTime is taken after the set call, so it can be slightly later
						// than the value written.
						if (Tools.ApplicationProtocol.TPSetClock(DateTime.Now, param.RestDay, timeout) == false)
						{
							throw new Exception("Erro ajustando relógio do Guardus.");
						}
						_GuardusToolsClockAjustReport report = new _GuardusToolsClockAjustReport();
						report.OldDateTime = oldClock;
						report.NewDateTime = DateTime.Now;
						Notify(report, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Clock Test
					// Clock Test ----------------------------------------------
					status.TestCode = _GuardusToolsTestCode.ClockTest;
					if (param.ClockTest == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						if (Tools.ClockTest() == false)
						{
							throw new Exception("Erro testando relógio do Guardus.");
						}
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Memory Test
					// Memory Test ---------------------------------------------
					status.TestCode = _GuardusToolsTestCode.MemoryTest;
					if (param.MemoryTest == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						if (Tools.MemotyTest() == false)
						{
							throw new Exception("Erro testando a memória do Guardus.");
						}
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Programming
					// Programming ---------------------------------------------
					status.TestCode = _GuardusToolsTestCode.Programming;
					if (param.Programming == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						// GuardusT models get the T programming routine; all other accepted models
						// get the G routine.
						if (guardusId.Model == _GuardusType.GuardusT)
						{
							if (Tools.DefaultGuardusTProgramming() == false)
							{
								throw new Exception("Erro programado Guardus.");
							}
						}
						else if (Tools.DefaultGuardusGProgramming() == false)
						{
							throw new Exception("Erro programado Guardus.");
						}
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Read Master Buttons
					// Read Master Buttons -------------------------------------
					status.TestCode = _GuardusToolsTestCode.ReadMasterButton;
					if (param.ReadMasterButton == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						_IdentifierCode[] buttons;
						// Master buttons are read with the second argument false, while officer,
						// employee and checkpoint reads below pass true. The status struct is
						// passed by ref, so Tools can update it while reading.
						if (Tools.ReadButtons(_GuardusButtonType.G1SN_MASTER, false, out buttons, ref status) == false)
						{
							throw new Exception("Erro lendo buttons mestres.");
						}
						// Each identifier read is reported separately, tagged with the tools
						// transaction code.
						Notify(buttons, DateTime.Now, goti.InterfaceCode, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Read Officer Buttons
					// Read Officer Buttons -------------------------------------
					status.TestCode = _GuardusToolsTestCode.ReadPatrolOfficer;
					if (param.ReadPatrolOfficer == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						_IdentifierCode[] buttons;
						if (Tools.ReadButtons(_GuardusButtonType.G1SN_OFFICER, true, out buttons, ref status) == false)
						{
							throw new Exception("Erro lendo buttons de vigilantes.");
						}
						Notify(buttons, DateTime.Now, goti.InterfaceCode, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Read Employee Buttons
					// Read Employee Buttons -------------------------------------
					status.TestCode = _GuardusToolsTestCode.ReadEmployee;
					if (param.ReadEmployee == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						_IdentifierCode[] buttons;
						if (Tools.ReadButtons(_GuardusButtonType.G1SN_OTHER, true, out buttons, ref status) == false)
						{
							throw new Exception("Erro lendo buttons de funcionários.");
						}
						Notify(buttons, DateTime.Now, goti.InterfaceCode, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Read CheckPoint Markers
					// Read CheckPoint Markers -------------------------------------
					status.TestCode = _GuardusToolsTestCode.ReadCheckPoint;
					if (param.ReadCheckPoint == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						_IdentifierCode[] buttons;
						if (Tools.ReadButtons(_GuardusButtonType.G1SN_CHECKPOINT, true, out buttons, ref status) == false)
						{
							throw new Exception("Erro lendo buttons de ronda.");
						}
						Notify(buttons, DateTime.Now, goti.InterfaceCode, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					#region Battery Test
					// Battery Test --------------------------------------------
					status.TestCode = _GuardusToolsTestCode.BatteryTest;
					if (param.BatteryTest == true)
					{
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						Priteren.Common.Structs.CBatteryInfo bf = new Priteren.Common.Structs.CBatteryInfo();
						// The BatterySecondTest flag is passed to the first battery test as well,
						// while the second test always passes false.
						if (Tools.TestBattery(param.BatterySecondTest, ref bf) == false)
						{
							throw new Exception("Erro testando bateria do guardus.");
						}
						Notify(bf, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					status.TestCode = _GuardusToolsTestCode.BatterySecondTest;
					if (param.BatterySecondTest == true)
					{
						status.Status = _GuardusToolsStatus.Waiting;
						Notify(status, goti.TransactionCode);
						// Blocks until ContinueTools is called, so the caller must do that after
						// the Waiting status arrives or the run will not finish.
						Tools.WaitForContinue();
						status.Status = _GuardusToolsStatus.Running;
						Notify(status, goti.TransactionCode);
						Priteren.Common.Structs.CBatteryInfo bf = new Priteren.Common.Structs.CBatteryInfo();
						if (Tools.TestBattery(false, ref bf) == false)
						{
							throw new Exception("Erro testando bateria do guardus.");
						}
						Notify(bf, goti.TransactionCode);
						status.Status = _GuardusToolsStatus.Ok;
					}
					else
					{
						status.Status = _GuardusToolsStatus.Ignored;
					}
					Notify(status, goti.TransactionCode);
					#endregion
					// The device is put to sleep only on success; a failed run leaves it awake.
					Tools.ApplicationProtocol.TPReset(_GxResetFlags.Sleep, timeout);
					goti.Status = _TransactionStatus.Completed;
					ret = true;
				}
			}
			catch (Exception)
			{
				// A failure before the first step is assigned, when TestCode is still NoTest,
				// sends no step Fail status; the transaction is still closed as Incomplete below.
				if (status.TestCode != _GuardusToolsTestCode.NoTest)
				{
					status.Status = _GuardusToolsStatus.Fail;
					Notify(status, goti.TransactionCode);
				}
				ret = false;
				goti.Status = _TransactionStatus.Incomplete;
			}
			Notify(goti, goti.TransactionCode);
			if (Tools != null)
			{
				if (OnCanceled != null)
					OnCanceled -= Tools.SetCancel;
				if (OnContinue != null)
					OnContinue -= Tools.SetContinue;
			}
			return ret;
		}

		/// <summary>
		/// Tries each configured mode in list order and stops at the first success. An empty list
		/// or any exception gives false.
		/// </summary>
		public bool ProcessHandshake()
		{
			bool ret = false;
			try
			{
				foreach (_handshakeParm parm in HandshakeParams)
				{
					if (Downloadi.TPHandshake(parm.Mode, parm.Timeout) == true)
					{
						ret = true;
						break;
					}
				}
			}
			catch (Exception)
			{

			}
			return ret;
		}

		protected void ProcessCommunication()
		{
			// A single struct is reused by ref across all iterations of the loop.
			_IdentifierCode Identifier = new _IdentifierCode();
			while (m_exit == false)
			{
				try
				{
					// A closed link raises an error, which ends the loop with an Error status that
					// is followed by Suspended.
					if (Downloadi.IsOpen() == false)
					{
						throw new Exception("Conexão encerrada.");
					}
					Thread.Sleep(m_breakInterval);
					// Try to read guardus buttons.
					if ((m_exit == false) && (m_tryToReadButton == true) && (OnIdentifierRead != null) && (Downloadi.TBFirst(ref Identifier, 100) == true))
					{
						// Button detected.
						OnIdentifierRead(Identifier);
						m_exit = m_stopAfterComplete;
					}
					// Try to read guardus protocol
					else if ((m_exit == false) && (m_tryToReadGuardus == true) && (OnHandshake != null) && (ProcessHandshake() == true))
					{
						// Status goes from Connected to Ready around the handler, and OnHandshake
						// runs synchronously on this worker thread.
						Status = Priteren.Common.Constants._CommStatus.Connected;
						OnHandshake(this, null);
						Status = Priteren.Common.Constants._CommStatus.Ready;
						m_exit = m_stopAfterComplete;
					}
				}
				catch (Exception)
				{
					// Any exception ends the loop for good; only Start creates a new thread.
					m_exit = true;
					Status = Priteren.Common.Constants._CommStatus.Error;
				}
			}
			// Reached on every exit path, so the final status is Suspended even after Error was
			// reported.
			Status = Priteren.Common.Constants._CommStatus.Suspended;
		}

		public bool IsRunning()
		{
			// Returns false as soon as Stop sets m_exit, even while the thread is still finishing
			// its current iteration.
			return ((m_mainThread != null) && (m_mainThread.IsAlive == true) && (m_exit == false));
		}

		public bool Start()
		{
			bool ret;
			try
			{
				if ((m_mainThread != null) && (m_mainThread.IsAlive == true))
				{
					// An existing live thread is stopped first, so at most one loop runs per
					// instance.
					this.Stop();
				}
				m_exit = false;
				m_mainThread = new Thread(new ThreadStart(ProcessCommunication));
				m_mainThread.Start();
				Status = Priteren.Common.Constants._CommStatus.Ready;
				ret = true;
			}
			catch
			{
				ret = false;
				Status = Priteren.Common.Constants._CommStatus.Error;
			}
			return ret;
		}
		public bool Stop()
		{
			bool ret;
			try
			{
				this.m_exit = true;
				// Waits up to 5000 ms for the loop to finish its current iteration, then aborts
				// the thread.
				if ((this.m_mainThread != null) && (this.m_mainThread.Join(5000) == false))
				{
					this.m_mainThread.Abort();
				}
				Status = Priteren.Common.Constants._CommStatus.Suspended;
				ret = true;
			}
			catch
			{
				ret = false;
				Status = Priteren.Common.Constants._CommStatus.Error;
			}
			return ret;
		}
	}
}
