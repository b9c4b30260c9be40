using Priteren.Common;
using Priteren.Common.CRC;

namespace Priteren.Protocol.Hardware.Guardus
{
    /// <summary>
    /// A G (1-Wire) frame: words low byte first; Close adds the inverted CRC-16 of the frame, low
    /// byte first. A reply longer than ACK and one status byte ends with the same CRC of the
    /// bytes before it: Decode checks it and leaves the frame without it.
    /// </summary>
    public class CG1Frame : CG1Buffer
    {
        protected override bool LowByteFirst { get { return true; } }

        public override int Close()
        {
            AddData((ushort)~CCRC16.Calc(CCRC16.ResetValue, DataBuffer, DataLen));
            return base.Close();
        }

        public override int Decode(ref byte[] dataBuffer, int bufferLen)
        {
            if (bufferLen <= 2)
                return bufferLen;
            bufferLen -= 2;
            return (ushort)~CCRC16.Calc(CCRC16.ResetValue, dataBuffer, bufferLen) == (dataBuffer[bufferLen] | dataBuffer[bufferLen + 1] << 8) ? bufferLen : 0;
        }
    }
}
