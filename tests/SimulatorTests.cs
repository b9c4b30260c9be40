using System;
using Priteren.Common.Structs;
using Priteren.Downloadi;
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
                Assert.True(hid.TPHandshake(_HandshakeMode.ApplicationTouch, 650));
                IGuardusAppProtocol protocol = hid.GetGuardusAppProtocol();
                byte[] data = new byte[300];
                byte[] back = new byte[300];
                new Random(7).NextBytes(data);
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
    }
}
