using System;
using Priteren.Common;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// One download transaction (start, end and result), sent to the GUI and logged.
    /// </summary>
    [Serializable]
    public struct _DownloadTransaction : IDataBufferItem
    {
        public ushort TransactionCode;
        public _DownloadTransactionType Type;
        public _TransactionStatus Status;
        public _InterfaceCode InterfaceCode;
        public int InterfacePort;
        public string InterfaceName;
        public string Host;
        public _IdentifierCode ReaderCode;
        public DateTime StartedDateTime;
        public DateTime FinishedDateTime;
        public int PercentCompleted;
        public string FileName;

        /// <summary>
        /// Starts a new transaction now, of no type yet.
        /// </summary>
        public void Reset()
        {
            // Assigning a new struct clears every field, including ReaderCode, before the
            // timestamps are set.
            this = new _DownloadTransaction();
            StartedDateTime = DateTime.Now;
            // FinishedDateTime equals StartedDateTime until the transaction is ended.
            FinishedDateTime = StartedDateTime;
            // The strings start as "" rather than null.
            InterfaceName = "";
            Host = "";
            FileName = "";
        }

        /// <summary>
        /// 0 for an equal item, -1 otherwise (events are only matched, not ordered).
        /// </summary>
        public int CompareTo(object value)
        {
            // Equals on a struct compares all fields, so this is 0 only for an identical item.
            return (value is _DownloadTransaction && Equals(value)) ? 0 : -1;
        }

        #region IDataBufferItem Members
        /// <summary>
        /// The field order and widths form the buffer layout, and GetFromBuffer must read them in
        /// the same order. Type and Status go out as one byte each and InterfaceCode as a word, so
        /// larger enum values are cut to that width.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(TransactionCode);
            dataBuffer.AddData((byte)Type);
            dataBuffer.AddData((byte)Status);
            dataBuffer.AddData((ushort)InterfaceCode);
            // The casts round-trip a negative port: -1 is written as 0xFFFFFFFF and read back as
            // -1.
            dataBuffer.AddData((uint)InterfacePort);
            // Null strings are written as "", so they come back as "" rather than null.
            dataBuffer.AddData(InterfaceName ?? "");
            dataBuffer.AddData(Host ?? "");
            ReaderCode.AddToBuffer(dataBuffer);
            dataBuffer.AddData(StartedDateTime);
            dataBuffer.AddData(FinishedDateTime);
            dataBuffer.AddData((uint)PercentCompleted);
            dataBuffer.AddData(FileName ?? "");
        }

        /// <summary>
        /// This reads in exactly the order and widths AddToBuffer writes.
        /// </summary>
        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            TransactionCode = dataBuffer.GetNextWord();
            Type = (_DownloadTransactionType)dataBuffer.GetNextByte();
            Status = (_TransactionStatus)dataBuffer.GetNextByte();
            InterfaceCode = (_InterfaceCode)dataBuffer.GetNextWord();
            InterfacePort = (int)dataBuffer.GetNextDWord();
            InterfaceName = dataBuffer.GetNextString();
            Host = dataBuffer.GetNextString();
            ReaderCode.GetFromBuffer(dataBuffer);
            StartedDateTime = dataBuffer.GetNextDateTime();
            FinishedDateTime = dataBuffer.GetNextDateTime();
            PercentCompleted = (int)dataBuffer.GetNextDWord();
            FileName = dataBuffer.GetNextString();
        }
        #endregion
    }

    /// <summary>
    /// One completed download, for the download history.
    /// </summary>
    [Serializable]
    public struct _DownloadHistoryInfo : IDataBufferItem
    {
        public _InterfaceCode DownloadInterfaceCode;
        public string Port;
        public string InterfaceName;
        public DateTime DownloadDateTime;
        public _DeviceType DeviceType;
        public _IdentifierCode DeviceInternalCode;
        public TimeSpan DownloadDuration;

        /// <summary>
        /// 0 for an equal item, -1 otherwise (events are only matched, not ordered).
        /// </summary>
        public int CompareTo(object value)
        {
            return (value is _DownloadHistoryInfo && Equals(value)) ? 0 : -1;
        }

        #region IDataBufferItem Members
        /// <summary>
        /// The field order is the buffer layout; GetFromBuffer reads it back in the same order.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((ushort)DownloadInterfaceCode);
            dataBuffer.AddData(Port ?? "");
            dataBuffer.AddData(InterfaceName ?? "");
            dataBuffer.AddData(DownloadDateTime);
            dataBuffer.AddData((byte)DeviceType);
            DeviceInternalCode.AddToBuffer(dataBuffer);
            dataBuffer.AddData(DownloadDuration);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            DownloadInterfaceCode = (_InterfaceCode)dataBuffer.GetNextWord();
            Port = dataBuffer.GetNextString();
            InterfaceName = dataBuffer.GetNextString();
            DownloadDateTime = dataBuffer.GetNextDateTime();
            DeviceType = (_DeviceType)dataBuffer.GetNextByte();
            DeviceInternalCode.GetFromBuffer(dataBuffer);
            DownloadDuration = dataBuffer.GetNextTimeSpan();
        }
        #endregion
    }

    /// <summary>
    /// An identifier (button) read on an interface.
    /// </summary>
    [Serializable]
    public struct _EventIdentifierRead : IDataBufferItem
    {
        public _IdentifierCode Identifier;
        public _InterfaceCode ReadOn;
        public DateTime ReadAt;

        /// <summary>
        /// 0 for an equal item, -1 otherwise (events are only matched, not ordered).
        /// </summary>
        public int CompareTo(object value)
        {
            return (value is _EventIdentifierRead && Equals(value)) ? 0 : -1;
        }

        #region IDataBufferItem Members
        /// <summary>
        /// The identifier's own fields come first; ReadOn and ReadAt follow.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            Identifier.AddToBuffer(dataBuffer);
            dataBuffer.AddData((ushort)ReadOn);
            dataBuffer.AddData(ReadAt);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            Identifier.GetFromBuffer(dataBuffer);
            ReadOn = (_InterfaceCode)dataBuffer.GetNextWord();
            ReadAt = dataBuffer.GetNextDateTime();
        }
        #endregion
    }

    /// <summary>
    /// Download counters of the running application. All instances count into the same totals;
    /// a new instance starts with the totals at that moment.
    /// </summary>
    [Serializable]
    public class CDownloadStatistics : IDataBufferItem
    {
        /// <summary>
        /// These totals are shared by every instance in the process, and s_lock guards them. Static
        /// fields are not serialized, so only the instance fields travel.
        /// </summary>
        private static readonly object s_lock = new object();
        private static string s_applicationName = "";
        private static _DeviceType s_deviceType = _DeviceType.Undefined;
        private static uint s_started;
        private static uint s_completed;
        private static uint s_canceled;

        public string ApplicationName;
        public _DeviceType DeviceType;
        public uint Started;
        public uint Completed;
        public uint Canceled;

        /// <summary>
        /// Copies the totals as they are now. Increments made later through other instances do not
        /// change this copy.
        /// </summary>
        public CDownloadStatistics()
        {
            lock (s_lock)
            {
                ApplicationName = s_applicationName;
                DeviceType = s_deviceType;
                Started = s_started;
                Completed = s_completed;
                Canceled = s_canceled;
            }
        }

        /// <summary>
        /// Starts the statistics of an application: names it and sets the counters to zero.
        /// </summary>
        public CDownloadStatistics(string applicationName, _DeviceType deviceType)
        {
            lock (s_lock)
            {
                // Every instance made with this constructor restarts the shared totals at zero.
                s_applicationName = ApplicationName = applicationName;
                s_deviceType = DeviceType = deviceType;
                s_started = s_completed = s_canceled = 0;
            }
        }

        public void StartedInc()
        {
            // Only this instance's field gets the new total; other instances keep their older
            // copies. A uint total wraps to 0 after 4294967295.
            lock (s_lock) { Started = ++s_started; }
        }

        public void CompletedInc()
        {
            lock (s_lock) { Completed = ++s_completed; }
        }

        public void CanceledInc()
        {
            lock (s_lock) { Canceled = ++s_canceled; }
        }

        public int CompareTo(object value)
        {
            CDownloadStatistics other = value as CDownloadStatistics;
            // Compares the copied values, not the shared totals.
            return (other != null && other.ApplicationName == ApplicationName && other.DeviceType == DeviceType &&
                other.Started == Started && other.Completed == Completed && other.Canceled == Canceled) ? 0 : -1;
        }

        #region IDataBufferItem Members
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(ApplicationName ?? "");
            dataBuffer.AddData((byte)DeviceType);
            dataBuffer.AddData(Started);
            dataBuffer.AddData(Completed);
            dataBuffer.AddData(Canceled);
        }

        /// <summary>
        /// Sets only this instance's fields; the shared totals stay as they are.
        /// </summary>
        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            ApplicationName = dataBuffer.GetNextString();
            DeviceType = (_DeviceType)dataBuffer.GetNextByte();
            Started = dataBuffer.GetNextDWord();
            Completed = dataBuffer.GetNextDWord();
            Canceled = dataBuffer.GetNextDWord();
        }
        #endregion
    }
}
