/*
 * Converts one framed message to and from its wire form: four header bytes (control, function
 * group, function, function version), a 4-byte big-endian data length, the data bytes, then a
 * 2-byte big-endian checksum. ReadFrom and WriteTo do the framing on a stream, and the explicit
 * byte[] casts wrap them around a MemoryStream. CRCCalc serializes the current fields and
 * checksums every byte except the last two. ReadFrom checks the received checksum against that
 * value. Callers that build a message must set CRC from CRCCalc before WriteTo, because WriteTo
 * writes the stored CRC as it is.
 */
using System;
using System.IO;

namespace Priteren.Protocol.Hardware.GuardusGsm
{
    public class GuardusGsmDatagram
    {
        /// <summary>
        /// Header fields in the order they are written. m_data may be null, which is sent the same
        /// way as empty data.
        /// </summary>
        byte m_control;
        byte m_functionGroup;
        byte m_function;
        byte m_functionVersion;
        byte[] m_data;
        ushort m_crc;

        /// <summary>
        /// Returns the full wire image, CRC included, or null if WriteTo fails. For 3 data bytes
        /// the image is 4 + 4 + 3 + 2 = 13 bytes long.
        /// </summary>
        public static explicit operator byte[](GuardusGsmDatagram datagram)
        {
            byte[] buffer = null;
            MemoryStream stream = new MemoryStream();
            if (datagram.WriteTo(stream))
            {                
                buffer = stream.ToArray();
            }
            return buffer;
        }

        /// <summary>
        /// Parses with a 50 ms read budget per byte and returns null on a short buffer, a negative
        /// length or a checksum mismatch.
        /// </summary>
        public static explicit operator GuardusGsmDatagram(byte[] buffer)
        {
            GuardusGsmDatagram datagram = new GuardusGsmDatagram();
            MemoryStream stream = new MemoryStream(buffer);
            if (!datagram.ReadFrom(stream, 50))            
            {
                datagram = null;
            }
             
            return datagram;            
        }
        
        public ushort CRC { get { return m_crc; } set { m_crc = value; } }
        public byte[] Data { get { return m_data; } set { m_data = value; } }
        /// <summary>
        /// Setting the length keeps the existing prefix of m_data (padding it with zeros when it
        /// grows) or allocates a zeroed array when none exists. A null m_data reads back as 0.
        /// </summary>
        public int DataLength
        {
            get
            {
                if (m_data != null)
                {
                    return m_data.Length;
                }

                return 0;
            }
            set
            {
                if (m_data != null)
                {
                    Array.Resize<byte>(ref m_data, value);
                }
                else
                {
                    m_data = new byte[value];
                }
            }
        }
        /// <summary>
        /// ReplyCode and FunctionVersion share one byte, so a reply carries its ACK/NACK code where
        /// a command carries its function version.
        /// </summary>
        public byte ReplyCode { get { return m_functionVersion; } set { m_functionVersion = value; } }
        public byte FunctionVersion { get { return m_functionVersion; } set { m_functionVersion = value; } }
        public byte Function { get { return m_function; } set { m_function = value; } }
        public byte FunctionGroup { get { return m_functionGroup; } set { m_functionGroup = value; } }
        public byte Control { get { return m_control; } set { m_control = value; } }
        

        /// <summary>
        /// Serializes the whole datagram and checksums all bytes but the trailing two CRC bytes, so
        /// the stored CRC value never affects the result.
        /// </summary>
        public UInt16 CRCCalc()
        {
            byte[] buffer = (byte[]) this;
            return Priteren.Common.CRC.CCRC16.Calc(Priteren.Common.CRC.CCRC16.ResetValue, buffer, buffer.Length-2);
        }

        /// <summary>
        /// The first byte read is stored in b[3]. On a little-endian host BitConverter therefore
        /// treats it as the most significant byte, giving a big-endian read.
        /// </summary>
        int ReadInt(Stream stream, int timeout)
        {
            byte[] b = { 0, 0, 0, 0 };
            b[3] = ReadByte(stream, timeout);
            b[2] = ReadByte(stream, timeout);
            b[1] = ReadByte(stream, timeout);
            b[0] = ReadByte(stream, timeout);
            return BitConverter.ToInt32(b, 0);
        }

        short ReadSort(Stream stream, int timeout)
        {
            byte[] b = { 0, 0 };                       
            b[1] = ReadByte(stream, timeout);
            b[0] = ReadByte(stream, timeout);
            return (short)BitConverter.ToInt16(b, 0);
        }

        /// <summary>
        /// Each pass takes 10 from the budget, plus the stream's ReadTimeout when it has one. End
        /// of stream (-1) and IOException both lead to another pass. For timeout 50 on a stream
        /// without timeouts there are six attempts (50, 40, …, 0) before TimeoutException is
        /// thrown.
        /// </summary>
        byte ReadByte(Stream stream, int timeout)
        {
            int c = -1;
            while (timeout >= 0)
            {
                timeout -= 10;
                if (stream.CanTimeout)
                {
                    timeout -= stream.ReadTimeout;
                }
                try
                {
                    c = stream.ReadByte();
                    if (c != -1)
                    {
                        break;
                    }
                }
                catch (System.IO.IOException)
                {

                }
            }
            if (c == -1)
            {
                throw new System.TimeoutException();
            }
            return (byte)c;
        }

        /// <summary>
        /// Fields are overwritten as they are read, so a failed read leaves this instance partly
        /// filled. Any exception, including a timeout, becomes a false result.
        /// </summary>
        public bool ReadFrom(System.IO.Stream stream, int timeout)
        {
            try
            {
                this.Control = ReadByte(stream, timeout);
                this.FunctionGroup = ReadByte(stream, timeout);
                this.Function = ReadByte(stream, timeout);            
                this.FunctionVersion = ReadByte(stream, timeout);
                string c = this.ToString();
                int dl = ReadInt(stream, timeout);
                if (dl < 0)
                {
                    throw new Exception();
                }
                MemoryStream data = new MemoryStream();
                for (int n = 0; n < dl; n++)
                {
                    data.WriteByte(ReadByte(stream, timeout));
                }
                this.m_data = data.ToArray();
                // The CRC arrives high byte first: 0x12 then 0x34 gives 0x1234.
                this.CRC = ReadByte(stream, timeout);
                this.CRC <<= 8;
                this.CRC += ReadByte(stream, timeout);

                // CRCCalc re-serializes the fields just read, so this compares the received
                // checksum with one computed over the same header, length and data.
                if (!this.CRC.Equals(this.CRCCalc()))
                {
                    throw new Exception();
                }

                return true;
            }
            catch (Exception)
            {                
            }

            return false;
        }


        /// <summary>
        /// Writes the stored CRC without recomputing it. On an exception it returns false, and
        /// bytes written before the failure stay in the stream.
        /// </summary>
        public bool WriteTo(System.IO.Stream stream)
        {
            try
            {
                stream.WriteByte(this.Control);
                stream.WriteByte(this.FunctionGroup);
                stream.WriteByte(this.Function);                
                stream.WriteByte(this.FunctionVersion);
                stream.WriteByte((byte)(this.DataLength >> 24));
                stream.WriteByte((byte)((this.DataLength >> 16)));
                stream.WriteByte((byte)((this.DataLength >> 8)));
                stream.WriteByte((byte)this.DataLength);

                if (this.DataLength > 0)
                {
                    stream.Write(this.Data, 0, this.DataLength);
                }
                
                stream.WriteByte((byte)((this.CRC >> 8)));
                stream.WriteByte((byte)this.CRC);                
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Dot-separated hex fields, e.g. control 0x80, group 0, function 4, version 0 and 10 data
        /// bytes give "80.00.04.00.0A".
        /// </summary>
        public override String ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}.{4}", m_control.ToString("X2"), m_functionGroup.ToString("X2"), m_function.ToString("X2"), m_functionVersion.ToString("X2"), this.DataLength.ToString("X2"));
        }


    }
}
