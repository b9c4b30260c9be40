/*
 * Network download interface for Active Guard devices. The constructor labels the interface and
 * resets its info to a disconnected state. Each socket passed to ProcessOnConnected is wrapped in
 * a TCP client and served by a CProcessActiveGuard.
 */
using System.Net.Sockets;

using Priteren.Downloadi.ProcessCommunication;
using Priteren.Communication;
using Priteren.Communication.TCPIP;
using Priteren.Common;


namespace Priteren.Downloadi
{
    using Structs = Priteren.Common.Structs;
    using Constants = Priteren.Common.Constants;
    public class CDownloadActiveGuard : CDownloadNet
    {
        public CDownloadActiveGuard() 
            : base()
        {
            // Fields are set on a local and stored back through the setter in one assignment; the
            // interface info below follows the same pattern.
            Structs._InterfaceId interfaceId = this.InterfaceId;
            interfaceId.AppFwVersion        = new Priteren.Common.Structs._Version(0);
            interfaceId.HardwareId          = Constants._InterfaceCode.ActiveGuard;
            interfaceId.InterfaceName       = "Active Guard";
            interfaceId.MaxBufferSize       = 0;
            interfaceId.MonFwVersion        = new Priteren.Common.Structs._Version(0);
            interfaceId.SerialNumber        = 0;
            this.InterfaceId = interfaceId;

            Structs._DownloadInterfaceInfo    interfaceInfo                     = InterfaceInfo;
            // Reads the code from the m_interfaceId field, not from the local, so it depends on
            // the setter above having stored into that field.
            interfaceInfo.DownloadInterfaceCode                                 = m_interfaceId.HardwareId;
            interfaceInfo.InterfaceName                                         = interfaceId.InterfaceName;
            interfaceInfo.IrSupport                                             = false;
            interfaceInfo.Port                                                  = "0";
            interfaceInfo.Status                                                = Common.Constants._CommStatus.Disconnected;
            this.InterfaceInfo                                                  = interfaceInfo;
        }
        protected override void ProcessOnConnected(ref Socket socket)
        {
            // Status goes OnLine on each connection and is not reset here when the process ends.
            Status = Constants._CommStatus.OnLine;
            
            CProcessActiveGuard processActiveGuard = new CProcessActiveGuard(new CTCPClient(socket));
            // Execute is called directly on this call, not queued on a background worker as in the
            // GPRS interface.
            processActiveGuard.Execute();            
        }
    }
}
