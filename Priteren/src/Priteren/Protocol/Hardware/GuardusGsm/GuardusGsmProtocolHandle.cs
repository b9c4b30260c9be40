/*
 * Runs one accepted TCP connection from a GSM device: the socket is wrapped in a protocol object
 * that reports everything it receives back to this handle, and a background thread waits until the
 * connection ends or is canceled. Once a valid device identity arrives, received datagrams are
 * gathered into a buffer that is written to the download folder when the identity changes or the
 * connection ends. When the device asks to invert, the handle sends any pending programming file
 * before disconnecting. A single download transaction record is updated and passed to OnNotify
 * subscribers at each status change.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using Priteren.Communication.TCPIP;
using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Common.Constants;
using Priteren.Downloadi.ProcessCommunication;
using System.Net;

namespace Priteren.Protocol.Hardware.GuardusGsm
{
    using _InterfaceCodes = Priteren.Common.Constants._InterfaceCode;
    public class GuardusGsmProtocolHandle : 
        GuardusGsmProtocol.IListener
    {
        /// <summary>
        /// Adds start and disconnect callbacks to the protocol callbacks; every forwarded callback
        /// passes this handle, not the protocol, as sender.
        /// </summary>
        public interface IListener : GuardusGsmProtocol.IListener
        {
            void OnStart(object sender, object args);
            void OnDisconected(object sender, object args);
        }

        string m_pathDownload;
        string m_pathProgramming;
        string m_pathInvalid;
        string m_pathDownloadCopy;
        /// <summary>
        /// Stays null until the first identity with a valid serial; after that it holds that
        /// identity followed by every raw datagram received under it.
        /// </summary>
        CG1Buffer m_dataBuffer;
        Priteren.Common.Structs._GuardusId m_guardus_id; 

        Thread m_mainthread;
        CTCPClient m_client;        
        GuardusGsmProtocol m_protocol;
        public CTCPClient Client { get { return m_client; } }
        bool m_canceled;
        bool m_makeDownloadCopy;
        IListener m_listener;
        public event EventHandler OnFinish;
        public event EventHandler OnNotify;
        /// <summary>
        /// Stays 0 until OnAppVersion runs, so an unreported version falls below both limits that
        /// SendProgramming checks.
        /// </summary>
        int m_appVersionCode;
        string m_appVersionName;
        /// <summary>
        /// The protocol receives this value once, in the constructor; setting Timeout afterwards
        /// changes only this field.
        /// </summary>
        private int m_timeout = 3000;
        public int Timeout { get { return m_timeout; } set { m_timeout = value; } }
        _DownloadTransaction m_dwlTransaction;

       

        public GuardusGsmProtocolHandle(Socket socket, string pathDownload,
        string pathProgramming, string pathInvalid, string pathDownloadCopy, bool makeDownloadCopy,
            IListener listener)
        {
            m_listener = listener;
            // On a blocking socket this limits each read to about 10 ms instead of waiting
            // indefinitely.
            socket.ReceiveTimeout = 10;           
            socket.Blocking = true;
            NetworkStream stream = new NetworkStream(socket);
            // Passing this as the listener routes every protocol callback to the explicit
            // interface members below.
            m_protocol = new GuardusGsmProtocol(stream, m_timeout, this);
            m_client = new CTCPClient(socket);           
            m_pathDownload = pathDownload;
            m_pathProgramming = pathProgramming;
            m_pathInvalid = pathInvalid;
            m_pathDownloadCopy = pathDownloadCopy;
            m_makeDownloadCopy = makeDownloadCopy;

            IPEndPoint endpoint = (IPEndPoint)socket.RemoteEndPoint;

            // One transaction record serves the whole connection, so every notification for it
            // carries the same TransactionCode.
            m_dwlTransaction = new _DownloadTransaction();
            m_dwlTransaction.Reset();
            m_dwlTransaction.TransactionCode = CProcessComunication.NewTransactionCode;
            m_dwlTransaction.Type = _DownloadTransactionType.Download;
            m_dwlTransaction.Status = _TransactionStatus.Started;
            m_dwlTransaction.Host = endpoint.Address.ToString();
            m_dwlTransaction.InterfaceCode = (_InterfaceCode)(ushort)(int)_InterfaceCodes.TCPIP;            
            m_dwlTransaction.InterfacePort = endpoint.Port;
            m_dwlTransaction.InterfaceName = "GOL - Droid";           
            m_canceled = false;
            
            // The thread starts last so that Run sees every field already assigned.
            m_mainthread = new Thread(new ThreadStart(Run));
            m_mainthread.Start();
        }

        /// <summary>
        /// Reports Started, writes the buffer under the "~GSM" prefix and the serial, then reports
        /// Completed with the bare file name. Any failure is turned into an Incomplete notification
        /// instead of being rethrown to the caller.
        /// </summary>
        protected void SaveToFile(CG1Buffer dataBuffer, _IdentifierCode serialNumber)
        {
            try
            {
                m_dwlTransaction.Status = _TransactionStatus.Started;
                Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);
                 
                string file;
                if (!CUtil.SaveFile(dataBuffer.DataBuffer, dataBuffer.DataLen, m_pathDownload, "~GSM", serialNumber.ToString(), false, out file))
                    throw new IOException(file);

                m_dwlTransaction.Status = _TransactionStatus.Completed;
                m_dwlTransaction.FileName = Path.GetFileName(file);
                Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);
            }
            catch (Exception)
            {
                m_dwlTransaction.Status = _TransactionStatus.Incomplete;
                Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);
            }
        }     

        /// <summary>
        /// Replays datagrams from the file, starting at the schedule's offset, sending each one and
        /// waiting for a reply until the stream reaches its end. Exceptions reach the caller only
        /// after the finally block has run.
        /// </summary>
        protected void SendProgramming(string fileName, _ProgramSchedule programSchedule)
        {
            FileStream fstream = null;
            bool sended = false;
            try
            {
                Timeout = 3000;
                fstream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fstream.Position = programSchedule.ProgrammingOffset;
                GuardusGsmDatagram datagram = new GuardusGsmDatagram();               
                while (!sended)
                {
                    
                    // A failed read throws and leaves sended false, so the finally block keeps the
                    // file instead of deleting it.
                    if (!datagram.ReadFrom(fstream, 1000))
                    {
                        throw new Exception();
                    }
                    GuardusGsmDatagram reply;
                    if (!m_protocol.SendCommand(datagram, out reply))
                    {
                        // Failed replies are tolerated only for function group 1 function 6 up to
                        // app version 201, and for function 7 up to 202. For example, at version
                        // 202 a failed function 7 is ignored but a failed function 6 aborts.
                        if (datagram.FunctionGroup == 1 && datagram.Function == 6 && m_appVersionCode <= 201)
                        {

                        }
                        else if (datagram.FunctionGroup == 1 && datagram.Function == 7 && m_appVersionCode <= 202)
                        {

                        }
                        else
                        {
                            throw new Exception(String.Format("Error Sending: {0}", datagram.ToString()));
                        }
                    }

                    if (fstream.Position >= fstream.Length)
                    {
                        sended = true;
                    }
                }
            }
            finally
            {
                if (fstream != null)
                {
                    fstream.Close();
                }

                // Only a fully sent file is deleted; its schedule is then saved, marked
                // Programmed, as a new ".prd" file in the programming folder under the current
                // serial.
                if (sended)
                {
                    System.IO.File.Delete(fileName);
                    programSchedule.Status = _ProgramSchedule._Status.Programmed;
                    programSchedule.SaveToFile(CUtil.GetNewFileName(m_pathProgramming, "~GSM", m_guardus_id.SerialNumber.ToString('F'), ".prd"));
                }
            }
        }

        /// <summary>
        /// Returns true when no programming file is found or when one was sent completely, and
        /// false when finding or sending it threw.
        /// </summary>
        protected bool CheckGuardusProgramming()
        {
            string fileName;
            bool success = false;
            _ProgramSchedule programSchedule;
            programSchedule = new _ProgramSchedule();
            try
            {
                fileName = CUtil.FindProgramming(m_guardus_id, m_pathProgramming, m_pathInvalid, false, ref programSchedule);
                if (fileName != null)
                {
                    SendProgramming(fileName, programSchedule);
                }
                success = true;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Exceptions thrown by subscribers are swallowed so they cannot stop the connection thread
        /// or the protocol callbacks.
        /// </summary>
        protected void Notify(Object info, ushort transactionCode)
        {
            try
            {
                if (this.OnNotify != null)
                {
                    this.OnNotify(this, new CNotifyArgs(info, transactionCode));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends two notifications in order, so subscribers see Canceled and then end on
        /// Incomplete.
        /// </summary>
        protected void ProcessCanceled()
        {
            this.m_dwlTransaction.Status = _TransactionStatus.Canceled;
            Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);

            this.m_dwlTransaction.Status = _TransactionStatus.Incomplete;
            Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);
        }

        /// <summary>
        /// Only sets a flag; Run checks it about once a second while the client still reports
        /// connected.
        /// </summary>
        public void Cancel()
        {            
            this.m_canceled = true;
        }

        /// <summary>
        /// Order matters: OnStart fires before the protocol starts, and teardown runs Stop, Close,
        /// OnDisconected with the last identity, OnFinish, and then the final save. OnFinish
        /// therefore fires before the last Completed or Incomplete notification.
        /// </summary>
        private void Run()
        {
            if (m_listener != null)
            {
                m_listener.OnStart(this, null);
            }
            m_protocol.Start();
            
            while(m_client.Connected())
            {
                if (m_canceled)
                {
                    m_client.Close();
                    ProcessCanceled();                    
                    break;
                }                
                Thread.Sleep(1000);
            }
            m_protocol.Stop();
            m_client.Close();
            if (m_listener != null)
            {
                m_listener.OnDisconected(this, m_guardus_id);
            }
            if (OnFinish != null)
            {
                this.OnFinish(this, EventArgs.Empty);
            }
            if (m_dataBuffer != null)
            {
                // Checks the length of the buffer's array, not DataLen; at 55 bytes or fewer the
                // buffer is closed without being saved.
                if (m_dataBuffer.DataBuffer.Length > 55)
                {
                    SaveToFile(m_dataBuffer, m_guardus_id.SerialNumber);
                }
                m_dataBuffer.Close();
            }
        }

        #region IListener Members

        /// <summary>
        /// An identity with an invalid serial changes no state, but it is still forwarded to the
        /// listener.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnReceivedGuardusId(object sender, byte model, byte hardware, byte[] id)
        {
            _IdentifierCode serialNumber =  new _IdentifierCode(id, 0, (int)id.Length);
            _GuardusId guardusId = new _GuardusId() { Model = (_GuardusType)model, HardwareVersion = hardware, SerialNumber = serialNumber };
            if (guardusId.SerialNumber.IsValid())
            {
                if (m_dataBuffer != null)
                {
                    // m_guardus_id still holds the previous identity here, so earlier data is
                    // saved under the serial it was collected with.
                    SaveToFile(m_dataBuffer, m_guardus_id.SerialNumber);
                    m_dataBuffer.Close();
                }                
                m_guardus_id = guardusId;
                m_dwlTransaction.ReaderCode = guardusId.SerialNumber;

                m_dataBuffer = new CG1Buffer();
                // Each new buffer starts with the identity, ahead of any datagrams.
                guardusId.AddToBuffer(m_dataBuffer);
            }
            if (m_listener != null)
            {
                m_listener.OnReceivedGuardusId(this, model, hardware, id);
            }

        }

        /// <summary>
        /// Forwards the raw time and identifier bytes, not converted values.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnReceivedIdentifier(object sender, uint dateTime, byte[] id)
        {
            CDateTime.UnixTimeToDateTime(dateTime);
            _IdentifierCode identifier = new _IdentifierCode(id, 0, (int)id.Length);
            if (m_listener != null)
            {
                m_listener.OnReceivedIdentifier(this, dateTime, id);
            }
            
        }

        void GuardusGsmProtocol.IListener.OnReceivedRcaEvent(object sender, byte type, byte subtype, uint dateTime, byte crc)
        {
            byte recordType = type; 
            DateTime stamp = CDateTime.UnixTimeToDateTime(dateTime);
            CUtil.GetEnumValueDescription((_RecordTypes)recordType);
            if (m_listener != null)
            {
                m_listener.OnReceivedRcaEvent(this, type, subtype, dateTime, crc);
            }
        }

        void GuardusGsmProtocol.IListener.OnReceivedBatteryCharge(object sender, byte charge)
        {
            if (m_listener != null)
            {
                m_listener.OnReceivedBatteryCharge(this, charge);
            }
        }

        void GuardusGsmProtocol.IListener.OnReceiveEvent(object sender, int code, uint dateTime, string reference, byte[] picture)
        {
            DateTime stamp = CDateTime.UnixTimeToDateTime(dateTime);
            if (m_listener != null)
            {
                m_listener.OnReceiveEvent(this, code, dateTime, reference, picture);
            }

        }

        void GuardusGsmProtocol.IListener.OnUnknownCommand(object sender, GuardusGsmDatagram datagram)
        {

            if (m_listener != null)
            {
                m_listener.OnUnknownCommand(this, datagram);
            }
        }


        /// <summary>
        /// Datagrams that arrive before the first valid identity are forwarded but not buffered.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnReceived(object sender, GuardusGsmDatagram datagram)
        {
            if (m_dataBuffer != null)
            {
                byte[] buffer = (byte[])datagram;
                m_dataBuffer.AddData(buffer);
            }
            if (m_listener != null)
            {
                m_listener.OnReceived(this, datagram);
            }

        }

        void GuardusGsmProtocol.IListener.OnDisconnect(object sender)
        {
            // Closes the socket directly instead of going through m_client.Close.
            m_client.Socket.Close();
        }

        /// <summary>
        /// The protocol is stopped first so the handle can run the send-and-reply exchange itself.
        /// If SendInvert fails, no disconnect is sent and the client stays open.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnInvert(object sender)
        {             
                m_protocol.Stop();

                if (CheckGuardusProgramming())
                {
                    m_protocol.SendFinnished();
                    m_protocol.SendDisconnect();
                    m_client.Close();
                }
                else
                {
                    if (m_protocol.SendInvert())
                    {
                        m_protocol.SendDisconnect();
                        m_client.Close();
                    }
                }            
        }

        /// <summary>
        /// Writes the payload under the "~G1" prefix and the converted serial, and optionally a
        /// second copy. This runs separately from m_dataBuffer and the "~GSM" file. A success sends
        /// no notification.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnReceiveGuardusData(object sender, byte[] serial, byte[] data)
        {
            try
            {
                string file;
                string s = CArray.ToString(serial, 0, (int)serial.Length);                
                if (!CUtil.SaveFile(data, data.Length, m_pathDownload, "~G1", s, false, out file))
                    throw new IOException(file);
                if (m_makeDownloadCopy)
                {
                     // If the first write succeeded, a failure here still reports the transaction
                     // as Incomplete.
                     if (!CUtil.SaveFile(data, data.Length, m_pathDownloadCopy, "~G1", s, false, out file))
                         throw new IOException(file);
                }                
            }
            catch (Exception)
            {
                // As in SaveToFile, the transaction is reported incomplete.
                m_dwlTransaction.Status = _TransactionStatus.Incomplete;
                Notify(m_dwlTransaction, m_dwlTransaction.TransactionCode);
            }
            
        }
        
        /// <summary>
        /// Of the two values, only the code is read anywhere else, as the version limit in
        /// SendProgramming.
        /// </summary>
        void GuardusGsmProtocol.IListener.OnAppVersion(object sender, int appVersionCode, string appVersionName)
        {
            this.m_appVersionCode = appVersionCode;
            this.m_appVersionName = appVersionName;
        }



        #endregion
    }

}
