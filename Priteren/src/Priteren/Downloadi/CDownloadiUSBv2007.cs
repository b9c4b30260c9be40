/*
 * Implements the Download-i USB interface, which can send either over 1-Wire or over IR.
 * m_sendToIR selects the path, and it decides the buffer sizes, how Send frames data and which
 * protocol handshake applies. IR can be selected only when Open found firmware built after
 * USB_IR_DATETIME. TPHandshake first runs the handshake for the requested mode and then chooses
 * the application protocol by probing the device, and both steps must succeed.
 */
namespace Priteren.Downloadi
{
/// <summary>
/// Classe que implementa os métodos para comunicação com leitoras (TP1/G1).
/// </summary>	
	 public class CDownloadiUSBv2007:CDownloadiUSB
	{
		/// <summary>
		/// Sizes by path: 1-Wire sends 32 and receives 240 bytes, IR sends 32 and receives 128
		/// bytes.
		/// </summary>
		const int _MAX_DATA_LEN = 240;
	
		const int _MAX_DATA_LEN_IR_TO_SEND = 32;
		const int _MAX_DATA_LEN_IR = 128;
		const int _MAX_DATA_LEN_TO_SEND = 32;
		const int _MAX_DATA_LEN_TO_RECV = _MAX_DATA_LEN;
	
		/// <summary>
		/// Only a build date strictly later than this enables IR; an equal date does not.
		/// </summary>
		protected static System.DateTime USB_IR_DATETIME = new System.DateTime(2007,8,19);
	
		private bool m_sendToIR;
	
		public CDownloadiUSBv2007(int port):base(port)
		{
			m_sendToIR = false;	
		}
		~CDownloadiUSBv2007()
		{
		}
		//------------------------------------------------------------------------------
		//  OVERRIDE
		//------------------------------------------------------------------------------
		public override bool Open()
		{										     
			System.DateTime buildDate = System.DateTime.MinValue;
	
			bool b = base.Open();		
			if( b  )
			{
				// IR support is turned on only when the base Open succeeds, the build date can be
				// read and it is later than the threshold. Otherwise m_irSupport is left as it
				// was.
				if( GetBuildDate(ref buildDate) && buildDate > CDownloadiUSBv2007.USB_IR_DATETIME )					
					m_irSupport = true;
			} 
	
			return b;
		}
			  
		/// <summary>
		/// Ignores errorCode and timeout, waits 3 seconds and always reports success.
		/// </summary>
		public override bool ResetInterface( Priteren.Protocol.C0C1Protocol.CHardwareProtocol._ErrorCode errorCode, int timeout)	
		{
			System.Threading.Thread.Sleep(3000);
			return true;
		}
		public override bool GetInterfaceId( ref Priteren.Common.Structs._InterfaceId interfaceId, int timeout )
		{      
			try
			{
				interfaceId.Empty();
				interfaceId.HardwareId = (Priteren.Common.Constants._InterfaceCode)Common.Constants._InterfaceType.USBv2007;
				interfaceId.InterfaceName = "Download-i USB";
				// Reports the 1-Wire receive size of 240, whichever path is selected.
				interfaceId.MaxBufferSize = CDownloadiUSBv2007._MAX_DATA_LEN;
				interfaceId.AppFwVersion = (Common.Structs._Version) GetFwVersion();
				interfaceId.SerialNumber = GetSerialNumber();
				return true;
			}
			catch(System.Exception )
			{
				return false;
			}
		}
		/// <summary>
		/// Unknown modes return false. Both touch and 1-Wire modes use the 1-Wire handshake and
		/// differ only in the device type they pass.
		/// </summary>
		public override bool TPHandshake(_HandshakeMode mode, int timeout )
		{
			bool b = false;
			
			if ( mode == _HandshakeMode.ApplicationIr )
			{
				if( this.HandshakeIr(timeout) && ChooseGxProtocol(timeout) )
					b = true;
			}
			else if ( mode == _HandshakeMode.Application1Wire )
			{
				if( this.Handshake1Wire(Common.Constants._DeviceType.GuardusG, timeout) && ChooseProtocol(timeout) )
					b = true;
			}
			else if ( mode == _HandshakeMode.ApplicationTouch )
			{
				if( this.Handshake1Wire(Common.Constants._DeviceType.GuardusT, timeout) && ChooseProtocol(timeout) )
					b = true;
			}
			return b;
		}
	
		public override bool SetLocalTimeout(int timeout)
		{
			return SetTimeout(timeout);
		}
		/// <summary>
		/// A serial read through the T protocol whose type is 129 selects the T protocol. Otherwise
		/// the G protocol is chosen if the Guardus id can be read, unless IR is selected and the
		/// device is a G3 at hardware version 3 or later. The result only says whether some
		/// application protocol is set.
		/// </summary>
		public override bool ChooseProtocol( int timeout )
		{				
			Common.Structs._GuardusId guardusId = new Common.Structs._GuardusId();
			Common.Structs._IdentifierCode serialNumber = new Common.Structs._IdentifierCode();
						
			if( m_guardusT.TPReadSerialNumber(ref serialNumber, timeout) && serialNumber.Type == 129 )
				m_guardusAppProtocol = m_guardusT;
			else if( ((Priteren.Protocol.Hardware.Guardus.CGuadusProtocol)m_guardusG).TPReadGuardusId(ref guardusId, timeout) )
			{
				if( !m_sendToIR || guardusId.Model != Priteren.Common.Constants._GuardusType.GuardusG3 || guardusId.HardwareVersion < 3 )
					m_guardusAppProtocol = m_guardusG;
			}
	
			return( m_guardusAppProtocol != null );
		}
		//--------------------------------------------------------------------------
		//		MÉTODOS HERDADOS DA INTERFACES IR/USB
		//--------------------------------------------------------------------------
		public override bool SetTo1Wire()
		{
			m_sendToIR = false;
			return true;
		}
		/// <summary>
		/// The mode switches only when IR is supported, and the return value tells the caller
		/// whether it did.
		/// </summary>
		public override bool SetToIr()
		{
			if( this.m_irSupport )
				m_sendToIR = true;
			return this.m_irSupport;
		}
		//--------------------------------------------------------------------------
		//		MÉTODOS OVERRIDE GERAIS
		//--------------------------------------------------------------------------
		//	Método retorna o tamanho de dados para o buffer de envio.
		public override int GetMaxBufferSizeToSend() 
		{
			if( m_sendToIR )
				return _MAX_DATA_LEN_IR_TO_SEND;
				
			return CDownloadiUSBv2007._MAX_DATA_LEN_TO_SEND;
		}
		public override int GetMaxBufferSizeToReceive() 
		{ 
			if( m_sendToIR )
				return CDownloadiUSBv2007._MAX_DATA_LEN_IR;
	
			return CDownloadiUSBv2007._MAX_DATA_LEN_TO_RECV;
		}
		/// <summary>
		/// Forces 1-Wire mode and sends a 3-byte frame whose last byte is the complemented CRC8 of
		/// the first two. Success needs 2 reply bytes with a nonzero first byte and a second byte
		/// equal to the complemented CRC8 of the first.
		/// </summary>
		protected bool Handshake1Wire( Common.Constants._DeviceType deviceType, int timeout )
		{
			this.SetTo1Wire();
			
			// s = 5A + CRC8(5A, 97/99, 00 !)
			byte[] sndbuffer = new byte[] {0x5A, (deviceType == Common.Constants._DeviceType.GuardusT ) ? (byte)151 : (byte)153, 0 };
			sndbuffer[2] = (byte)~Priteren.Common.CRC.CCRC8.Calc((byte)0, sndbuffer, 2 );
			byte[] rcvbuffer = new byte[2];
			
			this.SetTimeout(timeout);
			base.Send(sndbuffer, 0, 3);
			int nrd = base.Receive(rcvbuffer, 0, 2);
										
			return nrd < 2 || rcvbuffer[0] == 0 ? false : ( (byte)~Priteren.Common.CRC.CCRC8.Calc( (byte)0, rcvbuffer[0]) == rcvbuffer[1] ); 
		}
		/// <summary>
		/// Fails at once without IR support. Otherwise a TPNop is sent, followed by a 50 ms pause,
		/// before engaging in application mode.
		/// </summary>
		protected bool HandshakeIr( int timeout )
		{				
			if( !this.SetToIr() )
				return false;

			this.m_guardusGx.TPNop(850, _MAX_DATA_LEN_IR);
			System.Threading.Thread.Sleep(50);
	
			return m_guardusGx.TPEngage(Priteren.Protocol.Hardware.GuardusGx.CGxProtocol._GxEngageMode.Application, timeout );
		}
		public uint GetSerialNumber()
		{
			return 0;
		}
		public ushort GetFwVersion()
		{
			return 0;
		}
		
		/// <summary>
		/// Este método envia para a interface selecionada
		/// </summary>
		public override bool Send( byte[] databuffer, int offset, int dataLen )
		{
			// On the 1-Wire path the expected reply length in m_bytesToReceive is passed along
			// with the data.
			return ( m_sendToIR ) ? this.SendToIr( databuffer, offset, dataLen) : this.SendTo1Wire( databuffer, offset, dataLen, this.m_bytesToReceive );
		}
		public bool SendToIr( byte[] databuffer, int offset, int dataLen )
		{
			bool b=false;
			
			try
			{		
				// The timeout is a third of ReadTimeout, kept between 1 and 2000. For example,
				// 9000 gives 2000, 300 gives 100, and 2 gives 0, which is raised to 1.
				ushort timeout = (ushort)System.Math.Min(2000, System.Math.Max(1, Configuration.ReadTimeout/3) );                     
				this.m_USBSendBuffer[0] = 0x5A;					//(0) Usbid : 0x5A
				this.m_USBSendBuffer[1] = 0x82;					//(1) Pdutype
				this.m_USBSendBuffer[2] = 250;					//(2) blt - 250 
				Common.CUtil.EncodeWordLSB(this.m_USBSendBuffer, timeout, 3);		//(3,4) Timeout.
				// The length fits in one byte; the 32-byte IR send limit keeps dataLen in range.
				this.m_USBSendBuffer[5] = (byte)dataLen;                            //(5) Len data
				// Data is copied from offset; frame length is dataLen plus
				// 6 header bytes plus 1 CRC byte.
				System.Array.Copy( databuffer, offset, m_USBSendBuffer, 6, dataLen);
				// The CRC covers the 6 header bytes and the data. For 10 data bytes it is computed
				// over 16 bytes, stored at index 16, and 17 bytes are sent.
				this.m_USBSendBuffer[dataLen+6] = (byte)~Priteren.Common.CRC.CCRC8.Calc( (byte)0, m_USBSendBuffer, (uint)dataLen + 6);
	
				//write
				b = base.Send( m_USBSendBuffer, 0, dataLen+6+1 );
			}
			catch( System.Exception )
			{                               
				b = false;
			}

			return b;
		}
		//--------------------------------------------------------------------------
		//		MÉTODOS ABSTRATOS
		//--------------------------------------------------------------------------
		public override void SetSpeed(int value){}
	}
}
