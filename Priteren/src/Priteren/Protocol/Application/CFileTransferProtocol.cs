using System;
using System.IO;

using Priteren.Common.CRC;
using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Firmware;




namespace Priteren.Protocol.Application
{
    /// <summary>
    /// This class implements a file transfer protocol that can be used to create a download and/or update server.
    /// The client application, that generates requests, is always the GOL application and the server application should implement the event handlers <see cref="OnCreateFile"/>, <see cref="OnWriteData"/> and <see cref="OnCloseFile"/>.
    /// </summary>
    /// 
    public class CFileTransferProtocol : CBaseProtocol
    {
        #region protocol constant
        /// <summary>
        /// Sent as the protocol version in every request, so the peer must be built with the same
        /// value.
        /// </summary>
        private const byte _FILE_TRANSFER_PROTOCOL_VERSION = 0x01;  // _PROTOCOL_VERSION version 0x01
        #endregion

        #region Public  Events and Delegates
        /// <summary>
        /// Event arguments for sending to the client the file download/upload progress.
        /// </summary>
        public class OnProgressEventArgs : EventArgs
        {
            /// <summary>
            /// The progress fields are plain ints with no locking of their own; the lock in Percent
            /// boxes them, so each lock takes a fresh object and serialises nothing.
            /// </summary>
            private int m_total;
            private int m_current;
            /// <summary>
            /// Defines the amount of data to be downloaded or uploaded.
            /// </summary>
            public int Total { get { return m_total; } set { m_total = value; } }
            /// <summary>
            /// Defines the amount of data already downloaded or upload.
            /// </summary>
            public int Current { get { return m_current; } set { m_current = value; } }
            /// <summary>
            /// Returns a percentual that represent the amount of data that have been already downloaded or upload.
            /// </summary>
            public float Percent { get { lock ((object)this.m_total) { if (m_total > 0) { lock ((object)this.m_current) { return (this.m_current * 100) / m_total; } } else return 0; } } }
        }
        /// <summary>
        /// Event raised when download/upload progress.
        /// </summary>
        ///
        public event EventHandler OnProgress;
        /// <summary>
        /// Server event Delegate that must be defined in the server application so the file can be created.
        /// </summary>
        /// <param name="fileLength">Number of bytes of the file to be written.</param>
        /// <param name="fileName">File name to be created.</param>
        public delegate _FTPStatus OnCreateFileDelegate(UInt32 fileLength, string fileName);
        /// <summary>
        /// Server event Delegate that must be defined in the aplication so the data can be written.
        /// </summary>
        /// <param name="data">Buffer with the data to be written.</param>
        /// <param name="dataLen">Number os bytes within the data buffer to write.</param>
        /// <returns></returns>
        public delegate _FTPStatus OnWriteDataDelegate(byte[] data, int dataLen);
        /// <summary>
        /// Server event Delegate that must be defined in the server aplication so the file can be closed.
        /// </summary>
        /// <returns></returns>
        public delegate _FTPStatus OnCloseFileDelegate();

        /// <summary>
        /// Server side only: a null handler makes the server answer with an error status rather
        /// than throwing.
        /// </summary>
        public OnCreateFileDelegate OnCreateFile;
        public OnWriteDataDelegate OnWriteData;
        public OnCloseFileDelegate OnCloseFile;
        #endregion

        #region class constructor and Properties
        /// <summary>
        /// The type and version set here identify every frame of this protocol to the base layer.
        /// </summary>
        public CFileTransferProtocol()
            : base()
        {
            ProtocolType = _ProtocolType.FileTransfer;
            ProtocolVersion = _FILE_TRANSFER_PROTOCOL_VERSION;
        }

        #endregion

        #region overrided base methods
        public new _FTPCommand Command { get { return (_FTPCommand)base.Command; } set { base.Command = (ushort)value; } }
        public bool SendRequest(_FTPCommand command, byte version) { return base.SendRequest((ushort)command, version); }
        public bool SendRequest(_FTPCommand command) { return base.SendRequest((ushort)command); }
        public new _FTPStatus GetResponseStatus() { return (_FTPStatus)base.GetResponseStatus(); }
        public void Empty(_FTPStatus responseStatus) { base.Empty((byte)responseStatus); }
        #endregion
        #region Client Protocol Handlers
        /// <summary>
        /// Sends a create file request to the server. Must use with SendDataFile and SendCloseFile their could be called sequentially.
        /// </summary>
        /// <param name="fileName">Name of the file to be created in the server in the server.</param>
        /// <param name="fileLength">Length of the file to be created in bytes.</param>
        /// <returns>Returns true when successfully else otherwise.</returns>
        public bool SendCreateFile(string fileName, UInt32 fileLength)
        {
            // The shared buffer still holds the previous frame, so it must be cleared before the
            // length and name are packed.
            Empty();
            ((IDataBuffer)this).AddData(fileLength);
            ((IDataBuffer)this).AddData(fileName);
            // Success needs both delivery of the request and an OK status from the server; the
            // server reads length first, then name, so the order must match ProcessCreateFile.
            return SendRequest(_FTPCommand.CreateFile) && GetResponseStatus() == _FTPStatus.OK;
        }
        /// <summary>
        /// Sends a series of write data requests to the server according with the file length.
        /// </summary>
        /// <param name="dataStream">A System.IO, FileStream, Stream or MemoryStream object to be read in order to transfer the data.</param>
        /// <param name="dataLen">Number of bytes to read from the stream and sent to the server.</param>
        /// <returns>Returns true when successfull else otherwise.</returns>
        public bool SendDataFile(System.IO.Stream dataStream, int dataLen)
        {
            int retryCount;

            ushort size = 0;                                    // number caracters on a paket
            UInt32 totalWrite = 0;                              // fill count
            OnProgressEventArgs arg = new OnProgressEventArgs();
            // Chunk size of 768 bytes. A 2000 byte file goes out as 768, 768 and 464.
            byte[] data = new byte[768];

            // Always rewinds, so dataLen counts from the start of the stream whatever its position
            // was.
            dataStream.Seek(0, SeekOrigin.Begin);
            // The loop stops once the last response is not OK, so a chunk that fails all retries
            // ends the transfer instead of skipping ahead.
            while (dataLen > (int)totalWrite && GetResponseStatus() == _FTPStatus.OK)
            {
                if (OnProgress != null)
                {
                    arg.Total = dataLen;
                    arg.Current = (int)totalWrite;
                    OnProgress(this, arg);
                }
                // The last chunk holds only the remainder; size fits in ushort because it never
                // exceeds 768.
                size = (ushort)((dataLen - (int)totalWrite) > data.Length ? data.Length : dataLen - (int)totalWrite);

                // The stream is read once per chunk, outside the retry loop, so every retry
                // resends the same bytes.
                dataStream.Read(data, 0, size);
                retryCount = 0;
                // Up to six attempts in all: the first plus five retries while retryCount runs 0
                // to 5.
                do
                {
                    Empty();
                    ((IDataBuffer)this).AddBlock(data, size);
                    if (SendRequest(_FTPCommand.WriteData) && GetResponseStatus() == _FTPStatus.OK)
                    {
                        totalWrite += size;
                        break;
                    }
                } while (retryCount++ < 5);
            }
            if (OnProgress != null)
            {
                // The final report always shows 100 percent, even when the transfer stopped early;
                // the return value tells the real outcome.
                arg.Current = arg.Total;
                OnProgress(this, arg);
            }
            // True only when every byte was acknowledged.
            return totalWrite == dataLen;
        }
        /// <summary>
        /// Sends a close file request to the server. Must follow SendDataFile request.
        /// </summary>
        /// <returns>Returns true when successfull else otherwise.</returns>
        public bool SendCloseFile()
        {
            Empty();
            // Meant to follow SendDataFile so the server can finish the file it created.
            return SendRequest(_FTPCommand.CloseFile) && GetResponseStatus() == _FTPStatus.OK;
        }
        #endregion
        #region Server Protocol Handlers
        /// <summary>
        /// Protocol request and responses handler.
        /// </summary>
        /// <returns></returns>
        public override bool ProcessCommand()
        {
            // CMD and responses are byte flagged...
            switch (Command)
            {
                case _FTPCommand.CloseFile:
                    ProcessCloseFile();
                    break;

                case _FTPCommand.CreateFile:
                    ProcessCreateFile();
                    break;

                case _FTPCommand.WriteData:
                    ProcessWriteData();
                    break;

                default:
                    base.ProcessCommand();
                    break;
            }
            // Always true; failures travel to the client as response statuses, not through this
            // return value.
            return true;
        }
        /// <summary>
        /// Process the create file request.
        /// </summary>
        /// 
        private void ProcessCreateFile()
        {
            if (OnCreateFile != null)
            {
                UInt32 fileLength;
                string fileName;
                fileLength = ((IDataBuffer)this).GetNextDWord();
                fileName = ((IDataBuffer)this).GetNextString();
                // The handler's status becomes the response, so the client sees exactly what the
                // server application returned.
                Empty(OnCreateFile(fileLength, fileName));
            }
            else Empty(_FTPStatus.errInvalidHandle);
            SendResponse();
        }
        /// <summary>
        /// Process the write data request.
        /// </summary>
        private void ProcessWriteData()
        {
            if (OnWriteData != null)
            {
                // DataLen is the payload length of the request, so the whole block is passed on as
                // one write.
                byte[] data = ((IDataBuffer)this).GetNextBlock(DataLen);
                Empty(OnWriteData(data, DataLen));
            }
            else Empty(_FTPStatus.errInvalidHandle);
            SendResponse();
        }
        /// <summary>
        /// Process the close file request.
        /// </summary>
        private void ProcessCloseFile()
        {
            if (OnCloseFile != null) Empty(OnCloseFile());
            else Empty(_FTPStatus.errClosingFile);
            SendResponse();
        }
        #endregion
        #region Server Protocol Utilities
        /// <summary>
        /// Sends a complete file to an aplication using the Client Protocol.
        /// </summary>
        /// <param name="pathFileName">Path and filename of the file to be transfered.</param>
        /// <returns>Returns true when successfull.</returns>
        public bool SendFile(string pathFileName)
        {
            bool result = true;
            FileStream fileStream = null;

            try
            {
                // Each step runs only if all earlier steps succeeded; a missing file returns false
                // without opening anything.
                if (result) if (!File.Exists(pathFileName)) result = false;
                if (result) { fileStream = File.Open(pathFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                // The length is cast to UInt32 and int, so files over 2 GB will not be reported
                // correctly.
                if (result) result = SendCreateFile(Path.GetFileName(pathFileName), (UInt32)fileStream.Length);
                if (result) result = SendDataFile(fileStream, (int)fileStream.Length);
                // The result of the close request is not checked, so a failed close still returns
                // true.
                if (result) SendCloseFile();
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // Closed in finally so the file handle is released even when a step throws.
                if (fileStream != null) fileStream.Close();
            }

            return result;
        }
        #endregion
    }
}
