using System;
using Priteren.Common;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Start and end of a GuardusTools test run.
    /// </summary>
    [Serializable]
    public struct _GuardusToolsTransactionInfo : IDataBufferItem
    {
        public ushort TransactionCode;
        public _TransactionStatus Status;
        public _InterfaceCode InterfaceCode;
        public int Port;
        public DateTime TransactionDateTime;

        public int CompareTo(object value)
        {
            // Equal means every field is equal. The result is never positive, so it cannot order
            // items.
            return (value is _GuardusToolsTransactionInfo && Equals(value)) ? 0 : -1;
        }

        /// <summary>
        /// The field order and widths form the buffer layout, mirrored by GetFromBuffer. Port
        /// round-trips through uint, so a negative port survives.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(TransactionCode);
            dataBuffer.AddData((byte)Status);
            dataBuffer.AddData((ushort)InterfaceCode);
            dataBuffer.AddData((uint)Port);
            dataBuffer.AddData(TransactionDateTime);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            TransactionCode = dataBuffer.GetNextWord();
            Status = (_TransactionStatus)dataBuffer.GetNextByte();
            InterfaceCode = (_InterfaceCode)dataBuffer.GetNextWord();
            Port = (int)dataBuffer.GetNextDWord();
            TransactionDateTime = dataBuffer.GetNextDateTime();
        }
    }

    /// <summary>
    /// State of one test of a GuardusTools run.
    /// </summary>
    [Serializable]
    public struct _GuardusToolsStatusInfo : IDataBufferItem
    {
        public _GuardusToolsTestCode TestCode;
        public _GuardusToolsStatus Status;

        public int CompareTo(object value)
        {
            return (value is _GuardusToolsStatusInfo && Equals(value)) ? 0 : -1;
        }

        /// <summary>
        /// Each enum travels as one byte, so values above 255 are cut.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((byte)TestCode);
            dataBuffer.AddData((byte)Status);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            TestCode = (_GuardusToolsTestCode)dataBuffer.GetNextByte();
            Status = (_GuardusToolsStatus)dataBuffer.GetNextByte();
        }
    }

    /// <summary>
    /// Reader clock before and after the adjustment.
    /// </summary>
    [Serializable]
    public struct _GuardusToolsClockAjustReport : IDataBufferItem
    {
        public DateTime OldDateTime;
        public DateTime NewDateTime;

        public int CompareTo(object value)
        {
            return (value is _GuardusToolsClockAjustReport && Equals(value)) ? 0 : -1;
        }

        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            // Old comes before New, and GetFromBuffer reads them in that order.
            dataBuffer.AddData(OldDateTime);
            dataBuffer.AddData(NewDateTime);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            OldDateTime = dataBuffer.GetNextDateTime();
            NewDateTime = dataBuffer.GetNextDateTime();
        }
    }
}
