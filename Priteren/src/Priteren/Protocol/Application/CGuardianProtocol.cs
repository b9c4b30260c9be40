using System;

using Priteren.Common;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Firmware;


namespace Priteren.Protocol.Application
{
    /// <summary>
    /// This class implements a protocol to check whether a server application is alive and to request it to stop.
    /// The server application should implement the event handlers <see cref="OnIsAlive"/> and <see cref="OnStop"/>.
    /// </summary>
    /// 
    public class CGuardianProtocol : CBaseProtocol
    {
        #region protocol constant
        /// <summary>
        /// Sent as the protocol version in every request; the peer must use the same value.
        /// </summary>
        private const byte _GUARDIAN_PROTOCOL_VERSION = 0x01;  // _PROTOCOL_VERSION version 0x01
        #endregion

        #region Public  Events and Delegates
        /// <summary>
        /// Server event Delegate that must be defined in the server application to answer the is alive request.
        /// </summary>
        public delegate _GuardianProtocolStatus OnIsAliveDelegate();
        /// <summary>
        /// Server event Delegate that must be defined in the server application so it can be stopped.
        /// </summary>
        /// <returns></returns>
        public delegate _GuardianProtocolStatus OnStopDelegate();

        /// <summary>
        /// Server side only: a null handler makes the server answer ErrInvalidHandle.
        /// </summary>
        public OnIsAliveDelegate OnIsAlive;
        public OnStopDelegate OnStop;
        #endregion

        #region class constructor and Properties
        /// <summary>
        /// The type and version set here tag every frame of this protocol for the base layer.
        /// </summary>
        public CGuardianProtocol()
            : base()
        {
            ProtocolType = _ProtocolType.Guardian;
            ProtocolVersion = _GUARDIAN_PROTOCOL_VERSION;
        }
        #endregion

        #region overrided base methods
        /// <summary>
        /// The command is written to the base as a byte, while the file transfer and config
        /// protocols write a ushort.
        /// </summary>
        public new _GuardianProtocolCmd Command { get { return (_GuardianProtocolCmd)base.Command; } set { base.Command = (byte)value; } }
        public bool SendRequest(_GuardianProtocolCmd command) { return base.SendRequest((ushort)command); }
        public void Empty(_GuardianProtocolStatus responseStatus) { base.Empty((byte)responseStatus); }
        public new _GuardianProtocolStatus GetResponseStatus() { return (_GuardianProtocolStatus)base.GetResponseStatus(); }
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
                case _GuardianProtocolCmd.IsAlive:
                    ProcessIsAlive();
                    break;

                case _GuardianProtocolCmd.Stop:
                    ProcessStop();
                    break;

                default:
                    base.ProcessCommand();
                    break;
            }
            // Always true; the outcome reaches the client only through the response status.
            return true;
        }
        /// <summary>
        /// Process the isalive request.
        /// </summary>
        private void ProcessIsAlive()
        {
            // The handler's returned status is sent back as is, so any value other than OK makes
            // SendIsAlive return false.
            if (OnIsAlive != null) Empty(OnIsAlive());
            else Empty(_GuardianProtocolStatus.ErrInvalidHandle);
            SendResponse();
        }
        /// <summary>
        /// Process the stop request.
        /// </summary>
        /// 
        private void ProcessStop()
        {
            if (OnStop != null) Empty(OnStop());
            else Empty(_GuardianProtocolStatus.ErrInvalidHandle);
            SendResponse();
        }
        #endregion

        #region Client Protocol Handlers
        /// <summary>
        /// Sends an is alive request to the server.
        /// </summary>
        /// <returns>Returns true when successfully else otherwise.</returns>
        public bool SendIsAlive()
        {
            // Clears the shared buffer so no leftover payload from an earlier frame goes out with
            // the request.
            Empty();
            if (!SendRequest(_GuardianProtocolCmd.IsAlive)) return false;
            // A request that cannot be sent and a response that is not OK both give false, so the
            // caller cannot tell them apart.
            return GetResponseStatus() == _GuardianProtocolStatus.OK;
        }
        /// <summary>
        /// Sends a stop request to the server.
        /// </summary>
        /// <returns>Returns true when successfull else otherwise.</returns>
        /// 
        public bool SendStop()
        {
            Empty();
            if (!SendRequest(_GuardianProtocolCmd.Stop)) return false;
            // True only when the server's handler approved the stop.
            return GetResponseStatus() == _GuardianProtocolStatus.OK;
        }
        #endregion
    }
}
