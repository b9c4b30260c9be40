/*
 * Runs a request/response protocol over infrared buffers for a download interface, in two roles:
 * as a client it builds and sends get-id, engage, reset and timeout requests, and as a server it
 * answers those same commands through optional delegate handlers. Each outgoing request is
 * assembled in InfraredBufferToSend as command code, sequence byte, then parameters, closed, and
 * passed to SendCommand, after which reply fields are read in order from InfraredBufferReceived.
 * Incoming commands reach the ProcessCommand override, which dispatches on Command and always
 * replies with SendResponse. The last timeout the peer confirmed is cached, so the timeout request
 * is sent only when the value changes.
 */
using System;
using Priteren.Common;
using Priteren.Communication;
using Priteren.Downloadi;
using Priteren.Protocol.C0C1Protocol;

namespace Priteren.Protocol.Hardware.Downloadi
{
    using Constants = Priteren.Common.Constants;
    using Structs = Priteren.Common.Structs;

    public class CDownloadiV2Protocol : CHardwareProtocol
    {
        /// <summary>
        /// Byte values written first in every request and matched by ProcessCommand on receipt.
        /// </summary>
        public enum _CommandCode : byte
        {
            GetId = 0xA0,
            Engage = 0xA1,
            Reset = 0xA2,
            Timeout = 0xA3
        }

        public delegate _ErrorCode ProcessResetInterfaceDelegate(_ErrorCode errorCode);

        public delegate _ErrorCode ProcessGetInterfaceIdDelegate(ref Structs._InterfaceId interfaceId);

        public delegate _ErrorCode ProcessTPHandshakeDelegate(_HandshakeMode mode);

        public delegate _ErrorCode ProcessSetLocalTimeoutDelegate(int timeout);

        public ProcessGetInterfaceIdDelegate OnGetInterfaceId = null;
        public ProcessTPHandshakeDelegate OnTPHandshake = null;
        public ProcessResetInterfaceDelegate OnResetInterface = null;
        public ProcessSetLocalTimeoutDelegate OnSetLocalTimeout = null;

        /// <summary>
        /// Starts at -1 so the first SetLocalTimeout call always sends, since a clamped value is at
        /// least 200.
        /// </summary>
        private int m_localTimeout = -1;

        /// <summary>
        /// Hides the base byte Command with an enum view; a received byte outside the four codes
        /// still casts and falls to the default branch.
        /// </summary>
        public new _CommandCode Command
        {
            get { return (_CommandCode)base.Command; }
            set { base.Command = (byte)value; }
        }

        public CDownloadiV2Protocol(IDownloadiCommunication communication)
            : base(communication)
        {
        }

        /// <summary>
        /// On success the reply is read as word hardware id, word monitor version, word application
        /// version, dword serial number, word max buffer size, then a string name; on failure
        /// interfaceId is left unchanged and false is returned.
        /// </summary>
        public bool GetInterfaceId(ref Structs._InterfaceId interfaceId, int timeout)
        {
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData((byte)_CommandCode.GetId);
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.Close();
            bool rv;
            if (SendCommand(timeout))
            {
                interfaceId.HardwareId = (Constants._InterfaceCode)InfraredBufferReceived.GetNextWord();
                interfaceId.MonFwVersion = (Structs._Version)InfraredBufferReceived.GetNextWord();
                interfaceId.AppFwVersion = (Structs._Version)InfraredBufferReceived.GetNextWord();
                interfaceId.SerialNumber = InfraredBufferReceived.GetNextDWord();
                interfaceId.MaxBufferSize = InfraredBufferReceived.GetNextWord();
                interfaceId.InterfaceName = InfraredBufferReceived.GetNextString();
                // Only this hardware code is followed by a probe-protocol byte; for every other
                // code the field is set to None without reading.
                if (interfaceId.HardwareId == Constants._InterfaceCode.RaspberryPi)
                    interfaceId.ProbeProtocol = (Structs._InterfaceId.TProbeProtocol)InfraredBufferReceived.GetNextByte();
                else
                    interfaceId.ProbeProtocol = Structs._InterfaceId.TProbeProtocol.None;

                rv = true;
            }
            else
            {
                rv = false;
            }
            return rv;
        }

        public bool TPHandshake(_HandshakeMode mode, int timeout)
        {
            // Sent first so the peer's timeout matches before engaging; its result is ignored and
            // the engage request goes out regardless.
            SetLocalTimeout(timeout);
            InfraredBufferToSend.Reset();
            InfraredBufferToSend.AddData((byte)_CommandCode.Engage);
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((byte)mode);
            // Carries the caller's timeout as given, not the clamped value used by
            // SetLocalTimeout.
            InfraredBufferToSend.AddData((ushort)timeout);
            InfraredBufferToSend.Close();
            bool rv;
            if (SendCommand(timeout))
            {
                rv = true;
            }
            else
            {
                rv = false;
            }
            return rv;
        }

        public bool ResetInterface(_ErrorCode errorCode, int timeout)
        {
            InfraredBufferToSend.Reset();
            // Request layout is code, sequence, then the error code as one byte.
            InfraredBufferToSend.AddData((byte)_CommandCode.Reset);
            InfraredBufferToSend.AddData(Sequence);
            InfraredBufferToSend.AddData((byte)errorCode);
            InfraredBufferToSend.Close();
            bool rv;
            if (SendCommand(timeout))
            {
                rv = true;
            }
            else
            {
                rv = false;
            }
            return rv;
        }

        public bool SetLocalTimeout(int timeout)
        {
            bool rv = true;
            // Clamps to 200–10000 ms, e.g. 50 becomes 200 and 15000 becomes 10000.
            timeout = Math.Max(200/*ms*/, Math.Min(10000/*ms*/, timeout));
            if (m_localTimeout != timeout)
            {
                // The outgoing buffer is put back afterwards, so a caller that had content pending
                // finds it as before.
                byte[] savedBuffer = InfraredBufferToSend.DataBuffer;
                InfraredBufferToSend.Reset();
                InfraredBufferToSend.AddData((byte)_CommandCode.Timeout);
                InfraredBufferToSend.AddData(Sequence);
                InfraredBufferToSend.AddData((ushort)timeout);
                InfraredBufferToSend.Close();
                // The clamped value is also the wait time for this exchange.
                if (SendCommand(timeout))
                {
                    // Success needs the peer to echo the same word; only then is it cached, so a
                    // mismatch leaves the cache unchanged and the next call resends.
                    rv = InfraredBufferReceived.GetNextWord() == timeout;
                    if (rv)
                        m_localTimeout = timeout;
                }
                else
                {
                    rv = false;
                }
                InfraredBufferToSend.DataBuffer = savedBuffer;
            }
            // Returns true without any exchange when the clamped value equals the cached one.
            return rv;
        }

        public void SendResponse(_ErrorCode errorCode)
        {
            base.SendResponse((byte)errorCode);
        }

        /// <summary>
        /// Server side: each known command has a handler; anything else gets UnknownError.
        /// </summary>
        protected override void ProcessCommand()
        {
            switch (Command)
            {
                case _CommandCode.GetId:
                    ProcessGetInterfaceId();
                    break;
                case _CommandCode.Engage:
                    ProcessTPHandshake();
                    break;
                case _CommandCode.Reset:
                    ProcessResetInterface();
                    break;
                case _CommandCode.Timeout:
                    ProcessSetLocalTimeout();
                    break;
                default:
                    SendResponse(_ErrorCode.UnknownError);
                    break;
            }
        }

        public void ProcessGetInterfaceId()
        {
            // Without a registered handler the peer gets UnknownError and no id fields.
            if (OnGetInterfaceId != null)
            {
                Structs._InterfaceId interfaceId = new Structs._InterfaceId();
                // Replies with the handler's status byte followed by the fields in the order
                // GetInterfaceId reads them; no probe-protocol byte is added.
                SendResponse((byte)OnGetInterfaceId(ref interfaceId), (ushort)interfaceId.HardwareId, interfaceId.MonFwVersion, interfaceId.AppFwVersion, interfaceId.SerialNumber, interfaceId.MaxBufferSize, interfaceId.InterfaceName);
            }
            else
            {
                SendResponse(_ErrorCode.UnknownError);
            }
        }

        public void ProcessTPHandshake()
        {
            if (OnTPHandshake != null)
            {
                // Reads only the mode byte that TPHandshake writes after the sequence; the timeout
                // word that follows is not read.
                SendResponse(OnTPHandshake((_HandshakeMode)InfraredBufferReceived.GetNextByte()));
            }
            else
            {
                SendResponse(_ErrorCode.UnknownError);
            }
        }

        public void ProcessResetInterface()
        {
            if (OnResetInterface != null)
            {
                // The received byte is cast to an error code and passed to the handler, whose
                // result becomes the reply.
                SendResponse(OnResetInterface((_ErrorCode)InfraredBufferReceived.GetNextByte()));
            }
            else
            {
                SendResponse(_ErrorCode.UnknownError);
            }
        }

        public void ProcessSetLocalTimeout()
        {
            // Accepts only the same 200–10000 ms range the client clamps to, and echoes the value
            // so the client's check in SetLocalTimeout can pass.
            int timeout = InfraredBufferReceived.GetNextWord();
            if (timeout >= 200/*ms*/ && timeout <= 10000/*ms*/ && OnSetLocalTimeout != null)
            {
                SendResponse((byte)OnSetLocalTimeout(timeout), new object[] { (ushort)timeout });
            }
            else
            {
                SendResponse(_ErrorCode.UnknownError);
            }
        }
    }
}
