/*
 * Drives a Guardus Mobile device over the GX firmware protocol by sending command frames and
 * reading the replies, covering configuration, tables and deletion by date. Every request method
 * follows the same order: reset the shared InfraredBufferToSend, add the command byte and
 * Sequence, add any payload, close the buffer, call SendCommand with the caller's timeout and, on
 * success, parse InfraredBufferReceived. Because both buffers are shared members, one command has
 * to finish before the next one is built. Each method throws and catches its own errors, so
 * callers only ever get false. The members marked Obsolete hide base members and return fixed
 * values.
 */
using System;
using System.ComponentModel;
using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Protocol.Hardware.GuardusGx;

namespace Priteren.Protocol.Hardware.GuardusMobile
{
    using Constants = Priteren.Common.Constants;
    public class CGuardusMobile: CGxFwAppProtocol, IGuardusAppProtocol
    {
        /// <summary>
        /// Store names kept as public strings; the table methods take a plain tableName string, so
        /// these values are one ready source for it.
        /// </summary>
        public static class CTableName
        {
            public static string DataRecordStoreName = "RecordCollectedAreaTable";
            public static string IdentifierRecordStoreName = "IdentifierTable";
            public static string IdentifierRelationshipRecordStoreName = "IdentifierRelationshipTable";
            public static string EventRecordStoreName = "EventTable";
            public static string EventRelationshipRecordStoreName = "EventRelationshipTable";
            public static string EventParamRecordStoreName = "EventParamTable";
            public static string EventParamRelationshipRecordStoreName = "EventParamRelationshipTable";
            public static string EventImageRecordStoreName = "EventImageTable";
            public static string EventImageRelationshipRecordStoreName = "EventImageRelationshipTable";
            public static string ConfigRecordStoreName = "GolMobileConfig";
        }

        /// <summary>
        /// Each value is written as the first byte of a request frame through a (byte) cast.
        /// </summary>
        public enum _Command: byte
        {
            [Description("Apenas responde positivamente.")]
            Query = 65,
            [Description("Força a reinicialização do monitor.")]
            Reset = 66,
            [Description("Ativa sinalização sonora arg/ou luminosa.")]
            Signaling = 69,
            [Description("Atualiza horário do relógio de tempo-real.")]
            SetClock = 70,
            [Description("Lê horário do relógio de tempo-real.")]
            GetClock = 71,
            [Description("Lê valor da tensão de bateria.")]
            GetBattery = 72,
            [Description("Lê informações de identificação do bastão.")]
            GetId = 73,
            [Description("Lê as configurações do Guardus")]
            ReadConfig = 76,
            [Description("Grava as configurações do Guardus")]
            WriteConfig = 77,
            [Description("Lê a tabela de eventos do Guardus")]
            ReadTable = 78,
            [Description("Grava a tabela de eventos do Guardus")]
            WriteTable = 79,
            [Description("Limpa os dados da tabela")]
            ClearTable = 90,
            [Description("Comando para verificar o tamanho da tabela, em número de itens.")]
            GetTableLength = 91,
            [Description("Deleta elementos da tabela.")]
            DeleteFromTable = 92,
        }

        /// <summary>
        /// New makes TPWriteTable clear the table before writing, while Add writes without
        /// clearing.
        /// </summary>
        public enum _WriteTableMode
        {
            New,
            Add
        }

        /// <summary>
        /// Reads the base Command and casts it to _Command; a byte with no matching member still
        /// casts, so it yields an unnamed enum value rather than an error.
        /// </summary>
        protected _Command Command { get { return (_Command) base.Command; } }

        public CGuardusMobile(CBaseCommunication communication): base(communication)
        {
            // Starts the instance with no error recorded.
            LastError = _GxErrorCode.Ok;
        }

        /// <summary>
        /// Sends cmd and Sequence followed by the item's own serialization from AddToBuffer, then
        /// waits for the reply. The thrown exception is caught a few lines below, so the caller
        /// only sees false.
        /// </summary>
        protected bool WriteDataBufferItem(_Command cmd, ref IDataBufferItem dataItem, int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)cmd);
                InfraredBufferToSend.AddData(Sequence);
                dataItem.AddToBuffer(InfraredBufferToSend);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro lendo registros da memória de dados.");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a request that carries just cmd and Sequence, with no payload. Only after
        /// SendCommand succeeds does GetFromBuffer fill dataItem from the reply; on failure the
        /// item is left untouched.
        /// </summary>
        protected bool ReadDataBufferItem(_Command cmd, ref IDataBufferItem dataItem, int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)cmd);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception(string.Format("Erro lendo {0}.", dataItem.GetType().ToString()));
                }
                dataItem.GetFromBuffer(InfraredBufferReceived);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the configuration into config. When info is not empty, progress advances one step
        /// and is reported with info's TransactionCode only after the read succeeded.
        /// </summary>
        public bool TPReadConfig(IDataBufferItem config, int timeout, ref _ProcessCommunicationInfo info)
        {
            try
            {
                if(!ReadDataBufferItem(_Command.ReadConfig, ref config, timeout))
                    throw new Exception("Erro lendo configurações.");

                if (!info.IsEmpty())
                {
                    info.StepIt();
                    Notify(info, info.TransactionCode);
                }
         
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Passes a newly constructed info, so whether progress is reported depends on what IsEmpty
        /// says for a default value.
        /// </summary>
        public bool TPReadConfig(IDataBufferItem config, int timeout)
        {
            _ProcessCommunicationInfo dummy = new _ProcessCommunicationInfo();
            return TPReadConfig(config, timeout, ref dummy);
        }

        /// <summary>
        /// Sends config with the WriteConfig command. As in TPReadConfig, progress advances one
        /// step only after success and only when info is not empty.
        /// </summary>
        public bool TPWriteConfig(IDataBufferItem config, int timeout, ref _ProcessCommunicationInfo info)
        {
            try
            {
                if (!WriteDataBufferItem(_Command.WriteConfig, ref config, timeout))
                    throw new Exception("Erro gravando configurações.");

                if (!info.IsEmpty())
                {
                    info.StepIt();
                    Notify(info, info.TransactionCode);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TPWriteConfig(IDataBufferItem config, int timeout)
        {
            _ProcessCommunicationInfo dummy = new _ProcessCommunicationInfo();
            return TPWriteConfig(config, timeout, ref dummy);
        }

        /// <summary>
        /// Sends the table name and reads the first word of the reply as the item count. On failure
        /// length is 0, which is also a valid count, so the return value decides.
        /// </summary>
        public bool TPGetTableLength(string tableName, out int length, int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte) _Command.GetTableLength);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(tableName);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro lendo tamanho da tabela.");
                }
                length = InfraredBufferReceived.GetNextWord();
                return true;
            }
            catch (Exception)
            {
                length = 0;
                return false;
            }
        }

        /// <summary>
        /// Request payload is the name followed by index and count as two ushort values. The reply
        /// is read in order: first a word into avaliable, then the items into dataItemTable.
        /// </summary>
        public bool TPReadTable(string tableName, ushort index, ushort count, IDataBufferItem dataItemTable, int timeout, out ushort avaliable)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)_Command.ReadTable);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(tableName);
                InfraredBufferToSend.AddData(index);
                InfraredBufferToSend.AddData(count);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro lendo registros da memória de dados.");
                }
                avaliable = InfraredBufferReceived.GetNextWord();
                dataItemTable.GetFromBuffer(InfraredBufferReceived);
                return true;
            }
            catch (Exception)
            {
                // The out parameter has to be assigned on every path, so a failure reports 0
                // available.
                avaliable = 0;
                dataItemTable = null;
                return false;
            }
        }

        public bool TPWriteTable(_WriteTableMode mode, string tableName, IDataBufferItem dataItemTable, int timeout)
        {
            try
            {
                // New mode clears the table first, and a failed clear stops the write.
                if (mode == _WriteTableMode.New && !TPClearTable(tableName, timeout))
                    return false;

                // The send buffer is reset here because TPClearTable used the same buffer in New
                // mode.
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)_Command.WriteTable);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(tableName);
                // The table's content goes out through the item's own AddToBuffer after the name,
                // so its layout is set by the IDataBufferItem in use.
                dataItemTable.AddToBuffer(InfraredBufferToSend);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro gravando registros.");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends ClearTable with only the table name as payload and expects no data back.
        /// </summary>
        public bool TPClearTable(string tableName, int timeout)
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)_Command.ClearTable);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(tableName);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro gravando registros.");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deleta todos os eventos colhidos em uma certa data.
        /// </summary>
        public bool TPDeleteOldData(DateTime dateTime, int timeout)
        {
            try
            {
                // No table name is sent: the frame carries the command, Sequence and the DateTime,
                // in the encoding chosen by the buffer's AddData overload for DateTime.
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)_Command.DeleteFromTable);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData(dateTime);
                InfraredBufferToSend.Close();
                if (!SendCommand(timeout))
                {
                    throw new Exception("Erro gravando registros.");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Obsolete - Use only for backward compatilibity.

        /// <summary>
        /// Members declared with new are hidden only when called through a CGuardusMobile
        /// reference; a call through a base-class reference still reaches the base implementation.
        /// </summary>
        [Obsolete]
        public new bool TPBattery(ref CBatteryInfo batteryInfo, int timeout)
        {
            // Old command interface. Not supported anymore.
            return false;
        }

        /// <summary>
        /// The getter always returns null, and any handshake passed to the setter is discarded.
        /// </summary>
        [Obsolete]
        public new TPAppHandshakeDelegate TPHandshake { get { return null; } set { } }

        /// <summary>
        /// Both address queries return 0 without contacting the device.
        /// </summary>
        [Obsolete]
        public new UInt32 GetProgrammingStartAddress() { return 0; }

        [Obsolete]
        public new UInt32 GetDataMemoryAddr() { return 0; }

        [Obsolete]
        public new bool TPLegacy(Byte[] command, Int32 cmdOffset, Int32 commandLen, ref Byte[] response, Int32 respOffset, Int32 responseLen, Int32 timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPWrite(UInt32 address, Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPWrite(UInt32 address, Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout, ref _ProcessCommunicationInfo info)
        {
            return false;
        }

        [Obsolete]
        public new bool TPRead(UInt32 address, ref Byte[] dataBuffer, Int32 dataOffset, UInt16 dataLen, Int32 timeout)
        {
            return false;
        }
        
        [Obsolete]
        public new bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, ref _ProcessCommunicationInfo info)
        {
            return false;
        }


        [Obsolete]
        public new bool TPSendSequence(UInt16 address, Byte[] dataBuffer, Byte dataLen, Int32 repeat, Int32 timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPCheckSequence(UInt16 address, Byte[] dataBuffer, Byte dataLen, Int32 repeat, Int32 timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPSetLearningMode(_DownloaderProcess downloaderProcess, Constants._LearningMode mode, int timeout)
        {
            // This returns true without sending anything, so a caller that sets learning mode
            // carries on as if it had worked.
            return true;
        }

        [Obsolete]
        public new bool TPGetLearningMode(out bool on, int timeout)
        {
            // Always reports learning mode as off and returns true.
            on = false;
            return true;
        }


        [Obsolete]
        public new bool TPRecordDownload(_DownloaderProcess downloaderProcess, uint deviceID, int timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPSetPassword(string password, int timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPCheckPassword(string password, out bool ok, int timeout)
        {
            // Every password is reported as correct and no frame is sent.
            ok = true;
            return true;
        }

        [Obsolete]
        public new bool IsPasswordProtected(out bool passwordProtected, int timeout)
        {
            // The device is always reported as having no password.
            passwordProtected = false;
            return true;
        }

        [Obsolete]
        public new bool TPReadImpactCountTotal(ref ushort count, int timeout)
        {
            // The impact counters are not read or reset; these calls return false and leave count
            // unchanged.
            return false;
        }


        [Obsolete]
        public new bool TPReadImpactCountPartial(ref ushort count, int timeout)
        {
            return false;
        }

        [Obsolete]
        public new bool TPResetImpactCountPartial(int timeout)
        {
            return false;
        }

        #endregion
    }
}
