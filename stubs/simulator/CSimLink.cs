// Stand-in parts of the simulated HID cable and reader (see CSimReader.cs): the HID stream that
// usbGenericHidCommunication gets instead of a HidSharp one, the in-memory link over which the
// library's own device-side protocol classes receive one frame and send their reply, and those
// classes with their receive loop run on demand.
using System;
using System.Collections.Generic;
using System.IO;
using Priteren.Common;
using Priteren.Communication;
using Priteren.Protocol.Hardware.Downloadi;
using Priteren.Protocol.Hardware.GuardusGx;

namespace Priteren.Simulator
{
    /// <summary>
    /// One handle on the simulated cable, used as HidSharp's HidStream: a Write is one output
    /// report, a Read one input report (report id first); Read throws TimeoutException after
    /// ReadTimeout ms.
    /// </summary>
    internal class CSimHidStream : Stream
    {
        private readonly CSimReader m_device;

        public CSimHidStream(CSimReader device)
        {
            m_device = device;
        }

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public override bool CanTimeout { get { return true; } }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] report = m_device.Read(ReadTimeout);
            count = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, count);
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_device.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Device end of the link: the protocol reads the frame given to Exchange byte by byte and
    /// its reply is collected. It counts as open while unread bytes remain, so the protocol's
    /// receive loop ends after the frame.
    /// </summary>
    internal class CSimLink : IDownloadiCommunication
    {
        private byte[] m_in = new byte[0];
        private int m_position;
        private readonly List<byte> m_out = new List<byte>();
        private CConfigCommunication m_config = new CConfigCommunication();

        public byte[] Exchange(byte[] frame, Action process)
        {
            m_in = frame;
            m_position = 0;
            m_out.Clear();
            process();
            m_position = m_in.Length;
            return m_out.ToArray();
        }

        public bool IsOpen()
        {
            return m_position < m_in.Length;
        }

        public bool ReceiveByte(ref byte data)
        {
            if (!IsOpen())
                return false;
            data = m_in[m_position++];
            return true;
        }

        public int Receive(byte[] data, int offset, int dataLen)
        {
            int count = 0;
            while (count < dataLen && ReceiveByte(ref data[offset + count]))
                count++;
            return count;
        }

        public bool Send(byte[] data, int offset, int dataLen)
        {
            for (int i = 0; i < dataLen; i++)
                m_out.Add(data[offset + i]);
            return true;
        }

        public bool Send(byte data)
        {
            m_out.Add(data);
            return true;
        }

        public bool SetConfig(CConfigCommunication config)
        {
            m_config = config;
            return true;
        }

        public CConfigCommunication GetConfig() { return m_config; }
        public void SetBytesToReceive(int bytesToReceive) { }
        public void Purge() { }
        public bool Open() { return true; }
        public bool Close() { return true; }
        public bool SetTimeout(int timeout) { return true; }
        public string GetCommPort() { return "SIM"; }
        public int GetMaxBufferSizeToSend() { return 245; }
        public int GetMaxBufferSizeToReceive() { return 245; }
    }

    /// <summary>
    /// The cable's side of CDownloadiV2Protocol, answering one frame per Process.
    /// </summary>
    internal class CSimCable : CDownloadiV2Protocol
    {
        public CSimCable(IDownloadiCommunication link) : base(link)
        {
        }

        public void Process()
        {
            OnStartReceive();
        }
    }

    /// <summary>
    /// The reader's side of CGxFwAppProtocol, answering one frame per Process. The monitor's
    /// commands (_GxMonCommand: query, reset, write, read, signaling) go to CGxProtocol's device
    /// side and the same handlers. DebugSetClock, which the library has no device side for, sets
    /// the reader's clock (seconds since 1970, low byte first, as TPDebugSetClock sends them).
    /// </summary>
    internal class CSimGx : CGxFwAppProtocol
    {
        private readonly CSimReader m_reader;

        public CSimGx(IDownloadiCommunication link, CSimReader reader) : base(link)
        {
            m_reader = reader;
        }

        public void Process()
        {
            OnStartReceive();
        }

        protected override void ProcessCommand()
        {
            switch ((_GxMonCommand)Command)
            {
                case _GxMonCommand.Query: ProcessTPQuery(); return;
                case _GxMonCommand.Reset: SendResponse(OnTPReset(0)); return;
                case _GxMonCommand.Write: ProcessTPWrite(); return;
                case _GxMonCommand.Read: ProcessTPRead(); return;
                case _GxMonCommand.Signaling: ProcessTPSignaling(); return;
            }
            if (Command != _Command.DebugSetClock)
            {
                base.ProcessCommand();
                return;
            }
            m_reader.Clock = CDateTime.UnixTimeToDateTime(BitConverter.ToUInt32(InfraredBufferReceived.GetNextBlock(4), 0));
            SendResponse(_GxErrorCode.Ok);
        }
    }
}
