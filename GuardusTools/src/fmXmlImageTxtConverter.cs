/*
 * Converts between binary files and text that holds their bytes as hex digits inside Image="...".
 * OkBtn_Click asks for the source file and hands over to the fmWorker base, whose Run override
 * wraps Convert between Started and Finished. Convert chooses the direction by extension. Sources
 * ending in .xml or .txt are scanned for each Image=" marker, and the hex up to the closing quote
 * is written to a numbered .png beside the source. Any other file is written as hex to a .txt
 * beside it. The progress bar follows the source stream position.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GuardusTools
{
    public partial class fmXmlImageTxtConverter : fmWorker
    {
        private string m_srcFile;
        private string m_dstFile;

        public fmXmlImageTxtConverter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads two characters at a time and parses each pair as one hex byte, e.g. "4F" becomes
        /// 0x4F. Reaching the closing quote makes Byte.Parse throw, and that case counts as
        /// success; a failure on any other pair returns false, and a short read at end of stream
        /// returns true.
        /// </summary>
        protected bool ConvertToImage( Stream src, Stream dst)
        {
            byte res;
            byte[] buffer = new byte[2];
            try
            {
                while (src.Read(buffer, 0, 2) == 2)
                {
                    res = Byte.Parse(Encoding.Default.GetString(buffer), System.Globalization.NumberStyles.HexNumber);
                    dst.WriteByte(res);
                }
            }
            catch (System.Exception)
            {
                // esperado que como a origem é um xml que ele chegue no final...
                if (buffer[0] != '\"')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares one byte at a time against the marker and resets the match count on a mismatch.
        /// When it succeeds, the stream is left just past the opening quote; at end of stream it
        /// returns false.
        /// </summary>
        private bool FindImage(Stream stream )
        {
            byte[] pattern = Encoding.Default.GetBytes("Image=\"");
            int i = 0;
            bool ret = false;
            while (stream.Length > stream.Position)
            {
                if (stream.ReadByte() != pattern[i])
                    i = 0;
                else if (++i >= pattern.Length)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Each image goes to strFilename.NN.png with NN the image index in two hex digits, e.g.
        /// the third image of "report" becomes "report.02.png". Because the byte converter stops
        /// right after the closing quote, the next FindImage continues from there.
        /// </summary>
        protected void ConvertToImage(Stream sr, string strFilename)
        {
            int count = 0;
            string strExt = "png";
            FileStream fsdst = null;
            while (FindImage(sr))
            {
                ProgressBarValue = (int)sr.Position;
                fsdst = new FileStream(string.Format("{0}.{1}.{2}", strFilename, count.ToString("X2"), strExt), FileMode.Create, FileAccess.ReadWrite);

                ProgressBarValue = (int)sr.Position;
                if (!ConvertToImage(sr, fsdst))
                    LogWrite(string.Format("Erro convertendo imagem {0}", count));
                fsdst.Close();
                LogWrite(strFilename + "." + count++.ToString("X2") + "." + strExt);
            }
        }

        /// <summary>
        /// Writes every byte as two uppercase hex digits inside a single Image="..." wrapper, e.g.
        /// bytes 0x89 0x50 give Image="8950".
        /// </summary>
        protected void ConvertToTxt(Stream sr, string strFilename)
        {
            int ch;
            StreamWriter writer = new StreamWriter(strFilename + ".txt");
            writer.Write("Image=\"");
            while (sr.Length > sr.Position)
            {
                ch = sr.ReadByte();
                if (ch < 0)
                    break;
                writer.Write(ch.ToString("X2"));
            }
            writer.Write("\"");
            writer.Close();
        }

        protected void Convert()
        {
            FileStream srcFile=null;
            string filename = Path.GetFileNameWithoutExtension(m_srcFile);
            // The source path without its extension is the base name for every output file.
            string fullFileName = Path.Combine( Path.GetDirectoryName(m_srcFile) , filename); 
            try
            {
                srcFile = new FileStream(m_srcFile, FileMode.Open, FileAccess.Read);
                ProgressBarMinimum = 0;
                ProgressBarMaximum = (int)srcFile.Length;
                ProgressBarValue = 0;

                // Uppercasing the path makes the extension test case-insensitive.
                if (m_srcFile.ToUpper().EndsWith(".XML") || m_srcFile.ToUpper().EndsWith(".TXT"))
                    ConvertToImage(srcFile, fullFileName);
                else
                    ConvertToTxt(srcFile, fullFileName);
            }
            catch (System.Exception ex)
            {
                // Errors are logged rather than rethrown; the finally block still fills the
                // progress bar and closes the source.
                LogWrite(ex.Message);
            }
            finally
            {
                ProgressBarValue = ProgressBarMaximum;
                if (srcFile != null)
                    srcFile.Close();
            }
        }

        /// <summary>
        /// Exceptions from the conversion itself are caught inside Convert, so Finished is still
        /// called after a failed conversion.
        /// </summary>
        protected override void Run()
        {
            Started();
            Convert();            
            Finished();
        }
        protected override void OkBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // A file is asked for only when no worker thread exists; otherwise the click
                // passes straight to the base handler.
                if (m_mainThread == null)
                {
                    OpenFileDialog openFile = new OpenFileDialog();
                    SaveFileDialog saveFile = new SaveFileDialog();

                    if (openFile.ShowDialog() != DialogResult.OK)
                        throw new System.Exception("Canceled by user");
                    m_srcFile = openFile.FileName;
                    m_dstFile = saveFile.FileName;
                }
                base.OkBtn_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        private void m_OkBtn_Click(object sender, EventArgs e)
        {

        }
    }
}
