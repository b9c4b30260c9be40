/*
 * Drives a command and response exchange with a Guardus Gx device over an infrared link, in both
 * directions. Host-side TP methods build a frame in the shared InfraredBufferToSend (command byte,
 * Sequence, then payload), close it, and hand it to SendCommand. They then read the reply from
 * InfraredBufferReceived. TPRead and TPWrite split transfers into blocks capped by both a protocol
 * constant and the link's buffer limits, retry failed blocks, and report progress through the
 * handler set with SetNotify. Incoming frames go through ProcessCommand, which routes them to the
 * public delegate fields and answers with a _GxErrorCode through SendResponse. Every send method
 * resets the same send buffer, so only one frame is built at a time.
 */
using System;
using System.ComponentModel;
using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Communication;
using System.Threading;

namespace Priteren.Protocol.Hardware.GuardusGx
{
    public class CGxProtocol : CHardwareProtocol
    {
        /// <summary>
        /// Fixed value returned by GetDataMemoryLenght; it is static and not read-only, so a change
        /// affects every instance.
        /// </summary>
        private static uint _GUARDUS_MEMORY_SIZE = 32760;

        /// <summary>
        /// Progress handler set by SetNotify and raised by Notify with a CNotifyArgs; while it is
        /// null, progress is not reported.
        /// </summary>
        private EventHandler OnNotify;
        /// <summary>
        /// When true, TPNop pauses 5 instead of 1 between bursts, so the burst is sent less often.
        /// </summary>
        private bool m_sleepOnNop;

        /// <summary>
        /// Protocol caps per block; MaxDataLenToSend and MaxDataLenToReceive limit these further by
        /// what the link allows.
        /// </summary>
        private const ushort _DATA_BLOCK_MAX_SIZE_TO_SEND = 32;
        private const ushort _DATA_BLOCK_MAX_SIZE_TO_RECEIVE = 128;

        /// <summary>
        /// Handlers for requests arriving from the other side; each Process method answers Failed
        /// when its handler is null.
        /// </summary>
        public OnTPNopDelegate OnTPNop;
        public OnTPEngageDelegate OnTPEngage;
        public OnTPQueryDelegate OnTPQuery;
        public OnTPWriteDelegate OnTPWrite;
        public OnTPReadDelegate OnTPRead;
        public OnTPSignalingDelegate OnTPSignaling;

        #region COMMANDS CONSTANTS & TYPES

        public delegate _GxErrorCode OnTPNopDelegate();
        public delegate _GxErrorCode OnTPEngageDelegate( _GxEngageMode mode );
        public delegate _GxErrorCode OnTPQueryDelegate();
        public delegate _GxErrorCode OnTPWriteDelegate( uint address, byte[] dataBuffer, ushort dataLen, ref ushort dataWrittenLen );
        public delegate _GxErrorCode OnTPReadDelegate( uint address, ref byte[] dataBuffer, ushort dataLen, ref ushort bytesRead );
        public delegate _GxErrorCode OnTPSignalingDelegate(bool ledOn, _GX_2007_NOTES[] notesToPlay);

        /// <summary>
        /// Codes travel as one byte in responses and are kept in the base class as a byte through
        /// LastError. TPRead treats ResponseLength as an accepted reply that ends the read after
        /// the block it carries.
        /// </summary>
        public enum _GxErrorCode : byte
        {
            Ok,
            BadSize,
            BadParmeter,
            UnknownCommand,
            Failed,
            InternalError,
            GuardusTimeout,

            ResponseLength = 0xF9,
        }
        /// <summary>
        /// ProcessCommand routes only these two command bytes; the query, read, write and signaling
        /// command bytes are supplied by the callers of the TP methods.
        /// </summary>
        public enum _GxCommands : byte
        {
            [Description( "Comando NOP." )]
            Nop = 0x60,
            [Description( "Comando Engage." )]
            Engage = 0x61,
        }
        /// <summary>
        /// Sent as one byte by TPEngage: Monitor is 0, and Application and its alias DataTransfer
        /// are both 1.
        /// </summary>
        public enum _GxEngageMode : byte
        {
            Monitor,
            Application,
            // Modo aplicativo, usado para a transferência de dados
            DataTransfer = Application,
        }
        public enum _GxMemoryMap : uint
        {
            FlashMemory = 0x00001000,
            EEPROMemoryData = 0x01000000,
            EEPROMemoryRawData = 0x02000000,
            EEPROMemoryParam = 0x03000000
        }
        /// <summary>
        /// Every entry lies in the region whose high byte 0x03 matches EEPROMemoryParam.
        /// </summary>
        public enum _GxEEPROMMap : uint
        {
            MonitorVersion = 0x0300000A,
            ApplicationVersion = 0x0300000C,
            DeviceType = 0x03000002,
            SerialNumber = 0x03000003,
            GuardusId = 0x03000028,
            ImpactCountPartial = 0x030000FE,
            ImpactCountTotal = 0x03000100
        }
        #endregion


        #region PROPERTIES
        /// <summary>
        /// Typed view of the base byte m_lastError; TPRead checks it after SendCommand to detect
        /// ResponseLength.
        /// </summary>
        protected _GxErrorCode LastError
        {
            set { m_lastError = (byte)value; }
            get { return (_GxErrorCode)m_lastError; }
        }
        /// <summary>
        /// Typed view of the base command byte that ProcessCommand switches on; it hides
        /// base.Command.
        /// </summary>
        protected _GxCommands Command
        {
            set { base.Command = (byte)value; }
            get { return (_GxCommands)base.Command; }
        }

        /// <summary>
        /// The smaller of 32 and the link's send limit: a link limit of 20 gives 20, and one of 64
        /// gives 32. TPWrite uses it as its block size.
        /// </summary>
        public int MaxDataLenToSend
        {
            get { return Math.Min( _DATA_BLOCK_MAX_SIZE_TO_SEND, Communication.GetMaxBufferSizeToSend() ); }
        }
        /// <summary>
        /// The smaller of 128 and the link's receive limit; TPRead uses it as its block size.
        /// </summary>
        public int MaxDataLenToReceive
        {
            get { return Math.Min( _DATA_BLOCK_MAX_SIZE_TO_RECEIVE, Communication.GetMaxBufferSizeToReceive() ); }
        }
        public bool SleepONop
        {
            set { m_sleepOnNop = value; }
            get { return m_sleepOnNop; }
        }

        #endregion

        public CGxProtocol( IDownloadiCommunication communication )
            : base( communication )
        {
            LastError = _GxErrorCode.Ok;
        }

        /// <summary>
        /// Raises the handler only when one is set, so progress reporting in TPRead and TPWrite
        /// does nothing without SetNotify.
        /// </summary>
        protected void Notify( object info, ushort transactionCode )
        {
            if (OnNotify != null)
            {
                OnNotify(this,new CNotifyArgs( info, transactionCode ));
            }
        }
        public void SetNotify(EventHandler onNotify)
        {
            OnNotify = onNotify;
        }

        /// <summary>
        /// Returns 100 plus the Duration and Silence of each of the first notesCount notes. For two
        /// notes with 40/0 and 60/20 that is 100+40+0+60+20 = 220. If notesCount exceeds the array,
        /// the exception is caught and 40 is added to the partial sum.
        /// </summary>
        protected int CalcSignalingTimeOut(_GX_2007_NOTES[] notesToPlay, int notesCount)
        {
            int toData = 100;

            try
            {
                for (int i = 0; i < notesCount; i++)
                {
                    toData += notesToPlay[i].Duration + notesToPlay[i].Silence;
                }
            }
            catch (Exception)
            {
                toData += 40;
            }
            return toData;
        }

        #region PROTOCOL COMMUNICATION METHODS

        /// <summary>
        /// Sends a wake-up burst without waiting for any reply. The closed Nop frame is copied back
        /// to back into the send buffer, and the whole buffer is sent repeatedly until timeToWakeUp
        /// milliseconds have elapsed. Returns false only if an exception is thrown.
        /// </summary>
        public bool TPNop(int timeToWakeUp, int maxDataLen )
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData( (byte)CGxProtocol._GxCommands.Nop );
                InfraredBufferToSend.AddData( this.Sequence );
                InfraredBufferToSend.Close();

                // Snapshot of the single closed frame, used as the unit for the copies below.
                byte[] buffData = InfraredBufferToSend.DataBuffer;
                int i;

                // The loop starts at 1 because one frame is already in the buffer. With a 4-byte
                // frame and maxDataLen 32, i ends at 8 and DataLen is 32, which is eight frames.
                // If maxDataLen is smaller than one frame, the loop is skipped and one frame is
                // sent.
                for (i = 1; i < maxDataLen / buffData.Length; i++)
                {
                    InfraredBufferToSend.Stream.Write( buffData, 0, buffData.Length );
                }
                InfraredBufferToSend.DataLen = i * buffData.Length;

                // The link timeout is set to 1 for the burst and is not restored before returning.
                Communication.SetTimeout( 1 );
                DateTime timeOut = DateTime.Now.AddMilliseconds( timeToWakeUp );
                while (DateTime.Now < timeOut)
                {
                    Communication.Send( InfraredBufferToSend.DataBuffer, 0, InfraredBufferToSend.DataLen );
                    Thread.Sleep( 1 );
                    if (m_sleepOnNop)
                    {
                        Thread.Sleep( 4 );
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// The frame is Engage, Sequence and the mode byte; the result is SendCommand's, and any
        /// exception gives false.
        /// </summary>
        public bool TPEngage( _GxEngageMode mode, int timeout )
        {
            try
            {
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData( (byte)CGxProtocol._GxCommands.Engage );
                InfraredBufferToSend.AddData( this.Sequence );
                InfraredBufferToSend.AddData( (byte)mode );
                InfraredBufferToSend.Close();

                return SendCommand( timeout );
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Same frame shape as Engage without the mode byte, but the command byte comes from the
        /// caller.
        /// </summary>
        protected bool TPQuery(byte cmdQuery,int timeout)
        {
            try
            {
                this.InfraredBufferToSend.Reset();
                this.InfraredBufferToSend.AddData( cmdQuery );
                this.InfraredBufferToSend.AddData( this.Sequence );
                this.InfraredBufferToSend.Close();

                return SendCommand( timeout);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Plays the one-note Beep sequence; the note time is added to the caller's timeout.
        /// </summary>
        protected bool TPBeep( byte code, bool ledOn, int timeout )
        {
            return TPSignaling(code, ledOn, _GxNotes.Beep, _GxNotes.Beep.Length, timeout);
        }
        /// <summary>
        /// Uses a base timeout of 250, to which the note time from CalcSignalingTimeOut is added.
        /// </summary>
        protected bool TPSignaling(byte code, bool ledOn, _GX_2007_NOTES[] notesToPlay)
        {
            return TPSignaling(code, ledOn, notesToPlay, notesToPlay.Length, 250);
        }
        /// <summary>
        /// The frame is code, Sequence, a 0 or 1 LED byte, then Frequency, Duration and Silence for
        /// each of the first notesCount notes. The timeout grows with the notes' play time, so
        /// SendCommand waits longer for longer sequences.
        /// </summary>
        protected bool TPSignaling(byte code, bool ledOn, _GX_2007_NOTES[] notesToPlay,int notesCount, int timeout)
        {
            bool bRes = false;
            try
            {
                timeout += CalcSignalingTimeOut(notesToPlay, notesCount);


                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData(code);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData((byte)(ledOn  ? 1 : 0));

                for (int i = 0; i < notesCount; i++)
                {
                    InfraredBufferToSend.AddData(notesToPlay[i].Frequency);
                    InfraredBufferToSend.AddData(notesToPlay[i].Duration);
                    InfraredBufferToSend.AddData(notesToPlay[i].Silence);
                }
                this.InfraredBufferToSend.Close();

                bRes = SendCommand( timeout);
            }
            catch (Exception)
            {
                bRes = false;
            }

            return bRes;
        }


        /// <summary>
        /// Reads dataLen bytes from address into dataBuffer at dataOffset, one request per block of
        /// at most MaxDataLenToReceive bytes. With a 128 limit, 300 bytes are requested as 128, 128
        /// and 44 at address, address+128 and address+256. A failed block is requested again, and 5
        /// consecutive failures stop the loop. Returns true only when every byte arrived;
        /// bytesReceived holds the count even on failure, except after an exception, which resets
        /// it to 0.
        /// </summary>
        protected virtual bool TPRead( byte cmdRead, uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, out int bytesReceived, ref _ProcessCommunicationInfo info )
        {
            bytesReceived = 0;
            int errors = 0;
            int maxErrors = 5;

            ushort readLen = dataLen;
            ushort datablockSize = 0;
            int lastPercentage = -5;

            try
            {
                while( readLen > 0 && errors < maxErrors )
                {

                    datablockSize = (ushort)Math.Min( readLen, MaxDataLenToReceive );

                    InfraredBufferToSend.Reset();
                    InfraredBufferToSend.AddData( cmdRead );
                    InfraredBufferToSend.AddData( this.Sequence );
                    // The block address is summed in 64 bits and truncated to uint, so it wraps
                    // past 0xFFFFFFFF instead of throwing.
                    InfraredBufferToSend.AddData( (uint)((ulong)address + (ulong)bytesReceived) );
                    InfraredBufferToSend.AddData( datablockSize );
                    InfraredBufferToSend.Close();

                    // The expected reply length is the block size; a ResponseLength error is still
                    // accepted so that a shorter reply can be used.
                    if (SendCommand( datablockSize, timeout ) || LastError == _GxErrorCode.ResponseLength)
                    {
                        // Three bytes of the received length are not payload. A reply shorter than
                        // that, or longer than requested, counts as an error, and continue
                        // requests the same block again.
                        int receivedLen = (int)InfraredBufferReceived.DataLen - 3;
                        if (receivedLen < 0 || receivedLen > datablockSize)
                        {
                            errors++;
                            continue;
                        }
                        // A short but valid reply consumes only what arrived, so the next request
                        // starts at the first missing byte.
                        datablockSize = (ushort)receivedLen;
                        Array.Copy( InfraredBufferReceived.GetNextBlock( datablockSize ), 0, dataBuffer, dataOffset + bytesReceived, datablockSize );
                        readLen -= datablockSize;
                        errors = 0;
                        bytesReceived += datablockSize;

                        //Reportar
                        if (!info.IsEmpty())
                        {
                            // StepIt advances once per block. A notification is raised on the
                            // first step, since lastPercentage starts at -5, then each time the
                            // percentage has gained 5 points, and at 100.
                            info.StepIt();
                            if (info.Percentage >= lastPercentage + 5 || info.Percentage == 100)
                            {
                                Notify( info, info.TransactionCode );
                                lastPercentage = info.Percentage;
                            }
                        }


                        // A ResponseLength reply ends the read after its data, so the method
                        // returns true only if that block completed dataLen.
                        if (LastError == _GxErrorCode.ResponseLength)
                        {
                            break;
                        }
                    }
                    else errors++;
                }
            }
            catch (Exception)
            {
                bytesReceived = 0;
            }
            return bytesReceived == dataLen;
        }
        /// <summary>
        /// Same as the overload above, with the received count discarded.
        /// </summary>
        protected bool TPRead( byte cmdRead, uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, ref _ProcessCommunicationInfo info )
        {
            int bytesReceived;
            return TPRead( cmdRead, address, ref dataBuffer, dataOffset, dataLen, timeout, out bytesReceived, ref info ) && bytesReceived == dataLen;
        }

        /// <summary>
        /// Writes dataLen bytes from dataBuffer at dataOffset to address, in blocks of at most
        /// MaxDataLenToSend; with a 32 limit, 100 bytes go as 32, 32, 32 and 4. A block counts only
        /// if the 2-byte reply word equals the block size; otherwise it is resent, and 3
        /// consecutive failures end the loop. Returns true only when all bytes were confirmed; an
        /// exception gives false.
        /// </summary>
        protected bool TPWrite( byte cmdWrite, uint address, byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout, ref _ProcessCommunicationInfo info )
        {
            ushort datablockSize;

            ushort writeLen = dataLen;
            ushort bytesWritten = 0;
            int errors = 0;
            int maxErrors = 3;
            int lastPercentage = -5;
            DateTime lastNotify = DateTime.Now;
            try
            {
                while( writeLen > 0 && errors < maxErrors )
                {

                    datablockSize = (ushort)Math.Min( writeLen, MaxDataLenToSend );

                    InfraredBufferToSend.Reset();
                    InfraredBufferToSend.AddData( cmdWrite );
                    InfraredBufferToSend.AddData( this.Sequence );
                    // Unlike TPRead, this advances the address variable itself after each
                    // confirmed block.
                    InfraredBufferToSend.AddData( address );
                    InfraredBufferToSend.AddData( dataBuffer, dataOffset + bytesWritten, datablockSize );
                    InfraredBufferToSend.Close();

                    if (SendCommand( 2, timeout ) && InfraredBufferReceived.GetNextWord() == datablockSize)
                    {
                        bytesWritten += datablockSize;
                        address += datablockSize;
                        writeLen -= datablockSize;
                        errors = 0;

                        //Reportar
                        if (!info.IsEmpty())
                        {
                            info.StepIt();
                            // Besides each 5-point gain and 100, a notification is forced once
                            // lastNotify has passed. It starts at the call time, so the first
                            // confirmed block always notifies, and afterwards it is set one second
                            // past each notification.
                            if (info.Percentage >= lastPercentage + 5 || DateTime.Now >= lastNotify  || info.Percentage == 100)
                            {
                                Notify( info, info.TransactionCode );
                                lastPercentage = info.Percentage;

                                lastNotify = DateTime.Now.AddSeconds( 1 );
                            }
                        }
                    }
                    else errors++;
                }
            }
            catch (Exception)
            {
                bytesWritten = 0;
            }
            return bytesWritten == dataLen;
        }
        #region Callbacks para respuestas de guardus

        /// <summary>
        /// Any command byte other than Nop or Engage is answered UnknownCommand, and an exception
        /// inside a handler is answered Failed.
        /// </summary>
        protected override void ProcessCommand()
        {
            try
            {
                switch (Command)
                {
                    case _GxCommands.Nop:
                        ProcessTPNop();
                        break;
                    case _GxCommands.Engage:
                        ProcessTPEngage();
                        break;
                    default:
                        ProcessInvalidCommand();
                        break;
                }
            }
            catch (Exception)
            {
                SendResponse( _GxErrorCode.Failed );
            }

        }

        public void ProcessInvalidCommand()
        {
            SendResponse( _GxErrorCode.UnknownCommand );
        }

        /// <summary>
        /// When a handler is set it is called, but no response is sent and its return code is
        /// discarded; only a missing handler is answered with Failed.
        /// </summary>
        protected void ProcessTPNop()
        {
            if (OnTPNop != null)
            {
                OnTPNop();
            }
            else SendResponse( _GxErrorCode.Failed );
        }
        protected void ProcessTPEngage()
        {
            // The mode is the first payload byte, cast to the enum as received.
            _GxEngageMode mode = (_GxEngageMode)this.InfraredBufferReceived.GetNextByte();

            if (OnTPEngage != null)
            {
                SendResponse( OnTPEngage( mode ) );
            }
            else SendResponse( _GxErrorCode.Failed );
        }
        protected void ProcessTPQuery()
        {
            if (OnTPQuery != null)
            {
                SendResponse( OnTPQuery() );
            }
            else SendResponse( _GxErrorCode.Failed );
        }

        protected void ProcessTPSignaling()
        {
            if (OnTPSignaling != null)
            {
                bool ledOn = this.InfraredBufferReceived.GetNextByte() == 1;
                // After the LED byte, each note takes three words, six bytes. A DataLen of 19
                // gives (19-1)/6 = 3 notes, and leftover bytes are ignored.
                int notesCount = (InfraredBufferReceived.DataLen - 1) / 6;
                _GX_2007_NOTES[] notesToPlay = new _GX_2007_NOTES[notesCount];

                for (int i = 0; i < notesCount; i++)
                {
                    notesToPlay[i].Frequency = this.InfraredBufferReceived.GetNextWord();
                    notesToPlay[i].Duration = this.InfraredBufferReceived.GetNextWord();
                    notesToPlay[i].Silence = this.InfraredBufferReceived.GetNextWord();
                }

                SendResponse(OnTPSignaling(ledOn, notesToPlay));
            }
            else SendResponse(_GxErrorCode.Failed);
        }

        protected void ProcessTPWrite()
        {
            if (OnTPWrite != null)
            {
                uint address = this.InfraredBufferReceived.GetNextDWord();
                // The payload length is DataLen minus six, so 38 gives 32; the written count goes
                // back in the response as an extra argument.
                ushort dataLen = (ushort)(this.InfraredBufferReceived.DataLen - 6);
                ushort dataWrittenLen = 0;

                SendResponse( OnTPWrite( address, this.InfraredBufferReceived.GetNextBlock( dataLen ), dataLen, ref dataWrittenLen ), new object[] { dataWrittenLen } );
            }
            else SendResponse( _GxErrorCode.Failed );
        }

        protected void ProcessTPRead()
        {
            if (OnTPRead != null)
            {
                uint address = this.InfraredBufferReceived.GetNextDWord();
                ushort dataLen = this.InfraredBufferReceived.GetNextWord();
                ushort bytesRead = 0;
                // m_auxBuffer only grows and is reused by later reads; it is passed by ref, so the
                // handler may replace it.
                if (m_auxBuffer.Length < dataLen)
                {
                    Array.Resize( ref m_auxBuffer, dataLen );
                }

                // bytesRead converts to int, so this call picks the SendResponse overload that
                // takes a data length.
                SendResponse( OnTPRead( address, ref m_auxBuffer, dataLen, ref bytesRead ), bytesRead );
            }
            else SendResponse( _GxErrorCode.Failed );
        }
        #endregion

        #endregion PROTOCOL COMMUNICATION METHODS

        #region OTHERS


        /// <summary>
        /// Returns the static _GUARDUS_MEMORY_SIZE, which is 32760 unless it has been reassigned.
        /// </summary>
        public uint GetDataMemoryLenght()
        {
            return _GUARDUS_MEMORY_SIZE;
        }
        #endregion

        #region SEND RESPONSE METHODS
        //Enviar respuesta solo con retcode (2)
        protected void SendResponse( _GxErrorCode retCode )
        {
            // The null cast picks the base overload that takes an object array, so only the code
            // is sent.
            base.SendResponse( (byte)retCode, (object[])null );
        }
        //Enviar respuesta solo con retcode y dataLen (5)
        protected void SendResponse( _GxErrorCode retCode, int dataLen )
        {
            base.SendResponse( (byte)retCode, dataLen );
        }
        //Enviar respuesta con retcode y extra args segun cauntos bytes se manden
        protected void SendResponse( _GxErrorCode retCode, params object[] args )
        {
            // An explicit object array, as in ProcessTPWrite, reaches this overload rather than
            // the int one.
            base.SendResponse( (byte)retCode, args );
        }
        #endregion
    }
}
