/*
 * Network download server that presents itself as the ISP interface and starts a background
 * Guardus download for each connected socket. The constructor reads the InterfaceId and
 * InterfaceInfo values, edits the copies and writes them back.
 */
using System.Text;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Communication.RS232;
using System.IO.Ports;
using Priteren.Common.Structs;
using Priteren.Common.Constants;
using Priteren.Communication.USB;
using Priteren.Communication.TCPIP;
using System.Net.Sockets;
namespace Priteren.Downloadi
{
    public class CRemoteiServer : CDownloadNet
    {

        protected const int _MAX_DATA_LEN_TO_RECV = 240;
        private const int _BUFFER_LEN = 512;
        private const int _MAX_DATA_LEN =128;

        public CRemoteiServer()
        {
            _InterfaceId id = InterfaceId;
            id.AppFwVersion = new _Version(0x00, 0x00, 0x00, 0x00);
            id.HardwareId = _InterfaceCode.TCPIP_ISP;
            id.InterfaceName = "Remote-i Net / ISP";
            id.MaxBufferSize = _MAX_DATA_LEN_TO_RECV;
            id.MonFwVersion = new _Version(0x00, 0x00, 0x00, 0x00);
            id.SerialNumber = 0x00000000;
            InterfaceId = id;

            _DownloadInterfaceInfo info = InterfaceInfo;
            info.DownloadInterfaceCode = m_interfaceId.HardwareId;
            info.InterfaceName = id.InterfaceName;
            info.IrSupport = false;
            info.Port = "0";
            info.Status = Priteren.Common.Constants._CommStatus.Disconnected;
            InterfaceInfo = info;

        }

        protected override void ProcessOnConnected(ref Socket socket)
        {
            // The plain ASCII greeting is written directly to the socket before any protocol
            // object takes over.
            socket.Send(Encoding.ASCII.GetBytes("CONNECT R1Server\r\n"));
                CRemoteiClient remoteiClient = new CRemoteiClient(ref socket);
                // This 10 s read timeout becomes the 2000 ms ceiling in CRemoteiClient's framed
                // Send.
                remoteiClient.SetTimeout(10 * 1000);
                Downloadi.ProcessCommunication.CProcessGuardus process = new ProcessCommunication.CProcessGuardus();
                process.OnNotify = OnNotify;
                // The server's OnNotify is passed on, so download events from every connection
                // reach the same handler.
                process.DownloadBg(remoteiClient);
        }
    }
}
