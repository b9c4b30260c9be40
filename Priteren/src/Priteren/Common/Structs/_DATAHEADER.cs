using System;
using System.Runtime.InteropServices;
using Priteren.Common;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Header of a reader data file: memory size and a parameter word (the record count in The
    /// Pipe files).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _DATAHEADER : IDataBufferItem
    {
        public ushort nSizeMemGuardus;
        public ushort ParamCommcenter;

        public ushort SizeMemGuardus
        {
            get { return nSizeMemGuardus; }
            set { nSizeMemGuardus = value; }
        }

        public int CompareTo(object value)
        {
            return (value is _DATAHEADER && Equals(value)) ? 0 : -1;
        }

        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(nSizeMemGuardus);
            dataBuffer.AddData(ParamCommcenter);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            nSizeMemGuardus = dataBuffer.GetNextWord();
            ParamCommcenter = dataBuffer.GetNextWord();
        }
    }

    /// <summary>
    /// A block of a collector's memory: its address and data.
    /// </summary>
    [Serializable]
    public struct _CollectorGPRSDataBlock : IDataBufferItem
    {
        public uint DataBlockAddress;
        public byte[] DataBuffer;

        public _CollectorGPRSDataBlock(IDataBuffer dataBuffer)
        {
            DataBlockAddress = 0;
            DataBuffer = null;
            GetFromBuffer(dataBuffer);
        }

        public int CompareTo(object value)
        {
            return (value is _CollectorGPRSDataBlock && Equals(value)) ? 0 : -1;
        }

        /// <summary>
        /// Address word, then the data as a length-prefixed block.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            byte[] data = DataBuffer ?? new byte[0];
            dataBuffer.AddData((ushort)DataBlockAddress);
            dataBuffer.AddData(data, 0, data.Length);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            DataBlockAddress = dataBuffer.GetNextWord();
            DataBuffer = dataBuffer.GetNextBuffer();
        }
    }
}
