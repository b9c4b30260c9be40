using System;
using Priteren.Common.Structs;
using Priteren.Communication;

namespace Priteren.Protocol.Hardware.GuardusGx
{
    /// <summary>
    /// Protocolo do monitor (bootloader) do Guardus Gx: comandos _GxMonCommand sobre o
    /// enquadramento C0/C1 de CGxProtocol.
    /// </summary>
    public class CGxFwMonProtocol : CGxProtocol
    {
        public CGxFwMonProtocol(IDownloadiCommunication communication)
            : base(communication)
        {
        }

        public bool TPQuery(int timeout)
        {
            return TPQuery((byte)_GxMonCommand.Query, timeout);
        }

        /// <summary>
        /// Reinicia o monitor; o comando não leva dados, como o Query.
        /// </summary>
        public bool TPReset(int timeout)
        {
            return TPQuery((byte)_GxMonCommand.Reset, timeout);
        }

        public bool TPRead(uint address, ref byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout)
        {
            _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
            return TPRead((byte)_GxMonCommand.Read, address, ref dataBuffer, dataOffset, dataLen, timeout, ref info);
        }

        public bool TPWrite(uint address, byte[] dataBuffer, int dataOffset, ushort dataLen, int timeout)
        {
            _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
            return TPWrite((byte)_GxMonCommand.Write, address, dataBuffer, dataOffset, dataLen, timeout, ref info);
        }
    }
}
