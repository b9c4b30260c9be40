/*
 * Exception that carries a CommCenter protocol status next to its message; it hides the inherited
 * ProtocolStatus, and the status defaults to ErrUnknown.
 */
using Priteren.Common;
using Priteren.Protocol.Application;

namespace Priteren.Pelnevik.SDK
{
	public class CSDKServerException : CExceptionLog 
	{
		#region Attributes

		private CCommCenterCommunicationProtocol._Status m_protocolStatus = CCommCenterCommunicationProtocol._Status.ErrUnknown;

		#endregion

		#region Properties

		public new CCommCenterCommunicationProtocol._Status ProtocolStatus
		{
			get { return this.m_protocolStatus; }
			set { this.m_protocolStatus = value; }
		}

		#endregion

		#region Constructors
		public CSDKServerException(string message, CCommCenterCommunicationProtocol._Status protocolStatus):
			base(message)
		{
			this.ProtocolStatus = protocolStatus;
		}

		#endregion

	}
}
