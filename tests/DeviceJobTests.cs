using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DataModule;
using GuardusTools;
using PribeTix;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Data.Xml;
using Priteren.Downloadi;
using Priteren.Simulator;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// The device jobs of PribeTix and GuardusTools, run through their own classes against the
    /// simulated HID cable and reader.
    /// </summary>
    public class DeviceJobTests
    {
        public DeviceJobTests()
        {
            // xUnit builds a new instance for each test, so the variable is set before every test
            // touches the device classes.
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
        }

        /// <summary>PribeTix on a free port with a WebSocket client on loopback (the browser).</summary>
        class Browser : IDisposable
        {
            readonly object m_app;
            readonly ClientWebSocket m_ws = new ClientWebSocket();

            public Browser()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The type is found at runtime, and Activator matches constructors by argument
                // type, so the port must be boxed as decimal and not int.
                m_app = Activator.CreateInstance(typeof(GolCommReceiver).Assembly.GetType("PribeTix.PribeTix"), System.Drawing.SystemIcons.Application, IPAddress.Loopback, (decimal)port);
                // Connecting is bounded at 5 s so a server that fails to start fails the test.
                Assert.True(m_ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000));
            }

            /// <summary>Sends a frame; gives the replies up to the first one holding `until`.</summary>
            public List<string> Send(string frame, string until)
            {
                m_ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                return Until(until);
            }

            public List<string> Until(string until)
            {
                var replies = new List<string>();
                var buffer = new byte[4096];
                // An overall 15 s deadline on top of 5 s per receive. The failure message lists
                // the replies received so far.
                DateTime end = DateTime.Now.AddSeconds(15);
                // The Count check keeps Last() off an empty list. Every reply up to and including
                // the matching one is returned.
                while (replies.Count == 0 || !replies.Last().Contains(until))
                {
                    var r = m_ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(r.Wait(5000) && DateTime.Now < end, "no " + until + " in " + string.Join(" ", replies));
                    replies.Add(Encoding.UTF8.GetString(buffer, 0, r.Result.Count));
                }
                return replies;
            }

            public void Dispose()
            {
                m_ws.Abort();
                m_app.GetType().GetMethod("Stop").Invoke(m_app, null);
            }
        }

        /// <summary>
        /// Opens the interface. The tests wait for the reply holding "cmd":6 before sending
        /// anything else.
        /// </summary>
        const string HidCable = "{\"cmd\":1,\"iface\":{\"type\":166}}";

        [Fact]
        public void PribeTixReadIdentifierReturnsTheButtonRom()
        {
            using (var browser = new Browser())
            {
                Assert.Contains("\"st\":1,", browser.Send(HidCable, "\"cmd\":6,").Last());
                List<string> replies = browser.Send("{\"cmd\":2}", "\"st\":17,");
                // The second reply must carry status 16 before status 17 ends the exchange.
                Assert.Contains("\"st\":16,", replies[1]);
                // The identifier must be the simulator's button in _IdentifierCode's text form.
                Assert.Contains("\"identifier\":{\"serialNumber\":\"" + ((_IdentifierCode)CSimReader.Device.Button).ToString() + "\"}", replies.Last());
            }
        }

        [Fact]
        public void PribeTixReaderInfoReportsTheSimulatedReader()
        {
            using (var browser = new Browser())
            {
                browser.Send(HidCable, "\"cmd\":6,");
                string reply = browser.Send("{\"cmd\":3}", "\"st\":19,").Last();
                // The model's G5 reader (type 5), its serial number ROM and application version.
                Assert.Contains("\"reader\":{\"firmwareVersion\":\"2.5.0.0\",\"serialNumber\":\"7200000001E2400A\",\"type\":5}", reply);
            }
        }

        [Fact]
        public void PribeTixDownloadBridgesAServerFrameToTheReaderAndBack()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            byte[] reply = new byte[16];
            // Written by the server thread and read only after Join, which makes the write visible
            // here.
            int rlen = 0;
            // The server: greeting, 0.5 s, then a Guardus frame carrying the G command "read E2P
            // 0x28" (reply size 7, local timeout 1000 ms), ending in its inverted CRC8.
            var server = new Thread(() =>
            {
                try
                {
                    using (Socket s = listener.AcceptSocket())
                    {
                        s.Send(Encoding.ASCII.GetBytes("GolComm CONNECT R1Server\r\n"));
                        Thread.Sleep(500);
                        s.Send(new byte[] { 0x5A, 0x02, 0x07, 0xE8, 0x03, 0x05, 0x12, 0x28, 0x00, 0x41, 0xFA, 0x09 });
                        // After 10 s without a reply, Receive throws. The catch below swallows
                        // that, leaving rlen 0 so the final assert fails instead of the thread
                        // dying.
                        s.ReceiveTimeout = 10000;
                        rlen = s.Receive(reply);
                    }
                }
                catch (SocketException)
                {
                }
            });
            server.Start();
            try
            {
                using (var browser = new Browser())
                {
                    browser.Send(HidCable, "\"cmd\":6,");
                    // Status 7 ends the bridge, and status 8 must appear somewhere among the
                    // replies before it.
                    List<string> replies = browser.Send("{\"cmd\":4,\"server\":{\"address\":\"127.0.0.1\",\"port\":" + ((IPEndPoint)listener.LocalEndpoint).Port + "}}", "\"st\":7,");
                    Assert.Contains(replies, r => r.Contains("\"st\":8,"));
                    Assert.True(server.Join(5000));
                    browser.Until("\"st\":14,"); // the server's close ends the bridge
                }
            }
            finally
            {
                // Stopping the listener also makes a still-waiting AcceptSocket throw, which the
                // thread catches.
                listener.Stop();
            }
            // The reader's answer: ACK, its id block at E2P 0x28 (G5, hardware 1, firmware 0x11,
            // region 0) and the inverted CRC-16.
            Assert.Equal(new byte[] { 0x1A, 0x05, 0x01, 0x11, 0x00, 0xFB, 0x61 }, reply.Take(rlen));
        }

        [Fact]
        public void BootloaderScreenUpdatesTheSimulatedCable()
        {
            // As Main builds it: no interface, Run opens the HID cable itself.
            object form = Activator.CreateInstance(typeof(fmBootloaderFirmwareUpdate), new object[] { null });
            FieldInfo canceled = typeof(fmWorker).GetField("m_canceled", BindingFlags.Instance | BindingFlags.NonPublic);
            // A record or identify answered wrongly makes Run retry without end: cancel it then.
            var watchdog = new Timer(_ => canceled.SetValue(form, true), null, 10000, Timeout.Infinite);
            // Reading Handle creates the window handle before Run, as showing the form would.
            form.GetType().GetProperty("Handle").GetValue(form);
            typeof(fmBootloaderFirmwareUpdate).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            // Disposed as soon as Run returns, so it cannot cancel anything later.
            watchdog.Dispose();
            object list = typeof(fmWorker).GetField("m_logListView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            var items = (System.Collections.IEnumerable)list.GetType().BaseType.GetProperty("Items").GetValue(list);
            string[] log = items.Cast<object>().Select(i => (string)i.GetType().GetProperty("Text").GetValue(i)).ToArray();
            int sent = (int)typeof(fmWorker).GetProperty("ProgressBarValue").GetValue(form);
            ((IDisposable)form).Dispose();
            Assert.Contains("  Model:                   0xA6", log);
            Assert.Equal(6, sent); // the records of segments 0x00 and 0xF0, each acknowledged
            // No failed record and no cancel line, so the watchdog did not cut the run short.
            Assert.DoesNotContain(log, l => l.EndsWith(" : *") || l.StartsWith("Cancelado"));
            Assert.Contains("Atualização finalizada", log);
        }

        [Fact]
        public void M8000DownloadSavesTheProbeRecordsToAConvertibleFile()
        {
            var transactions = new List<_DownloadTransaction>();
            var download = new CDownloadM8000();
            // Notifications arrive from the download's own threads, hence the lock on every access
            // to the list.
            Assert.True(download.Open((s, e) =>
            {
                object info = ((CNotifyArgs)e).Args[0];
                if (info is _DownloadTransaction)
                    lock (transactions) transactions.Add((_DownloadTransaction)info);
            }));
            Func<_DownloadTransaction[]> notified = () => { lock (transactions) return transactions.ToArray(); };
            DateTime end = DateTime.Now.AddSeconds(10);
            // Polls every 100 ms until a Completed transaction is seen or 10 s pass.
            while (DateTime.Now < end && !notified().Any(t => t.Status == _TransactionStatus.Completed))
                Thread.Sleep(100);
            download.Close();
            _DownloadTransaction[] seen = notified();
            // At least a Started and a Completed notification.
            Assert.True(seen.Length >= 2, "no transaction");
            string serial = (string)M8000.Handler.s_M8000Mod.Serial;
            Assert.Equal(_TransactionStatus.Started, seen[0].Status);
            Assert.Equal(serial, seen[0].ReaderCode.ToString());
            Assert.Equal(_TransactionStatus.Completed, seen[1].Status);
            Assert.Equal(serial, seen[1].ReaderCode.ToString());
            // The data file, encrypted in the download folder, converts to one FullReport a record.
            string file = Path.Combine(CDataModuleControl.GetApplicationConfig().CommCenter.PathDownload, seen[1].FileName);
            // Decrypts in place, so the same path is then read as plain data.
            Assert.True(CUtil.DecryptFile(file));
            var xml = new MemoryStream();
            using (FileStream src = File.OpenRead(file))
                new M8000.data.CConvertM8000ToXmlData().ConvertToXml(src, xml);
            File.Delete(file);
            Assert.Equal(3, CGuardusXmlData.LoadFrom(new MemoryStream(xml.ToArray())).Reader.FullReport.Length);
        }
    }
}
