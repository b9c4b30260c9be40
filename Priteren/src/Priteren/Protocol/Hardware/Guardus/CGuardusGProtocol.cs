namespace Priteren.Protocol.Hardware.Guardus {
    using Constants = Priteren.Common.Constants;
    using Priteren.Common;
    using Priteren.Common.Structs;
    using Priteren.Data;
    using Priteren.Data.GuardusG;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Summary description for CGuardusGProtocol.
    /// </summary>
    public class CGuardusGProtocol : CGuadusProtocol {
        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="communication">Interface de comunicação.</param>
        // --------------------------------------------------------------------------------
        public CGuardusGProtocol(Priteren.Communication.IDownloadiCommunication communication)
            : base(communication) {
            this.OnSetBytesToReceive = new CGuadusProtocol.OnSetBytesToReceiveDelegate(communication.SetBytesToReceive);
        }
        /// <summary>
        /// Destrutor.
        /// </summary>
        // --------------------------------------------------------------------------------
        ~CGuardusGProtocol() {
        }

        //
        // --------------------------------------------------------------------------------
        public bool TPReceiveStatusID(ref Priteren.Protocol.Hardware.Guardus._GuardusIdStatus guardusIdStatus, int timeout) {
            return this.PrvTPReceiveStatusID(ref guardusIdStatus, timeout);
        }
        /// <summary>
        /// Solicita o recebimento do ID de status do Guardus.
        /// </summary>
        /// <param name="guardusIdStatus">Id status do guardus.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>true >em caso de sucesso, false caso contrario</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReceiveStatusID(ref _GuardusIdStatus guardusIdStatus, int timeout) {
            bool ok;
            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)12);
            DataBufferToSend.Close();
            if (SendCommand(23, timeout)) {
                if ((DataBufferReceived.GetNextByte() == 26)) {
                    guardusIdStatus.Count = DataBufferReceived.GetNextByte();
                    guardusIdStatus.Family = DataBufferReceived.GetNextByte();
                    byte[] wandId = new byte[8];
                    Array.Copy(DataBufferReceived.GetNextBlock(6), wandId, 6);
                    guardusIdStatus.WandId = BitConverter.ToInt64(wandId, 0);
                    guardusIdStatus.BControl1 = DataBufferReceived.GetNextByte();
                    guardusIdStatus.Bcontrol2 = DataBufferReceived.GetNextByte();
                    guardusIdStatus.Bcontrol3 = DataBufferReceived.GetNextByte();
                    guardusIdStatus.State = DataBufferReceived.GetNextByte();
                    guardusIdStatus.BStatus1 = DataBufferReceived.GetNextByte();
                    guardusIdStatus.BStatus2 = DataBufferReceived.GetNextByte();
                    guardusIdStatus.PwUpCount = DataBufferReceived.GetNextWord();
                    guardusIdStatus.ProgDateTime = DataBufferReceived.GetNextDWord();
                    ok = true;
                } else {
                    ok = false;
                }
            } else {
                ok = false;
            }
            return ok;
        }

        //
        // --------------------------------------------------------------------------------
        public bool TPReceiveLastStatusRec(byte[] record, int timeout) {
            return this.PrvTPReceiveLastStatusRec(record, timeout);
        }
        /// <summary>
        /// Solicita o recebimento do ultimo registro de status de no guardus
        /// </summary>
        /// <param name="record">ultimo registro de status</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>true>em caso de sucesso, false caso contrario</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReceiveLastStatusRec(byte[] record, int timeout) {
            bool ok = true;
            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)14);
            DataBufferToSend.Close();
            if (SendCommand(11, timeout)) {
                if ((DataBufferReceived.GetNextByte() == 26) && (DataBufferReceived.GetNextByte() == 7)) {
                    Array.Copy(DataBufferReceived.GetNextBlock(7), record, 7);
                } else {
                    ok = false;
                }
            } else {
                ok = false;
            }
            return ok;
        }
        #region TPRequiredCommands

        // --------------------------------------------------------------------------------
        public bool TPSendClock(uint dateTime, Constants._RestDay restDay, int timeout) {
            return this.PrvTPSendClock(Priteren.Common.CDateTime.UnixTimeToDateTime(dateTime), restDay, timeout);
        }
        /// <summary>
        /// Solicita o envio do relógio do computador para o guardus.
        /// </summary>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public override bool TPSendClock(DateTime dateTime, Constants._RestDay restDay, int timeout) {
            return this.PrvTPSendClock(dateTime, restDay, timeout);
        }
        /// <summary>
        /// Solicita o envio do relógio do computador para o guardus.
        /// </summary>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPSendClock(DateTime dateTime, Constants._RestDay restDay, int timeout) {
            Priteren.Common.CConvetToHexString convetToHexString = new Priteren.Common.CConvetToHexString();

            var oldClock = DateTime.MinValue;
            byte sizeAux = 0;
            TPGetClock(ref oldClock, timeout);
            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)15);
            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dateTime.Second));
            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dateTime.Minute));
            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dateTime.Hour));

            // 6 + 7: mantém a soma positiva (domingo com descanso no domingo dá 7, não 0)
            int dayOfWeek = 13;
            dayOfWeek -= (byte)(restDay);
            dayOfWeek += (int)dateTime.DayOfWeek;
            dayOfWeek %= 7;
            dayOfWeek++;

            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dayOfWeek));

            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dateTime.Day));
            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)dateTime.Month));
            DataBufferToSend.AddData(Priteren.Common.CUtil.ByteToBCD((byte)(dateTime.Year - 1900)));
            DataBufferToSend.Close();
            bool ok;
            if (SendCommand(1, timeout)) {
                ok = (DataBufferReceived.GetNextByte() == 26);
                sizeAux = 15;
            }
            else {
                ok = base.TPSendClock(dateTime, restDay, timeout);
                sizeAux = 7;
            }

            //
            if (ok) {
                TPRecordClockChanged(sizeAux, oldClock, dateTime, timeout);
            }
            return ok;
        }

        /// <summary>
        /// Solicita a recepcao do relógio do guardus para o computador.
        /// </summary>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPReceiveClock(ref DateTime dateTime, int timeout) {
            return this.PrvTPReceiveClock(ref dateTime, timeout);
        }
        /// <summary>
        /// Solicita a recepcao do relógio do guardus para o computador.
        /// </summary>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReceiveClock(ref DateTime dateTime, int timeout) {
            try {
                bool ok = true;
                uint dateTimeUnix = 0;

                // Chama o método que retorna a hora em Unixtime.
                if (this.TPReceiveClock(ref dateTimeUnix, timeout)) {
                    dateTime = Priteren.Common.CDateTime.UnixTimeToDateTime(dateTimeUnix);
                }
                else {
                    ok = false;
                }

                return ok;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Solicita a recepcao do relógio do guardus para o computador.
        /// </summary>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        public bool TPReceiveClock(ref uint dateTime, int timeout) {
            try {
                byte size = 0;
                byte second = 0;
                byte minute = 0;
                byte hour = 0;
                byte dayOfWeek = 0;
                byte day = 0;
                byte month = 0;
                int year = 0;

                // Chama o método que retorna a hora em Unixtime.
                return this.TPReceiveClock(ref size, ref second, ref minute, ref hour, ref dayOfWeek, ref day, ref month, ref year, ref dateTime, timeout);

            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Solicita a recepcao do relógio do guardus para o computador.
        /// </summary>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPReceiveClock(ref byte size, ref byte second, ref byte minute, ref byte hour, ref byte dayOfWeek, ref byte day, ref byte month, ref int year, ref uint dateTime, int timeout) {
            return this.PrvTPReceiveClock(ref size, ref second, ref minute, ref hour, ref dayOfWeek, ref day, ref month, ref year, ref dateTime, timeout);
        }
        /// <summary>
        /// Solicita a recepcao do relógio do guardus para o computador.
        /// </summary>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReceiveClock(ref byte size, ref byte second, ref byte minute, ref byte hour, ref byte dayOfWeek, ref byte day, ref byte month, ref int year, ref uint dateTime, int timeout) {
            Priteren.Common.CConvetToHexString convetToHexString = new Priteren.Common.CConvetToHexString();

            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)16);
            DataBufferToSend.Close();
            if (SendCommand(15, timeout)) {
                if ((DataBufferReceived.GetNextByte() == 26)) {
                    size = DataBufferReceived.GetNextByte();
                    //
                    second = DataBufferReceived.GetNextByte();
                    minute = DataBufferReceived.GetNextByte();
                    hour = DataBufferReceived.GetNextByte();
                    // Organiza o dia da semana pois o Guardus retorna de 1 a 7, e o microsoft espera de 0 a 6.
                    dayOfWeek = (byte)(DataBufferReceived.GetNextByte() % 7);
                    //
                    day = DataBufferReceived.GetNextByte();
                    month = DataBufferReceived.GetNextByte();
                    year = DataBufferReceived.GetNextByte() + 1900;
                    dateTime = DataBufferReceived.GetNextDWord();
                    return true;
                    //
                }
            }
            return base.TPReceiveClock(ref dateTime, timeout);
        }

        //
        // --------------------------------------------------------------------------------
        private bool TPReadE2P(UInt16 address, int timeout) {
            DataBufferToSend.Reset();
            DataBufferToSend.AddData((byte)18);
            DataBufferToSend.AddData(address);
            DataBufferToSend.Close();
            if (SendCommand(7, timeout)) {
                return (DataBufferReceived.GetNextByte() == 26);
            }
            return false;
        }

        //
        // --------------------------------------------------------------------------------
        private bool TPReadE2P(_GuardusMemoryMap address, ref byte[] dataBuffer, UInt16 dataLen, int timeout) {
            return this.TPReadE2P((UInt16)address, ref dataBuffer, 0, dataLen, timeout);
        }

        //
        // --------------------------------------------------------------------------------
        public bool TPReadE2P(UInt16 address, ref byte[] dataBuffer, int dataOffset, UInt16 dataLen, int timeout) {
            byte errorCounter = 0x00;
            UInt16 dataCounter = 0x0000;
            // o Guardus retorna um bloco de 5 bytes (1 ACK + 4 bytes de dados)
            // a cada solicitação de leitura, até completar o tamanho do buffer
            // solicitado.
            try {
                while ((dataCounter < dataLen) && (errorCounter < 5)) {
                    byte currentLen = (byte)Math.Min(4, dataLen - dataCounter);

                    if (this.TPReadE2P(address, timeout)) {

                        Array.Copy(DataBufferReceived.GetNextBlock(currentLen), 0, dataBuffer, dataOffset + dataCounter, currentLen);

                        dataCounter += (UInt16)currentLen;
                        address += (UInt16)currentLen;
                        
                        // Zera o contador de erro
                        errorCounter = 0;
                    }
                    else {
                        errorCounter++;                                                
                    }                                        
                }
            }
            catch (Exception) {
                dataCounter = 0;
            }

            return (dataCounter == dataLen);
        }

        // --------------------------------------------------------------------------------
        public override bool TPReadImpactCountTotal(ref UInt16 count, int timeout) {
            return this.PrvTPReadImpactCountTotal(ref count, timeout);
        }
        /// <summary>
        /// Solicita a recepcao das impactações do guardus.
        /// </summary>
        /// <param name="count">Recebimento dos impactos como parametro de saída.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadImpactCountTotal(ref UInt16 count, int timeout) {
            bool ok = false;
            try {
                DataBufferToSend.Reset();
                DataBufferToSend.AddData((byte)20);
                DataBufferToSend.AddData((byte)3);
                DataBufferToSend.Close();
                if (SendCommand(5, timeout)) {
                    ok = (DataBufferReceived.GetNextByte() == 26);
                }
                if (ok) {
                    count = DataBufferReceived.GetNextWord();
                }
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }

        //
        // --------------------------------------------------------------------------------
        public override bool TPResetImpactCountPartial(int timeout) {
            return this.PrvTPResetImpactCountPartial(timeout);
        }
        //
        // --------------------------------------------------------------------------------
        private bool PrvTPResetImpactCountPartial(int timeout) {
            bool ok = false;
            try {
                DataBufferToSend.Reset();
                DataBufferToSend.AddData((byte)20);
                DataBufferToSend.AddData((byte)2);
                DataBufferToSend.Close();
                if (SendCommand(1, timeout)) {
                    ok = (DataBufferReceived.GetNextByte() == 26);
                }
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Solicita o recebimento das impactações do guardus.
        /// </summary>
        /// <param name="count">Recebimento dos impactos computados.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public override bool TPReadImpactCountPartial(ref UInt16 count, int timeout) {
            return this.PrvTPReadImpactCountPartial(ref count, timeout);
        }
        /// <summary>
        /// Solicita o recebimento das impactações do guardus.
        /// </summary>
        /// <param name="count">Recebimento dos impactos computados.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadImpactCountPartial(ref UInt16 count, int timeout) {
            bool ok = false;
            try {
                DataBufferToSend.Reset();
                DataBufferToSend.AddData((byte)20);
                DataBufferToSend.AddData((byte)1);
                DataBufferToSend.Close();
                if (SendCommand(5, timeout)) {
                    ok = (DataBufferReceived.GetNextByte() == 26);
                }
                if (ok) {
                    count = DataBufferReceived.GetNextWord();
                }
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }



        /// <summary>
        /// Ativa/desativa o modo aprender do guardus.
        /// </summary>
        /// <param name="on">true ativa o modo aprender, false desativa o modo aprender.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public override bool TPSetLearningMode(Priteren.Protocol.Hardware.GuardusGx._DownloaderProcess downloaderProcess, Constants._LearningMode mode, int timeout) {

            return this.PrvTPSetLearningMode(downloaderProcess, mode, timeout);
        }

        /// <summary>
        /// Ativa/desativa o modo aprender do guardus.
        /// </summary>
        /// <param name="on">true ativa o modo aprender, false desativa o modo aprender.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPSetLearningMode(Priteren.Protocol.Hardware.GuardusGx._DownloaderProcess downloaderProcess, Constants._LearningMode mode, int timeout) {
            bool ok;
            try {
                byte[] data = new byte[Marshal.SizeOf(typeof(_GUARDPROG)) + Marshal.SizeOf(typeof(_GUARDVARS))];


                if (!(this.TPRead(this.GetDataMemoryAddr() + 2, ref data, 0, (UInt16)data.Length, timeout))) {
                    throw new Exception("Erro lendo programação do Guardus.");
                }
                _GUARDPROG guardProg = new _GUARDPROG();
                _GUARDVARS guardVars = new _GUARDVARS();


                if (!(guardProg.SetRawData(data, 0))) {
                    throw new Exception("Erro na área de parâmetros do Guardus.");
                }

                if (!(guardVars.SetRawData(data, Marshal.SizeOf(typeof(_GUARDPROG))))) {
                    throw new Exception("Erro na área de variáveis do Guardus.");
                }

                switch (mode) {
                    case Priteren.Common.Constants._LearningMode.Off:
                        if (!(guardVars.CurrentState == _GuardusState.Learning))
                        {
                            throw new Exception("o Guardus não está no modo aprender");
                        }

                        guardVars.CurrentState = _GuardusState.Idle;
                        guardProg.DataStart = guardVars.NextSerNumEntry;
                        guardVars.OpCount = 0x0000;
                        guardVars.MemUsed = guardProg.DataStart;
                        guardVars.Added = false;
                        guardVars.Learned = false;
                        break;


                    case Priteren.Common.Constants._LearningMode.Add:
                        if (!(guardVars.CurrentState != _GuardusState.Learning))
                        {
                            throw new Exception("o Guardus já está no modo aprender");
                        }

                        guardVars.CurrentState = _GuardusState.Learning;
                        guardVars.Added = true;
                        guardVars.NextSerNumEntry = guardProg.DataStart;
                        break;

                    case Priteren.Common.Constants._LearningMode.New:
                        if (!(guardVars.CurrentState != _GuardusState.Learning))
                        {
                            throw new Exception("o Guardus já está no modo aprender");
                        }
                        if (guardProg.NoLearn) //Verifica se alguma das rondas deve ser impedida de aprender novos pontos.
                        {
                            throw new Exception("não pode entrar no modo aprender (mode=2) porque uma ou mais rondas dependem dos pontos já cadastrados");
                        }
                        guardProg.SerNumEntries = guardProg.RouteStartIndex;//reseta os números de série da rota
                        guardVars.CurrentState = _GuardusState.Learning;
                        guardVars.Learned = true;
                        guardVars.NextSerNumEntry = guardProg.RouteTblStart;
                        break;

                    default:
                        throw new Exception("Parametro inválido.");
                }

                guardProg.CRC = guardProg.ProcessCRC8();
                guardVars.CRC = guardVars.ProcessCRC8();

                Array.Copy(guardProg.GetRawData(), 0, data, 0, Marshal.SizeOf(typeof(_GUARDPROG)));

                Array.Copy(guardVars.GetRawData(), 0, data, Marshal.SizeOf(typeof(_GUARDPROG)), Marshal.SizeOf(typeof(_GUARDVARS)));

                if (!(this.TPWrite(this.GetDataMemoryAddr() + 2, data, 0, (UInt16)data.Length, timeout))) {
                    throw new Exception("Erro gravando programação no guardus.");
                }

                this.TPRecordLearningMode(downloaderProcess, mode, timeout);
                ok = true;

            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPGetLearningMode(out bool on, int timeout) {
            return this.PrvTPGetLearningMode(out on, timeout);
        }
        /// <summary>
        /// Verifica se o guardus esta em modo aprender.
        /// </summary>
        /// <param name="on">Parametro de saída can true ativa o modo aprender, false desativa o modo aprender.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPGetLearningMode(out bool on, int timeout) {
            on = false;

            bool ok;
            try {
                _GUARDVARS guardVars = new _GUARDVARS();
                if (!(this.TPReadGuardVars(ref guardVars, timeout)))
                {
                    throw new System.Exception("Erro verificando modo aprender");
                }
                if (guardVars.CurrentState == _GuardusState.Learning)
                {
                    on = true;
                }
                else
                {
                    on = false;
                }

               ok = true;
            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        #endregion



        #region Services HHP v1.5

        //
        // --------------------------------------------------------------------------------
        public bool TPReadGuardusId(ref _GUARDUSID_OLD guardusId, int timeout){
            return this.PrvTPReadGuardusId(ref guardusId, timeout);
        }
        /// <summary>
        /// Solicita a leitura do GuardusId, ou seja, identificação de hardware.
        /// </summary>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadGuardusId(ref _GUARDUSID_OLD guardusId, int timeout){
            bool ok = false;
            byte[] buffer = new byte[8];
            if (this.TPReadE2P(0x0028, ref buffer, 0, 6, timeout)){
                guardusId.Model = (Constants._GuardusType)buffer[0];
                guardusId.HardwareVersion = buffer[1];
                guardusId.FirmwareVersion = buffer[2];
                guardusId.Region = BitConverter.ToUInt16(buffer, 3);
                guardusId.CRC = buffer[5]; 
                
                if (!guardusId.IsValid()){
                    guardusId.Model = Constants._GuardusType.GuardusGi;
                    guardusId.HardwareVersion = 0x00;
                    guardusId.FirmwareVersion = 0x00;
                    guardusId.Region = 0x0000;
                    guardusId.CRC = guardusId.ProcessCRC();
                }
                
                ok = true;
            }
            return ok;
        }

        //
        // --------------------------------------------------------------------------------
        public override bool TPReadGuardusId(ref _GuardusId guardusId, int timeout) {
            return this.PrvTPReadGuardusId(ref guardusId, timeout);
        }
        /// <summary>
        /// Solicita a leitura do ao Guardus II.
        /// </summary>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadGuardusId(ref _GuardusId guardusId, int timeout) {
            bool ok = true;
            try {
                guardusId.Empty();

                _IdentifierCode serialNumberID = new _IdentifierCode();
                _GUARDUSID_OLD oldGuardusId = new _GUARDUSID_OLD();

                if (!(this.TPReadSerialNumber(ref serialNumberID, timeout))) {
                    throw new Exception("Erro lendo número serial do Guardus.");
                }
                guardusId.SerialNumber = serialNumberID;
                if (serialNumberID.Type != 114) {
                    throw new Exception("O equipamento não é Guardus G.");
                }


                byte version = 0;
                if (!(this.TPReadAppFirmwareVersion(ref version, timeout))) {
                    throw new Exception("Erro lendo Versão do firmware aplicativo.");
                }
                guardusId.ApplicationFirmwareVersion = new Priteren.Common.Structs._Version(
                    (byte)((version & 0xF0) >> 4),
                    (byte)(version & 0x0F)
                    );

                if (serialNumberID.SerialNumber > 8191ul) {
                    if (!(this.TPReadGuardusId(ref oldGuardusId, timeout))) {
                        throw new Exception("Erro lendo GuardusID.");
                    }
                    guardusId.Model = oldGuardusId.Model;
                    guardusId.HardwareVersion = oldGuardusId.HardwareVersion;
                    guardusId.MonitorFirmwareVersion = new Priteren.Common.Structs._Version(
                        (byte)((oldGuardusId.FirmwareVersion & 0xF0) >> 4),
                        (byte)(oldGuardusId.FirmwareVersion & 0x0F)
                        );
                    guardusId.RegionCode = oldGuardusId.Region;
                }
                else {
                    guardusId.Model = Constants._GuardusType.GuardusG1;
                }

            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        #endregion

        #region IDownloadiGuardus Members

        // --------------------------------------------------------------------------------
        public override bool TPSetPassword(string password, int timeout) {
            return this.PrvTPSetPassword(password, timeout);
        }
        /// <summary>
        /// Define a senha para bloqueio do dowload.
        /// </summary>
        /// <param name="password">Senha adicionada ao guardus.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPSetPassword(string password, int timeout) {
            bool ok;
            try {
                _GUARDPROG guardProg = new _GUARDPROG();
                if (!(this.TPReadGuardProg(ref guardProg, timeout))) {
                    throw new Exception("Erro Lendo GuardProg");
                }

                // Coloca a senha no guardus.
                guardProg.bPassword = password.Length > 0;
                guardProg.Password = Priteren.Common.CRC.CCRC16.Calc(Priteren.Common.CRC.CCRC16.ResetValue, System.Text.Encoding.Default.GetBytes(password), password.Length);

                guardProg.CRC = guardProg.ProcessCRC8();
                if (!(this.TPWriteGuardProg(guardProg, timeout))) {
                    throw new Exception("Erro Lendo GuardProg");
                }
                ok = true;
            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPCheckPassword(string password, out bool ok, int timeout) {
            return this.PrvTPCheckPassword(password, out ok, timeout);
        }
        /// <summary>
        /// Verifica se a senha é válida.
        /// </summary>
        /// <param name="password">senha do guardus.</param>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        /// <returns>Retorna true se a senha é válida , false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPCheckPassword(string password, out bool ok, int timeout) {
            try {
                _GUARDPROG guardProg = new _GUARDPROG();
                if (!(this.TPReadGuardProg(ref guardProg, timeout))) {
                    throw new Exception("Erro Lendo GuardProg");
                }

                System.Text.Encoding.Default.GetBytes(password);

                ushort calcPassword = Priteren.Common.CRC.CCRC16.Calc(
                    Priteren.Common.CRC.CCRC16.ResetValue,
                    System.Text.Encoding.Default.GetBytes(password),
                    password.Length) ;
                
                ok = guardProg.bPassword ? (guardProg.Password == calcPassword) : true;
                    

            }
            catch (Exception) {
                ok = false;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Verifica se o guardus é protegido por senha.
        /// </summary>
        /// <param name="passwordProtected">Se o guardus é protegido.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        // ----------------------------------------------------------------------------------------
        public override bool IsPasswordProtected(out bool passwordProtected, int timeout) {
            return this.PrvIsPasswordProtected(out passwordProtected, timeout);
        }
        /// <summary>
        /// Verifica se o guardus é protegido por senha.
        /// </summary>
        /// <param name="passwordProtected">Se o guardus é protegido.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        /// <param name="timeout">Tempo máximo de espera pelo receive.</param>
        // ----------------------------------------------------------------------------------------
        private bool PrvIsPasswordProtected(out bool passwordProtected, int timeout) {
            passwordProtected = false;

            bool ok;
            try {
                _GUARDPROG guardProg = new _GUARDPROG();
                if (!(this.TPReadGuardProg(ref guardProg, timeout))) {
                    throw new Exception("Erro Lendo GuardProg");
                }
               
                passwordProtected = guardProg.bPassword;
                ok = true;
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPWriteGuardVars(Priteren.Data.GuardusG._GUARDVARS guardVars, int timeout) {
            return this.PrvTPWriteGuardVars(guardVars, timeout);
        }
        /// <summary>
        /// Grava as variáveis do Guardus.
        /// </summary>
        /// <param name="guardVars">Valores que serão gravados.lar.</param>
        /// <param name="timeout">Tempo de espera maximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPWriteGuardVars(Priteren.Data.GuardusG._GUARDVARS guardVars, int timeout) {
            guardVars.GetRawData();
            bool ok;
            try {
                uint guardVarsAddr = (uint)((long)this.GetDataMemoryAddr() + Marshal.SizeOf(typeof(Priteren.Data.GuardusG._GUARDPROG)) + 2L);
                byte[] rawGuardVars = guardVars.GetRawData();
                if (!(this.TPWrite(guardVarsAddr, rawGuardVars, 0, (UInt16)rawGuardVars.Length, timeout)))
                {
                    throw new System.Exception("Gravando GuardVars");
                }

                ok = true;

            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPReadGuardVars(ref Priteren.Data.GuardusG._GUARDVARS guardVars, int timeout) {
            return this.PrvTPReadGuardVars(ref guardVars, timeout);
        }
        /// <summary>
        /// Lê as variáveis desde a conexão do Guardus.
        /// </summary>
        /// <param name="guardVars">Recebe o estado das variavéis.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadGuardVars(ref Priteren.Data.GuardusG._GUARDVARS guardVars, int timeout) {

            bool ok;
            try {

                uint guardVarsAddr = (uint)((long)this.GetDataMemoryAddr() + Marshal.SizeOf(typeof(Priteren.Data.GuardusG._GUARDPROG)) + 2L);


                byte[] rawGuardVars = new byte[Marshal.SizeOf(typeof(Priteren.Data.GuardusG._GUARDVARS))];

                if (!(this.TPRead(guardVarsAddr, ref rawGuardVars, 0, (UInt16)rawGuardVars.Length, timeout)))
                {
                    throw new System.Exception("Erro Lendo memória do Guardus");
                }

                if (!(guardVars.SetRawData(rawGuardVars, 0)))
                {
                    throw new System.Exception("Erro Lendo GuardVars");
                }
                ok = true;
                guardVars.GetRawData();
            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPWriteGuardProg(Priteren.Data.GuardusG._GUARDPROG guardProg, int timeout) {
            return this.PrvTPWriteGuardProg(guardProg, timeout);
        }
        /// <summary>
        /// Grava o GuardProg do guardus.
        /// </summary>
        /// <param name="guardProg">Grava no guardus.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPWriteGuardProg(Priteren.Data.GuardusG._GUARDPROG guardProg, int timeout) {
            guardProg.GetRawData();
            bool ok;
            try {

                uint guardProgAddr = this.GetDataMemoryAddr() + 2;


                byte[] rawGuardProg = guardProg.GetRawData();

                if (!(this.TPWrite(guardProgAddr, rawGuardProg, 0, (UInt16)rawGuardProg.Length, timeout)))
                {
                    throw new System.Exception("Erro gravando GuardProg");
                }
                ok = true;
            }
            catch (Exception) {

                ok = false;
            }
            return ok;
        }

        // --------------------------------------------------------------------------------
        public override bool TPReadGuardProg(ref Priteren.Data.GuardusG._GUARDPROG guardProg, int timeout) {
            return this.PrvTPReadGuardProg(ref guardProg, timeout);
        }
        /// <summary>
        /// Lê do Guardus as configurações Do guardprog. Usado no aplicativo.
        /// </summary>
        /// <param name="guardProg">Recebe as informações Do guardprog.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        private bool PrvTPReadGuardProg(ref Priteren.Data.GuardusG._GUARDPROG guardProg, int timeout) {
            bool ok;
            try {

                uint guardProgAddr = this.GetDataMemoryAddr() + 2;


                byte[] rawGuardProg = new byte[Marshal.SizeOf((object)guardProg)];

                if (!(this.TPRead(guardProgAddr, ref rawGuardProg, 0, (UInt16)rawGuardProg.Length, timeout)))
                {
                    throw new System.Exception("Erro Lendo memória do Guardus");
                }

                if (!(guardProg.SetRawData(rawGuardProg, 0)))
                {
                    throw new System.Exception("Erro Lendo GuardProg");
                }

                ok = true;
                guardProg.GetRawData();
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }

        #endregion // IDownloadiGuardus Interface

        #region Registros
        /// <summary>
        /// Solicita o envio de um registro ao guardus.
        /// </summary>
        /// <param name="record">Registro de envio.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPSendRecord(Constants._RecordTypes type, byte subType, DateTime dateTime, int timeout) {

            byte[][] records;
            records = new byte[1][];
            records[0] = this.CreateRecord(type, subType, Common.CDateTime.DateTimeToUnixTime(dateTime));
            return this.TPSendRecord(records, timeout);
        }

        /// <summary>
        /// Solicita o envio de um registro ao guardus.
        /// </summary>
        /// <param name="record">Registro de envio.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPSendRecord(Constants._RecordTypes type, byte subType, UInt32 param, int timeout) {

            byte[][] records;
            records = new byte[1][];
            records[0] = this.CreateRecord(type, subType, param);
            return this.TPSendRecord(records, timeout);
        }

        /// <summary>
        /// Solicita o envio de um registro ao guardus.
        /// </summary>
        /// <param name="record">Registro de envio.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPSendRecord(byte[][] records, int timeout) {
            return true;
        }

        /// <summary>
        /// Cria o registro padrão a ser enviado ao guardus.
        /// </summary>
        /// <param name="type">Tipo do registro.</param>
        /// <param name="subType">Subtipo do registro.</param>
        /// <param name="param">Parametro do registro.</param>
        /// <returns>Registro Padrão criado.</returns>
        // ----------------------------------------------------------------------------------------
        public byte[] CreateRecord(Constants._RecordTypes type, byte subType, uint param) {
            byte[] rec = null;
            try {

                rec = new byte[7];
                rec[0] = (byte)type;
                rec[1] = subType;
                Array.Copy(BitConverter.GetBytes(param), 0, rec, 2, 4);
                rec[6] = (byte)~Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, rec, 6);
            }
            catch (Exception) {
                rec = null;
            }

            return rec;
        }

        #endregion


        #region IDownloadiGuardus Members

        // --------------------------------------------------------------------------------
        public override bool TPRecordDownload(Priteren.Protocol.Hardware.GuardusGx._DownloaderProcess downloaderProcess, uint deviceID, int timeout) {
            return true;
        }

        // --------------------------------------------------------------------------------
        public bool TPRecordLearningMode(Priteren.Protocol.Hardware.GuardusGx._DownloaderProcess downloaderProcess, Constants._LearningMode mode, int timeout) {
            Constants._RecordTypes rec = (Constants._RecordTypes)((byte)mode == 0 ? (int)Constants._RecordTypes.LearningModeOff : (int)Constants._RecordTypes.LearningModeOn);

            return TPSendRecord(rec, (byte)downloaderProcess, DateTime.Now, timeout);
        }

        #endregion

        #region Save ClockChanged Record

        /// <summary>
        /// Cria e envia os registros de alteração de data/hora:
        /// antiga e nova.
        /// </summary>
        /// <param name="cmd">Registro de envio.</param>
        /// <param name="before">Data/hora antes da alteração.</param>
        /// <param name="after">Data/hora depois da alteração.</param>
        /// <param name="timeout">Tempo de espera máximo pelo receive.</param>
        /// <returns>Retorna true em caso de sucesso, false caso contrario.</returns>
        // ----------------------------------------------------------------------------------------
        public bool TPRecordClockChanged(byte cmd, DateTime before, DateTime after, int timeout) {
            try {
                if (!this.TPSendRecord(Constants._RecordTypes.GuardusGClockChanged, (byte)0x00, before, timeout)) {
                    throw new Exception("Erro gravando registro de alteração de relógio.");
                }
                if (!this.TPSendRecord(Constants._RecordTypes.GuardusGClockChanged, cmd, after, timeout)) {
                    throw new Exception("Erro gravando registro de alteração de relógio.");
                }

                return true;
            }
            catch (Exception) {

                return false;
            }
        }

        #endregion
    }
}
