/*
 * Drives a The Pipe device over a CBaseCommunication link using short ASCII commands. Most
 * commands send a letter followed by a carriage return, sometimes with a binary payload, and read
 * a reply of fixed length that usually echoes the command letter and carriage return. The
 * interface members are built from these commands. TPReadGuardusId combines the serial number and
 * firmware reads, TPSetClock and TPReset read the serial number and then send it ahead of the
 * command itself, TPSignaling plays notes as a series of beeps, and GetDataMemoryLenght uses the
 * data-length query. Nearly every method catches exceptions and reports failure as false, and many
 * interface members return false or throw without contacting the device.
 */
using System;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Communication;
using System.Threading;
using Priteren.Common;
using Priteren.Data.GuardusG;

namespace Priteren.Protocol.Hardware.Aliado.ThePipe
{
    using Constants = Priteren.Common.Constants;
    using Structs = Priteren.Common.Structs;
    public class CThePipeProtocol : CBaseHardwareProtocol, IGuardusAppProtocol
    {
        #region IGuardusAppProtocol Members

        /// <summary>
        /// HandShake and TPHandshake both use this single field, so setting either one changes what
        /// the other returns.
        /// </summary>
        private TPAppHandshakeDelegate m_handShake;
        public TPAppHandshakeDelegate HandShake
        {
            get { return m_handShake; }
            set { m_handShake = value; }
        }

        /// <summary>
        /// Only the constructor assigns the link, and every command sends and receives through it.
        /// </summary>
        private CBaseCommunication m_communication;
        public CBaseCommunication Communication
        {
            get { return m_communication; }
        }

        public int MaxDataLenToSend
        {
            get { return 0; }
        }

        public int MaxDataLenToReceive
        {
            get { return 1; }
        }

        public TPAppHandshakeDelegate TPHandshake
        {
            get
            {
                return m_handShake;
            }
            set
            {
                m_handShake = value;
            }
        }

        public int GetDataBlockLenght()
        {
            return 0;
            
        }

        /// <summary>
        /// This uses a fixed 1000 ms timeout and throws on failure instead of returning false. The
        /// value comes from a 16-bit field, so the cast to uint cannot go negative.
        /// </summary>
        public UInt32 GetDataMemoryLenght()
        {
            int value = 0;
            if (!TPGetDataLength(ref value, 1000))
                throw new Exception("Erro lendo tamanho do bloco de dados");
            return (uint)value;
        }

        public uint GetDataMemoryAddr()
        {
            return 0;
        }

        public uint GetProgrammingStartAddress()
        {
            return 0;
        }
        #endregion
        #region Construction

        /// <summary>
        /// The link is not checked for null. With a null link, each command's exception is caught
        /// and the command reports false.
        /// </summary>
        public CThePipeProtocol(CBaseCommunication communication)
        {
            m_communication = communication;
        }

        #endregion

        #region CBaseHardwareProtocol members
        protected override void OnStartReceive()
        {
        }
        #endregion

        #region IGxProtocol Members

        public void SetNotify(EventHandler onNotify)
        {
        }

        public bool TPLegacy(byte[] command, int cmdOffset, int commandLen, ref byte[] response, int respOffset, int responseLen, int timeout)
        {
            return false;
        }

        public bool TPQuery(int timeout)
        {
            return false;
        }
        
        public bool TPReset(_GxResetFlags value, int timeout)
        {
            bool ok;
            try
            {
                // Clearing needs the device's serial number first, because TPClear sends it ahead
                // of the clear command.
                if ((value & _GxResetFlags.RCAClear) != 0)
                {
                    Structs._IdentifierCode serialNumber = new Structs._IdentifierCode();

                    if (!TPReadSerialNumber(ref serialNumber, timeout))
                        throw new Exception("Erro lendo número serial");

                    ok = TPClear(serialNumber, timeout);
                }

                // With the Sleep flag set, the reset note sequence plays as beeps, and its result
                // is not checked.
                if ((value & _GxResetFlags.Sleep) != 0)
                    TPSignaling(true, _GxNotes.Reset, _GxNotes.Reset.Length, timeout);

                // The plain reset command runs whatever flags were given, and its result is the
                // value returned.
                ok = TPReset(timeout);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public bool TPWrite(uint address, byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout)
        {
            return false;
        }

        public bool TPWrite(uint address, byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, ref Structs._ProcessCommunicationInfo info)
        {
            return false;
        }

        public bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout)
        {
            return false;
        }

        public bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, ref Structs._ProcessCommunicationInfo info)
        {
            return false;
        }

        public bool TPSignaling(bool ledOn, _GX_2007_NOTES[] notesToPlay, int notesCount, int timeout)
        {
            bool ok = true;
            try
            {
                // The loop stops after the first beep that fails. The non-short-circuit & is
                // harmless here because both operands have no side effects.
                for (int i=0;i<notesCount & ok; i++ )
                {
                    // The note length in milliseconds is divided by 100 using integer division and
                    // clamped to 1 through 7, and anything above 7 becomes 0. For example, 350
                    // gives 3, 50 gives 0 and is raised to 1, and 900 gives 9 and is sent as 0.
                    byte duration = (byte)(notesToPlay[i].Duration / 100 > 7 ? 0 : Math.Max(1,(notesToPlay[i].Duration / 100)));

                    ok = TPBeep(duration, 1, timeout);

                    // The host waits for the full note plus its silence before the next beep, so
                    // the timing is set here rather than by the device.
                    Thread.Sleep(notesToPlay[i].Duration + notesToPlay[i].Silence);
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public bool TPSetClock(DateTime value, Constants._RestDay restDay, int timeout)
        {
            bool ok;
            try
            {
                // The clock command must be preceded by the serial number, so the serial number is
                // read from the device first.
                Structs._IdentifierCode serialNumber = new Structs._IdentifierCode();

                if (!TPReadSerialNumber(ref serialNumber, timeout))
                    throw new Exception("Erro lendo número serial");

                ok = TPSetClock(serialNumber, value, timeout);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public bool TPBattery(ref Structs.CBatteryInfo batteryInfo, int timeout)
        {
            return false;
        }

        public bool TPReadGuardusId(ref Structs._GuardusId guardusId, int timeout)
        {
            bool ok;
            Structs._IdentifierCode serialNumber = new Structs._IdentifierCode();
            Structs._Version firmwareVersion;
            string fwVersion = "";
            string version, revision;
            string marker = "The Pipe Version ";


            try
            {
                // The serial number is read first, then the firmware string. On any failure
                // guardusId is left unchanged, because Empty runs only after parsing succeeds.
                if (!TPReadSerialNumber(ref serialNumber, timeout))
                    throw new Exception("Erro lendo número serial");

                if (!TPGetFwVersion(ref fwVersion, timeout))
                    throw new Exception("Erro lendo versão do firmware");

                // The text between the marker and the first dot becomes the version, and
                // everything after the dot becomes the revision. For example, "The Pipe Version
                // 2.15" has its dot at index 18 and the marker is 17 characters long, so the
                // version is "2" and the revision is Substring(19, 2), which is "15".
                version = fwVersion.Substring(marker.Length, fwVersion.IndexOf('.') - marker.Length);
                revision = fwVersion.Substring(marker.Length + version.Length + 1, fwVersion.Length - (marker.Length + version.Length + 1));
                // byte.Parse throws on non-digits or values above 255, and the catch turns that
                // into false.
                firmwareVersion = new Structs._Version(byte.Parse(version), byte.Parse(revision));
                
                // Other fields are cleared so that only the model, serial number and firmware
                // version carry values.
                guardusId.Empty();
                guardusId.Model = Constants._GuardusType.ThePipe;
                guardusId.SerialNumber = serialNumber;
                guardusId.ApplicationFirmwareVersion = firmwareVersion;
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public bool TPReadImpactCountTotal(ref ushort count, int timeout)
        {
            return false;
        }

        public bool TPReadImpactCountPartial(ref ushort count, int timeout)
        {
            return false;
        }

        public bool TPResetImpactCountPartial(int timeout)
        {
            return false;
        }

        public bool TPRecordDownload(_DownloaderProcess downloaderProcess, UInt32 deviceID, int timeout)
        {
            return false;
        }

        public bool TPSetLearningMode(_DownloaderProcess downloaderProcess, Constants._LearningMode mode, int timeout)
        {
            return false;
        }

        public bool TPGetLearningMode(out bool on, int timeout)
        {
            on = false;
            return false;
        }

        public bool TPSendSequence(ushort address, byte[] dataBuffer, byte dataLen, int repeat, int timeout)
        {
            return false;
        }

        public bool TPCheckSequence(ushort address, byte[] dataBuffer, byte dataLen, int repeat, int timeout)
        {
            return false;
        }

        public bool TPSetPassword(string password, int timeout)
        {
            return false;
        }

        public bool TPCheckPassword(string password, out bool ok, int timeout)
        {
            ok = false;
            return false;
        }

        public bool IsPasswordProtected(out bool passwordProtected, int timeout)
        {
            passwordProtected = false;
            return false;
        }

        public bool TPWriteGuardProg(_GUARDPROG guardProg, int timeout)
        {
            throw new Exception("There is no GuardProg on this device.");
        }

        public bool TPReadGuardProg(ref _GUARDPROG guardProg, int timeout)
        {
            throw new Exception("There is no GuardProg on this device.");
        }

        public bool TPWriteGuardVars(_GUARDVARS guardVars, int timeout)
        {
            throw new Exception("There is no GuardVars on this device.");
        }

        public bool TPReadGuardVars(ref _GUARDVARS guardVars, int timeout)
        {
            throw new Exception("There is no GuardVars on this device.");
        }

        #endregion
        #region The Pipe legacy commands
        //-----------------------
        public bool TPReset(int timeout)
        {
            bool ok;            
            try
            {
                // Reset sends 'X' and a carriage return and succeeds only when both bytes come
                // back unchanged.
                byte[] sendCommand = {(byte)'X', (byte)'\r'};
                byte[] receivedData = new byte[2];

                // Timeout and speed are set before every command because TPGetData leaves the link
                // at 115200.
                m_communication.SetTimeout(timeout);
                Communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de reset");
                
                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de reset");

                ok = (sendCommand[0] == receivedData[0] && sendCommand[1] == receivedData[1]
                    );                   

            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPGetFwVersion(ref string fwVersion, int timeout)
        {
            fwVersion = "";
            bool ok;
            try
            {
                byte[] sendCommand = {(byte)'V', (byte)'\r'};
                // The reply is 23 bytes. The first and last bytes are dropped, which leaves 21
                // characters for the version string.
                byte[] receivedData = new byte[23]; 

                m_communication.SetTimeout(timeout);
                Communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de leitura da versão do firmware");
                
                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de leitura da versão do firmware");               

                for (int i = 1; i < receivedData.Length - 1; i++)
                {
                    // Each byte becomes the character with the same code, one at a time.
                    fwVersion = fwVersion + Convert.ToChar(receivedData[i]).ToString();
                }

                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPReadSerialNumber(ref Structs._IdentifierCode serialNumber, int timeout)
        {
            bool ok;
            try
            {
                byte[] sendCommand = {(byte)'I', (byte)'\r'};
                // The identifier is built from bytes 1 through 8, between the echoed letter and
                // the carriage return.
                byte[] receivedData = new byte[10]; // I SERIAL \r

                m_communication.SetTimeout(timeout);
                Communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de leitura do número serial");

                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de leitura do número serial");

                serialNumber = new Structs._IdentifierCode(receivedData, 1, 8);
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPGetDataLength(ref int value, int timeout)
        {
            bool ok;
            try
            {
                byte[] sendCommand = {(byte)'D', (byte)'\r'};
                byte[] receivedData = new byte[4]; // D SIZE \r 

                m_communication.SetTimeout(timeout);
                Communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de leitura do tamanho do bloco");

                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de leitura do tamanho do bloco");

                // Reversing the 4-byte reply puts the two size bytes at indexes 1 and 2 in swapped
                // order. On a little-endian host they are therefore read big-endian. For example,
                // a reply of 'D', 0x01, 0x20, '\r' yields 0x0120, which is 288.
                Array.Reverse(receivedData);
                value = BitConverter.ToUInt16(receivedData, 1);
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPGetData(ref byte[] data, out int dataLength, int timeout)
        {
            dataLength = 0;
            bool ok;
            try
            {
                // The block request is a single 'A' with no carriage return.
                byte[] sendCommand = {(byte)'A'}; 
                byte confirmation = 0;
                byte[] command2 = { 0xe0, 0x80 }; 

                // The length query also sets the timeout and the 57600 speed, so the 'A' goes out
                // at that speed.
                if (!TPGetDataLength(ref dataLength, timeout))
                    throw new Exception("Erro lendo tamanho do bloco de dados");


                // A length of zero returns true with dataLength 0 and sends nothing more.
                if (dataLength > 0)
                {
                    if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                        throw new Exception("Erro enviando comando de leitura do bloco");

                    // The speed switches to 115200 between the 'A' and the two-byte follow-up, and
                    // the link stays at that speed after this method returns.
                    m_communication.SetSpeed(115200);
                    if (!m_communication.Send(command2, 0, command2.Length))
                        throw new Exception("Erro enviando comando de leitura do bloco");

                    // The device must answer with the same 'A' byte before the data starts.
                    if (!m_communication.ReceiveByte(ref confirmation) || 
                        confirmation != sendCommand[0])
                        throw new Exception("Erro recebendo confirmação do comando de leitura do bloco");

                    // A caller's buffer is reused when it is large enough and grown with
                    // Array.Resize, which keeps its contents. It is never shrunk, so callers must
                    // use dataLength rather than data.Length.
                    if (data == null)
                    {
                        data = new byte[dataLength];
                    }
                    else if (data.Length < dataLength)
                    {
                        Array.Resize(ref data, dataLength);
                    }
     
                    if (m_communication.Receive(data, 0, dataLength) != dataLength)
                        throw new Exception("Erro recebendo bloco de dados");

                    // Two bytes after the data block are read and discarded, and the third must be
                    // a carriage return.
                    if (!m_communication.ReceiveByte(ref confirmation))
                        throw new Exception("Erro recebendo 0x??"); 
                    
                    if (!m_communication.ReceiveByte(ref confirmation))
                        throw new Exception("Erro recebendo 0x??"); 
                    
                    if (!m_communication.ReceiveByte(ref confirmation) || confirmation != (byte)'\r')
                        throw new Exception("Erro recebendo byte de finalização do bloco"); 
                }

                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }      
        //-----------------------
        public bool TPSendSerialNumber(Structs._IdentifierCode serialNumber, int timeout)
        {
            bool ok;
            try
            {
                // The frame is 'Y', the 8 serial bytes and a carriage return, 10 bytes in total.
                byte[] sendCommand = new byte[10]; // Y SERIAL \r 
                byte[] receivedData = new byte[2]; // Y\r 
                
                sendCommand[0] = (byte)'Y';
                Array.Copy(serialNumber,0,sendCommand,1,8);
                sendCommand[9] = (byte)'\r';

                m_communication.SetTimeout(timeout);
                Communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando número serial");

                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de leitura do tamanho do bloco");

                // Success requires the device to echo 'Y' followed by a carriage return.
                ok = receivedData[0] == (byte)'Y' && receivedData[1] == (byte)'\r';                   
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPClear(Structs._IdentifierCode serialNumber, int timeout)
        {
            bool ok;
            try
            {
                byte[] sendCommand = {(byte)'C', (byte)'\r'};
                byte[] receivedData = new byte[2];

                // The serial number goes first. TPSendSerialNumber sets the timeout and speed that
                // the clear command then uses.
                if (!TPSendSerialNumber(serialNumber, timeout))
                    throw new Exception("Erro enviando número serial");

                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de reset");
                
                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de reset");

                // The echo is checked before the one-second wait, and the wait runs whatever the
                // result.
                ok = (receivedData[0] == sendCommand[0] && receivedData[1] == sendCommand[1]
                    );                   
                // responde o comando e o period \r
                // aguarda o reset (o equipamento faz e volta a dar o echo)
                Thread.Sleep(1000);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPSetClock(Structs._IdentifierCode serialNumber, DateTime dateTime, int timeout)
        {
            bool ok;
            try
            {
                // The frame is 'S', 4 bytes of Unix time and a carriage return. BitConverter
                // writes the time in host byte order, which is little-endian on common hosts, and
                // only the first four bytes are copied.
                byte[] sendCommand = new byte[6]; // S 11111111 \r 
                sendCommand[0] = (byte)'S';
                Array.Copy(BitConverter.GetBytes(CDateTime.DateTimeToUnixTime(dateTime)),0,sendCommand,1,4);
                sendCommand[5] = (byte)'\r';

                if (!TPSendSerialNumber(serialNumber, timeout))
                    throw new Exception("Erro enviando número serial");

                // No reply is read, so true means only that the serial number was accepted and the
                // command was sent.
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de ajuste do relógio");
                
                ok = true;
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPGetClock(ref DateTime dateTime, int timeout)
        {
            bool ok;
            try
            {
                byte[] sendCommand = {(byte)'T', (byte)'\r'};
                byte[] receivedData = new byte[6]; // T 11111111 \r 

                m_communication.SetTimeout(timeout);
                m_communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando de leitura do relógio");

                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando de leitura do relógio");
                
                // The reply must start with 'T' and end with a carriage return. Otherwise dateTime
                // is left unchanged and false is returned.
                ok = receivedData[0] == sendCommand[0] && receivedData[5] == sendCommand[1];
                if ( ok )
                {
                    // Bytes 1 through 4 are read as a Unix time in host byte order.
                    uint unixTime = (uint)BitConverter.ToUInt32(receivedData,1);
                    dateTime = CDateTime.UnixTimeToDateTime(unixTime);                   
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public bool TPBeep(byte param1, byte param2, int timeout)
        {
            bool ok = true;
            try
            {
                // The frame is 'N', a fixed byte, the two caller parameters and a carriage return.
                // TPSignaling passes a duration value and 1.
                byte[] sendCommand = {(byte)'N', 0x9a, param1, param2, (byte)'\r'};
                byte[] receivedData = {(byte)'N', (byte)'\r'};

                // The wait allows one second beyond the caller's timeout.
                m_communication.SetTimeout(timeout + 1000);
                m_communication.SetSpeed(57600);
                if (!m_communication.Send(sendCommand, 0, sendCommand.Length))
                    throw new Exception("Erro enviando comando beep");

                if (m_communication.Receive(receivedData, 0, receivedData.Length) != receivedData.Length)
                    throw new Exception("Erro recebendo resposta do comando beep");

                // The device echoes the command letter and carriage return; the beep counts as
                // done only when both match.
                ok = receivedData[0] == sendCommand[0] && receivedData[1] == sendCommand[4];
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
        //-----------------------
        public void ProcessInvalidCommand()
        {
            // Two zero bytes are sent. The Send result is ignored and no reply is read.
            byte[] resetCommand = {0, 0};
            m_communication.Send(resetCommand, 0, resetCommand.Length);
        }
        #endregion
    }
}
