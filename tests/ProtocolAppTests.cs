/*
 * Runs each application protocol with a client instance and a server instance joined by a real
 * loopback TCP connection from Link. Server callbacks record what arrives, and the test asserts
 * both the sender's result and the recorded values. The server's receive loop starts before the
 * client sends, and the finally blocks stop receiving and close both sockets. The firmware test
 * builds a scrambled Gx image and a G package in memory. It writes each one to a temporary file
 * and checks that each loader accepts its own format and rejects the other format and a corrupted
 * image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication.TCPIP;
using Priteren.Firmware;
using Priteren.Protocol.Application;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// The application protocols between GOL processes, both ends over a loopback socket, and the
    /// firmware file check.
    /// </summary>
    public class ProtocolAppTests
    {
        /// <summary>Client end connected over 127.0.0.1; the accepted end is handed over non-blocking as CTCPServer does.</summary>
        static CTCPClient Link(out CTCPClient serverEnd)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CTCPClient client = new CTCPClient(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(client.Open());
            // The client is already connected, so the accept returns at once. The listener can
            // then be stopped because only this one connection is needed.
            Socket socket = listener.AcceptSocket();
            listener.Stop();
            socket.Blocking = false;
            serverEnd = new CTCPClient(socket);
            return client;
        }

        [Fact]
        public void FileTransfer_SendFileInChunks()
        {
            // serverEnd is filled by Link and must be closed separately in the finally block,
            // because the server protocol only borrows it.
            CTCPClient serverEnd;
            CFileTransferProtocol client = new CFileTransferProtocol();
            client.Communication = Link(out serverEnd);
            CFileTransferProtocol server = new CFileTransferProtocol();
            server.Communication = serverEnd;
            string name = null; uint length = 0; bool closed = false;
            List<int> chunks = new List<int>();
            MemoryStream written = new MemoryStream();
            // The callbacks only record their arguments into locals and answer OK. The asserts
            // read those locals straight after SendFile returns, with no wait.
            server.OnCreateFile = (len, fileName) => { length = len; name = fileName; return _FTPStatus.OK; };
            server.OnWriteData = (data, len) => { chunks.Add(len); written.Write(data, 0, len); return _FTPStatus.OK; };
            server.OnCloseFile = () => { closed = true; return _FTPStatus.OK; };
            byte[] content = new byte[2000];
            // A fixed seed gives the same 2000 bytes on every run.
            new Random(4).NextBytes(content);
            // A Guid in "N" format keeps the name unique, and only the file name part is expected
            // to reach OnCreateFile.
            string path = Path.Combine(Path.GetTempPath(), "ftp_" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, content);
            // The server has to be receiving before SendFile, or the create, write and close
            // requests would find no listener.
            server.StartReceive();
            try
            {
                Assert.True(client.SendFile(path));
                Assert.Equal(Path.GetFileName(path), name);
                Assert.Equal(2000u, length);
                // Each chunk is at most 768 bytes, so 2000 bytes split into 768 + 768 + 464.
                Assert.Equal(new[] { 768, 768, 464 }, chunks);
                // Comparing the concatenated chunks with the source checks both the order and the
                // content of the data.
                Assert.Equal(content, written.ToArray());
                Assert.True(closed);
            }
            finally { server.StopReceive(); client.Communication.Close(); serverEnd.Close(); File.Delete(path); }
        }

#pragma warning disable 612
        [Fact]
        public void Config_SetConfigReachesTheServerAndFailsWhenItRejects()
        {
            // Two keys under one section are enough to show the structure reaching the server, and
            // the Host value is checked on arrival.
            IniHandler.IniStructure config = new IniHandler.IniStructure();
            config.SetValue("Server", "Port", "2001");
            config.SetValue("Server", "Host", "127.0.0.1");
            CTCPClient serverEnd;
            CConfigProtocol client = new CConfigProtocol();
            client.Communication = Link(out serverEnd);
            CConfigProtocol server = new CConfigProtocol();
            server.Communication = serverEnd;
            IniHandler.IniStructure received = null;
            _ConfigProtocolStatus answer = _ConfigProtocolStatus.OK;
            // The handler returns the captured answer variable, so changing answer later changes
            // the server's reply for the next request.
            server.OnSetConfig = c => { received = c; return answer; };
            server.StartReceive();
            try
            {
                Assert.True(client.SetConfig(config));
                Assert.Equal("127.0.0.1", received.GetValue("Server", "Host"));
                // A non-OK status from the handler must turn the client's SetConfig result into
                // false.
                answer = _ConfigProtocolStatus.errReceivingConfig;
                Assert.False(client.SetConfig(config));
                // Without a handler the server rejects the first entry.
                server.OnSetConfig = null;
                Assert.False(client.SetConfig(config));
            }
            finally { server.StopReceive(); client.Communication.Close(); serverEnd.Close(); }
        }
#pragma warning restore 612

        [Fact]
        public void Events_ServerNotifiesClientOfInterfaceUpdate()
        {
            CTCPClient serverEnd;
            CEventsProtocol client = new CEventsProtocol();
            client.Communication = Link(out serverEnd);
            // the host's side of an accepted Event connection (CGolApp.OnCommunicationConnectReceive)
            CEventsProtocol server = new CEventsProtocol();
            // The server's application code travels inside each event and is asserted on the
            // client side.
            server.ApplicationCode = _ApplicationCode.CommCenter;
            server.Communication = serverEnd;
            CEventsProtocolParam<_DownloadInterfaceInfo> got = null;
            ManualResetEvent arrived = new ManualResetEvent(false);
#pragma warning disable 612 // the obsolete delegate adapter is the listener the code offers
            client.OnInterfaceStatus = p => { got = p; arrived.Set(); return _EventsProtocolStatus.OK; };
#pragma warning restore 612
            server.StartReceive();
            // started guards StopSend in the finally block so the sender is only stopped if it was
            // actually started.
            bool started = false;
            try
            {
                // The client first asks the server to start sending and only then starts its own
                // receive loop to take the pushed events.
                Assert.True(started = client.SendStartSender());
                client.StartReceive();
                _DownloadInterfaceInfo info = new _DownloadInterfaceInfo { DownloadInterfaceCode = _InterfaceCode.DownloadUsb, Port = "COM3", Status = _CommStatus.Connected, IrSupport = true, InterfaceName = "Download-i" };
                // The second argument becomes the event's transaction code, checked as 7 below.
                Assert.True(server.AddToSend(info, 7));
                // Events arrive on the client's receive thread, so the test waits up to five
                // seconds for the handler to signal.
                Assert.True(arrived.WaitOne(5000));
                Assert.Equal(_ApplicationCode.CommCenter, got.ApplicationCode);
                Assert.Equal((ushort)7, got.TransactionCode);
                Assert.Equal(_GUIEvent.DownloadInterface, got.EventCode);
                // Equal on the struct compares every field, and IrSupport is checked again on its
                // own.
                Assert.Equal(info, got.Items[0]);
                Assert.True(got.Items[0].IrSupport);
            }
            finally
            {
                if (started) server.StopSend();
                client.StopReceive(); server.StopReceive(); client.Communication.Close(); serverEnd.Close();
            }
        }

        /// <summary>Inverse of the loader's per-address rotate left.</summary>
        static byte Scramble(byte b, int address) { int r = 2 + (address & 3); return (byte)((b >> r) | (b << (8 - r))); }

        [Fact]
        public void Firmware_FileCheckedAsTheSdkServerLoadsIt()
        {
            // Gx image: 18-byte header at address 0x4000, 300 image bytes after it
            const int hdrAddr = 0x4000, count = 300, low = hdrAddr + 18;
            // The plain image is 318 bytes: an 18-byte header followed by 300 image bytes.
            byte[] plain = new byte[18 + count];
            // Image bytes are i * 13 truncated to a byte, so for example byte 20 holds 260 & 0xFF
            // = 4.
            for (int i = 18; i < plain.Length; i++) plain[i] = (byte)(i * 13);
            // The nine header words are the header CRC placeholder and the CRC of the 300 image
            // bytes seeded with 0xFFFF. Word 5 packs hardware version 2 in the high byte and the
            // device type in the low byte. The last three words are the first image address
            // 0x4012, the last image address 0x4012 + 299 and the header address 0x4000.
            ushort[] words = { 0, CCITT.Calc(0xFFFF, plain, 18, count), 0x5678, 0x1234, 1203,
                (ushort)(2 << 8 | (byte)_GuardusType.GuardusG3), low, low + count - 1, hdrAddr };
            // Nine 16-bit words, each stored low byte first, fill exactly the 18 header bytes.
            for (int i = 0; i < words.Length; i++) { plain[2 * i] = (byte)words[i]; plain[2 * i + 1] = (byte)(words[i] >> 8); }
            // The header CRC covers bytes 2 to 17 only, so it leaves out its own two bytes, and it
            // is stored low byte first at offset 0.
            ushort hdrCrc = CCITT.Calc(0xFFFF, plain, 2, 16);
            plain[0] = (byte)hdrCrc; plain[1] = (byte)(hdrCrc >> 8);
            byte[] gxFile = new byte[plain.Length];
            // Each byte is rotated right by 2 to 5 bits, chosen by its file offset modulo 4. For
            // example, offset 5 gives a rotation of 3.
            for (int i = 0; i < gxFile.Length; i++) gxFile[i] = Scramble(plain[i], i);
            // G package: header id 0x4C48, compressed size 10, footer (type, hw, fw) at 14 + 10 + 1
            byte[] gFile = new byte[28];
            // The header id 0x4C48 is stored low byte first, followed by the compressed size 10.
            gFile[0] = 0x48; gFile[1] = 0x4C; gFile[2] = 10;
            // The footer holds the device type, hardware version 4 and the firmware byte 0x23,
            // which the asserts expect back as version 2.3.
            gFile[25] = (byte)_GuardusType.GuardusG5; gFile[26] = 4; gFile[27] = 0x23;

            // GetTempFileName creates an empty file, and that one path is reused for all three
            // contents.
            string path = Path.GetTempFileName();
            try
            {
                // CSDKServer.ProcessGetFirmwareVersionListCmd tries each file as G, then as Gx
                CGuardusGAppFirmware g = new CGuardusGAppFirmware();
                CGuardusGxAppFirmware gx = new CGuardusGxAppFirmware();
                File.WriteAllBytes(path, gxFile);
                // The G loader must refuse a Gx image, just as the server tries G first and then
                // falls back to Gx.
                Assert.False(g.LoadFrom(path));
                Assert.True(gx.LoadFrom(path));
                Assert.Equal(_GuardusType.GuardusG3, gx.DeviceType);
                Assert.Equal(2, gx.HardwareVersion);
                Assert.Equal(new _Version(1, 2, 3), gx.FirmwareVersion);

                // Byte 100 lies inside the image area, and one flipped bit there no longer matches
                // the stored image CRC.
                gxFile[100] ^= 0x10;
                File.WriteAllBytes(path, gxFile);
                Assert.False(gx.LoadFrom(path));

                File.WriteAllBytes(path, gFile);
                Assert.True(g.LoadFrom(path));
                Assert.Equal(_GuardusType.GuardusG5, g.DeviceType);
                Assert.Equal(4, g.HardwareVersion);
                Assert.Equal(new _Version(2, 3), g.FirmwareVersion);
            }
            finally { File.Delete(path); }
        }
    }
}
