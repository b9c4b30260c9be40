/*
 * Static byte-array helpers: hex text on one line or as a framed 16-column dump, an in-place left
 * shift, and parsing of hex text back into bytes. ToString sends every byte through
 * CConvetToHexString, so each byte becomes exactly two uppercase hex digits. Each method works on
 * its own arguments, and none needs another to be called first.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Priteren.Common
{
    public class CArray
    {
        /// <summary>
        /// Joins data[offset] through data[offset+length-1] with no separator. The formatter reads
        /// "2" as a digit count and masks a byte to 0xFF, so {0x0A, 0xFF} gives "0AFF". An offset
        /// or length outside the array throws.
        /// </summary>
        public static string ToString(byte[] data, int offset, int length)
        {
            StringWriter writer = new StringWriter();
            CConvetToHexString cv = new CConvetToHexString();

            for (int i = offset; i < offset + length; i++)
            {
                writer.Write(String.Format(cv, "{0:2}", data[i]));
            }

            writer.Flush();
            writer.Close();

            return writer.ToString();
        }


        /// <summary>
        /// Builds a boxed table with an Addr column holding each row's start in four hex digits,
        /// followed by up to 16 two-digit bytes per row. dataLen is capped at the buffer length.
        /// Any exception makes the method return the exception's message text instead of a table.
        /// </summary>
        public static string ToStringTable(byte[] dataBuffer, int offset, int dataLen)
        {
            StringBuilder sb;
            try
            {
                if (dataBuffer.Length < dataLen)
                {
                    dataLen = dataBuffer.Length;
                }

                int step = 16;

                sb = new StringBuilder();

                sb.Append(" ╔══════╦");
                for (int i = 0; i < step; i++)
                {
                    sb.Append("═══");
                }
                sb.Append("═╗");

                sb.Append("\r\n ║ Addr ║");

                for (int i = 0; i < step; i++)
                {
                    sb.AppendFormat(" {0}", i.ToString("X2"));
                }
                sb.Append(" ║\r\n ╠══════╬");

                for (int i = 0; i < step; i++)
                {
                    sb.Append("═══");
                }
                sb.Append("═╣");

                for (int i = 0; i < dataLen; i++)
                {
                    if (i % step == 0)
                    {
                        // A new row opens every 16 bytes. From the second row on, the first
                        // argument closes the previous row's right border before the line break.
                        sb.AppendFormat("{0}\r\n ║ {1} ║ ", i >= step ? "║" : "", i.ToString("X4"));
                    }

                    sb.AppendFormat("{0} ", dataBuffer[i].ToString("X2"));
                }

                // Pads a short last row. With dataLen 20 the loop runs i = 4..15 and adds twelve
                // "--" cells; with a multiple of 16 the remainder is 0 and nothing is added.
                for (int i = dataLen % step; i > 0 && i < step; i++)
                {
                    sb.Append("-- ");
                }

                sb.Append("║\r\n ╚══════╩");

                for (int i = 0; i < step; i++)
                {
                    sb.Append("═══");
                }
                sb.Append("═╝");

                sb.AppendLine("\r\n");
            }
            catch (Exception ex)
            {
                sb = new StringBuilder(ex.Message);
            }
            return sb.ToString();
        }
       
        public static void ArrayLeft(byte[] Data, int Offset, int nByteToLeft)
        {
            ArrayLeft(Data, Offset, Data.Length, nByteToLeft);
        }


        /// <summary>
        /// Copies Data[i + nByteToLeft] into Data[i], walking upward so each source is read before
        /// it is overwritten. A shift of zero, or one that reaches past the buffer, does nothing.
        /// When a source index runs off the array, the exception is swallowed and the remaining
        /// positions keep their old values: {1,2,3,4,5} shifted by 2 over the whole array becomes
        /// {3,4,5,4,5}.
        /// </summary>
        public static void ArrayLeft(byte[] Data, int StartOffset, int EndOffset, int nByteToLeft)
        {
            try
            {
                if (StartOffset < 0)
                {
                    StartOffset = 0;
                }

                if (EndOffset > Data.Length)
                {
                    EndOffset = Data.Length;
                }
                
                if (nByteToLeft > 0 && nByteToLeft < (Data.Length - StartOffset))
                {
                    for (int i = StartOffset; i < EndOffset; i++)
                    {
                        Data[i] = Data[nByteToLeft + i];
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Removes every "0x" anywhere in the text, left-pads an odd length with one zero and
        /// parses each character pair as hex, so "0xABC" becomes "0ABC" and then {0x0A, 0xBC}. A
        /// null string or a non-hex pair returns null, and an empty string gives an empty array.
        /// </summary>
        public static byte[] GetByteArray(string value)
        {
            byte[] rec = null;
            try
            {
                value = value.Replace("0x", "");
                if ((value.Length % 2) != 0)
                {
                    value = "0" + value;
                }

                rec = new byte[value.Length / 2];
                for (int i = 0; i < rec.Length; i++)
                {
                    rec[i] = byte.Parse(value.Substring(i*2, 2),NumberStyles.HexNumber);
                }

            }
            catch (Exception)
            {
                rec = null;
            }

            return rec;
        }
            
    }
}
