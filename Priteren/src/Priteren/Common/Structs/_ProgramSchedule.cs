using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// A scheduled programming of a reader. A programming file (.prg) starts with this header as
    /// INI text, ended by the [Data] line, and the memory image to send follows it; the record of
    /// a done, expired or ignored programming (.prd) holds the header only.
    /// </summary>
    [Serializable]
    public struct _ProgramSchedule
    {
        public enum _Status : byte
        {
            Pending = 0,
            Programmed = 1,
            Expired = 2,
            Ignored = 3,
        }

        private const string _SECTION = "[ProgramSchedule]";
        private const string _DATA_SECTION = "[Data]";

        #region Members
        public _Status Status;
        /// <summary>
        /// Serial number (hex) of the reader it is for; matched against the end of the reader's
        /// serial number.
        /// </summary>
        public string SerialNumber;
        public bool SDKProgramming;
        public string Host;
        public ushort EnterpriseCode;
        public ushort ServerCode;
        public ushort ReaderCode;
        /// <summary>
        /// Unix times: programming created, scheduled, from when it may be sent, when it expires,
        /// when it was sent.
        /// </summary>
        public uint DateTimeProgram;
        public uint DateTimeSchedule;
        public uint DateTimeToProgram;
        public uint DateTimeExpire;
        public uint DataTimeProgrammed;
        /// <summary>
        /// Where the memory image starts in the programming file.
        /// </summary>
        public int ProgrammingOffset;
        #endregion

        public void Empty()
        {
            this = new _ProgramSchedule();
            SerialNumber = "";
        }

        /// <summary>
        /// Reads the header of a programming file; false when it has none.
        /// </summary>
        public bool FromFile(string fileName)
        {
            Empty();
            try
            {
                byte[] data = File.ReadAllBytes(fileName);
                string text = Encoding.Default.GetString(data);
                int end = text.IndexOf(_DATA_SECTION);
                if (!text.StartsWith(_SECTION) || end < 0)
                    return false;
                end = text.IndexOf('\n', end) + 1;
                if (end == 0)
                    end = text.Length;
                Dictionary<string, string> keys = new Dictionary<string, string>();
                foreach (string line in text.Substring(0, end).Split('\n'))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                        keys[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                SerialNumber = keys["SerialNumber"];
                Status = (_Status)Enum.Parse(typeof(_Status), keys["Status"]);
                SDKProgramming = bool.Parse(keys["SDKProgramming"]);
                if (keys.ContainsKey("Host"))
                    Host = keys["Host"];
                EnterpriseCode = ushort.Parse(keys["EnterpriseCode"]);
                ServerCode = ushort.Parse(keys["ServerCode"]);
                ReaderCode = ushort.Parse(keys["ReaderCode"]);
                DateTimeProgram = uint.Parse(keys["DateTimeProgram"]);
                DateTimeSchedule = uint.Parse(keys["DateTimeSchedule"]);
                DateTimeToProgram = uint.Parse(keys["DateTimeToProgram"]);
                DateTimeExpire = uint.Parse(keys["DateTimeExpire"]);
                DataTimeProgrammed = uint.Parse(keys["DataTimeProgrammed"]);
                ProgrammingOffset = Encoding.Default.GetByteCount(text.Substring(0, end));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the header alone (the record of the programming).
        /// </summary>
        public void SaveToFile(string fileName)
        {
            File.WriteAllText(fileName, ToString("INI"), Encoding.Default);
        }

        /// <summary>
        /// "INI": the header as written in the files.
        /// </summary>
        public string ToString(string format)
        {
            if (format != "INI")
                return ToString();
            StringBuilder text = new StringBuilder(_SECTION + "\r\n");
            text.AppendFormat("SerialNumber={0}\r\nStatus={1}\r\nSDKProgramming={2}\r\n", SerialNumber, Status, SDKProgramming);
            if (Host != null)
                text.AppendFormat("Host={0}\r\n", Host);
            text.AppendFormat("EnterpriseCode={0}\r\nServerCode={1}\r\nReaderCode={2}\r\n", EnterpriseCode, ServerCode, ReaderCode);
            text.AppendFormat("DateTimeProgram={0}\r\nDateTimeSchedule={1}\r\nDateTimeToProgram={2}\r\n", DateTimeProgram, DateTimeSchedule, DateTimeToProgram);
            text.AppendFormat("DateTimeExpire={0}\r\nDataTimeProgrammed={1}\r\n", DateTimeExpire, DataTimeProgrammed);
            return text.Append(_DATA_SECTION + "\r\n").ToString();
        }

        public override string ToString()
        {
            return string.Format("Programming of {0} ({1})", SerialNumber, Status);
        }
    }
}
