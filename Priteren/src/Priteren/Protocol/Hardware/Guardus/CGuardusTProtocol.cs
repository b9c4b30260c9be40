using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Communication;

namespace Priteren.Protocol.Hardware.Guardus
{
    /// <summary>
    /// Protocolo do Guardus T: o mesmo conjunto de comandos 1-Wire do Guardus G; o equipamento se
    /// identifica pelo tipo 0x81 (Coordinator) no número serial.
    /// </summary>
    public class CGuardusTProtocol : CGuardusGProtocol
    {
        private const byte _SERIAL_TYPE = 0x81;

        public CGuardusTProtocol(IDownloadiCommunication communication)
            : base(communication)
        {
        }

        public override bool TPReadGuardusId(ref _GuardusId guardusId, int timeout)
        {
            guardusId.Empty();
            _IdentifierCode serialNumber = new _IdentifierCode();
            if (!TPReadSerialNumber(ref serialNumber, timeout) || serialNumber.Type != _SERIAL_TYPE)
                return false;
            guardusId.SerialNumber = serialNumber;
            guardusId.Model = _GuardusType.GuardusT;
            return true;
        }
    }
}
