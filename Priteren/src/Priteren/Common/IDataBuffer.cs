namespace Priteren.Common
{
    using System;
    using System.IO;
    using Priteren.Common.Structs;

    /// <summary>
    /// A buffer that items write themselves into and read themselves back from, in order.
    /// Words are big-endian; AddData(byte[], offset, len) goes with GetNextBuffer (word length
    /// first), a string ends with a NUL, a DateTime is a unix time word of 4 bytes.
    /// </summary>
    public interface IDataBuffer
    {
        void AddData(bool data);
        void AddData(byte data);
        void AddData(ushort data);
        void AddData(uint data);
        void AddData(ulong data);
        void AddBlock(byte[] data, int dataLen);
        void AddData(byte[] data, int offset, int dataLen);
        void AddData(string data);
        void AddData(DateTime data);
        void AddData(TimeSpan data);
        void AddData(_Version data);

        bool GetNextBool();
        byte GetNextByte();
        ushort GetNextWord();
        uint GetNextDWord();
        ulong GetNextULong();
        byte[] GetNextBlock(int blockLength);
        byte[] GetNextBuffer();
        string GetNextString();
        DateTime GetNextDateTime();
        TimeSpan GetNextTimeSpan();
        _Version GetNextVersion();

        void Dump(string fileName);
        byte[] GetDump();
        Stream DataStream { get; }
        uint Position { get; set; }
    }

    /// <summary>
    /// An item that is sent or stored through an IDataBuffer.
    /// </summary>
    public interface IDataBufferItem : IComparable
    {
        void AddToBuffer(IDataBuffer dataBuffer);
        void GetFromBuffer(IDataBuffer dataBuffer);
    }
}
