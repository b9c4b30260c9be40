/*
 * Drives PribeTix from outside: each WebSocket test starts the application on a free loopback port
 * through reflection, connects a client, sends one JSON command and checks the replies' cmd and st
 * fields, stopping the application in a finally block. One test speaks the WebSocket framing by
 * hand to check frames that arrive joined or split, one checks the About box text, and the
 * GolCommReceiver tests link the receiver to a raw loopback socket and wait on its events for up
 * to two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using PribeTix;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// PribeTix's jobs: the WebSocket server with a client on loopback, and the TCP server bridge.
    /// </summary>
    public class PribeTixTests
    {
        /// <summary>
        /// Binds port 0 so the system picks an unused port, reads it and releases it for PribeTix
        /// to open.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A complete HTTP upgrade request ending in the blank line; the tests also send only half
        /// of it, or send it and leave.
        /// </summary>
        private static readonly byte[] Upgrade = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");

        // Starts PribeTix on a free port; `dropped` clients leave right after their upgrade request, a
        // `stalled` one sends half of it and waits, then one sends a frame and gives the first `count` replies.
        private static List<string> Exchange(string frame, int count, int dropped = 0, bool stalled = false)
        {
            int port = FreePort();
            // PribeTix is a WinForms ApplicationContext: built and stopped through reflection, as the
            // test project has no System.Windows.Forms reference.
            Type type = typeof(GolCommReceiver).Assembly.GetType("PribeTix.PribeTix");
            // The constructor takes an icon, the address and the port as a decimal.
            object app = Activator.CreateInstance(type, System.Drawing.SystemIcons.Application, IPAddress.Loopback, (decimal)port);
            var ws = new ClientWebSocket();
            var replies = new List<string>();
            var half = new TcpClient();
            byte[] upgrade = Upgrade;
            try
            {
                for (int i = 0; i < dropped; i++)
                    using (var early = new TcpClient("127.0.0.1", port))
                        early.GetStream().Write(upgrade, 0, upgrade.Length);
                if (stalled)
                {
                    half.Connect("127.0.0.1", port);
                    // Half the request, with no closing blank line; the connection stays open
                    // until the finally block.
                    half.GetStream().Write(upgrade, 0, upgrade.Length / 2);
                }
                Assert.True(ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000));
                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                var buffer = new byte[4096];
                // Reading stops at count replies or after a receive that gets nothing within 5
                // seconds; each receive is taken as one whole message.
                while (replies.Count < count)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (!r.Wait(5000))
                        break;
                    replies.Add(Encoding.UTF8.GetString(buffer, 0, r.Result.Count));
                }
            }
            finally
            {
                half.Close();
                ws.Abort();
                // Stop runs even when an assertion above fails, so the server does not outlive the
                // test.
                type.GetMethod("Stop").Invoke(app, null);
            }
            Assert.Equal(count, replies.Count);
            return replies;
        }

        [Fact]
        public void VersionCommandAnswersTheFileVersion()
        {
            string version = typeof(GolCommReceiver).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            string reply = Exchange("{\"cmd\":7}", 1)[0];
            Assert.Contains("\"cmd\":7,", reply);
            Assert.Contains("\"version\":\"" + version + "\"", reply);
        }

        [Fact]
        public void ClientsLeavingRightAfterTheUpgradeDoNotLockTheServer()
        {
            // Two clients leave right after their upgrade request, before the browser-like client
            // connects.
            Assert.Contains("\"cmd\":7,", Exchange("{\"cmd\":7}", 1, 2)[0]);
        }

        [Fact]
        public void AClientStalledInTheHandshakeDoesNotKeepTheBrowserOut()
        {
            // One client sits half-way through its handshake while the other connects and is
            // answered.
            Assert.Contains("\"cmd\":7,", Exchange("{\"cmd\":7}", 1, 0, true)[0]);
        }

        [Fact]
        public void FramesJoinedInOneReadOrSplitOverTwoAreEachAnswered()
        {
            int port = FreePort();
            Type type = typeof(GolCommReceiver).Assembly.GetType("PribeTix.PribeTix");
            object app = Activator.CreateInstance(type, System.Drawing.SystemIcons.Application, IPAddress.Loopback, (decimal)port);
            var replies = new List<string>();
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    stream.Write(Upgrade, 0, Upgrade.Length);
                    // The server's handshake reply is read byte by byte up to its blank line, so
                    // no frame bytes are consumed with it.
                    string head = "";
                    while (!head.EndsWith("\r\n\r\n"))
                        head += (char)stream.ReadByte();
                    // Masked client text frames (mask 01 02 03 04).
                    Func<string, byte[]> masked = text =>
                    {
                        byte[] payload = Encoding.UTF8.GetBytes(text), f = new byte[6 + payload.Length];
                        // 0x81 is a final text frame; the high bit of the second byte marks it
                        // masked and the low seven hold the length, which stays under 126 for
                        // these payloads.
                        f[0] = 0x81; f[1] = (byte)(0x80 | payload.Length);
                        for (int i = 0; i < 4; i++) f[2 + i] = (byte)(i + 1);
                        // Each payload byte is XORed with mask byte i % 4, whose values are 1 to
                        // 4.
                        for (int i = 0; i < payload.Length; i++) f[6 + i] = (byte)(payload[i] ^ (i % 4 + 1));
                        return f;
                    };
                    byte[] seven = masked("{\"cmd\":7}"), unknown = masked("{\"cmd\":99}");
                    // Two complete frames go out in one write.
                    byte[] joined = seven.Concat(unknown).ToArray();
                    stream.Write(joined, 0, joined.Length);
                    // The pauses are there so each write tends to arrive as its own read: the
                    // second frame is cut after 5 bytes, inside its mask key, and its rest goes
                    // out together with one more whole frame.
                    Thread.Sleep(300);
                    stream.Write(unknown, 0, 5);
                    Thread.Sleep(300);
                    stream.Write(unknown, 5, unknown.Length - 5);
                    stream.Write(seven, 0, seven.Length);
                    for (int n = 0; n < 4; n++)
                    {
                        int b0 = stream.ReadByte(), len = stream.ReadByte();
                        // Server frames are unmasked; a length byte of 126 means a 16-bit
                        // big-endian length follows.
                        if (len == 126)
                            len = (stream.ReadByte() << 8) | stream.ReadByte();
                        byte[] text = new byte[len];
                        // Read can return fewer bytes than asked, so it loops until the payload is
                        // complete.
                        for (int read = 0; read < len; )
                            read += stream.Read(text, read, len - read);
                        replies.Add(Encoding.UTF8.GetString(text));
                    }
                }
            }
            finally
            {
                type.GetMethod("Stop").Invoke(app, null);
            }
            // Each command was sent twice, once in each arrangement, so each must be answered
            // twice.
            Assert.Equal(2, replies.FindAll(r => r.Contains("\"cmd\":7,")).Count);
            Assert.Equal(2, replies.FindAll(r => r.Contains("\"cmd\":99,")).Count);
        }

        [Fact]
        public void AboutBoxShowsTheProgramsTitleAndVersion()
        {
            Type type = typeof(GolCommReceiver).Assembly.GetType("PribeTix.fmAboutBox");
            using (var about = (IDisposable)Activator.CreateInstance(type))
            {
                Assert.Equal("fmAboutBox", type.GetProperty("Name").GetValue(about));
                // The info box is a non-public field declared on the form's base type, read
                // through reflection with its Text property.
                object info = type.BaseType.GetField("richTextBoxApplicationInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(about);
                Assert.EndsWith(typeof(GolCommReceiver).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, (string)info.GetType().GetProperty("Text").GetValue(info));
            }
        }

        [Fact]
        public void UnknownCommandAnswersStMinusOne()
        {
            string reply = Exchange("{\"cmd\":99}", 1)[0];
            Assert.Contains("\"cmd\":99,", reply);
            Assert.Contains("\"st\":-1,", reply);
        }

        [Fact]
        public void SetInterfaceOnAnAbsentSerialPortAnswersSt2()
        {
            // The set-interface command yields two replies; the second, cmd 6, carries st 2 for a
            // serial port that is not there.
            string reply = Exchange("{\"cmd\":1,\"iface\":{\"type\":4,\"port\":250}}", 2)[1];
            Assert.Contains("\"cmd\":6,", reply);
            Assert.Contains("\"st\":2,", reply);
        }

        [Fact]
        public void StopInterfaceAnswersSt4()
        {
            // The stop command likewise gets a second reply, cmd 6 with st 4.
            string reply = Exchange("{\"cmd\":5}", 2)[1];
            Assert.Contains("\"cmd\":6,", reply);
            Assert.Contains("\"st\":4,", reply);
        }

        // A GolCommReceiver on one end of a loopback socket pair; `server` is the other end.
        private static GolCommReceiver Bridge(out Socket server, Action<byte> onDli, Action onRead)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            server = listener.AcceptSocket();
            listener.Stop();
            var receiver = new GolCommReceiver(client.Client, null);
            // The handler stops the receiver before passing on the frame's Param, so tests need
            // not stop it after a DLI event.
            receiver.OnDliCommand += (s, e) => { receiver.Stop(); onDli(((GolCommReceiverAsyncObject)e).Frame.Param); };
            receiver.OnReceivingDataServer += (s, e) => onRead();
            receiver.Start();
            return receiver;
        }

        [Fact]
        public void DliFrameFromTheServerReachesTheDliPath()
        {
            Socket server;
            int param = -1;
            var done = new ManualResetEvent(false);
            Bridge(out server, p => { param = p; done.Set(); }, () => { });
            // These three raw bytes from the server reach OnDliCommand with Param 3.
            server.Send(new byte[] { 0x5A, 0x03, 0x00 });
            Assert.True(done.WaitOne(2000));
            Assert.Equal(3, param);
            server.Close();
        }

        [Fact]
        public void GuardusFrameWithoutDataFromTheServerReachesTheGuardusPath()
        {
            Socket server;
            var done = new ManualResetEvent(false);
            GolCommReceiver receiver = Bridge(out server, p => { }, () => { });
            receiver.OnGuardusCommand += (s, e) => done.Set();
            var frame = new GolCommTcpFrame() { CommandCode = 0x5A, Param = 2, ReplySize = 1, LocalTimeout = 100 };
            // The CRC is set from ProcessCrc after the other fields, and the byte[] cast gives the
            // bytes that are sent.
            frame.Crc = frame.ProcessCrc();
            server.Send((byte[])frame);
            Assert.True(done.WaitOne(2000));
            receiver.Stop();
            server.Close();
        }

        [Fact]
        public void ServerCloseEndsTheBridgeWithoutFlooding()
        {
            Socket server;
            int param = -1, reads = 0;
            var done = new ManualResetEvent(false);
            Bridge(out server, p => { param = p; done.Set(); }, () => Interlocked.Increment(ref reads));
            // Closing the server end alone must raise the DLI event with Param 4.
            server.Close();
            Assert.True(done.WaitOne(2000));
            // The pause gives any further reads time to be counted, so exactly one read event
            // shows the closed socket is not read again.
            Thread.Sleep(300);
            Assert.Equal(4, param);
            Assert.Equal(1, reads);
        }
    }
}
