namespace Priteren.Common
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using Priteren.Common.Structs;

    /// <summary>
    /// Byte buffer of the Guardus protocols and data files, over a stream: big-endian words
    /// (low byte first where LowByteFirst, the G 1-Wire frame CG1Frame), every byte written
    /// through AddData(byte) so a framing subclass (CInfraredBuffer) can escape it and add it to
    /// its CRC. Here Close adds nothing and Decode keeps the bytes as they are. DataLen bytes from
    /// the start of the stream are the data; reads go on from the stream position up to DataLen.
    /// </summary>
    public class CG1Buffer : IDataBuffer
    {
        protected Stream m_dataStream;
        protected int m_dataLen;
        protected ushort m_crcAccumulated;

        public CG1Buffer()
            : this(new MemoryStream())
        {
        }

        /// <summary>
        /// Reads and writes through the caller's stream at its position.
        /// </summary>
        public CG1Buffer(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream
        {
            get { return m_dataStream; }
            set { m_dataStream = value; m_dataLen = (int)value.Length; }
        }

        public Stream DataStream { get { return m_dataStream; } }

        public int DataLen
        {
            get { return m_dataLen; }
            set { m_dataLen = value; }
        }

        public uint Position
        {
            get { return (uint)m_dataStream.Position; }
            set { m_dataStream.Position = value; }
        }

        /// <summary>
        /// get: a copy of the DataLen bytes; set: the buffer gets a copy of value, DataLen is its
        /// length and reading starts at its first byte.
        /// </summary>
        public byte[] DataBuffer
        {
            get
            {
                byte[] data = new byte[m_dataLen];
                long position = m_dataStream.Position;
                m_dataStream.Position = 0;
                m_dataStream.Read(data, 0, m_dataLen);
                m_dataStream.Position = position;
                return data;
            }
            set
            {
                m_dataStream = new MemoryStream();
                m_dataStream.Write(value, 0, value.Length);
                m_dataStream.Position = 0;
                m_dataLen = value.Length;
            }
        }

        #region framing
        protected virtual bool LowByteFirst { get { return false; } }

        protected virtual bool AddToBuffer(byte data)
        {
            try
            {
                m_dataStream.WriteByte(data);
                m_dataLen += 1;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual void AddData(byte data)
        {
            if (!AddToBuffer(data))
                throw new OverflowException();
        }

        /// <summary>
        /// Ends the frame; returns DataLen.
        /// </summary>
        public virtual int Close()
        {
            m_dataStream.Flush();
            return m_dataLen;
        }

        public virtual void Reset()
        {
            m_dataStream.Seek(0, SeekOrigin.Begin);
            m_dataLen = 0;
            m_crcAccumulated = 0;
        }

        /// <summary>
        /// Turns the bufferLen bytes received into the payload, in place; returns its length, 0
        /// when the frame is not valid.
        /// </summary>
        public virtual int Decode(ref byte[] dataBuffer, int bufferLen)
        {
            return bufferLen;
        }

        /// <summary>
        /// Decodes the bytes received and goes to the first payload byte; false when there is none.
        /// </summary>
        public bool First()
        {
            byte[] data = DataBuffer;
            int len = Decode(ref data, m_dataLen);
            DataBuffer = data;
            m_dataLen = len;
            return len > 0;
        }
        #endregion

        #region writing
        public void AddData(bool data)
        {
            AddData((byte)(data ? 1 : 0));
        }

        public void AddData(ushort data)
        {
            AddValue(data, 2);
        }

        public void AddData(uint data)
        {
            AddValue(data, 4);
        }

        public void AddData(ulong data)
        {
            AddValue(data, 8);
        }

        private void AddValue(ulong data, int size)
        {
            for (int i = 0; i < size; i++)
                AddData((byte)(data >> 8 * (LowByteFirst ? i : size - 1 - i)));
        }

        /// <summary>
        /// The text and a NUL; null adds nothing.
        /// </summary>
        public void AddData(string data)
        {
            if (data != null)
            {
                AddData(Encoding.Default.GetBytes(data));
                AddData((byte)0);
            }
        }

        public void AddData(DateTime data)
        {
            AddData(CDateTime.DateTimeToUnixTime(data));
        }

        public void AddData(TimeSpan data)
        {
            AddData((ulong)data.TotalSeconds);
        }

        public void AddData(_Version data)
        {
            AddData(data.Major);
            AddData(data.Minor);
            AddData(data.Build);
            AddData(data.Revision);
        }

        public void AddData(byte[] data)
        {
            AddBlock(data, data.Length);
        }

        public void AddBlock(byte[] data, int dataLen)
        {
            AddData(data, 0, dataLen);
        }

        /// <summary>
        /// dataLen bytes from offset, as they are (through IDataBuffer they get a word length first).
        /// </summary>
        public void AddData(byte[] data, int offset, int dataLen)
        {
            for (int i = offset; i < offset + dataLen; i++)
                AddData(data[i]);
        }

        void IDataBuffer.AddData(byte[] data, int offset, int dataLen)
        {
            AddData((ushort)dataLen);
            AddData(data, offset, dataLen);
        }

        /// <summary>
        /// Each value by its type: an int goes as a word, a _Version as its word, a byte[] as it
        /// is, an IPAddress as its 4 bytes. null adds nothing.
        /// </summary>
        public void AddData(object[] args)
        {
            if (args == null)
                return;
            foreach (object arg in args)
            {
                if (arg is byte) AddData((byte)arg);
                else if (arg is bool) AddData((bool)arg);
                else if (arg is ushort) AddData((ushort)arg);
                else if (arg is int) AddData((ushort)(int)arg);
                else if (arg is uint) AddData((uint)arg);
                else if (arg is ulong) AddData((ulong)arg);
                else if (arg is string) AddData((string)arg);
                else if (arg is DateTime) AddData((DateTime)arg);
                else if (arg is _Version) AddData((ushort)(_Version)arg);
                else if (arg is byte[]) AddData((byte[])arg);
                else if (arg is IPAddress) AddData(((IPAddress)arg).GetAddressBytes());
                else throw new NotSupportedException(arg == null ? "null" : arg.GetType().Name);
            }
        }
        #endregion

        #region reading
        public byte GetNextByte()
        {
            int data = m_dataStream.Position < m_dataLen ? m_dataStream.ReadByte() : -1;
            if (data < 0)
                throw new EndOfStreamException();
            return (byte)data;
        }

        public bool GetNextBool()
        {
            return GetNextByte() != 0;
        }

        public ushort GetNextWord()
        {
            return (ushort)GetNextValue(2);
        }

        public uint GetNextDWord()
        {
            return (uint)GetNextValue(4);
        }

        public ulong GetNextULong()
        {
            return GetNextValue(8);
        }

        private ulong GetNextValue(int size)
        {
            ulong data = 0;
            for (int i = 0; i < size; i++)
                data |= (ulong)GetNextByte() << 8 * (LowByteFirst ? i : size - 1 - i);
            return data;
        }

        public byte[] GetNextBlock(int blockLength)
        {
            byte[] data = new byte[blockLength];
            for (int i = 0; i < blockLength; i++)
                data[i] = GetNextByte();
            return data;
        }

        /// <summary>
        /// A word length, then that many bytes.
        /// </summary>
        public byte[] GetNextBuffer()
        {
            return GetNextBlock(GetNextWord());
        }

        /// <summary>
        /// Up to the NUL or the end of the data.
        /// </summary>
        public string GetNextString()
        {
            MemoryStream text = new MemoryStream();
            while (m_dataStream.Position < m_dataLen)
            {
                byte data = GetNextByte();
                if (data == 0)
                    break;
                text.WriteByte(data);
            }
            return Encoding.Default.GetString(text.ToArray());
        }

        public DateTime GetNextDateTime()
        {
            return CDateTime.UnixTimeToDateTime(GetNextDWord());
        }

        public TimeSpan GetNextTimeSpan()
        {
            return TimeSpan.FromSeconds(GetNextULong());
        }

        public _Version GetNextVersion()
        {
            return new _Version(GetNextByte(), GetNextByte(), GetNextByte(), GetNextByte());
        }

        public IPAddress GetNextIpAddress()
        {
            return new IPAddress(GetNextBlock(4));
        }
        #endregion

        public void Dump(string fileName)
        {
            File.WriteAllBytes(fileName, DataBuffer);
        }

        public byte[] GetDump()
        {
            return DataBuffer;
        }
    }
}
