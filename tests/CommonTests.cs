/*
 * Checks helpers the protocol code depends on against fixed values: the CRC routines in
 * Priteren.Common.CRC, the CConvetToHexString format provider, and CInfraredBuffer, which writes a
 * framed, escaped payload and reads it back. Each test builds its input inline and shares no
 * state.
 */
using System;
using System.Text;
using Priteren.Common;
using Priteren.Protocol.C0C1Protocol;
using Xunit;

namespace Priteren.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CrcCheckValues()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 1-Wire ROM (family 02, CRC A2): the CRC over all 8 bytes is 0 (CDownloadiSerial).
            byte[] rom = { 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA2 };
            // Over the first 7 bytes the CRC equals the stored eighth byte, and running on over
            // that byte too leaves 0; that is how a whole ROM read is checked.
            Assert.Equal(0xA2, Priteren.Common.CRC.CCRC8.Calc(Priteren.Common.CRC.CCRC8.ResetValue, rom, 7));
            Assert.Equal(0, CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, rom, (uint)rom.Length));
            // Download-i request 5A 90 ~crc; a good reply leaves 0x35; the 4-argument form ends
            // before its end index.
            byte[] frame = { 0x5A, 0x90, 0 };
            // The complemented CRC of 5A 90 is stored in the third byte, so the frame carries its
            // own check value.
            frame[2] = (byte)~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, frame, 0, 2);
            Assert.Equal(0x7E, frame[2]);
            Assert.Equal(0x35, CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, frame, 0, 3));
            Assert.Equal(0xEE, (byte)~CRC.CCRC8.Calc(CRC.CCRC8.ResetValue, frame, 1, 2));

            Assert.Equal(0xBB3D, Priteren.Common.CRC.CCRC16.Calc(Priteren.Common.CRC.CCRC16.ResetValue, check, check.Length));
            Assert.Equal(0x906E, (ushort)~Priteren.Common.CRC.CCITT.Calc(Priteren.Common.CRC.CCITT.ResetValue, check, check.Length));
            // CCRC32.Calc applies no final inversion: started from all ones, it returns the
            // complement of the check value, so callers complement it themselves.
            Assert.Equal(~0xCBF43926u, CRC.CCRC32.Calc(0xFFFFFFFF, check, check.Length));
        }

        [Fact]
        public void HexFormatterMasksNegativesToTheirWidthAndFormatsFloats()
        {
            CConvetToHexString hex = new CConvetToHexString();
            // The number after the colon is the digit count; -1 as an sbyte is masked to two hex
            // digits, FF.
            Assert.Equal("FF", string.Format(hex, "{0:2}", (sbyte)-1));
            Assert.Equal("000A", string.Format(hex, "{0:4}", 10f));
        }

        [Fact]
        public void InfraredFrameDecodesToItsPayloadAndRejectsABadCrc()
        {
            CInfraredBuffer send = new CInfraredBuffer();
            send.Reset();
            send.AddData((byte)0xA3);
            send.AddData((byte)0xC0);
            send.AddData((ushort)0x7DC1);
            send.AddData("Gx");
            send.Close();
            // Each escaped byte is written as 7D followed by the byte XOR 0x20, so C0 becomes 7D
            // E0, 7D becomes 7D 5D and C1 becomes 7D E1.
            byte[] frame = send.DataBuffer;
            // BOF, payload big-endian with C0/7D/C1 escaped, NUL, CRC (2 bytes), EOF.
            Assert.Equal(new byte[] { 0xC0, 0xA3, 0x7D, 0xE0, 0x7D, 0x5D, 0x7D, 0xE1, 0x47, 0x78, 0 }, new ArraySegment<byte>(frame, 0, 11));
            Assert.Equal(14, send.DataLen);
            Assert.Equal(14, frame.Length);
            Assert.Equal(0xC1, frame[13]);

            // As CHardwareProtocol.Receive hands it over: the frame at the start of a larger buffer.
            byte[] received = new byte[256];
            Array.Copy(frame, received, frame.Length);
            CInfraredBuffer receive = new CInfraredBuffer();
            // DataLen, not the 256-byte buffer length, marks where the frame ends.
            receive.DataBuffer = received;
            receive.DataLen = frame.Length;
            Assert.True(receive.First());
            Assert.Equal(0xA3, receive.GetNextByte());
            Assert.Equal(0xC0, receive.GetNextByte());
            Assert.Equal(0x7DC1, receive.GetNextWord());
            Assert.Equal("Gx", receive.GetNextString());
            Assert.Equal(receive.DataLen, (int)receive.Position);

            // Flipping one bit of the first payload byte breaks the CRC, so First rejects the
            // frame; DataLen still holds 14 from above.
            frame[1] ^= 1;
            receive.DataBuffer = frame;
            Assert.False(receive.First());
        }
    }
}
