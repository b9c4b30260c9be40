/*
 * Runs the project's device and application protocols with a client and a device or server
 * instance joined by CPipe, an in-memory duplex byte link. Handlers on the answering side fill in
 * replies or record the arguments they get, and each test asserts the client's result and the
 * values that came through. The answering side's receive loop starts before the client calls and
 * is stopped in the finally block. A RealProxy listener captures calls on a listener interface, a
 * datagram test checks the byte conversion and CRC rejection, and a GSM handle test uses real
 * loopback TCP with a download path where no file can be created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Protocol.Application;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Protocol.Hardware.Downloadi;
using Priteren.Protocol.Hardware.GuardusGsm;
using Priteren.Protocol.Hardware.GuardusGx;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// Both ends of the project's protocols talking over an in-memory duplex link.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>One end of an in-memory duplex byte link.</summary>
        class CPipe : CBaseCommunication
        {
            /// <summary>
            /// Bytes sent by the peer land in this queue, and Receive and ReceiveByte take them out
            /// in order.
            /// </summary>
            BlockingCollection<byte> m_in = new BlockingCollection<byte>();
            CPipe m_peer;
            /// <summary>
            /// Each ReceiveByte waits this many milliseconds for a byte before giving up.
            /// </summary>
            int m_timeout = 500;
            /// <summary>
            /// The config is stored only so GetConfig can return whatever was set.
            /// </summary>
            CConfigCommunication m_config = new CConfigCommunication();

            /// <summary>
            /// Each end's peer points at the other, so anything one end sends is queued for the
            /// other to receive.
            /// </summary>
            public static CPipe Pair(out CPipe other)
            {
                CPipe a = new CPipe(), b = new CPipe();
                a.m_peer = b; b.m_peer = a; other = b;
                return a;
            }
            public override bool SetConfig(CConfigCommunication config) { m_config = config; return true; }
            public override CConfigCommunication GetConfig() { return m_config; }
            /// <summary>
            /// Purge drops every byte waiting in this end's queue and does not block.
            /// </summary>
            public override void Purge() { byte b; while (m_in.TryTake(out b)) { } }
            public override bool Open() { return true; }
            public override bool IsOpen() { return true; }
            public override bool Close() { return true; }
            /// <summary>
            /// Send only enqueues bytes on the peer, so it always returns true and never waits for
            /// the reader.
            /// </summary>
            public override bool Send(byte[] data, int offset, int dataLen) { for (int i = 0; i < dataLen; i++) m_peer.m_in.Add(data[offset + i]); return true; }
            public override bool Send(byte data) { m_peer.m_in.Add(data); return true; }
            /// <summary>
            /// Receive stops at dataLen bytes or at the first byte that does not arrive within the
            /// timeout, and it returns the count read. For example, asking for 10 bytes with 4
            /// queued returns 4 after one 500 ms wait.
            /// </summary>
            public override int Receive(byte[] data, int offset, int dataLen)
            {
                int i = 0;
                while (i < dataLen && ReceiveByte(ref data[offset + i])) i++;
                return i;
            }
            /// <summary>
            /// TryTake returns false when the timeout runs out, which the protocols see as no data.
            /// </summary>
            public override bool ReceiveByte(ref byte data) { return m_in.TryTake(out data, m_timeout); }
            public override bool SetTimeout(int timeout) { m_timeout = timeout; return true; }
            public override string GetCommPort() { return "pipe"; }
            public override void SetSpeed(int value) { }
        }

        [Fact]
        public void DownloadiV2_InterfaceIdAndLocalTimeout()
        {
            CPipe devEnd;
            CDownloadiV2Protocol client = new CDownloadiV2Protocol(CPipe.Pair(out devEnd));
            CDownloadiV2Protocol device = new CDownloadiV2Protocol(devEnd);
            int deviceTimeout = 0;
            // The handler fills the identifier passed by ref, and the protocol carries it back to
            // the client's GetInterfaceId.
            device.OnGetInterfaceId = (ref _InterfaceId id) =>
            {
                id.HardwareId = _InterfaceCode.DownloadUsb;
                id.AppFwVersion = new _Version(1, 2, 3);
                id.SerialNumber = 0x01020304;
                id.MaxBufferSize = 128;
                id.InterfaceName = "Download-i";
                return CDownloadiV2Protocol._ErrorCode.Ok;
            };
            // The timeout the client sets arrives here and is recorded for the assert.
            device.OnSetLocalTimeout = t => { deviceTimeout = t; return CDownloadiV2Protocol._ErrorCode.Ok; };
            device.StartReceive();
            try
            {
                _InterfaceId read = new _InterfaceId();
                Assert.True(client.GetInterfaceId(ref read, 1000));
                Assert.Equal(_InterfaceCode.DownloadUsb, read.HardwareId);
                Assert.Equal(new _Version(1, 2, 3), read.AppFwVersion);
                Assert.Equal(0x01020304u, read.SerialNumber);
                Assert.Equal("Download-i", read.InterfaceName);

                Assert.True(client.SetLocalTimeout(5000));
                Assert.Equal(5000, deviceTimeout);
            }
            finally { device.StopReceive(); }
        }

        [Fact]
        public void GxApp_ClockAndMemoryReadWrite()
        {
            CPipe devEnd;
            CGxFwAppProtocol client = new CGxFwAppProtocol(CPipe.Pair(out devEnd));
            CGxFwAppProtocol device = new CGxFwAppProtocol(devEnd);
            // The handlers index memory at address minus baseAddr, so every address used must fall
            // between baseAddr and baseAddr + 1023.
            uint baseAddr = client.GetDataMemoryAddr();
            byte[] memory = new byte[1024];
            DateTime clock = DateTime.MinValue;
            // The rest-day argument is ignored; only the date and time are kept for the later
            // read.
            device.OnTPSetClock = (dt, restDay) => { clock = dt; return CGxProtocol._GxErrorCode.Ok; };
            device.OnTPGetClock = (ref DateTime dt) => { dt = clock; return CGxProtocol._GxErrorCode.Ok; };
            // Reporting written equal to len tells the client that the whole block was stored.
            device.OnTPWrite = (uint address, byte[] data, ushort len, ref ushort written) =>
            {
                Array.Copy(data, 0, memory, address - baseAddr, len);
                written = len;
                return CGxProtocol._GxErrorCode.Ok;
            };
            device.OnTPRead = (uint address, ref byte[] data, ushort len, ref ushort read) =>
            {
                Array.Copy(memory, address - baseAddr, data, 0, len);
                read = len;
                return CGxProtocol._GxErrorCode.Ok;
            };
            device.StartReceive();
            try
            {
                DateTime now = new DateTime(2026, 3, 4, 5, 6, 7);
                DateTime readClock = DateTime.MinValue;
                Assert.True(client.TPSetClock(now, _RestDay.Mon, 1000));
                Assert.True(client.TPGetClock(ref readClock, 1000));
                // The round trip has to keep the exact value down to the second.
                Assert.Equal(now, readClock);

                // 300 bytes: ten write blocks of at most 32 bytes, three read blocks of at most 128
                byte[] data = new byte[300];
                // The pattern is i * 7 + 0xC0 truncated to a byte, so neighbouring bytes differ
                // and a misplaced block would show.
                for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 7 + 0xC0);
                // Starting at baseAddr + 16, the 300 bytes split into nine 32-byte writes plus one
                // of 12 bytes. They come back as reads of 128, 128 and 44 bytes.
                Assert.True(client.TPWrite(baseAddr + 16, data, 0, (ushort)data.Length, 1000));
                byte[] back = new byte[data.Length];
                Assert.True(client.TPRead(baseAddr + 16, ref back, 0, (ushort)back.Length, 1000));
                Assert.Equal(data, back);
            }
            finally { device.StopReceive(); }
        }

        [Fact]
        public void Gprs_SetConnectionInfoReachesTheCollectorWithEveryField()
        {
            CPipe devEnd;
            CCollectorGPRSProtocol client = new CCollectorGPRSProtocol(CPipe.Pair(out devEnd));
            CCollectorGPRSProtocol collector = new CCollectorGPRSProtocol(devEnd);
            // got is filled on the collector's receive thread from the handler's argument.
            CCollectorGPRSProtocol.CGPRSConnectionInfo got = null;
            collector.OnSetGPRSConnectionInfo = (CCollectorGPRSProtocol.CGPRSConnectionInfo info, ref string error) =>
            {
                got = info;
                // The error string set by ref travels back to the client and is compared below.
                error = "sem SIM";
                return CGxProtocol._GxErrorCode.Ok;
            };
            collector.StartReceive();
            try
            {
                CCollectorGPRSProtocol.CGPRSConnectionInfo sent = new CCollectorGPRSProtocol.CGPRSConnectionInfo();
                sent.Empty();
                sent.AccessPointName = "apn";
                sent.PrimaryDNS = IPAddress.Loopback;
                sent.DownloadAddress = "localhost";
                sent.DownloadPort = 5131;
                sent.ClearGuardusData = true;
                string gprsError = "";
                // The 1000 ms timeout bounds the wait for the collector's answer.
                Assert.True(client.SetGPRSConnectionInfo(sent, ref gprsError, 1000));
                Assert.Equal("sem SIM", gprsError);
                Assert.Equal("apn", got.AccessPointName);
                Assert.Equal(IPAddress.Loopback, got.PrimaryDNS);
                Assert.Equal(5131, got.DownloadPort);
                Assert.True(got.ClearGuardusData);
            }
            finally { collector.StopReceive(); }
        }

        [Fact]
        public void Guardian_IsAliveOverCrcFrame()
        {
            CPipe serverEnd;
            CGuardianProtocol client = new CGuardianProtocol();
            client.Communication = CPipe.Pair(out serverEnd);
            CGuardianProtocol server = new CGuardianProtocol();
            server.Communication = serverEnd;
            _GuardianProtocolStatus answer = _GuardianProtocolStatus.OK;
            // The handler returns the captured answer, so changing it changes the reply to the
            // next request.
            server.OnIsAlive = () => answer;
            server.StartReceive();
            try
            {
                Assert.True(client.SendIsAlive());
                answer = _GuardianProtocolStatus.ErrUnknown;
                // A non-OK status from the server must make SendIsAlive return false.
                Assert.False(client.SendIsAlive());
            }
            finally { server.StopReceive(); }
        }

        /// <summary>Records the last call made on a listener interface and answers its default (OK).</summary>
        class CRecordingListener : RealProxy
        {
            /// <summary>
            /// Method and Args hold only the most recent call and are overwritten by each new one.
            /// </summary>
            public string Method;
            public object[] Args;
            public CRecordingListener(Type listener) : base(listener) { }
            /// <summary>
            /// Every call made on the transparent proxy arrives here as a message.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                Method = call.MethodName;
                Args = call.Args;
                Type ret = ((MethodInfo)call.MethodBase).ReturnType;
                // A void method gets a null return value. Any other return type gets
                // Activator.CreateInstance of that type, which for an enum is its zero value.
                return new ReturnMessage(ret == typeof(void) ? null : Activator.CreateInstance(ret), null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void CommCenter_DownloadCommandAndProgrammingConfirmation()
        {
            CPipe serverEnd;
            CCommCenterCommunicationProtocol client = new CCommCenterCommunicationProtocol();
            client.Communication = CPipe.Pair(out serverEnd);
            CRecordingListener listener = new CRecordingListener(typeof(CCommCenterCommunicationProtocol.IEventListener));
            // The server is handed the transparent proxy, so its listener callbacks are recorded
            // instead of acted on.
            CCommCenterCommunicationProtocol server = new CCommCenterCommunicationProtocol((CCommCenterCommunicationProtocol.IEventListener)listener.GetTransparentProxy());
            server.Communication = serverEnd;
            server.StartReceive();
            try
            {
                Assert.True(client.SendDownloadCmd(0x12345678));
                // The recorded method name shows which listener callback the download command
                // reached.
                Assert.Equal("ProcessDownloadCmd", listener.Method);
                Assert.Equal(0x12345678u, (uint)listener.Args[0]);

                _ProgramSchedule schedule = new _ProgramSchedule();
                schedule.EnterpriseCode = 7; schedule.ServerCode = 8; schedule.ReaderCode = 9;
                schedule.DateTimeProgram = 1000; schedule.DateTimeSchedule = 2000; schedule.DataTimeProgrammed = 3000;
                Assert.True(client.SendProgrammingConfirmation(schedule));
                // Args[0] now belongs to the second call, because the listener keeps only the last
                // one.
                _ProgramSchedule got = (_ProgramSchedule)listener.Args[0];
                Assert.Equal(9, got.ReaderCode);
                Assert.Equal(3000u, got.DataTimeProgrammed);
            }
            finally { server.StopReceive(); }
        }

        [Fact]
        public void GuardusGsmDatagram_RoundTripAndCrcReject()
        {
            GuardusGsmDatagram d = new GuardusGsmDatagram();
            d.Control = 1; d.FunctionGroup = 2; d.Function = 3;
            d.Data = new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50 };
            // The CRC has to be set before the conversion to bytes so that the frame carries a
            // valid checksum.
            d.CRC = d.CRCCalc();
            byte[] wire = (byte[])d;

            // The explicit conversion from bytes parses the frame back and checks its CRC.
            GuardusGsmDatagram back = (GuardusGsmDatagram)wire;
            Assert.NotNull(back);
            Assert.Equal(3, back.Function);
            Assert.Equal(d.Data, back.Data);

            // One flipped bit in the serialized frame breaks the CRC, and the conversion then
            // yields null instead of a datagram.
            wire[9] ^= 0x01;
            Assert.Null((GuardusGsmDatagram)wire);
        }

        [Fact]
        public void GuardusGsm_DeviceDataThatCannotBeSavedIsReportedIncomplete()
        {
            // A real socket is needed because the handle takes a Socket, so a loopback listener on
            // a free port supplies one.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient device = new TcpClient();
            device.Connect((IPEndPoint)listener.LocalEndpoint);
            Socket socket = listener.AcceptSocket();
            listener.Stop();
            // A file where the download folder should be: no data file can be made there.
            string notAFolder = Path.GetTempFileName();
            BlockingCollection<_TransactionStatus> notices = new BlockingCollection<_TransactionStatus>();
            // Every path argument points at the same temporary file.
            GuardusGsmProtocolHandle handle = new GuardusGsmProtocolHandle(socket, notAFolder, notAFolder, notAFolder, notAFolder, false, null);
            // Each notification carries a _DownloadTransaction as its first argument. Its status
            // goes into a blocking collection so the test thread can wait for it.
            handle.OnNotify += (sender, e) => notices.Add(((_DownloadTransaction)((CNotifyArgs)e).Args[0]).Status);
            try
            {
                NetworkStream stream = device.GetStream();
                // The data command with the reader's serial, one block of data, then an empty block.
                foreach (byte[] data in new[] { new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 0x10, 0x20 }, new byte[0] })
                {
                    GuardusGsmDatagram d = new GuardusGsmDatagram();
                    d.Function = (byte)GuardusGsmProtocol._GUARDUS_GPRS_CMD_GROUP0.GuardusData;
                    d.Data = data;
                    d.CRC = d.CRCCalc();
                    Assert.True(d.WriteTo(stream));
                    // Each datagram has to be answered within 2000 ms before the next one is sent.
                    Assert.True(new GuardusGsmDatagram().ReadFrom(stream, 2000));
                }
                _TransactionStatus status;
                // The test waits up to five seconds for the handle to report how the download
                // ended.
                Assert.True(notices.TryTake(out status, 5000));
                Assert.Equal(_TransactionStatus.Incomplete, status);
            }
            finally
            {
                // Cancel stops the handle before the device socket is closed and the temporary
                // file is removed.
                handle.Cancel();
                device.Close();
                File.Delete(notAFolder);
            }
        }
    }
}
