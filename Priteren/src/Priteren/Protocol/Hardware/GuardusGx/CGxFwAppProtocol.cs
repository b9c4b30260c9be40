/*
 * Implements the application-level Guardus Gx infrared protocol on top of CGxProtocol, for both
 * ends of the link. As the host, each TP* method resets the shared InfraredBufferToSend and builds
 * a request: the _Command byte, the Sequence value, then the payload. It closes the buffer, calls
 * SendCommand and, on success, reads the reply fields in order from InfraredBufferReceived;
 * failures and exceptions come back as a false return. Because every request resets that one
 * buffer, requests on an instance run one at a time. The GuardProg, GuardVars, password, identity
 * and impact-counter helpers go through TPRead/TPWrite at fixed addresses. As the device,
 * ProcessCommand hands a received command to a ProcessTP* method, which decodes the same fields
 * and answers through SendResponse with the result of the matching OnTP* handler.
 */
#region Diretivas using

using System;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Data.GuardusG;
#endregion

namespace Priteren.Protocol.Hardware.GuardusGx
{
   public class CGxFwAppProtocol : CGxProtocol, IGuardusAppProtocol
   {
      #region Delegates

      /// <summary>
      /// Device-side handler signatures: each receives the decoded request fields and returns the
      /// error code sent back, while ref parameters carry reply data, as ProcessTPGetClock and
      /// ProcessTPReadGuardusID use them.
      /// </summary>
      public delegate _GxErrorCode OnTPLegacyDelegate(Byte[] command, Int32 commandLen, ref Byte[] response, ref Int32 resposeLen);
      public delegate _GxErrorCode OnTPResetDelegate(_GxResetFlags value);
      public delegate _GxErrorCode OnTPSetClockDelegate(DateTime value, _RestDay restDay);
      public delegate _GxErrorCode OnTPGetClockDelegate(ref DateTime value);
      public delegate _GxErrorCode OnTPBatteryDelegate(ref CBatteryInfo batteryInfo);
      public delegate _GxErrorCode OnTPReadGuardusIDDelegate(ref _GuardusId guardusId);
      public delegate _GxErrorCode OnTPSetDownloadRecDelegate(_DownloaderProcess downloaderProcess, UInt32 deviceID);
      public delegate _GxErrorCode OnTPSetLearningModeDelegate(_DownloaderProcess downloaderProcess, _LearningMode mode);
      public delegate _GxErrorCode OnTPReadConfigDelegate(ref Byte[] config);
      public delegate _GxErrorCode OnTPWriteConfigDelegate(Byte[] config);
      public delegate _GxErrorCode OnTPReadEventTableDelegate(ref Byte[] eventTable);
      public delegate _GxErrorCode OnTPWritEventTableDelegate(Byte[] eventTable);

      #endregion

      #region Enumerados

      /// <summary>
      /// Enumerados das Operações do Protocolo
      /// </summary>
      public enum _Command : byte
      {
         /// <summary>
         /// Members without an initializer continue from the previous value: Query is 0x41 and so
         /// on up to SetLearningMode at 0x4B, CGSelect to CGDelete are 0xB1 to 0xB3, and
         /// DebugSetClock to DebugPutRecord are 0xD1 to 0xD3.
         /// </summary>
         [System.ComponentModel.Description("Encapsula comandos básicos no formato novo.")]
         Legacy = 0x40,
         [System.ComponentModel.Description("Apenas responde positivamente.")]
         Query,
         [System.ComponentModel.Description("Força a reinicialização do monitor.")]
         Reset,
         [System.ComponentModel.Description("Escreve um bloco de memória EEPROM.")]
         Write,
         [System.ComponentModel.Description("Lê bloco de memória EEPROM.")]
         Read,
         [System.ComponentModel.Description("Ativa sinalização sonora e/ou luminosa.")]
         Signaling,
         [System.ComponentModel.Description("Atualiza horário do relógio de tempo-real.")]
         SetClock,
         [System.ComponentModel.Description("Lê hor?rio do rel?gio de tempo-real.")]
         GetClock,
         [System.ComponentModel.Description("Lê valor da tensão de bateria.")]
         GetBattery,
         [System.ComponentModel.Description("Lê informações de identificação do bastão.")]
         GetId,
         [System.ComponentModel.Description("Insere registro identificando operação de descarga.")]
         SetDownloadRec,
         [System.ComponentModel.Description("Força entrada ou saída do modo \"aprender\".")]
         SetLearningMode,

         [System.ComponentModel.Description("Número de imagens de memória de Guardus dentro do Collector GPRS")]
         CGQuery = 0xB0,
         [System.ComponentModel.Description("Seleciona uma imagem de memória")]
         CGSelect,
         [System.ComponentModel.Description("Lê um bloco de dados da memória do Collector GPRS")]
         CGRead,
         [System.ComponentModel.Description("Apaga a imagem selecionada")]
         CGDelete,

         [System.ComponentModel.Description("Apresenta um RFID tag/iButton ao bastão")]
         DebugPushTag = 0xD0,

         [System.ComponentModel.Description("Ajusta o relógio e faz verificação interna")]
         DebugSetClock,

         [System.ComponentModel.Description("Faz leitura dos últimos registros")]
         DebugGetRecord,

         [System.ComponentModel.Description("Insere registro na área de eventos do bastão")]
         DebugPutRecord,

         [System.ComponentModel.Description("Repassa comandos para o módulo GSM/GPRS (apenas G9)")]
         DebugGprsCmd = 0xDA,

         [System.ComponentModel.Description("Comando NOP.")]
         Nop = 0x60,
         [System.ComponentModel.Description("Comando Engage.")]
         Engage = 0x61,
      };

      #endregion

      #region Propriedades

      /// <summary>
      /// Device-side handlers; when the one a ProcessTP* method needs is null, that method answers
      /// InternalError instead of calling it.
      /// </summary>
      public OnTPLegacyDelegate OnTPLegacy;
      public OnTPResetDelegate OnTPReset;
      public OnTPSetClockDelegate OnTPSetClock;
      public OnTPGetClockDelegate OnTPGetClock;
      public OnTPBatteryDelegate OnTPBattery;
      public OnTPReadGuardusIDDelegate OnTPReadGuardusID;
      public OnTPSetDownloadRecDelegate OnTPSetDownloadRec;
      public OnTPSetLearningModeDelegate OnTPSetLearningMode;
      public OnTPReadConfigDelegate OnTPReadConfig;
      public OnTPWriteConfigDelegate OnTPWriteConfig;
      public OnTPReadEventTableDelegate OnTPReadEventTable;
      public OnTPWritEventTableDelegate OnTPWritEventTable;

      private TPAppHandshakeDelegate m_TPHandshake = null;
      public TPAppHandshakeDelegate TPHandshake { get { return m_TPHandshake; } set { m_TPHandshake = value; } }
      /// <summary>
      /// Hides the base Command so the switch in ProcessCommand compares _Command values; the raw
      /// byte is cast, so a code matching no case reaches the default branch.
      /// </summary>
      protected new _Command Command { get { return (_Command)base.Command; } }

      /// <summary>
      /// Base of the data memory; it is virtual, and every GuardProg and GuardVars address in this
      /// class is computed from it.
      /// </summary>
      public virtual UInt32 GetDataMemoryAddr() { return 0x01000000; }

      /// <summary>
      /// GuardProg starts two bytes past the base: 0x01000000 + 2 = 0x01000002 with the default
      /// base.
      /// </summary>
      public UInt32 GetProgrammingStartAddress() { return GetDataMemoryAddr() + 2; }

      #endregion

      #region Construtores

      public CGxFwAppProtocol(IDownloadiCommunication communication)
         : base(communication)
      {

      }

      #endregion

      #region Métodos Públicos

      /// <summary>
      /// Reads the six-byte identity block at 0x03000028: byte 0 model, byte 1 hardware version,
      /// byte 2 monitor firmware version, bytes 3-4 region code and byte 5 a check byte compared
      /// with ProcessOldCRC over the decoded fields. Returns false when the read fails, the check
      /// byte differs or anything throws.
      /// </summary>
      public Boolean TPReadOldGuardusID(ref _GuardusId guardusID, Int32 timeout)
      {
         try
         {
            Byte[] buffer = new Byte[6];

            if (!TPRead(0x03000028, ref buffer, 0, 6, timeout)) return false;
            // Cleared only after a successful read, so a failed read leaves the caller's value as
            // it was.
            guardusID.Empty();
            guardusID.Model = (_GuardusType)buffer[0];
            guardusID.HardwareVersion = buffer[1];
            guardusID.MonitorFirmwareVersion = buffer[2];
            // BitConverter uses the machine's byte order, little-endian on common platforms, so
            // bytes 0x34 0x12 give 0x1234.
            guardusID.RegionCode = BitConverter.ToUInt16(buffer, 3);

            return guardusID.ProcessOldCRC() == buffer[5];
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Reads the eight-byte serial number at 0x03000002 and returns its validity check; the value
      /// is cleared first, so it stays empty when the read fails.
      /// </summary>
      public Boolean TPReadSerialNumber(ref _IdentifierCode serialNumber, Int32 timeout)
      {

         try
         {
            Byte[] buffer = new Byte[8];
            serialNumber.Empty();
            if (!TPRead(0x03000002, ref buffer, 0, Convert.ToUInt16(buffer.Length), timeout)) return false;
            // Assigned straight from the byte array, which relies on a conversion from Byte[]
            // defined by _IdentifierCode.
            serialNumber = buffer;
            return serialNumber.IsValid();
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// The request is only the GetId code and the sequence. The reply carries the hardware
      /// version byte, the model byte, the monitor and application firmware words and the region
      /// code word, and whatever follows is taken as the serial number.
      /// </summary>
      public Boolean TPReadGuardusId(ref _GuardusId guardusId, Int32 timeout)
      {
         Boolean ok = true;

         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.GetId));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.Close();

            // 16 is the reply size given to SendCommand; the fields are then read in the order
            // ProcessTPReadGuardusID sends them.
            if (SendCommand(16, timeout))
            {
               guardusId.HardwareVersion = InfraredBufferReceived.GetNextByte();
               guardusId.Model = (_GuardusType)InfraredBufferReceived.GetNextByte();
               guardusId.MonitorFirmwareVersion = InfraredBufferReceived.GetNextWord();

               guardusId.ApplicationFirmwareVersion = InfraredBufferReceived.GetNextWord();

               guardusId.RegionCode = InfraredBufferReceived.GetNextWord();
               // The serial number is everything left after the 8 bytes of fixed fields, that is
               // DataLen minus the current Position.
               Byte[] buffer = InfraredBufferReceived.GetNextBlock((Int32)(InfraredBufferReceived.DataLen - InfraredBufferReceived.Position));
               // Reverses every byte except the first and last; for an 8-byte serial, bytes 1 to 6
               // swap end for end, undoing the reversal ProcessTPReadGuardusID applies before
               // sending.
               Array.Reverse(buffer, 1, buffer.Length - 2);
               guardusId.SerialNumber = buffer;
            }
            else
            {
               ok = false;
            }
         }
         catch (Exception)
         {
            ok = false;
         }

         return ok;
      }

      /// <summary>
      /// The beep and signaling overloads only bind the Signaling command code and pass the call to
      /// the base implementation.
      /// </summary>
      public virtual Boolean TPBeep(Boolean ledOn, Int32 timeout)
      {
         return TPBeep(((Byte)_Command.Signaling), ledOn, timeout);
      }

      public virtual Boolean TPSignaling(Boolean ledOn, _GX_2007_NOTES[] notesToPlay, Int32 timeout)
      {
         // Passes the whole array length as the note count; the next overload takes the count from
         // the caller.
         return TPSignaling(((Byte)_Command.Signaling), ledOn, notesToPlay, notesToPlay.Length, timeout);
      }

      public virtual Boolean TPSignaling(Boolean ledOn, _GX_2007_NOTES[] notesToPlay, Int32 notesCount, Int32 timeout)
      {
         return TPSignaling(((Byte)_Command.Signaling), ledOn, notesToPlay, notesCount, timeout);
      }

      /// <summary>
      /// Writes GuardVars, which sits right after GuardProg at base + sizeof(_GUARDPROG) + 2. A
      /// false return from TPWrite is raised as an exception and then turned into a false return by
      /// the catch.
      /// </summary>
      public Boolean TPWriteGuardVars(_GUARDVARS guardVars, Int32 timeout)
      {
         try
         {
            // With the default base and, for instance, a 40-byte _GUARDPROG, the address is
            // 0x01000000 + 40 + 2 = 0x0100002A.
            UInt32 eepromAddress = (UInt32)(GetDataMemoryAddr() + Marshal.SizeOf(typeof(_GUARDPROG)) + 2);
            Byte[] buffer = guardVars.GetRawData();
            if (!TPWrite(eepromAddress, buffer, 0, (UInt16)buffer.Length, timeout)) throw new Exception("Gravando GuardVars");
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Reads sizeof(_GUARDVARS) bytes from the same address TPWriteGuardVars uses and fills the
      /// struct with SetRawData; returns false when the read or SetRawData fails.
      /// </summary>
      public Boolean TPReadGuardVars(ref _GUARDVARS guardVars, Int32 timeout)
      {
         try
         {
            UInt32 eepromAddress = (UInt32)(GetDataMemoryAddr() + Marshal.SizeOf(typeof(_GUARDPROG)) + 2);
            Byte[] buffer = new Byte[Marshal.SizeOf(typeof(_GUARDVARS))];
            if (!TPRead(eepromAddress, ref buffer, 0, (UInt16)buffer.Length, timeout)) throw new Exception("Erro Lendo mem?ria do Guardus");
            if (!guardVars.SetRawData(buffer, 0)) throw new Exception("Erro Lendo GuardVars");
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Writes the raw GuardProg image at base + 2 as given; TPSetPassword recomputes the CRC8
      /// before calling this.
      /// </summary>
      public Boolean TPWriteGuardProg(_GUARDPROG guardProg, Int32 timeout)
      {
         try
         {
            UInt32 eepromAddress = GetDataMemoryAddr() + 2;
            Byte[] buffer = guardProg.GetRawData();
            if (!TPWrite(eepromAddress, buffer, 0, (UInt16)buffer.Length, timeout)) throw new Exception("Erro gravando GuardProg");
            else return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Mirror of TPWriteGuardProg: reads Marshal.SizeOf bytes at base + 2 and decodes them with
      /// SetRawData.
      /// </summary>
      public Boolean TPReadGuardProg(ref _GUARDPROG guardProg, Int32 timeout)
      {
         try
         {
            UInt32 eepromAddress = GetDataMemoryAddr() + 2;
            Byte[] buffer = new Byte[Marshal.SizeOf(guardProg)];
            if (!TPRead(eepromAddress, ref buffer, 0, (UInt16)buffer.Length, timeout)) throw new Exception("Erro Lendo mem?ria do Guardus");
            if (!guardProg.SetRawData(buffer, 0)) throw new Exception("Erro Lendo GuardProg");
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Forwards with both offsets at zero.
      /// </summary>
      public Boolean TPLegacy(Byte[] command, Int32 commandLen, ref Byte[] response, Int32 resposeLen, Int32 timeout)
      {
         return TPLegacy(command, 0, commandLen, ref response, 0, resposeLen, timeout);
      }

      /// <summary>
      /// Wraps a legacy command in a Legacy frame: the command code, the sequence, then commandLen
      /// bytes of command from cmdOffset. On success exactly responseLen reply bytes are copied
      /// into response at respOffset, so response must hold respOffset + responseLen bytes, or the
      /// copy throws and the method returns false.
      /// </summary>
      public Boolean TPLegacy(Byte[] command, Int32 cmdOffset, Int32 commandLen, ref Byte[] response, Int32 respOffset, Int32 responseLen, Int32 timeout)
      {
         Boolean ok = true;

         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.Legacy));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData(command, cmdOffset, commandLen);
            InfraredBufferToSend.Close();

            if (SendCommand(responseLen, timeout))
            {
               Array.Copy(InfraredBufferReceived.GetNextBlock(responseLen), 0, response, respOffset, responseLen);
            }
            else
            {
               ok = false;
            }

         }
         catch (Exception)
         {
            ok = false;
         }

         return ok;
      }

      /// <summary>
      /// Query only asks for a positive answer; the base class performs the exchange.
      /// </summary>
      public Boolean TPQuery(Int32 timeout)
      {
         return TPQuery(((Byte)_Command.Query), timeout);
      }

      /// <summary>
      /// The request carries one flags byte after the header, and the overload of SendCommand
      /// without a reply length is used.
      /// </summary>
      public virtual Boolean TPReset(_GxResetFlags value, Int32 timeout)
      {

         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.Reset));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((Byte)value);
            InfraredBufferToSend.Close();
            return SendCommand(timeout);
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// These overloads create a throwaway _ProcessCommunicationInfo when the caller does not need
      /// one; all of them bind the Write or Read code and pass the call to the base.
      /// </summary>
      public Boolean TPWrite(UInt32 address, Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout)
      {
         _ProcessCommunicationInfo pci = new _ProcessCommunicationInfo();

         return TPWrite(address, dataBuffer, dataOffset, dataLen, timeout, ref pci);
      }

      public Boolean TPWrite(UInt32 address, Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout, ref _ProcessCommunicationInfo info)
      {
         return TPWrite(((Byte)_Command.Write), address, dataBuffer, dataOffset, dataLen, timeout, ref info);
      }

      public Boolean TPRead(UInt32 address, ref Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout)
      {
          _ProcessCommunicationInfo pci = new _ProcessCommunicationInfo();

         return TPRead(address, ref dataBuffer, dataOffset, dataLen, timeout, ref pci);
      }

      public Boolean TPRead(UInt32 address, ref Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout, ref _ProcessCommunicationInfo info)
      {
         return TPRead(((Byte)_Command.Read), address, ref dataBuffer, dataOffset, dataLen, timeout, ref info);
      }

      /// <summary>
      /// Also reports through bytesReceived how many bytes came back.
      /// </summary>
      public Boolean TPRead(UInt32 address, ref Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout, out Int32 bytesReceived, ref _ProcessCommunicationInfo info)
      {
         return TPRead(((Byte)_Command.Read), address, ref dataBuffer, dataOffset, dataLen, timeout, out bytesReceived, ref info);
      }

      /// <summary>
      /// Sets the clock with no rest day.
      /// </summary>
      public virtual Boolean TPSetClock(DateTime value, Int32 timeout)
      {
         return TPSetClock(value, _RestDay.None, timeout);
      }

      public virtual Boolean TPSetClock(DateTime value, _RestDay restDay, Int32 timeout)
      {
         Boolean ok = true;

         try
         {
            // The rest day is reduced modulo 7, so the byte sent is 0 to 6; a value of 9 goes out
            // as 2.
            restDay = (_RestDay)((Byte)restDay % 7);
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.SetClock));
            InfraredBufferToSend.AddData(Sequence);
            // Frame order: command, sequence, the date-time as AddData encodes it, then the
            // rest-day byte, the same order ProcessTPSetClock reads.
            InfraredBufferToSend.AddData(value);
            InfraredBufferToSend.AddData((Byte)restDay);
            InfraredBufferToSend.Close();
            if (!SendCommand(timeout)) ok = false;
         }
         catch (Exception)
         {
            ok = false;
         }

         return ok;
      }

      public virtual Boolean TPGetClock(ref DateTime value, Int32 timeout)
      {
         Boolean ok = true;

         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.GetClock));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.Close();

            // The reply holds one date-time decoded by GetNextDateTime; value changes only on
            // success.
            if (SendCommand(4, timeout))
            {
               value = InfraredBufferReceived.GetNextDateTime();
            }
            else
            {
               ok = false;
            }
         }
         catch (Exception)
         {
            ok = false;
         }

         return ok;
      }

      public virtual Boolean TPBattery(ref CBatteryInfo batteryInfo, Int32 timeout)
      {
         Boolean ok = false;

         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.GetBattery));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.Close();

            // 8 bytes are the four words named in ProcessTPBattery. The third is read only to skip
            // it, and SetValue takes them in (min, value, max) order.
            if (SendCommand(8, timeout))
            {
               Int32 minValue = InfraredBufferReceived.GetNextWord();
               Int32 maxValue = InfraredBufferReceived.GetNextWord();
               InfraredBufferReceived.GetNextWord();

               Int32 value = InfraredBufferReceived.GetNextWord();

               batteryInfo.SetValue(minValue, value, maxValue);
               ok = true;
            }
            else
            {
               ok = false;
            }
         }
         catch (Exception)
         {
            ok = false;
         }

         return ok;
      }

      /// <summary>
      /// Frame: command, sequence, the downloader process byte and the mode byte, read back in that
      /// order by ProcessTPSetLearningMode.
      /// </summary>
      public virtual Boolean TPSetLearningMode(_DownloaderProcess downloaderProcess, _LearningMode mode, Int32 timeout)
      {
         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.SetLearningMode));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((Byte)downloaderProcess);
            InfraredBufferToSend.AddData((Byte)mode);
            InfraredBufferToSend.Close();
            // The wait is lengthened by the time CalcSignalingTimeOut gives for the learning-mode
            // beep notes, so that it also covers playing them.
            return SendCommand(timeout + CalcSignalingTimeOut(_GxNotes.LearningModeBeep, _GxNotes.LearningModeBeep.Length));
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Learning mode is not queried with its own command: GuardVars is read, and on is true only
      /// when CurrentState is Learning. The return value reports whether the read worked, and on
      /// stays false when it did not.
      /// </summary>
      public virtual Boolean TPGetLearningMode(out Boolean on, Int32 timeout)
      {
         on = false;

         try
         {
            _GUARDVARS guardVars = new _GUARDVARS();

            if (!TPReadGuardVars(ref guardVars, timeout)) throw new Exception("Erro verificando modo aprender");
            if (guardVars.CurrentState == _GuardusState.Learning) on = true;
            else on = false;
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Asks the device to store a download record: command, sequence, the downloader process byte
      /// and the 32-bit device id, matching what ProcessTPSetDownloadRec reads.
      /// </summary>
      public virtual Boolean TPRecordDownload(_DownloaderProcess downloaderProcess, UInt32 deviceID, Int32 timeout)
      {
         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.SetDownloadRec));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((Byte)downloaderProcess);
            InfraredBufferToSend.AddData(deviceID);
            InfraredBufferToSend.Close();
            return SendCommand(timeout);
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Engages in application mode.
      /// </summary>
      public virtual Boolean TPEngage(Int32 timeout)
      {
         return TPEngage(_GxEngageMode.Application, timeout);
      }

      public Boolean TPSendSequence(UInt16 address, Byte[] dataBuffer, Byte dataLen, Int32 repeat, Int32 timeout)
      {
         return true;
      }

      public Boolean TPCheckSequence(UInt16 address, Byte[] dataBuffer, Byte dataLen, Int32 repeat, Int32 timeout)
      {
         return true;
      }

      /// <summary>
      /// Read-modify-write of GuardProg: the password is kept only as a CRC16 of its bytes in the
      /// system default encoding, and bPassword is set when the string is non-empty, so an empty
      /// string clears protection. The GuardProg CRC8 is recomputed before the write because the
      /// contents changed.
      /// </summary>
      public Boolean TPSetPassword(String password, Int32 timeout)
      {
         try
         {
            _GUARDPROG guardProg = new _GUARDPROG();

            if (!TPReadGuardProg(ref guardProg, timeout)) throw new Exception("Erro Lendo GuardProg");
            guardProg.bPassword = password.Length > 0;
            guardProg.Password = CCRC16.Calc(CCRC16.ResetValue, System.Text.Encoding.Default.GetBytes(password), password.Length);
            guardProg.CRC = guardProg.ProcessCRC8();

            if (!TPWriteGuardProg(guardProg, timeout)) throw new Exception("Erro Lendo GuardProg");

            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Computes the same CRC16 as TPSetPassword and compares it with the stored value. When
      /// GuardProg has no password flag, ok is true for any input, and the return value only says
      /// whether GuardProg could be read.
      /// </summary>
      public Boolean TPCheckPassword(String password, out Boolean ok, Int32 timeout)
      {
         try
         {
            _GUARDPROG guardProg = new _GUARDPROG();
            if (!TPReadGuardProg(ref guardProg, timeout)) throw new Exception("Erro Lendo GuardProg");
            UInt16 newCRC = CCRC16.Calc(CCRC16.ResetValue, System.Text.Encoding.Default.GetBytes(password), password.Length);
            ok = guardProg.bPassword ? guardProg.Password == newCRC : true;
            return true;
         }
         catch (Exception)
         {
            ok = false;
            return false;
         }
      }

      /// <summary>
      /// Reports the bPassword flag from GuardProg; passwordProtected stays false when the read
      /// fails.
      /// </summary>
      public Boolean IsPasswordProtected(out Boolean passwordProtected, Int32 timeout)
      {
         passwordProtected = false;

         try
         {
            _GUARDPROG guardProg = new _GUARDPROG();

            if (!TPReadGuardProg(ref guardProg, timeout)) throw new Exception("Erro Lendo GuardProg");
            passwordProtected = guardProg.bPassword;

            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Faz a leitura de impacto no bastão.
      /// </summary>
      public virtual bool TPReadImpactCountTotal(ref ushort count, Int32 timeout)
      {
         try
         {
            Byte[] buffer = new Byte[2];
            int ok = 3000;

            // The total impact counter is two bytes at 0x03000100, decoded by BitConverter in
            // machine byte order; any failure ends at the false return after the catch.
            if (!TPRead(0x03000100, ref buffer, 0, 2, ok)) throw new Exception("Erro lendo contador total de impactos");
            count = BitConverter.ToUInt16(buffer, 0);
            return true;
         }
         catch (Exception)
         {

         }

         return false;
      }
      /// <summary>
      /// The partial impact counter is read the same way from 0x030000FE, two bytes below the total
      /// counter.
      /// </summary>
      public virtual bool TPReadImpactCountPartial(ref ushort count, Int32 timeout)
      {
         try
         {
            Byte[] buffer = new Byte[2];
            int ok = 3000;

            if (!TPRead(0x030000FE, ref buffer, 0, 2, ok)) throw new Exception("Erro lendo contador total de impactos");
            count = BitConverter.ToUInt16(buffer, 0);
            return true;
         }
         catch (Exception)
         {
         }

         return false;
      }

      public virtual bool TPResetImpactCountPartial(Int32 timeout)
      {
         return false;
      }

      /// <summary>
      /// Sends the raw 32-bit value low byte first, so 0x11223344 goes out as 44 33 22 11.
      /// </summary>
      public Boolean TPDebugSetClock(UInt32 dateTime, Int32 timeout)
      {
         try
         {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData(((Byte)_Command.DebugSetClock));
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((Byte)dateTime);
            InfraredBufferToSend.AddData((Byte)(dateTime >> 8));
            InfraredBufferToSend.AddData((Byte)(dateTime >> 16));
            InfraredBufferToSend.AddData((Byte)(dateTime >> 24));
            InfraredBufferToSend.Close();

            return SendCommand(timeout);
            
         }
         catch (Exception)
         {
            return false;
         }
      }

      #endregion

      #region Métodos Protegidos

      /// <remarks>
      /// Delegate Interno para o Bastão
      /// </remarks>
      protected override void ProcessCommand()
      {
         // Device-side dispatch: the received code selects a ProcessTP* method, and codes not
         // listed, such as the CG*, Debug*, Nop and Engage values, go to the base class. An
         // exception thrown while handling is answered with InternalError instead of propagating.
         try
         {
            switch (Command)
            {
               case _Command.Legacy: ProcessTPLegacy(); break;
               case _Command.Query: ProcessTPQuery(); break;
               case _Command.Reset: ProcessTPReset(); break;
               case _Command.Write: ProcessTPWrite(); break;
               case _Command.Read: ProcessTPRead(); break;
               case _Command.Signaling: ProcessTPSignaling(); break;
               case _Command.SetClock: ProcessTPSetClock(); break;
               case _Command.GetClock: ProcessTPGetClock(); break;
               case _Command.GetBattery: ProcessTPBattery(); break;
               case _Command.GetId: ProcessTPReadGuardusID(); break;
               case _Command.SetDownloadRec: ProcessTPSetDownloadRec(); break;
               case _Command.SetLearningMode: ProcessTPSetLearningMode(); break;
            default: base.ProcessCommand(); break;
            }
         }
         catch (Exception)
         {
            SendResponse(_GxErrorCode.InternalError);
         }
      }

      #endregion

      #region Métodos Privados

      protected void ProcessTPLegacy()
      {
         if (OnTPLegacy != null)
         {
            // The command bytes are everything after the two header bytes TPLegacy writes, the
            // command code and the sequence.
            Int32 cmdLen = InfraredBufferReceived.DataLen - 2;
            Int32 respLen = 0;
            // The handler fills the shared m_auxBuffer and sets respLen, which is handed to
            // SendResponse with the error code.
            _GxErrorCode errorCode = OnTPLegacy(InfraredBufferReceived.GetNextBlock(cmdLen), cmdLen, ref m_auxBuffer, ref respLen);
            SendResponse(errorCode, respLen);
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPReset()
      {
         // The single flags byte goes to the handler, and its error code is the whole reply.
         if (OnTPReset != null) SendResponse(OnTPReset((_GxResetFlags)InfraredBufferReceived.GetNextByte()));
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPSetClock()
      {
         if (OnTPSetClock != null)
         {
            // Decoded in the order TPSetClock writes them: the date-time, then the rest day.
            DateTime dt = InfraredBufferReceived.GetNextDateTime();
            _RestDay restDay = (_RestDay)InfraredBufferReceived.GetNextByte();
            SendResponse(OnTPSetClock(dt, restDay));
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPGetClock()
      {
         if (OnTPGetClock != null)
         {
            // Starts from the current time, so if the handler leaves dt unchanged the host
            // receives DateTime.Now.
            DateTime dt = DateTime.Now;
            SendResponse(OnTPGetClock(ref dt), new Object[]
            {
               dt
            });
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPBattery()
      {
         if (OnTPBattery != null)
         {
            // Only the handler's Value is forwarded; the range always goes out as 0 to 100 with a
            // zero third word.
            CBatteryInfo batteryInfo = new CBatteryInfo();
            // min, max, (reservado), valor: TPBattery lê quatro words
            SendResponse(OnTPBattery(ref batteryInfo), new Object[]
            {
               (UInt16)0,
               (UInt16)100,
               (UInt16)0,
               batteryInfo.Value
            });
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPReadGuardusID()
      {
         if (OnTPReadGuardusID != null)
         {
            _GuardusId guardusId = new _GuardusId();
            _GxErrorCode errorCode = OnTPReadGuardusID(ref guardusId);
            // TPReadGuardusId inverte os bytes 1..6 do número serial ao receber
            Byte[] serial = (Byte[])guardusId.SerialNumber;
            Array.Reverse(serial, 1, serial.Length - 2);
            // Fields go out in the order TPReadGuardusId reads them; the firmware versions are
            // cast to UInt16 so each is sent as a word.
            SendResponse(errorCode, new Object[]
            {
               guardusId.HardwareVersion,
               ((Byte)guardusId.Model),
               ((UInt16)guardusId.MonitorFirmwareVersion),
               ((UInt16)guardusId.ApplicationFirmwareVersion),
               guardusId.RegionCode,
               serial
            });
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPSetDownloadRec()
      {
         if (OnTPSetDownloadRec != null)
         {
            // Same order as TPRecordDownload: the process byte, then the 32-bit device id.
            _DownloaderProcess downloaderProcess = (_DownloaderProcess)InfraredBufferReceived.GetNextByte();
            UInt32 deviceID = InfraredBufferReceived.GetNextDWord();
            SendResponse(OnTPSetDownloadRec(downloaderProcess, deviceID));
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      protected void ProcessTPSetLearningMode()
      {
         if (OnTPSetLearningMode != null)
         {
            // Same order as TPSetLearningMode: the process byte, then the mode byte.
            _DownloaderProcess downloaderProcess = (_DownloaderProcess)InfraredBufferReceived.GetNextByte();
            _LearningMode mode = (_LearningMode)InfraredBufferReceived.GetNextByte();
            SendResponse(OnTPSetLearningMode(downloaderProcess, mode));
         }
         else SendResponse(_GxErrorCode.InternalError);
      }

      #endregion

   }
}
