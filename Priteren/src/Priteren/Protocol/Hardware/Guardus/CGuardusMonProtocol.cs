using System;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Protocol.Hardware.GuardusGx;

namespace Priteren.Protocol.Hardware.Guardus
{
    /// <summary>
    /// Protocolo do monitor do Guardus G3 clássico, usado para atualizar o firmware aplicativo:
    /// comandos _GxMonCommand sobre o enquadramento C0/C1; a imagem é gravada na Flash a partir de
    /// 0x00001000 (_GxMemoryMap.FlashMemory).
    /// </summary>
    public class CGuardusMonProtocol : CGxProtocol
    {
        public enum BeepType
        {
            BeepLedAll,
        }

        public CGuardusMonProtocol(IDownloadiCommunication communication)
            : base(communication)
        {
        }

        public bool TPMQuery(int timeout)
        {
            return TPQuery((byte)_GxMonCommand.Query, timeout);
        }

        /// <summary>
        /// Toca count bipes (com o LED aceso em BeepLedAll).
        /// </summary>
        public bool TPMBeepLed(BeepType type, int count, int timeout)
        {
            _GX_2007_NOTES[] notes = new _GX_2007_NOTES[count];
            for (int i = 0; i < count; i++)
                notes[i] = new _GX_2007_NOTES(_GxNotes.Beep[0].Frequency, _GxNotes.Beep[0].Duration, 100);
            return TPSignaling((byte)_GxMonCommand.Signaling, type == BeepType.BeepLedAll, notes, notes.Length, timeout);
        }

        /// <summary>
        /// Mantém o monitor ativo (o firmware aplicativo deixa de ser executado).
        /// </summary>
        public bool TPMActive(int timeout)
        {
            return TPEngage(_GxEngageMode.Monitor, timeout);
        }

        public bool TPMUpdate(byte[] data, int offset, int length, int timeout)
        {
            _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
            // TPWrite leva no máximo 65535 bytes por chamada.
            for (int written = 0; written < length; )
            {
                ushort blockLen = (ushort)Math.Min(length - written, UInt16.MaxValue);
                if (!TPWrite((byte)_GxMonCommand.Write, (uint)_GxMemoryMap.FlashMemory + (uint)written, data, offset + written, blockLen, timeout, ref info))
                    return false;
                written += blockLen;
            }
            return true;
        }
    }
}
