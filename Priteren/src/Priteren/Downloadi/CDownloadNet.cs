/*
 * Forms the base of a TCP download server. It registers itself as the listener of its own
 * CTCPServer, and the server's listen, connect, disconnect and error callbacks set Status. Every
 * Status assignment sends OnNotify an object[] of {InterfaceInfo, 0}. Subclasses supply
 * ProcessOnConnected, which handles each accepted socket while Status is Connecting. Open records
 * the port and callback and then activates the server; Close deactivates it.
 */
using Priteren.Communication;
using Priteren.Communication.TCPIP;
using System.Net.Sockets;
using System;

using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Common.Constants;

namespace Priteren.Downloadi
{
	/// <summary>
	/// Summary description for CDownloadNet.
	/// </summary>	
	public abstract class CDownloadNet:CTCPServer.IListner
	{
		public System.EventHandler OnNotify;
		protected CTCPServer	m_serverSocket;
		protected bool			m_isListening;	
		
		protected _DownloadInterfaceInfo	m_interfaceInfo;
		
		protected _InterfaceId m_interfaceId;
		
		// ****************** IMPLEMENTATIONS

		// assinc
		protected abstract void ProcessOnConnected(ref System.Net.Sockets.Socket socket);
		
		//*************************************
		// PROPERTIES
		//*************************************
		protected CTCPServer ServerSocket
		{
			get
			{
				return this.m_serverSocket;
			}
			set
			{
				this.m_serverSocket = value;
			}
		}
		public bool IsListening
		{
			get
			{
				return this.m_isListening;
			}
			protected set
			{
				this.m_isListening = value;
			}
		}
		public int Port
		{
			get
			{
				// Returns 0 when no server socket is set.
				return this.ServerSocket != null? this.ServerSocket.Port: 0;
			}
		}
		public _DownloadInterfaceInfo InterfaceInfo
		{
			get
			{
				return  this.m_interfaceInfo;
			}
			protected set
			{
				this.m_interfaceInfo = value;
			}
		}
		public _InterfaceId InterfaceId
		{
			get
			{
				return  this.m_interfaceId;
			}
			protected set
			{
				this.m_interfaceId = value;
			}
		}
		/// <summary>
		/// Unlike a change-only setter, this one notifies on every assignment, even when the value
		/// is unchanged.
		/// </summary>
		public _CommStatus Status
		{
			get
			{
				return this.m_interfaceInfo.Status;
			}
			protected set
			{
				this.m_interfaceInfo.Status = value;						
				this.SendEvent(this, new CNotifyArgs( new object[]{InterfaceInfo, (ushort)0} ) );
			}
		}
		//***********************************************
		// IMPLEMENTATIONS OF INTERFACE CTCPServer.IListner
		//
		void CTCPServer.IListner.OnConnect(ref Socket soc)
		{
			// Ready is set only after ProcessOnConnected returns, so an exception from the
			// subclass leaves Status at Connecting.
			this.Status = _CommStatus.Connecting;
			this.ProcessOnConnected( ref soc );
			this.Status = _CommStatus.Ready;
		}
		void CTCPServer.IListner.OnDisconnect(ref System.Net.Sockets.Socket soc)
		{
			// IsOpen reads IsListening, so after a disconnect the server reports closed.
			this.IsListening = false;
			this.Status = _CommStatus.Disconnected;
		}
		void CTCPServer.IListner.OnError(string ErroMessage, Socket soc, int ErroCode)
		{           
			this.Status = _CommStatus.Error;
		}
		void CTCPServer.IListner.OnListen()
		{                
			this.IsListening = true;
			this.Status = _CommStatus.Ready;
		}
		//
		//**************************************
		//
		public CDownloadNet()
		{                          
			this.InterfaceId = new _InterfaceId();                                              
			this.InterfaceInfo = new _DownloadInterfaceInfo();

			this.m_serverSocket = new CTCPServer();
			this.ServerSocket.AddListner( this );            
		}

		protected void SendEvent(object sender, System.EventArgs e)
		{
			if( this.OnNotify != null )
				this.OnNotify( sender, e);
		}
		//*************************************
		// METHODS IMPLEMENTATION OF INTERFACE CTCPServer.IListner - END
		//*************************************
		public virtual bool Open(int port, System.EventHandler onNotify)
		{
			try
			{
				// Status is set before OnNotify is replaced, so the Starting event goes to the
				// previous callback, if there is one.
				this.m_interfaceInfo.Port = port.ToString();
				this.Status = _CommStatus.Starting;
				this.OnNotify = onNotify;
	
				return m_serverSocket.Active( port );
			}
			catch( System.Exception )
			{
				return false;
			}
		}
		public bool IsOpen()
		{
			return this.IsListening;
		}
		public virtual bool Close()
		{
			bool ret = true;
			
			try
			{
				// A false result from Deactive is turned into an exception so that it takes the
				// same Error path as a thrown failure.
				if( !this.m_serverSocket.Deactive() )
					throw new System.Exception();
				
				this.Status = _CommStatus.Suspended;
			}
			catch
			{				
				this.Status = _CommStatus.Error;
				ret = false;
			}

			return ret;
		}
	}
}
