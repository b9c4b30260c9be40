/*
 * Runs a device session over one shared stream. A background thread loops in Run, reading
 * datagrams and dispatching them by function group and then by function to handlers. Each handler
 * decodes the payload, reports it to the IListener, and normally answers by sending the same
 * datagram back with the control high bit set and an ACK/NACK code. Event and data handlers then
 * pull follow-up datagrams through ProcessRawData until an empty one arrives. Outgoing commands go
 * through SendCommand, which holds the stream lock across send and receive. Stopping works through
 * the shared m_exit flag, which Run checks between datagrams.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;


namespace Priteren.Protocol.Hardware.GuardusGsm
{
    public class GuardusGsmProtocol
    {
        /// <summary>
        /// Reply codes travel in the ReplyCode (function version) byte. SendCommand counts only ACK
        /// (0) as success.
        /// </summary>
        public enum REPLY : int
        {
            ACK = 0,
            NACK = 1
        }

        /// <summary>
        /// Function codes for function group 0. Values outside this list are handled by
        /// ProcessUnknown.
        /// </summary>
        public enum _GUARDUS_GPRS_CMD_GROUP0 : int
        {
            IDENTIFIER_READ = 0,
            GUARDUS_ID = 1,
            RCA_EVENT = 2,
            BATTERY_CHARGE = 3,
            EVENT = 4,
            RawData = 5,
            GuardusData = 6,
            AppVersion = 7
        }

        /// <summary>
        /// Function codes for function group 1. ProcessGroup1 does not switch on them and sends
        /// every group-1 datagram to ProcessUnknown.
        /// </summary>
        public enum _GUARDUS_GPRS_CMD_GROUP1 : int
        {
            Checkpoint = 0,
            Event = 1,
            SettingsGeneral = 2,
            SettingsNtp = 3,
            SettingsServer = 4,
            FloorPlant = 5,
            UserPassword = 6,
            PatrolCircuit = 7

        }

        /// <summary>
        /// Function codes for function group 2. Only Invert and Disconnect are handled on receipt.
        /// An incoming Finnished falls to the default branch and gets a NACK.
        /// </summary>
        public enum _GUARDUS_GPRS_CMD_GROUP2 : int
        {
            Invert = 0,
            Disconnect = 1,
            Finnished = 2


        }

        /// <summary>
        /// Used both for I/O and as the lock object that serializes Send, Receive and SendCommand.
        /// </summary>
        System.IO.Stream m_dataStream;
        Thread m_mainThread;
        /// <summary>
        /// Checked by Run only at the top of each loop pass, so a stop request takes effect after
        /// the current Receive and handler return.
        /// </summary>
        bool m_exit;
        IListener m_listener;
        /// <summary>
        /// Per-byte read budget in milliseconds passed to ReadFrom. ProcessGuardusData raises it to
        /// 10000, and it stays there for this instance.
        /// </summary>
        int m_timeout = 1000;
        bool m_autoReply = true;
        /// <summary>
        /// Set by Run while its loop executes. Join polls it to learn when the loop has ended.
        /// </summary>
        bool m_running;

        /// <summary>
        /// When false, Reply sends nothing, but the handlers still decode the payload and notify
        /// the listener.
        /// </summary>
        public bool AutoReply
        {
            get
            {
                return m_autoReply;
            }
            set
            {
                m_autoReply = value;
            }
        }

        public GuardusGsmProtocol(Stream dataStream, int timeout, IListener listener)
        {
            this.m_dataStream = dataStream;
            this.m_timeout = timeout;
            this.m_listener = listener;
        }

        /// <summary>
        /// Returns false if a thread reference is already held. The disconnect paths clear that
        /// reference from inside Run, so Start can be called again after a disconnect.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (m_mainThread != null)
                {
                    throw new Exception("This already is running.");
                }

                this.m_exit = false;
                this.m_mainThread = new Thread(new ThreadStart(this.Run));
                this.m_mainThread.Start();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
       
        /// <summary>
        /// Waits up to 2000 ms for Run to exit, then calls Interrupt. Interrupt only affects a
        /// thread that is waiting, sleeping or joining.
        /// </summary>
        public bool Stop()
        {
            try
            {
                if (m_mainThread == null)
                {
                    throw new Exception("This is not running.");
                }

                m_exit = true;
                if (!m_mainThread.Join(2000))
                {
                    m_mainThread.Interrupt();
                }
                m_mainThread = null;
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Requests exit and polls m_running every 10 ms. A timeout of 100 gives ten checks. With a
        /// timeout of 0 or less it only reports the current state.
        /// </summary>
        public bool Join(int timeout)
        {   
            m_exit = true;
            while (timeout > 0)
            {
                Thread.Sleep(10);
                timeout -= 10;
                if (!m_running)
                {                    
                    m_mainThread = null;
                    break;                    
                }
            }
            return !m_running;
        }

        public bool IsRunning()
        {
            if (m_mainThread == null)
            {
                return false;
            }
            
            return m_mainThread.IsAlive;
        }
        
        /// <summary>
        /// Monitor locks are reentrant, so this works inside SendCommand's outer lock on the same
        /// stream.
        /// </summary>
        protected bool Send(GuardusGsmDatagram datagram)
        {
            lock (m_dataStream)
            {
                return datagram.WriteTo(m_dataStream);
            }
        }

        /// <summary>
        /// The listener's OnReceived fires outside the lock for every valid datagram, including
        /// raw-data chunks and command replies.
        /// </summary>
        protected GuardusGsmDatagram Receive()
        {
            GuardusGsmDatagram datagram = new GuardusGsmDatagram();
            lock (m_dataStream)
            {                
                if (!datagram.ReadFrom(m_dataStream, m_timeout))
                {                    
                    datagram = null;
                }
            }
            if ((datagram != null) && (m_listener != null))
            {
                m_listener.OnReceived(this, datagram);
            }
            return datagram;
        }

        /// <summary>
        /// Holding the lock across send and receive keeps the Run thread from reading the reply.
        /// The call first waits for any read already in progress there. A failed receive leaves
        /// reply null, and the resulting exception is caught and turned into false.
        /// </summary>
        public bool SendCommand(GuardusGsmDatagram command, out GuardusGsmDatagram reply)
        {            
            try
            {
                lock (m_dataStream)
                {
                    if (!Send(command))
                    {
                        throw new Exception("");
                    }
                    reply = Receive();                                       
                }

                return (reply.ReplyCode == (byte)REPLY.ACK);
            }
            catch (Exception)
            {
                reply = null;
                return false;
            }
        }

        /// <summary>
        /// Reuses the received datagram in place: control 0x01 becomes 0x81, the reply code
        /// replaces the function version, the data is replaced, and the CRC is recomputed after all
        /// of these so it matches what is sent.
        /// </summary>
        protected void Reply(GuardusGsmDatagram datagram, REPLY reply, byte[] data)
        {
            if (m_autoReply)
            {
                datagram.Control |= 0x80;
                datagram.ReplyCode = (byte)reply;
                datagram.Data = data;
                datagram.CRC = datagram.CRCCalc();
                Send(datagram);
            }
        }
        
        /// <summary>
        /// Payload is a 4-byte little-endian time followed by the identifier bytes. For 01 02 03 04
        /// the time is 0x04030201. With fewer than four bytes an exception reaches Run's catch and
        /// no reply is sent.
        /// </summary>
        protected void ProcessIdentifierRead(GuardusGsmDatagram datagram)
        {
            UInt32 unixTime = 0;
            unixTime = ((UInt32)(datagram.Data[3]) << 24);
            unixTime += ((UInt32)(datagram.Data[2]) << 16);
            unixTime += ((UInt32)(datagram.Data[1]) << 8);
            unixTime += ((UInt32)(datagram.Data[0]));
            byte[] id = new byte[datagram.DataLength - 4];
            Array.Copy(datagram.Data, 4, id, 0, id.Length);
            if (m_listener != null)
            {
                m_listener.OnReceivedIdentifier(this, unixTime, id);
            }
            Reply(datagram, REPLY.ACK, null);            
        }
        
        /// <summary>
        /// Byte 0 is the model, byte 1 the hardware, and the remaining bytes the identifier.
        /// </summary>
        protected void ProcessGuardusId(GuardusGsmDatagram datagram)
        {            
            byte model = datagram.Data[0];
            byte hardware = datagram.Data[1];
            byte[] id = new byte[datagram.DataLength-2];
            Array.Copy(datagram.Data, 2, id, 0, id.Length);
            if (m_listener != null)
            {
                m_listener.OnReceivedGuardusId(this, model, hardware, id);
            }
            Reply(datagram, REPLY.ACK, null);                        
        }

        /// <summary>
        /// Expects at least 7 bytes: type, subtype, a little-endian time in bytes 2–5, and a check
        /// byte at 6. Any further bytes are ignored.
        /// </summary>
        protected void ProcessRcaEvent(GuardusGsmDatagram datagram)
        {
            byte type;
            byte subtype;
            UInt32 unixTime = 0;
            type = datagram.Data[0];
            subtype = datagram.Data[1];
            unixTime = ((UInt32)(datagram.Data[5]) << 24);
            unixTime += ((UInt32)(datagram.Data[4]) << 16);
            unixTime += ((UInt32)(datagram.Data[3]) << 8);
            unixTime += ((UInt32)(datagram.Data[2]));
            byte crc = datagram.Data[6];
            if (m_listener != null)
            {                
                m_listener.OnReceivedRcaEvent(this, type, subtype, unixTime, crc);
            }
            Reply(datagram, REPLY.ACK, null);
            
        }

        protected void ProcessBatteryCharge(GuardusGsmDatagram datagram)
        {
            byte charge = datagram.Data[0];
            if (m_listener != null)
            {
                m_listener.OnReceivedBatteryCharge(this, charge);
            }
            Reply(datagram, REPLY.ACK, null);
    
        }

        /// <summary>
        /// Collects chunk data until a datagram with no data arrives, acknowledging each chunk, or
        /// until five receives have failed. Failures are not reset by successes. The function group
        /// is not checked, so any datagram's data is appended. Chunks of 100, 100 and 0 bytes
        /// return 200 bytes. Running out of tries returns whatever was gathered.
        /// </summary>
        protected byte[] ProcessRawData()
        {
            MemoryStream stream = new MemoryStream();
            GuardusGsmDatagram datagram = null;
            int length;
            int tries = 5;
            datagram = Receive();
            while (tries > 0)
            {
                if (datagram == null)
                {
                    tries--;
                }
                else
                {
                    length = datagram.DataLength;
                    stream.Write(datagram.Data, 0, length);
                    Reply(datagram, REPLY.ACK, null);
                    if (length == 0)
                    {
                        break;
                    }
                }
                datagram = Receive();
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Layout: 4-byte little-endian code, 4-byte little-endian time, a length byte, that many
        /// one-byte characters, then a flag byte. The ACK goes out before any picture chunks are
        /// read, and the listener is notified only after the picture transfer ends.
        /// </summary>
        protected void ProcessEvent(GuardusGsmDatagram datagram)
        {
            int index = 0;
            int code = 0;
            UInt32 unixTime = 0;
            byte[] picture = null;
            code += datagram.Data[index++];
            code += datagram.Data[index++] << 8;
            code += datagram.Data[index++] << 16;
            code += datagram.Data[index++] << 24;
            unixTime += datagram.Data[index++];
            unixTime += ((UInt32)(datagram.Data[index++]) << 8);
            unixTime += ((UInt32)(datagram.Data[index++]) << 16);
            unixTime += ((UInt32)(datagram.Data[index++]) << 24);
            int length = datagram.Data[index++];
            StringBuilder reference = new StringBuilder();
            while (length-- > 0)
            {
                reference.Append((char)datagram.Data[index++]);
            }            
            bool picture_follows = (datagram.Data[index++] != 0);
            Reply(datagram, REPLY.ACK, null);
            if (picture_follows)
            {
                picture = ProcessRawData();
            }
            string r = reference.ToString();
            // An empty reference is reported as null.
            if ((r != null) && (r.Length == 0))
            {
                r = null;
            }
            if (m_listener != null)
            {
                m_listener.OnReceiveEvent(this, code, unixTime, r, picture);
            }
        }

        /// <summary>
        /// The whole payload is treated as the serial. After the ACK, the per-byte timeout rises to
        /// 10000 ms for the raw transfer and is not restored afterwards.
        /// </summary>
        protected void ProcessGuardusData(GuardusGsmDatagram datagram)
        {
            byte[] serial = new byte[datagram.DataLength];
            for (int n = 0; n < serial.Length; n++)
            {
                serial[n] = datagram.Data[n];
            }

            Reply(datagram, REPLY.ACK, null);
            m_timeout = 10000;
            byte[] data = ProcessRawData();
            if (m_listener != null)
            {
                m_listener.OnReceiveGuardusData(this, serial, data);
            }

        }
        
        protected void ProcessUnknown(GuardusGsmDatagram datagram)
        {
            if (m_listener != null)
            {
                m_listener.OnUnknownCommand(this, datagram);
            }
            Reply(datagram, REPLY.NACK, null);

        }

        /// <summary>
        /// Clearing the exit flag and thread reference ends Run after this pass and allows a later
        /// Start. The reply carries NACK (1).
        /// </summary>
        protected void ProcessOnDisconnect(GuardusGsmDatagram datagram)
        {
            this.m_exit = true;
            this.m_mainThread = null;            
            Reply(datagram, REPLY.NACK, null);

            if (m_listener != null)
            {
                m_listener.OnDisconnect(this);
            }
        }

        protected void ProcessOnInvert(GuardusGsmDatagram datagram)        
        {                                    
            Reply(datagram, REPLY.ACK, null);
            
            if (m_listener != null)
            {
                m_listener.OnInvert(this);
            }
        }

        /// <summary>
        /// Layout: 4-byte little-endian code, a length byte, then that many one-byte characters.
        /// For 07 00 00 00 03 'a' 'b' 'c' the code is 7 and the name is "abc".
        /// </summary>
        protected void ProcessAppVersion(GuardusGsmDatagram datagram)
        {
            int index = 0;
            int code = 0;
            string name = "";
            int length;
            code += datagram.Data[index++];
            code += datagram.Data[index++] << 8;
            code += datagram.Data[index++] << 16;
            code += datagram.Data[index++] << 24;
            length = datagram.Data[index++];
            for (int n = 0; n < length; n++)
            {
                name += ((char)datagram.Data[index++]).ToString();
            }
            if (m_listener != null)
            {
                m_listener.OnAppVersion(this, code, name);
            }
            Reply(datagram, REPLY.ACK, null);
        }

        protected void ProcessGroup0(GuardusGsmDatagram datagram)
        {
            _GUARDUS_GPRS_CMD_GROUP0 functionCode = (_GUARDUS_GPRS_CMD_GROUP0)datagram.Function;
            switch (functionCode)
            {
                case _GUARDUS_GPRS_CMD_GROUP0.IDENTIFIER_READ:
                    {
                        ProcessIdentifierRead(datagram);
                    };
                    break;
                case _GUARDUS_GPRS_CMD_GROUP0.GUARDUS_ID:
                    {
                        ProcessGuardusId(datagram);
                    };
                    break;
                case _GUARDUS_GPRS_CMD_GROUP0.RCA_EVENT:
                    {
                        ProcessRcaEvent(datagram);
                    };
                    break;
                case _GUARDUS_GPRS_CMD_GROUP0.BATTERY_CHARGE:
                    {
                        ProcessBatteryCharge(datagram);
                    };
                    break;
                case _GUARDUS_GPRS_CMD_GROUP0.EVENT:
                    {
                        ProcessEvent(datagram);
                    };
                    break;

                case _GUARDUS_GPRS_CMD_GROUP0.RawData:
                    {
                        // A RawData chunk outside an event or data transfer is refused.
                        Reply(datagram, REPLY.NACK, null);
                    };
                    break;

                case _GUARDUS_GPRS_CMD_GROUP0.GuardusData:
                    {
                        ProcessGuardusData(datagram);
                    };
                    break;

                case _GUARDUS_GPRS_CMD_GROUP0.AppVersion:
                    {
                        ProcessAppVersion(datagram);
                    };
                    break;
                default:

                    {
                        ProcessUnknown(datagram);
                    };
                    break;

            }
        }

        protected void ProcessGroup1(GuardusGsmDatagram datagram)
        {
            ProcessUnknown(datagram);
        }

        protected void ProcessGroup2(GuardusGsmDatagram datagram)
        {

            _GUARDUS_GPRS_CMD_GROUP2 functionGroup = (_GUARDUS_GPRS_CMD_GROUP2)datagram.Function;
            switch (functionGroup)
            {
                case _GUARDUS_GPRS_CMD_GROUP2.Invert:
                    {
                        ProcessOnInvert(datagram);
                    }; break;

                case _GUARDUS_GPRS_CMD_GROUP2.Disconnect:
                    {
                        ProcessOnDisconnect(datagram);
                    }; break;
                default:
                    {
                        ProcessUnknown(datagram);
                    }; break;


            }

        }

        /// <summary>
        /// Group 2 command with no data. CRCCalc runs after every field is set because it
        /// serializes the current fields. Returns true only if a reply arrives with ACK.
        /// </summary>
        public bool SendInvert()
        {
            GuardusGsmDatagram reply;
            GuardusGsmDatagram command = new GuardusGsmDatagram();
            command.Control = 0x00;
            command.FunctionGroup = 0x02;
            command.FunctionVersion = 0x00;
            command.Function = (byte)_GUARDUS_GPRS_CMD_GROUP2.Invert;
            command.Data = null;
            command.CRC = command.CRCCalc();
            
            return SendCommand(command, out reply);            
        }

        
        public bool SendDisconnect()
        {
            GuardusGsmDatagram reply;
            GuardusGsmDatagram command = new GuardusGsmDatagram();
            command.Control = 0x00;
            command.FunctionGroup = 0x02;
            command.FunctionVersion = 0x00;
            command.Function = (byte)_GUARDUS_GPRS_CMD_GROUP2.Disconnect;
            command.Data = null;
            command.CRC = command.CRCCalc();

            return SendCommand(command, out reply);            
        }       


        public bool SendFinnished()
        {
            GuardusGsmDatagram reply;
            GuardusGsmDatagram command = new GuardusGsmDatagram();
            command.Control = 0x00;
            command.FunctionGroup = 0x02;
            command.FunctionVersion = 0x00;
            command.Function = (byte)_GUARDUS_GPRS_CMD_GROUP2.Finnished;
            command.Data = null;
            command.CRC = command.CRCCalc();
            return SendCommand(command, out reply);           
        }

        /// <summary>
        /// Run counts consecutive failed receives. Because the count is tested before it is
        /// incremented, the 12th failure in a row ends the loop and reports OnDisconnect. A valid
        /// datagram resets the count.
        /// </summary>
        public void Run()
        {
            int wrongCommandCount = 0;
            m_running = true;
            GuardusGsmDatagram datagram = null;
            while(!m_exit)
            {
                try
                {
                    datagram = Receive();
                    if (datagram == null)
                    {
                        if (wrongCommandCount++ > 10)
                        {
                            this.m_exit = true;
                            this.m_mainThread = null;
                            if (m_listener != null)
                            {
                                m_listener.OnDisconnect(this);
                            }
                        }                                
                        continue;
                    }
                    wrongCommandCount = 0;
                    // Datagrams with function groups other than 0, 1 and 2 are dropped without a
                    // reply or listener call.
                    if (datagram.FunctionGroup == 0)
                    {
                        ProcessGroup0(datagram);
                    }
                    else if (datagram.FunctionGroup == 1)
                    {
                        ProcessGroup1(datagram);
                    }
                    else if (datagram.FunctionGroup == 2)
                    {
                        ProcessGroup2(datagram);
                    }

                }
                catch (Exception)
                {

                }

            }
            m_running = false;
        }

        /// <summary>
        /// Callbacks run on the Run thread, except OnReceived for a command reply, which runs on
        /// the thread that called SendCommand. Time values are passed as the raw uint decoded from
        /// the payload.
        /// </summary>
        public interface IListener
        {
            void OnReceivedGuardusId(object sender, byte model, byte hardware, byte[] id);
            void OnReceivedIdentifier(object sender, uint dateTime, byte[] id);
            void OnReceivedRcaEvent(object sender, byte type, byte subtype, uint dateTime, byte crc);
            void OnReceivedBatteryCharge(object sender, byte charge);
            void OnReceiveEvent(object sender, int code, uint dateTime, string reference, byte[] picture);
            void OnReceiveGuardusData(object sender, byte[] serial, byte[] data);
            void OnUnknownCommand(object sender, GuardusGsmDatagram datagram);
            void OnReceived(object sender, GuardusGsmDatagram datagram);
            void OnInvert(object sender);
            void OnDisconnect(object sender);
            void OnAppVersion(object sender, int appVersionCode, string appVersionName);
        }
    }
}
