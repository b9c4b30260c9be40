using System;
using System.IO;
using System.Text;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;

namespace Priteren.Data.Mobile
{
    /// <summary>
    /// Data file of a Guardus Mobile (".gmobile"): the configuration, the event table and the
    /// collected records (each table a count word and its items), then the footer.
    /// </summary>
    public class CGuardusMobileData : IGuardusData
    {
        public CDataFooter DataFooter { get; set; }
        public CGuardusMobileConfig Config { get; set; }
        public CGuardusMobileTable<CGuardusMobileEventItem> EventTable { get; set; }
        public CGuardusMobileTable<CGuardusMobileRecord> DataTable { get; set; }

        public CGuardusMobileData()
        {
            DataFooter = new CDataFooter();
            Config = new CGuardusMobileConfig();
            EventTable = new CGuardusMobileTable<CGuardusMobileEventItem>();
            DataTable = new CGuardusMobileTable<CGuardusMobileRecord>();
        }

        /// <summary>
        /// The getters below fall back to a default (0, null or an empty code) when no record has
        /// the code.
        /// </summary>
        private CGuardusMobileRecord Find(uint code)
        {
            return DataTable.Find(r => r.Code == code);
        }

        /// <summary>
        /// Identifier read with the record; an empty code when the record has none.
        /// </summary>
        public _IdentifierCode GetIdentifier(uint code)
        {
            CGuardusMobileRecord record = Find(code);
            if (record != null)
                return record.Identifier;
            // A new empty code is built on every call.
            _IdentifierCode empty = new _IdentifierCode();
            empty.Empty();
            return empty;
        }

        public int GetEventCode(uint code)
        {
            CGuardusMobileRecord record = Find(code);
            // A missing record and a record with event code 0 both give 0.
            return record != null ? record.EventCode : 0;
        }

        public string GetEventParam(uint code)
        {
            CGuardusMobileRecord record = Find(code);
            return record != null ? record.Param : null;
        }

        public CGuardusMobileImageItem GetImageItem(uint code)
        {
            CGuardusMobileRecord record = Find(code);
            return record != null ? record.Image : null;
        }

        public CReaderRecord GetReaderRecord(uint code)
        {
            CGuardusMobileRecord record = Find(code);
            return record != null ? record.Reader : null;
        }

        /// <summary>
        /// Parts are read into locals and assigned only after all four parse, so a failed load
        /// keeps the current data. The order must match SaveTo.
        /// </summary>
        public bool LoadFrom(Stream dataStream)
        {
            try
            {
                CG1Buffer dataBuffer = new CG1Buffer(dataStream);
                CGuardusMobileConfig config = new CGuardusMobileConfig();
                config.GetFromBuffer(dataBuffer);
                CGuardusMobileTable<CGuardusMobileEventItem> eventTable = new CGuardusMobileTable<CGuardusMobileEventItem>();
                eventTable.GetFromBuffer(dataBuffer);
                CGuardusMobileTable<CGuardusMobileRecord> dataTable = new CGuardusMobileTable<CGuardusMobileRecord>();
                dataTable.GetFromBuffer(dataBuffer);
                CDataFooter footer = new CDataFooter();
                footer.GetFromBuffer(dataBuffer);
                Config = config;
                EventTable = eventTable;
                DataTable = dataTable;
                DataFooter = footer;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes in the order LoadFrom reads. A failure partway may leave part of the data in the
        /// stream.
        /// </summary>
        public bool SaveTo(Stream dataStream)
        {
            try
            {
                CG1Buffer dataBuffer = new CG1Buffer(dataStream);
                Config.AddToBuffer(dataBuffer);
                EventTable.AddToBuffer(dataBuffer);
                DataTable.AddToBuffer(dataBuffer);
                DataFooter.AddToBuffer(dataBuffer);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadFrom(string pathFileName)
        {
            try
            {
                using (FileStream stream = new FileStream(pathFileName, FileMode.Open, FileAccess.Read))
                    return LoadFrom(stream);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveTo(string pathFileName)
        {
            try
            {
                // FileMode.Create truncates an existing file before writing, so a failed save
                // still replaces its old contents.
                using (FileStream stream = new FileStream(pathFileName, FileMode.Create, FileAccess.ReadWrite))
                    return SaveTo(stream);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One collected record, with what the reader stored for it: the identifier, and for keypad
    /// records the event code, its parameter and image, and the reader that was read.
    /// </summary>
    public class CGuardusMobileRecord : IDataBufferItem
    {
        public uint Code { get; set; }
        public _RecordTypes Type { get; set; }
        public byte SubType { get; set; }
        public uint UnixDateTime { get; set; }
        public _IdentifierCode Identifier { get; set; }
        public int EventCode { get; set; }
        public string Param { get; set; }
        public CGuardusMobileImageItem Image { get; set; }
        public CReaderRecord Reader { get; set; }

        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(Code);
            dataBuffer.AddData((byte)Type);
            dataBuffer.AddData(SubType);
            dataBuffer.AddData(UnixDateTime);
            // Always 8 bytes, matching GetNextBlock(8) on load.
            dataBuffer.AddBlock(Identifier, 8);
            // Stored as uint; a negative code round-trips through the casts, e.g. -1 is stored as
            // 0xFFFFFFFF and read back as -1.
            dataBuffer.AddData((uint)EventCode);
            // The flag keeps a null Param apart from an empty one.
            dataBuffer.AddData(Param != null);
            if (Param != null)
                dataBuffer.AddData(Param);
            // Image has no flag: null is written as an empty string, and an empty string reads
            // back as null, so an Image with an empty RawImage does not survive a round trip.
            dataBuffer.AddData(Image != null ? Image.RawImage : "");
            dataBuffer.AddData(Reader != null);
            if (Reader != null)
            {
                dataBuffer.AddData(Reader.Model);
                dataBuffer.AddBlock(Reader.ReaderCode, 8);
            }
        }

        /// <summary>
        /// Compares hash codes only; obj must not be null.
        /// </summary>
        public int CompareTo(object obj)
        {
            return GetHashCode().CompareTo(obj.GetHashCode());
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            // Field order mirrors AddToBuffer exactly.
            Code = dataBuffer.GetNextDWord();
            Type = (_RecordTypes)dataBuffer.GetNextByte();
            SubType = dataBuffer.GetNextByte();
            UnixDateTime = dataBuffer.GetNextDWord();
            Identifier = (_IdentifierCode)dataBuffer.GetNextBlock(8);
            EventCode = (int)dataBuffer.GetNextDWord();
            Param = dataBuffer.GetNextBool() ? dataBuffer.GetNextString() : null;
            string image = dataBuffer.GetNextString();
            Image = string.IsNullOrEmpty(image) ? null : new CGuardusMobileImageItem() { RawImage = image };
            // Reset before the flag so a reused item does not keep a reader from an earlier read.
            Reader = null;
            if (dataBuffer.GetNextBool())
            {
                Reader = new CReaderRecord();
                Reader.Model = dataBuffer.GetNextWord();
                Reader.ReaderCode = (_IdentifierCode)dataBuffer.GetNextBlock(8);
            }
        }
    }

    /// <summary>
    /// Picture taken with an event, as hex pairs.
    /// </summary>
    public class CGuardusMobileImageItem
    {
        public string RawImage { get; set; }
    }

    /// <summary>
    /// A reader read by the mobile: its model number and identifier.
    /// </summary>
    public class CReaderRecord
    {
        public ushort Model { get; set; }
        public _IdentifierCode ReaderCode { get; set; }
    }

    /// <summary>
    /// An event the user can pick: code, description and an optional parameter (unit).
    /// </summary>
    public class CGuardusMobileEventItem : IDataBufferItem
    {
        public int EventCode { get; set; }
        public string Description { get; set; }
        public string Param { get; set; }
        /// <summary>
        /// An empty Param still counts as a parameter; only null means none.
        /// </summary>
        public bool ThereIsParam { get { return Param != null; } }

        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData((uint)EventCode);
            // A null Description is written as an empty string and reads back as empty, not null.
            dataBuffer.AddData(Description ?? "");
            dataBuffer.AddData(ThereIsParam);
            if (ThereIsParam)
                dataBuffer.AddData(Param);
        }

        public int CompareTo(object obj)
        {
            return GetHashCode().CompareTo(obj.GetHashCode());
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            EventCode = (int)dataBuffer.GetNextDWord();
            Description = dataBuffer.GetNextString();
            Param = dataBuffer.GetNextBool() ? dataBuffer.GetNextString() : null;
        }

        public override string ToString()
        {
            // Tab-separated, e.g. code 12, "Door" and param "m" give "12\tDoor\tm"; without a
            // param the last tab is left out.
            return EventCode + "\t" + Description + (ThereIsParam ? "\t" + Param : "");
        }
    }

    /// <summary>
    /// Configuration of a Guardus Mobile. CRC (CalcCRC) covers every other field.
    /// </summary>
    public class CGuardusMobileConfig : IDataBufferItem
    {
        public _IdentifierCode InstallCode { get; set; }
        public DateTime DateTimeProgrammed { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public int MinRecordCountToSend { get; set; }
        public int TimeToCheck { get; set; }
        public byte Volume { get; set; }
        public bool NTPServerEnabled { get; set; }
        public string NTPServerAddress { get; set; }
        public int NTPServerPort { get; set; }
        public int TimeZoneOffset { get; set; }
        public string UserName { get; set; }
        public int Password { get; set; }
        public bool PlayRemoteSignaling { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Nothing here recomputes CRC; AddToBuffer writes the stored value and GetFromBuffer reads
        /// it without checking it against CalcCRC.
        /// </summary>
        public ushort CRC { get; set; }

        public CGuardusMobileConfig()
        {
            ServerAddress = "localhost";
            ServerPort = 8090;
        }

        private string FieldsText()
        {
            // Fixed field order joined by tabs; changing the order or any formatting changes the
            // CRC. string.Join writes a null string as empty, so null and "" give the same CRC.
            return string.Join("\t", new object[] { InstallCode.ToString(), CDateTime.DateTimeToUnixTime(DateTimeProgrammed), ServerAddress, ServerPort,
                ReadTimeout, WriteTimeout, MinRecordCountToSend, TimeToCheck, Volume, NTPServerEnabled, NTPServerAddress, NTPServerPort,
                TimeZoneOffset, UserName, Password, PlayRemoteSignaling, Language });
        }

        public ushort CalcCRC()
        {
            // CRC16 of the UTF-8 bytes, seeded with 0.
            byte[] data = Encoding.UTF8.GetBytes(FieldsText());
            return Priteren.Common.CRC.CCRC16.Calc(0, data, data.Length);
        }

        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            // The stored order differs from the property order: all int fields as dwords, then
            // Volume, the two flags, the strings, and CRC last. GetFromBuffer must read in this
            // order.
            dataBuffer.AddBlock(InstallCode, 8);
            dataBuffer.AddData(DateTimeProgrammed);
            // Null strings are written as empty and so read back as "".
            dataBuffer.AddData(ServerAddress ?? "");
            // Each int goes out as uint; a negative value such as TimeZoneOffset -180 is stored as
            // 0xFFFFFF4C and returns as -180 through the int cast.
            foreach (int value in new int[] { ServerPort, ReadTimeout, WriteTimeout, MinRecordCountToSend, TimeToCheck, NTPServerPort, TimeZoneOffset, Password })
                dataBuffer.AddData((uint)value);
            dataBuffer.AddData(Volume);
            dataBuffer.AddData(NTPServerEnabled);
            dataBuffer.AddData(PlayRemoteSignaling);
            dataBuffer.AddData(NTPServerAddress ?? "");
            dataBuffer.AddData(UserName ?? "");
            dataBuffer.AddData(Language ?? "");
            dataBuffer.AddData(CRC);
        }

        public int CompareTo(object obj)
        {
            return GetHashCode().CompareTo(obj.GetHashCode());
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            InstallCode = (_IdentifierCode)dataBuffer.GetNextBlock(8);
            DateTimeProgrammed = dataBuffer.GetNextDateTime();
            ServerAddress = dataBuffer.GetNextString();
            ServerPort = (int)dataBuffer.GetNextDWord();
            ReadTimeout = (int)dataBuffer.GetNextDWord();
            WriteTimeout = (int)dataBuffer.GetNextDWord();
            MinRecordCountToSend = (int)dataBuffer.GetNextDWord();
            TimeToCheck = (int)dataBuffer.GetNextDWord();
            NTPServerPort = (int)dataBuffer.GetNextDWord();
            TimeZoneOffset = (int)dataBuffer.GetNextDWord();
            Password = (int)dataBuffer.GetNextDWord();
            Volume = dataBuffer.GetNextByte();
            NTPServerEnabled = dataBuffer.GetNextBool();
            PlayRemoteSignaling = dataBuffer.GetNextBool();
            NTPServerAddress = dataBuffer.GetNextString();
            UserName = dataBuffer.GetNextString();
            Language = dataBuffer.GetNextString();
            CRC = dataBuffer.GetNextWord();
        }
    }
}
