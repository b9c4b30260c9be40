/*
 * Models one command frame for a device link and encodes it to bytes through the explicit byte[]
 * cast. The Param value decides the layout: 2 selects the long answer-saving form, and any other
 * value selects the three-byte short form. ProcessCrc and CheckCrc both work on that encoding, so
 * the fields must be set before either is called. Reset clears every field so the object can be
 * reused.
 */
using System;
using System.IO.Ports;
using System.Text;
using Priteren.Common.CRC;

namespace PribeTix
{
    class GolCommTcpFrame
    {
        // Structure: | Command Code (1 byte) | Param (1 byte) | CRC (1 byte)
        // Structure with automatic answer saving: | Command Code (1 byte LSB) | Param (1 byte LSB)=2 | ReplySize (1 byte)
        // | LocalTimeout (2 bytes LSB) | DataLen (1 byte) | Data (0..DataLen) | CRC (1 byte)
        // Legend: 
        // Param: 2=AnswerSave
        // Data: Send data
        // CRC: inverted CRC8 over all preceding bytes

        /// <summary>
        /// Coder
        /// </summary>
        public static explicit operator byte[](GolCommTcpFrame frame)
        {
            // Any failure during encoding is caught and yields null instead of a partial array,
            // for example when Data is null or shorter than DataLen while DataLen is above zero.
            byte[] ret = null;
            try
            {
                int index = 0;
                if(frame.Param != 2)
                    ret = new byte[3];
                else
                    ret = new byte[6 + 1 + frame.DataLen];
                ret[index++] = frame.CommandCode;
                ret[index++] = frame.Param;
                if (frame.Param == 2)
                {
                    ret[index++] = frame.ReplySize;
                    // The timeout goes low byte first, so 500 ms (0x01F4) is written as 0xF4 then
                    // 0x01.
                    ret[index++] = (byte)(frame.LocalTimeout & 0x00FF);
                    ret[index++] = (byte)(frame.LocalTimeout >> 8);
                    ret[index++] = frame.DataLen;
                    if (frame.DataLen > 0)
                        Array.Copy(frame.Data, 0, ret, index, frame.DataLen);
                    // index advances by DataLen even when nothing is copied, so the CRC always
                    // takes the last slot.
                    index += frame.DataLen;
                }
                // The stored Crc is written as it is; it is not recomputed here.
                ret[index++] = frame.Crc;
            }
            catch (Exception)
            {
                ret = null;
            }
            return ret;
        }

        private byte m_commandCode;

        public byte CommandCode
        {
            get { return m_commandCode; }
            set { m_commandCode = value; }
        }

        private byte m_param;

        public byte Param
        {
            get { return m_param; }
            set { m_param = value; }
        }

        private byte m_replySize;

        public byte ReplySize
        {
            get { return m_replySize; }
            set { m_replySize = value; }
        }

        private short m_localTimeout;

        public short LocalTimeout
        {
            get { return m_localTimeout; }
            set { m_localTimeout = value; }
        }


        private byte m_dataLen;

        public byte DataLen
        {
            get { return m_dataLen; }
            set { m_dataLen = value; }
        }

        private byte[] m_data;

        public byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        private byte m_crc;

        public byte Crc
        {
            get { return m_crc; }
            set { m_crc = value; }
        }

        public byte ProcessCrc()
        {
            // The encoded frame's last byte is the stored Crc, so the length passed is one less.
            // The CRC therefore covers only the bytes before it and is then inverted.
            byte[] buffer = (byte[])this;
            return (byte)~CCRC8.Calc(CCRC8.ResetValue, buffer, (uint)(buffer.Length - 1));
        }
        public bool CheckCrc()
        {
            // True only when the stored Crc matches the recomputed one, so a frame built in code
            // needs Crc = ProcessCrc() first.
            return ProcessCrc() == Crc;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Every field is printed whatever Param is, including those the short form never
                // encodes.
                sb.AppendFormat("Cmd. Code: 0x{0}\r\n", CommandCode.ToString("X2"));
                sb.AppendFormat("Param    : 0x{0}\r\n", Param.ToString("X2"));
                sb.AppendFormat("Rpl Size : 0x{0}\r\n", ReplySize.ToString("X2"));
                sb.AppendFormat("Timeout  : 0x{0} ({1}ms)\r\n", m_localTimeout.ToString("X4"), m_localTimeout);
                sb.AppendFormat("DataLen  : 0x{0}\r\n", DataLen.ToString("X2"));
                if (DataLen > 0)
                {
                    sb.AppendFormat("DataLen  : ");
                    for (int ii = 0; ii < DataLen; ii++)
                    {
                        // Data bytes go on one line as two hex digits each, each followed by a
                        // dot, e.g. 01.A0.
                        sb.AppendFormat("{0}.", Data[ii].ToString("X2"));
                    }
                    sb.AppendFormat("\r\n");
                }
                sb.AppendFormat("CRC      : 0x{0}\r\n", m_crc.ToString("X2"));
            }
            catch (Exception)
            {
            }
            // If formatting throws, for example because Data is shorter than DataLen, the text
            // built so far is returned.
            return sb.ToString();
        }
        public void Reset()
        {
            m_commandCode = 0x00;
            m_param = 0x00;
            m_replySize = 0x00;
            m_localTimeout = 0x00;
            m_dataLen = 0x00;
            // Data goes back to null, so DataLen and Data must be set together before a long-form
            // encode.
            m_data = null;
            m_crc = 0x00;
        }
    }
}
