/*
 * Runs device jobs through CDownloadHID with the simulator switched on by an environment variable,
 * and asserts what the simulated reader returns. Two tests drive CGuardusGProtocol over scripted
 * CBaseCommunication subclasses to check the exact frame it sends, its rejection of a reply with a
 * bad CRC, and that memory transfers end with false when the reader refuses every packet. Tests
 * that use CDownloadHID open it, handshake where the reader's application protocol is needed, and
 * close it in a finally block.
 */
using System;
using System.Threading.Tasks;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Data.GuardusG;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Simulator;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// Device jobs of the programs through CDownloadHID, against the simulated cable and reader.
    /// </summary>
    public class SimulatorTests
    {
        public SimulatorTests()
        {
            // xUnit builds a new instance of the class for each test, so the variable is set
            // before every test, and it applies to the whole process.
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
        }

        [Fact]
        public void TBFirstReadsTheIdentifierButton()
        {
            CDownloadHID hid = new CDownloadHID();
            try
            {
                Assert.True(hid.Open());
                _IdentifierCode identifier = new _IdentifierCode();
                Assert.True(hid.TBFirst(ref identifier, 100));
                // The identifier is converted to bytes and compared with the button that the
                // simulated device carries.
                Assert.Equal(CSimReader.Device.Button, (byte[])identifier);
            }
            finally
            {
                hid.Close();
            }
        }

        [Fact]
        public void MemoryWrittenAfterHandshakeReadsBack()
        {
            CDownloadHID hid = new CDownloadHID();
            try
            {
                Assert.True(hid.Open());
                // The handshake must succeed before GetGuardusAppProtocol is asked for the
                // reader's protocol.
                Assert.True(hid.TPHandshake(_HandshakeMode.ApplicationTouch, 650));
                IGuardusAppProtocol protocol = hid.GetGuardusAppProtocol();
                byte[] data = new byte[300];
                byte[] back = new byte[300];
                new Random(7).NextBytes(data);
                // The test memory sits 0x2000 bytes past the start of data memory, and 300 bytes
                // are written there and read back.
                uint address = protocol.GetDataMemoryAddr() + 0x2000;
                Assert.True(protocol.TPWrite(address, data, 0, (ushort)data.Length, 1000));
                Assert.True(protocol.TPRead(address, ref back, 0, (ushort)back.Length, 1000));
                Assert.Equal(data, back);
            }
            finally
            {
                hid.Close();
            }
        }

        /// <summary>Keeps the frame sent and answers with Reply.</summary>
        class CG1Link : CBaseCommunication
        {
            /// <summary>
            /// Sent holds a copy of the last frame passed to Send, and Reply is what every Receive
            /// returns.
            /// </summary>
            public byte[] Sent, Reply;
            public override bool Send(byte[] data, int offset, int dataLen) { Sent = new byte[dataLen]; Array.Copy(data, offset, Sent, 0, dataLen); return true; }
            /// <summary>
            /// Receive copies all of Reply no matter what dataLen is, and returns Reply's length.
            /// </summary>
            public override int Receive(byte[] data, int offset, int dataLen) { Reply.CopyTo(data, offset); return Reply.Length; }
            public override bool SetConfig(CConfigCommunication config) { return true; }
            public override CConfigCommunication GetConfig() { return null; }
            public override void Purge() { }
            public override bool Open() { return true; }
            public override bool IsOpen() { return true; }
            public override bool Close() { return true; }
            /// <summary>
            /// Single-byte send and receive always fail, so only whole-frame calls are usable on
            /// this link.
            /// </summary>
            public override bool Send(byte data) { return false; }
            public override bool ReceiveByte(ref byte data) { return false; }
            public override bool SetTimeout(int timeout) { return true; }
            public override string GetCommPort() { return ""; }
            public override void SetSpeed(int value) { }
        }

        [Fact]
        public void GReadE2PSendsTheLegacyFrameAndChecksTheReplyCrc()
        {
            // The reply is 0x1A, four data bytes and two CRC bytes that are filled in below.
            byte[] reply = { 0x1A, 0x05, 0x01, 0x25, 0x00, 0, 0 };
            // The CRC-16 over the first five bytes is complemented and stored low byte first.
            ushort crc = (ushort)~CCRC16.Calc(CCRC16.ResetValue, reply, 5);
            reply[5] = (byte)crc;
            reply[6] = (byte)(crc >> 8);
            CG1Link link = new CG1Link { Reply = reply };
            byte[] data = new byte[4];
            // The call reads four bytes of E2P at address 0x28 with a 100 ms timeout.
            Assert.True(new CGuardusGProtocol(link).TPReadE2P(0x28, ref data, 0, 4, 100));
            // fmProtocolTest's TPLegacy frame: read E2P, address 0x0028 low byte first, ~CRC-16.
            Assert.Equal(new byte[] { 0x12, 0x28, 0x00, 0x41, 0xFA }, link.Sent);
            // The data returned is reply bytes 1 to 4, without the leading 0x1A and the CRC.
            Assert.Equal(new byte[] { 0x05, 0x01, 0x25, 0x00 }, data);
            // Flipping one CRC bit makes the same read fail.
            reply[6] ^= 1;
            Assert.False(new CGuardusGProtocol(link).TPReadE2P(0x28, ref data, 0, 4, 100));
        }

        /// <summary>Acknowledges each address and refuses each memory packet.</summary>
        class CRefusingLink : CG1Link
        {
            public override bool Send(byte[] data, int offset, int dataLen)
            {
                // A set-address frame gets 0x1A, the same first byte the E2P reply carries, and
                // any other frame gets 0x15. Both replies carry the complemented CRC of that one
                // byte.
                Reply = new byte[] { (byte)(data[offset] == (byte)_GuardusCommand.TPRX_SETADDR ? 0x1A : 0x15), 0, 0 };
                ushort crc = (ushort)~CCRC16.Calc(CCRC16.ResetValue, Reply, 1);
                Reply[1] = (byte)crc;
                Reply[2] = (byte)(crc >> 8);
                // The base class records the frame, so Sent still shows the last command.
                return base.Send(data, offset, dataLen);
            }
        }

        [Fact]
        public void GMemoryReadAndWriteEndWhenTheReaderRefusesEveryPacket()
        {
            CGuardusGProtocol g = new CGuardusGProtocol(new CRefusingLink());
            byte[] data = new byte[64];
            // The call runs on a task so that a protocol retrying without end fails the
            // five-second wait instead of hanging the test.
            Task<bool> write = Task.Run(() => g.TPWrite(0x100, data, 0, 64, 100));
            Assert.True(write.Wait(5000));
            Assert.False(write.Result);
            Task<bool> read = Task.Run(() => g.TPRead(0x100, ref data, 0, 64, 100));
            Assert.True(read.Wait(5000));
            Assert.False(read.Result);
        }

        [Fact]
        public void GReaderProgramAndVariablesSitAtTheMemoryMapOffsets()
        {
            CDownloadHID hid = new CDownloadHID();
            try
            {
                Assert.True(hid.Open());
                Assert.True(hid.TPHandshake(_HandshakeMode.ApplicationTouch, 650));
                // The cast expects the simulated reader to be served by CGuardusGProtocol.
                CGuardusGProtocol g = (CGuardusGProtocol)hid.GetGuardusAppProtocol();
                _GUARDPROG prog = new _GUARDPROG();
                _IdentifierCode serial = new _IdentifierCode();
                Assert.True(g.TPReadGuardProg(ref prog, 1000));
                Assert.True(g.TPReadSerialNumber(ref serial, 1000));
                Assert.Equal(0x72, serial.Type);
                // The serial number read on its own has to equal the one inside the guard program
                // block.
                Assert.Equal(serial, prog.SerialNumber);
                // The reader reports its state from 0x66 (CurrentState).
                Assert.True(g.TPSetLearningMode(_DownloaderProcess.PROGuard, _LearningMode.Add, 1000));
                _GuardusIdStatus status = new _GuardusIdStatus();
                Assert.True(g.TPReceiveStatusID(ref status, 1000));
                Assert.Equal((byte)_GuardusState.Learning, status.State);
                // Learning mode is set back to Off before the HID is closed.
                Assert.True(g.TPSetLearningMode(_DownloaderProcess.PROGuard, _LearningMode.Off, 1000));
            }
            finally
            {
                hid.Close();
            }
        }
    }
}
