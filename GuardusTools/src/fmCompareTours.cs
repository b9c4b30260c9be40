/*
 * Compares two tour log files line by line and logs where they disagree. Run opens both files,
 * reads one line from each in lockstep, and parses each with LineParse into index, description,
 * register, date and time. A pair matches when the descriptions, the dates and the hour:minute
 * part of the times are equal, plus the first six register characters for tour start or failure
 * lines. Reading stops at the first end of either file or the first line that fails to parse, so
 * trailing lines in the longer file are never compared.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Resources;

using System.Windows.Forms;

using GuardusTools.Properties;
namespace GuardusTools
{
    public class fmCompareTours : fmWorker
    {

        // 0x0101000a|TOUR INICIO             |000073  | Date Time => 27/07/11 06:00:13 |Station ID => 0100000A | Guardus ID =>000073
        // 0x0102000a|TOUR FIM                |000073  | Date Time => 27/07/11 06:29:14 |Station ID => 0100000A | Guardus ID =>000073

        private string m_file_name_1;
        private string m_file_name_2;

        public fmCompareTours(string file_name_1, string file_name_2)
        {
            InitializeComponent();
            m_file_name_1 = file_name_1;
            m_file_name_2 = file_name_2;
        }

        /// <summary>
        /// Splits on "|" and trims each field, so the padding after a description never becomes
        /// part of it. Any missing field or bad hex index ("0x" prefix allowed) throws, and that
        /// is reported as false with every output cleared.
        /// </summary>
        protected bool LineParse(string line, out UInt32 index, out string description, out string reg, out string date, out string time)
        {
            try
            {
                string[] sp = line.Split('|');
                // For "0x0101000a|TOUR INICIO   |000073  | Date Time => 27/07/11 06:00:13 |..."
                // this gives index 0x0101000A, description "TOUR INICIO" and reg "000073"; the
                // date field then yields "27/07/11" and "06:00:13".
                index = Convert.ToUInt32(sp[0].Trim(), 16);
                description = sp[1].Trim();
                reg = sp[2].Trim();
                // The fourth field is split again on the "Date Time => " label and on single
                // spaces; date and time are its two tokens.
                sp = sp[3].Split(new string[] { "Date Time => ", " " }, StringSplitOptions.RemoveEmptyEntries);
                date = sp[0];
                time = sp[1];
            }
            catch (Exception)
            {
                index = 0;
                description = null;
                reg = null;
                date = null;
                time = null;
                return false;
            }
            return true;
        }
        protected override void Run()
        {
            LogClear(this, EventArgs.Empty);
            Started();

            UInt32 index1;
            UInt32 index2;
            string desc1;
            string desc2;
            string reg1;
            string reg2;
            string date1;
            string date2;
            string time1;
            string time2;

            string line1 = "";
            string line2 = "";

            StreamReader r1 = new StreamReader(m_file_name_1);
            StreamReader r2 = new StreamReader(m_file_name_2);

            LogWrite(" ");

            while (true)
            {
                // File 1 is read and parsed before file 2, so when file 1 ends first, its end is
                // the one reported and file 2's next line is left unread.
                line1 = r1.ReadLine();
                if (line1 == null)
                {
                    LogWrite(string.Format("Fim do arquivo {0}", m_file_name_1));
                    break;
                }

                if (!LineParse(line1, out index1, out desc1, out reg1, out date1, out time1))
                {
                    LogWrite(string.Format("Erro lendo arquivo {0}", m_file_name_1));
                    break;
                }

                line2 = r2.ReadLine();
                if (line2 == null)
                {
                    LogWrite(string.Format("Fim do arquivo {0}", m_file_name_2));
                    break;
                }

                if (!LineParse(line2, out index2, out desc2, out reg2, out date2, out time2))
                {
                    LogWrite(string.Format("Erro lendo arquivo {0}", m_file_name_2));
                    break;
                }

                try
                {
                    // Each check throws with its own message, so the first failing field names the
                    // mismatch in the log and the remaining checks are skipped.
                    if (desc1 != desc2)
                        throw new Exception("Descrição diferente");

                    // The register is compared only for these descriptions and only over its first
                    // six characters, so "000073" and "000073X" count as equal.
                    if (desc1.LastIndexOf("TOUR START") != -1 || desc1.LastIndexOf("TOUR FAILURE") != -1)
                        if (string.Compare(reg1, 0, reg2, 0, 6) != 0)
                            throw new Exception("Registro diferente");

                    if (date1 != date2)
                        throw new Exception("Data diferente");

                    // Only hours and minutes count: "06:29:14" and "06:29:58" both give "06:29"
                    // and match. A time shorter than five characters makes Substring throw, which
                    // lands in the catch below and is logged like a mismatch.
                    if (time1.Substring(0, 5) != time2.Substring(0, 5))
                        throw new Exception("Hora diferente");

                    // A matching pair goes through LogUpdateLast, while each mismatch below is
                    // appended with LogWrite together with both raw lines and two blank
                    // separators.
                    LogUpdateLast(string.Format("{0} - OK.", line1));
                }
                catch (Exception e)
                {
                    LogWrite(e.Message);
                    LogWrite(string.Format("{0}", line1));
                    LogWrite(string.Format("{0}", line2));

                    LogWrite(" ");
                    LogWrite(" ");

                }

            }

            r1.Close();
            r2.Close();

            Finished();
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_progressBar
            // 
            this.m_progressBar.Size = new System.Drawing.Size(465, 23);
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(400, 318);
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 399);
            // 
            // m_logListView
            // 
            this.m_logListView.Size = new System.Drawing.Size(459, 239);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 454;
            // 
            // groupBox2
            // 
            this.groupBox2.Size = new System.Drawing.Size(465, 258);
            // 
            // fmCompareTours
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Name = "fmCompareTours";
            this.Text = "Compara rondas";
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
