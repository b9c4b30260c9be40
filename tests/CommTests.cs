using System.Net;
using System.Net.Sockets;
using System.Threading;
using Priteren.Communication.TCPIP;
using Priteren.Protocol.Hardware.CollectorGprs;
using Xunit;

namespace Priteren.Tests
{
    public class CommTests
    {
        [Fact]
        public void AcceptedNonBlockingSocketWaitsForWhatTheClientSends()
        {
            // Port 0 lets the system pick a free port. The probe is stopped again so the server
            // can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new CTCPServer();
            Socket accepted = null;
            var connected = new ManualResetEvent(false);
            // The accepted socket is handed out through the event. The wait on `connected` is
            // bounded at 2 s, so a connection that never arrives fails the test instead of hanging
            // it.
            server.OnConnect += (ref Socket s) => { accepted = s; connected.Set(); };
            Assert.True(server.Active(port));
            try
            {
                var client = new CTCPClient(IPAddress.Loopback, port);
                Assert.True(client.Open());
                Assert.True(connected.WaitOne(2000));
                var peer = new CTCPClient(accepted);

                byte[] frame = { 0xC0, 0x01, 0x7D, 0xC1 };
                // The send is delayed 200 ms so that Receive on the accepted socket finds no data
                // yet and has to wait for it.
                new Thread(() => { Thread.Sleep(200); client.Send(frame, 0, frame.Length); }).Start();
                byte[] received = new byte[4];
                Assert.Equal(4, peer.Receive(received, 0, 4));
                Assert.Equal(frame, received);
                client.Close();
            }
            finally
            {
                server.Deactive();
            }
        }

        [Fact]
        public void CollectorGetsTheEndOfTransmissionSentAtTimeoutZero()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var device = new TcpClient();
                device.Connect((IPEndPoint)listener.LocalEndpoint);
                // The protocol writes on the server side of the accepted socket, and the TcpClient
                // stands in for the device.
                var protocol = new CCollectorGPRSProtocol(new CTCPClient(listener.AcceptSocket()));
                Assert.True(protocol.SendEndOfTransmition());
                // A 2 s read timeout turns a missing frame into a failure rather than a hang.
                device.ReceiveTimeout = 2000;
                byte[] frame = new byte[16];
                int n = device.GetStream().Read(frame, 0, frame.Length);
                Assert.Equal(new byte[] { 0xC0, (byte)CCollectorGPRSProtocol._GPRSAppCommand.EndOfTransmition }, new[] { frame[0], frame[1] });
                // n - 1 indexes the last byte actually read, so the closing 0xC1 is checked
                // wherever the frame ends.
                Assert.Equal(0xC1, frame[n - 1]);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
