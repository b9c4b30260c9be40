/*
 * Produces a text listing of where two byte streams differ, sixteen bytes per row, with the first
 * stream on the left and the second on the right. CompareToTxt writes a six-line header, then
 * calls WriteLine repeatedly, adding 16 to the address each time, until WriteLine reports false.
 * It returns a reader over the in-memory result. Both streams are read from their current
 * positions and must support Length and Position.
 */
using System;
using System.Text;
using System.IO;

namespace Priteren.Common
{
    public class CCompare
    {
        public static readonly string _LINE_ = "=============================================================================================================";//HLINE
        /// <summary>
        /// Lines up with the row format: "XXXX:" followed by " XX" cells places each byte under its
        /// label. The "   ===  " separator plus the next cell's leading space equals the nine
        /// spaces between the two halves here.
        /// </summary>
        public static readonly string _HORIZ_ADDRESS_ = "      00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F         00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F";
        /// <summary>
        /// Matches the six lines WriteHeader writes: rule, first name, second name, rule, column
        /// labels, rule.
        /// </summary>
        public static readonly int HeaderLengh = 6; // Header ( _LINE_, _HORIZ_ADDRESS_ ) lines

        private static Stream CompareToStream(Stream data1, Stream data2)
        {
            long len = Math.Min( data1.Length, data2.Length );

            MemoryStream b = new MemoryStream();

            for (int i = 0; i < len; i++)
            {
                // CompareTo on the two int values gives -1, 0 or 1, so each written byte is 0xFF,
                // 0 or 1.
                b.WriteByte( (byte)( data1.ReadByte().CompareTo( data2.ReadByte() ) ) );
            }
                        
            byte[] end = null;
            if( data1.Length > len )
            {
                end = new byte[data1.Length - len];
            }
            else if( data2.Length > len )
            {
                end = new byte[data2.Length - len];
            }

            if( end != null)
            {
                end.SetValue((byte)1, 0, end.Length - 1);
                b.Write(end, 0, end.Length);
            }

            b.SetLength(b.Position);
            b.Flush();
            b.Position = 0;
            
            return b;
        }

        private static void WriteHeader(TextWriter txtWriter, string name1, string name2)
        {
            txtWriter.WriteLine(_LINE_);
            txtWriter.WriteLine(name1);
            txtWriter.WriteLine(name2);
            txtWriter.WriteLine(_LINE_);
            txtWriter.WriteLine(_HORIZ_ADDRESS_);
            txtWriter.WriteLine(_LINE_);
        }

        /// <summary>
        /// Reads up to 16 bytes from each stream and writes one row. Equal bytes show as "--" on
        /// both sides, and differing bytes show each stream's own value. Past the end of one
        /// stream, its side shows "--" while the other side shows its bytes. For {01,02,03} against
        /// {01,05}, the left reads " -- 02 03" and the right " -- 05 --", each padded to 16 cells.
        /// Returns false once both streams are exhausted or on any error.
        /// </summary>
        private static bool WriteLine(TextWriter txtWriter, int address, Stream data1, Stream data2)
        {
            bool bReturn;
            int step = 16;
            try
            {
                StringBuilder strBr = new StringBuilder();

                byte[] d1 = new byte[Math.Min(step, data1.Length-data1.Position)];
                byte[] d2 = new byte[Math.Min(step, data2.Length-data2.Position)];

                if (d1.Length == 0 && d2.Length == 0)
                {
                    // Thrown only to reach the catch and return false, which is how CompareToTxt's
                    // loop learns that the listing is complete.
                    throw new Exception("Nothing to compare");
                }

                data1.Read(d1, 0, d1.Length);
                data2.Read(d2, 0, d2.Length);

                strBr.Append(address.ToString("X4") + ":");
                for (int i = 0; i < step; i++)
                {
                    if (i >= d1.Length)
                    {
                        strBr.Append(" --");
                    }
                    else if (i >= d2.Length)
                    {
                        strBr.Append(" " + d1[i].ToString("X2"));
                    }
                    else
                    {
                        strBr.Append((d1[i] == d2[i]) ? " --" : " " + d1[i].ToString("X2"));
                    }
                }      

                strBr.Append("   ===  "); 

                for (int i = 0; i < step; i++)
                {
                    if (i >= d2.Length)
                    {
                        strBr.Append(" --");
                    }
                    else if (i >= d1.Length)
                    {
                        strBr.Append(" " + d2[i].ToString("X2"));
                    }
                    else
                    {
                        strBr.Append( (d1[i] == d2[i])? " --" : " " + d2[i].ToString("X2"));
                    }
                }

                txtWriter.WriteLine(strBr);

                bReturn = true;
            }
            catch
            {
                bReturn = false;
            }
            return bReturn;
        }


        public static TextReader CompareToTxt(string name1, Stream data1, string name2, Stream data2)
        {
            MemoryStream lstStr = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(lstStr);

            int step = 16;
            int address = 0;

            WriteHeader(streamWriter, name1, name2);
            while (WriteLine(streamWriter, address, data1, data2))
            {
                address += step;
            }
            streamWriter.Flush();

            lstStr.Flush();
            lstStr.Position = 0;

            // The writer was flushed and the buffer rewound, so the reader starts at the header.
            // The writer is not closed because that would also close the MemoryStream the reader
            // uses.
            return new StreamReader(lstStr);
        }
    }
}
