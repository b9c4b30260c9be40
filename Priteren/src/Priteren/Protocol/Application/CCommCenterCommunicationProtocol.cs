/*
 * Exchanges numbered request/response commands between a client and a server on top of the base
 * protocol. On the client side, each Send method does four things in order. It clears the buffer
 * with Empty(), appends its arguments with AddData, sends a _Command with SendRequest, and judges
 * the reply by its status byte, reading any payload only when that status is 0. On the server
 * side, ProcessCommand routes each received command to a Process method. That method reads the
 * arguments, asks the attached IEventListener for a _Status, rebuilds the buffer with that status
 * plus any payload, and calls SendResponse. Each client writer and its server reader must keep the
 * same field order and widths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Priteren.Protocol;
using System.Runtime.InteropServices;
using Priteren.Downloadi;
using Priteren.Common;
using _IdentifierCode = Priteren.Common.Structs._IdentifierCode;
using _ProgramSchedule = Priteren.Common.Structs._ProgramSchedule;
using _GuardusId = Priteren.Common.Structs._GuardusId;
using _InterfaceCode = Priteren.Common.Constants._InterfaceCode;
using _LearningMode = Priteren.Common.Constants._LearningMode;
using CGuardusTools = Priteren.Downloadi.ProcessCommunication.CGuardusTools;

namespace Priteren.Protocol.Application
{
	public partial class CCommCenterCommunicationProtocol : CBaseProtocol
	{
		//*************************************************************************************************************************************
		#region " Consts, Enums and Structs "

		public enum _Command : ushort
		{
			/// <summary>
			/// Later members count up by one from this value, so ProgrammingCancel is 202 and
			/// OpenNewInterface is 227. These numbers are what the two ends agree on, so inserting
			/// a member in the middle shifts every code after it. All values fit in a byte, which
			/// the Command setter's byte cast relies on.
			/// </summary>
			ProgrammingConfirmation = 201,
			ProgrammingCancel,
			GetIdentifierRead,
			GetInterface,
			ReleaseInterface,
			SendProgram,
			Download,
			Cancel,
			RunTools,
			Continue,
			Dump,
			StartReadButton,
			SetLearnMode,
			CloseInterface,
			OpenInterface,
			StartIdentifyProbe,
			IdentifyProbe,
			GetFirmwareVersionList,
			GetLearnMode,
			IsPasswordProtected,
			CheckPassword,
			SetPassword,
			ClearGuardusData,
			ShockTotalCountRead,
			ShockPartialCountRead,
			ShockPartialCountReset,
			OpenNewInterface
		};

		/// <summary>
		/// Handed to the base class as ProtocolVersion by the constructor.
		/// </summary>
		const byte _PROTOCOL_VERSION = 0x01;

		/// <summary>
		/// Status byte that Empty(_Status) places in each response and GetResponseStatus reads
		/// back. The client methods treat only 0 (OK) as success.
		/// </summary>
		public enum _Status : byte
		{
			[Description("Sem erro.")]
			OK = 0x00,

			[Description("Erro, Guardus já foi Programado.")]
			Programmed = 0x01,

			[Description("Guardus não encontrado.")]
			ProbeNotFound = 0x02,

			/// <summary>
			/// Also the answer to GetIdentifierRead when no valid identifier is queued.
			/// </summary>
			[Description("Erro executando o comando.")]
			ErrFail = 0x80,

			[Description("Interface de download não encontrada.")]
			ErrInterfaceNotFound = 0x81,

			/// <summary>
			/// Answered by every server handler here except GetIdentifierRead when no event
			/// listener is attached, for example after the parameterless constructor.
			/// </summary>
			[Description("Evento nulo ou inválido.")]
			ErrInvalidHandle = 0x83,

			[Description("Erro fechando interface de download.")]
			ErrClosingInterface = 0x84,

			[Description("Erro abrindo interface de download.")]
			ErrOpeningInterface = 0x84,

			[Description("Erro identificando Guardus.")]
			ErrIdentifingProbe = 0x85,

			[Description("Ocupado com outro processamento")]
			ErrBusy = 0x85,

			[Description("Ocupado com outro processamento")]
			ErrInvalidProbe = 0x86,

			[Description("Erro desconhecido.")]
			ErrUnknown = 0xff
		};
		#endregion

		//*************************************************************************************************************************************
		#region " Properties "

		public new IEventListener EventListener
		{
			// The cast means a listener given to the base must implement this nested interface, or
			// reading the property throws InvalidCastException. A null listener passes through,
			// and the handlers test for it.
			get { return (IEventListener)base.EventListener; }
			set { base.EventListener = value; }
		}

		protected _Command Command
		{
			// The getter converts the base's byte command into _Command, and the setter truncates
			// to a byte. That holds because the command codes run from 201 to 227.
			get { return (_Command)base.Command; }
			set { base.Command = (byte)value; }
		}

		/// <summary>
		/// Identifier queued for the next GetIdentifierRead response. It is filled by
		/// AddIdentifierToSend or by a successful listener read, and emptied once it has been sent.
		/// </summary>
		private _IdentifierCode m_identifierCode;

		protected _IdentifierCode IdentifierToSend
		{
			get { return m_identifierCode; }
			set { m_identifierCode = value; }
		}
		#endregion

		//*************************************************************************************************************************************
		#region " Methods "

		// Construtor
		public CCommCenterCommunicationProtocol(IEventListener eventListener)
			: this((CBaseProtocol.IEventListener)eventListener)
		{
		}

		// Construtor
		public CCommCenterCommunicationProtocol(CBaseProtocol.IEventListener eventListener)
			: base(eventListener)
		{
			// Tags the base state with this protocol's type and version.
			ProtocolType = _ProtocolType.CommCenterCommunication;
			ProtocolVersion = _PROTOCOL_VERSION;
		}

		// Construtor
		public CCommCenterCommunicationProtocol()
			: this((IEventListener)null)
		{
		}

		protected void Empty(_Status responseStatus)
		{
			// Lets handlers reset the buffer straight from a listener's _Status by passing its
			// byte value to the base overload.
			Empty((byte)responseStatus);
		}

		protected _Status GetResponseStatus()
		{
			return (_Status)base.GetResponseStatus();
		}

		/// <summary>
		/// Widens the command to the 16-bit code the base SendRequest takes.
		/// </summary>
		public bool SendRequest(_Command command)
		{
			return SendRequest((ushort)command);
		}

		/// <summary>
		/// The interface code goes out as 16 bits and the port as 32 bits, matching
		/// ProcessOpenNewInterface, which reads a word and then a dword. A port of -1 is sent as
		/// 4294967295, and the server's int cast turns it back into -1.
		/// </summary>
		public bool OpenNewInterface(_InterfaceCode interfaceCode, int port)
		{
			// Clears earlier request data, so arguments from a previous call can't end up in this
			// request.
			Empty();
			AddData((ushort)interfaceCode);
			AddData((uint)port);
			if (SendRequest(_Command.OpenNewInterface))
			{
				// True only when the request went through and the reply's status is OK. A failed
				// send and an error status both give false.
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendProgrammingConfirmation(_ProgramSchedule programSchedule)
		{
			// Field order must match ProcessProgrammingConfirmation. It reads three words (the
			// enterprise, server and reader codes) and then three dwords (the program, schedule
			// and programmed times).
			Empty();
			AddData(programSchedule.EnterpriseCode);
			AddData(programSchedule.ServerCode);
			AddData(programSchedule.ReaderCode);
			AddData(programSchedule.DateTimeProgram);
			AddData(programSchedule.DateTimeSchedule);
			AddData(programSchedule.DataTimeProgrammed);
			if (SendRequest(_Command.ProgrammingConfirmation))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		public bool SendProgrammingCancel(_ProgramSchedule programSchedule)
		{
			// Same layout as the confirmation without the programmed time, matching the five
			// fields ProcessProgrammingCancel reads.
			Empty();
			AddData(programSchedule.EnterpriseCode);
			AddData(programSchedule.ServerCode);
			AddData(programSchedule.ReaderCode);
			AddData(programSchedule.DateTimeProgram);
			AddData(programSchedule.DateTimeSchedule);
			if (SendRequest(_Command.ProgrammingCancel))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		public bool SendReadIdentifierCode(ref _IdentifierCode identifier)
		{
			// The caller's identifier is emptied first and replaced only when the status is 0. The
			// return value comes from comparing the identifier's stored CRC with ProcessCRC(), not
			// from the send result.
			identifier.Empty();
			Empty();
			if (SendRequest(_Command.GetIdentifierRead))
			{
				if ((byte)GetResponseStatus() == 0)
				{
					// The explicit cast turns the next buffer block into an _IdentifierCode. The
					// server writes that block with AddToBuffer in ProcessGetIdentifierRead.
					identifier = (_IdentifierCode)GetNextBuffer();
				}
			}
			return identifier.CRC == identifier.ProcessCRC();
		}

		//---
		public bool SendGetInterfaceCmd(_InterfaceCode interfaceCode)
		{
			Empty();
			// Sent as 16 bits, which ProcessGetInterfaceCmd reads back with GetNextWord.
			AddData((UInt16)interfaceCode);
			if (SendRequest(_Command.GetInterface))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendReleaseInterfaceCmd()
		{
			Empty();
			if (SendRequest(_Command.ReleaseInterface))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendProgramCmd()
		{
			Empty();
			if (SendRequest(_Command.SendProgram))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendDownloadCmd(UInt32 downloaderId)
		{
			Empty();
			// 32-bit downloader id, which ProcessDownloadCmd reads back with GetNextDWord.
			AddData(downloaderId);
			if (SendRequest(_Command.Download))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendCancelCmd()
		{
			Empty();
			if (SendRequest(_Command.Cancel))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendRunToolsCmd(CGuardusTools._ToolsTestParams toolsTestParam)
		{
			Empty();
			// The struct goes out as raw bytes of its marshalled size. ProcessRunToolsCmd reads a
			// block of Marshal.SizeOf of the same type, so both ends need an identical struct
			// layout.
			AddBlock((byte[])toolsTestParam, Marshal.SizeOf(toolsTestParam));
			if (SendRequest(_Command.RunTools))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendContinueCmd()
		{
			Empty();
			if (SendRequest(_Command.Continue))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendDumpCmd()
		{
			Empty();
			if (SendRequest(_Command.Dump))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendReadButtonCmd()
		{
			Empty();
			if (SendRequest(_Command.StartReadButton))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendSetLearnMode(_LearningMode learnMode)
		{
			Empty();
			// The learning mode travels as one byte, matching GetNextByte in ProcessSetLearnMode.
			AddData((byte)learnMode);
			if (SendRequest(_Command.SetLearnMode))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendCloseInterface()
		{
			Empty();
			if (SendRequest(_Command.CloseInterface))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendOpenInterface()
		{
			Empty();
			if (SendRequest(_Command.OpenInterface))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendStartIdentifyProbe()
		{
			Empty();
			if (SendRequest(_Command.StartIdentifyProbe))
			{
				return GetResponseStatus() == _Status.OK;
			}
			return false;
		}

		//---
		public bool SendIdentifyProbe(ref _GuardusId guardusId)
		{
			// Returns true whenever the request succeeds with status 0, even if the decoded id
			// fails IsValid; only a valid id also sets ProtocolStatus to OK. On a send failure, a
			// non-zero status or an exception, the id is left empty and the result is false.
			Boolean result = true;
			try
			{
				guardusId.Empty();
				Empty();

				if (SendRequest(_Command.IdentifyProbe) && (byte)GetResponseStatus() == 0)
				{
					// Decodes the id the server appended after the status in ProcessIdentifyProbe.
					guardusId.GetFromBuffer(this);
					if (guardusId.IsValid())
						ProtocolStatus = _BaseProtocolStatus.OK;
				}
				else
					result = false;
			}
			catch (Exception )
			{
				result = false;
				guardusId.Empty();
			}
			return (result);
		}

		//---
		public bool SendGetFirmwareVersionList(ref List<_FirmVersionListElement> firmwareVersionList)
		{
			Boolean result = true;

			// Cleared before the try, so a null list throws to the caller instead of producing
			// false.
			firmwareVersionList.Clear();

			try
			{
				Empty();
				if (SendRequest(_Command.GetFirmwareVersionList) && (byte)GetResponseStatus() == 0)
				{
					// The server writes the count as a single byte, so between 0 and 255 elements
					// follow, each decoded by _FirmVersionListElement.GetFromBuffer.
					Int32 numberOfItens = GetNextByte();
					_FirmVersionListElement fwVersionListElem;

					for (int i = 0; i < numberOfItens; i++)
					{
						fwVersionListElem = new _FirmVersionListElement();

						fwVersionListElem.GetFromBuffer(this);
						firmwareVersionList.Add(fwVersionListElem);
					}
				}
				else
					result = false;
			}
			catch (Exception)
			{
				result = false;
				// A read failure partway through empties the list, so the caller gets no partial
				// result.
				firmwareVersionList.Clear();
			}
			return (result);
		}

		//-----
		public bool SendGetLearnMode(out bool on)
		{
			// Set before anything can fail, so the out value is false on every failure path.
			on = false;
			try
			{
				Empty();
				if (SendRequest(_Command.GetLearnMode) == false || (byte)GetResponseStatus() != 0)
				{
					// Thrown only to jump into the catch below, so a failed send and a non-zero
					// status end the same way as a read error: false, with the message discarded.
					throw (new Exception("Erro enviado comando para verificar se está no modo aprender"));
				}
				// The flag follows the status, as written by ProcessGetLearnMode.
				on = GetNextBool();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		//-----
		public bool SendIsPasswordProtected(out bool passwordProtected)
		{
			// Same pattern as SendGetLearnMode: the out value defaults to false, and the method
			// returns true only when the send succeeds with status 0 and the flag is read.
			passwordProtected = false;
			try
			{
				Empty();
				if (SendRequest(_Command.IsPasswordProtected) == false || (byte)GetResponseStatus() != 0)
				{
					throw (new Exception("Erro enviado comando para verificar se está protegido por senha"));
				}
				passwordProtected = GetNextBool();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		//-----
		public bool SendCheckPassword(string password, out bool ok)
		{
			// ProcessCheckPassword reads the password back with GetNextString. The ok flag carries
			// the listener's verdict, while the return value only says whether the exchange itself
			// succeeded.
			ok = false;
			try
			{
				Empty();
				AddData((String)password);
				if ((SendRequest(_Command.CheckPassword) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro enviado comando para verificar se está protegido por senha"));
				}
				ok = GetNextBool();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reports only whether the exchange succeeded with status 0; no payload comes back.
		/// </summary>
		public bool SetPassword( string password)
		{
			try
			{
				Empty();
				AddData((String)password);
				if ((SendRequest(_Command.SetPassword) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro enviado comando para verificar se está protegido por senha"));
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// No payload either way; the result depends only on the send and the status byte.
		/// </summary>
		public bool SendClearGuardusData()
		{
			try
			{
				Empty();
				if ((SendRequest(_Command.ClearGuardusData) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro limpando memória do guardus"));
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		//---
		public bool SendShockTotalCountRead(out UInt16 value)
		{
			// Stays 0 on any failure. On success it holds the 16-bit word written by
			// ProcessShockTotalCountRead.
			value = 0;
			try
			{
				Empty();
				if ((SendRequest(_Command.ShockTotalCountRead) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro enviando comando para ler contador total de impactos"));
				}
				value = GetNextWord();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool SendShockPartialCountRead(out UInt16 value)
		{
			// Same pattern as the total count, reading the word written by
			// ProcessShockPartialCountRead.
			value = 0;
			try
			{
				Empty();
				if ((SendRequest(_Command.ShockPartialCountRead) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro enviando comando para ler contador parcial de impactos"));
				}
				value = GetNextWord();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// No payload; success means the server's listener returned status 0.
		/// </summary>
		public bool SendShockPartialCountReset()
		{
			try
			{
				Empty();
				if ((SendRequest(_Command.ShockPartialCountReset) == false) || ((byte)GetResponseStatus() != 0))
				{
					throw (new Exception("Erro zerando contador de impactos"));
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		//***********************************************************************************
		#region " Server Methods "

		public override Boolean ProcessCommand()
		{
			// Server entry point for one received request. The switch hands the command to the
			// handler that reads its arguments and sends the reply, and codes not handled here go
			// to the base class. Any exception from a handler or listener is caught and reported
			// as false.
			Boolean result = true;

			try
			{
				switch (Command)
				{
					case _Command.OpenNewInterface:
						ProcessOpenNewInterface();
						break;
					case _Command.GetInterface:
						ProcessGetInterfaceCmd();
						break;
					case _Command.ReleaseInterface:
						ProcessReleaseInterfaceCmd();
						break;
					case _Command.SendProgram:
						ProcessSendProgramCmd();
						break;
					case _Command.Download:
						ProcessDownloadCmd();
						break;
					case _Command.Cancel:
						ProcessCancelCmd();
						break;
					case _Command.RunTools:
						ProcessRunToolsCmd();
						break;
					case _Command.Continue:
						ProcessContinueCmd();
						break;
					case _Command.Dump:
						ProcessDumpCmd();
						break;
					case _Command.StartReadButton:
						ProcessReadButtonCmd();
						break;
					case _Command.SetLearnMode:
						ProcessSetLearnMode();
						break;
					case _Command.CloseInterface:
						ProcessCloseInterface();
						break;
					case _Command.OpenInterface:
						ProcessOpenInterface();
						break;
					case _Command.StartIdentifyProbe:
						ProcessStartIdentifyProbe();
						break;
					case _Command.IdentifyProbe:
						ProcessIdentifyProbe();
						break;
					case _Command.GetFirmwareVersionList:
						ProcessGetFirmwareVersionList();
						break;
					case _Command.ProgrammingConfirmation:
						ProcessProgrammingConfirmation();
						break;
					case _Command.ProgrammingCancel:
						ProcessProgrammingCancel();
						break;
					case _Command.GetIdentifierRead:
						ProcessGetIdentifierRead();
						break;
					case _Command.GetLearnMode:
						ProcessGetLearnMode();
						break;
					case _Command.IsPasswordProtected:
						ProcessIsPasswordProtected();
						break;
					case _Command.CheckPassword:
						ProcessCheckPassword();
						break;
					case _Command.SetPassword:
						ProcessSetPassword();
						break;
					case _Command.ClearGuardusData:
						ProcessClearGuardusData();
						break;
					case _Command.ShockTotalCountRead:
						ProcessShockTotalCountRead();
						break;
					case _Command.ShockPartialCountRead:
						ProcessShockPartialCountRead();
						break;
					case _Command.ShockPartialCountReset:
						ProcessShockPartialCountReset();
						break;
					default:
						base.ProcessCommand();
						break;
				}
			}
			catch (Exception)
			{
				result = false;
			}
			return (result);
		}

		protected void ProcessOpenNewInterface()
		{
			// The word and dword are read as call arguments before Empty runs, so the request data
			// is consumed before the buffer is reset for the response. Every handler that takes
			// arguments keeps this order.
			if (EventListener != null)
				Empty(EventListener.ProcessOpenNewInterfaceCmd((_InterfaceCode)GetNextWord(), (int)GetNextDWord()));
			else
				Empty(_Status.ErrInvalidHandle);
			// Sent in both branches, so the client gets a status even without a listener.
			SendResponse();
		}

		protected void ProcessGetInterfaceCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessGetInterfaceCmd((_InterfaceCode)GetNextWord()));
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessReleaseInterfaceCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessReleaseInterfaceCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessSendProgramCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessProgramCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessDownloadCmd()
		{
			if (EventListener != null)
			{
				// The downloader id is read before Empty rebuilds the buffer with the listener's
				// status.
				Empty(EventListener.ProcessDownloadCmd(GetNextDWord()));
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessCancelCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessCancelCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessRunToolsCmd()
		{
			// Block size comes from the marshalled struct size, which must equal what
			// SendRunToolsCmd wrote.
			Int32 len = Marshal.SizeOf(typeof(CGuardusTools._ToolsTestParams));
			if (EventListener != null)
				Empty(EventListener.ProcessRunToolsCmd((CGuardusTools._ToolsTestParams)GetNextBlock(len)));
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessContinueCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessContinueCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessDumpCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessDumpCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessReadButtonCmd()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessReadButtonCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessSetLearnMode()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessSetLearningModeCmd((_LearningMode)GetNextByte()));
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessCloseInterface()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessCloseInterfaceCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessOpenInterface()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessOpenInterfaceCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessStartIdentifyProbe()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessStartIdentifyProbeCmd());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessIdentifyProbe()
		{
			if (EventListener != null)
			{
				// A fresh id is filled by the listener and appended after the status whatever
				// status comes back; the client decodes it only when the status is 0.
				_GuardusId id = new _GuardusId();
				Empty(EventListener.ProcessIdentifyProbeCmd(ref id));
				id.AddToBuffer(this);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//---
		protected void ProcessGetFirmwareVersionList()
		{
			if (EventListener != null)
			{
				List<_FirmVersionListElement> lista = new List<_FirmVersionListElement>();
				Empty(EventListener.ProcessGetFirmwareVersionListCmd(ref lista));
				// The count is written as one byte, so 256 elements would go out as count 0 while
				// all 256 are still appended, and the client would read none of them.
				AddData((Byte)lista.Count);
				foreach (_FirmVersionListElement fwVersionListElem in lista)
				{
					fwVersionListElem.AddToBuffer(this);
				}
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessProgrammingConfirmation()
		{
			First();
			if (EventListener != null)
			{
				// Reads the six fields in the order SendProgrammingConfirmation writes them: three
				// words, then three dwords.
				_ProgramSchedule programSchedule = new _ProgramSchedule();
				programSchedule.EnterpriseCode = GetNextWord();
				programSchedule.ServerCode = GetNextWord();
				programSchedule.ReaderCode = GetNextWord();
				programSchedule.DateTimeProgram = GetNextDWord();
				programSchedule.DateTimeSchedule = GetNextDWord();
				programSchedule.DataTimeProgrammed = GetNextDWord();
				Empty(EventListener.ProcessProgrammingConfirmation(programSchedule));
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessProgrammingCancel()
		{
			if (EventListener != null)
			{
				// Reads the five fields SendProgrammingCancel writes, with no programmed time.
				_ProgramSchedule programSchedule = new _ProgramSchedule();
				programSchedule.Empty();
				programSchedule.EnterpriseCode = GetNextWord();
				programSchedule.ServerCode = GetNextWord();
				programSchedule.ReaderCode = GetNextWord();
				programSchedule.DateTimeProgram = GetNextDWord();
				programSchedule.DateTimeSchedule = GetNextDWord();
				Empty(EventListener.ProcessProgrammingCancel(programSchedule));
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		protected void ProcessGetIdentifierRead()
		{
			if (EventListener != null)
			{
				// Only a status of 0 from the listener replaces the queued identifier; any other
				// status keeps what AddIdentifierToSend or an earlier read left.
				_IdentifierCode identifier = new _IdentifierCode();
				if ((byte)EventListener.ProcessGenericReadButtonCmd(ref identifier) == 0)
					m_identifierCode = identifier;
			}
			// Checked even without a listener, so an identifier queued through AddIdentifierToSend
			// can still be sent.
			if (IdentifierToSend.IsValid())
			{
				Empty(_Status.OK);
				m_identifierCode.AddToBuffer(this);
				// Emptied after being written, so a second request without a new identifier gets
				// ErrFail instead of the same identifier again.
				m_identifierCode.Empty();
			}
			else
				Empty(_Status.ErrFail);
			SendResponse();
		}

		//-----
		protected void ProcessGetLearnMode()
		{
			if (EventListener != null)
			{
				Boolean on = false;
				Empty(EventListener.ProcessGetLearnMode(out on));
				// The flag is appended after the status even when the status is an error;
				// SendGetLearnMode reads it only on status 0.
				AddData((bool)on);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//-----
		protected void ProcessIsPasswordProtected()
		{
			if (EventListener != null)
			{
				Boolean passwordProtected;
				Empty(EventListener.ProcessIsPasswordProtected(out passwordProtected));
				// Appended whatever status the listener returned; SendIsPasswordProtected reads it
				// only on status 0.
				AddData((bool)passwordProtected);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//-----
		protected void ProcessCheckPassword()
		{
			if (EventListener != null)
			{
				Boolean ok;
				// The password is read before Empty replaces the request data with the response.
				String password = GetNextString();
				Empty(EventListener.ProcessCheckPassword(password, out ok));
				AddData((bool)ok);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//-----
		protected void ProcessSetPassword()
		{
			if (EventListener != null)
			{
				String password = GetNextString();
				// The password is read before Empty rebuilds the buffer; only the listener's
				// status is returned.
				Empty(EventListener.ProcessSetPassword(password));
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//-----
		protected void ProcessClearGuardusData()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessClearGuardusData());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		//-----
		public void ProcessShockTotalCountRead()
		{
			if (EventListener != null)
			{
				UInt16 value;
				Empty(EventListener.ProcessShockTotalCountRead(out value));
				// The counter follows the status as a 16-bit word, which SendShockTotalCountRead
				// reads with GetNextWord.
				AddData((UInt16)value);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		public void ProcessShockPartialCountRead()
		{
			if (EventListener != null)
			{
				UInt16 value;
				Empty(EventListener.ProcessShockPartialCountRead(out value));
				// Same layout as the total count: status, then one 16-bit word.
				AddData((UInt16)value);
			}
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}

		public void ProcessShockPartialCountReset()
		{
			if (EventListener != null)
				Empty(EventListener.ProcessShockPartialCountReset());
			else
				Empty(_Status.ErrInvalidHandle);
			SendResponse();
		}
		#endregion
		//***********************************************************************************
		#region " Auxiliary Methods "
		public void AddIdentifierToSend(_IdentifierCode identifier)
		{
			// Queues an identifier for the next GetIdentifierRead reply. A listener read with
			// status 0 in ProcessGetIdentifierRead overwrites it before it is sent.
			IdentifierToSend = identifier;
		}
		#endregion
		#endregion

		//*************************************************************************************************************************************
		#region " IEventListener "
		/// <summary>
		/// Interface for events of the CCommCenterCommunicationProtocol Class.
		/// </summary>
		public interface IEventListener : CBaseProtocol.IEventListener
		{
			_Status ProcessOpenNewInterfaceCmd(_InterfaceCode interfaceCode, Int32 port);
			_Status ProcessGetInterfaceCmd(_InterfaceCode interfaceCode);
			_Status ProcessReleaseInterfaceCmd();
			_Status ProcessProgramCmd();
			_Status ProcessDownloadCmd(UInt32 downloaderId);
			_Status ProcessCancelCmd();
			_Status ProcessRunToolsCmd(CGuardusTools._ToolsTestParams toolsTesParam);
			_Status ProcessContinueCmd();
			_Status ProcessDumpCmd();
			/// <summary>
			/// Answers GetIdentifierRead. A status of 0 makes the filled identifier the one queued
			/// for sending.
			/// </summary>
			_Status ProcessGenericReadButtonCmd( ref _IdentifierCode identifier);
			_Status ProcessReadButtonCmd();
			_Status ProcessSetLearningModeCmd(_LearningMode learnMode);
			/// <summary>
			/// Every element the listener adds is appended to the reply after a one-byte count.
			/// </summary>
			_Status ProcessGetFirmwareVersionListCmd(ref List<_FirmVersionListElement> firmwareVersionList);
			_Status ProcessCloseInterfaceCmd();
			_Status ProcessOpenInterfaceCmd();
			_Status ProcessStartIdentifyProbeCmd();
			/// <summary>
			/// Invoked with a new id, which is serialized into the reply whatever status is
			/// returned.
			/// </summary>
			_Status ProcessIdentifyProbeCmd(ref _GuardusId guardusId);
			_Status ProcessProgrammingConfirmation( _ProgramSchedule programSchedule);
			_Status ProcessProgrammingCancel( _ProgramSchedule programSchedule);
			_Status ProcessGetLearnMode(out Boolean on);
			_Status ProcessIsPasswordProtected(out Boolean passwordProtected);
			_Status ProcessCheckPassword(String password, out Boolean ok);
			_Status ProcessSetPassword(String password);
			_Status ProcessClearGuardusData();
			_Status ProcessShockTotalCountRead(out UInt16 value);
			_Status ProcessShockPartialCountRead(out UInt16 value);
			_Status ProcessShockPartialCountReset();
		}
		#endregion
	}
}
