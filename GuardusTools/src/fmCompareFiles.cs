/*
 * When the form is first shown it asks for two files, passes both paths and open read streams to
 * CCompare.CompareToTxt, and fills the single-column list with the returned text lines after
 * skipping the first CCompare.HeaderLengh lines. The constructor loads a font from embedded
 * resource bytes into a private font collection and keeps those bytes pinned; Dispose in the
 * designer part later disposes the collection and frees the handle. Any failure, including a
 * cancelled dialog, simply closes the form. On resize, the column width follows the measured width
 * of the first row.
 */
using System;
using Priteren.Common;
using System.Windows.Forms;
using System.IO;

namespace GuardusTools
{
    public partial class fmCompareFiles : Form
    {
        /// <summary>
        /// Holds the memory font; Dispose releases it only when m_fontDataHandle is allocated,
        /// together with freeing that handle.
        /// </summary>
        private System.Drawing.Text.PrivateFontCollection m_privateFontCollection = new 
            System.Drawing.Text.PrivateFontCollection();
        /// <summary>
        /// Keeps the font data pinned for as long as the form uses the memory font.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle m_fontDataHandle;

        public fmCompareFiles()
        {
            // InitializeComponent must run first because SetCustomFont assigns to
            // m_outputListView, and InitCustomFont must precede SetCustomFont so Families[0]
            // exists.
            InitializeComponent();
            InitCustomFont();
            SetCustomFont();
            this.Shown += new EventHandler(ProcessOnShown);
        }
        private void ProcessOnShown(object sender, EventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            try
            {
                openFileDlg.Title = "Selecione o primeiro arquivo";
                // Cancelling either dialog throws, and the catch below turns that into closing the
                // form without showing any output.
                if (openFileDlg.ShowDialog() != DialogResult.OK)
                {
                    throw new Exception("Operação cancelada");
                }
                string firstPath = openFileDlg.FileName;
                // The same dialog is reused, so only the title changes for the second pick and
                // FileName is read again after it.
                openFileDlg.Title = "Selecione o segundo arquivo";
                if (openFileDlg.ShowDialog() != DialogResult.OK)
                {
                    throw new Exception("Operação cancelada");
                }
                string secondPath = openFileDlg.FileName;
                FileStream firstFile = new FileStream(firstPath, FileMode.Open, FileAccess.Read);
                if (firstPath == null)
                {
                    throw new Exception("Erro abrindo arquivo: " + Path.GetFileName(firstPath));
                }
                FileStream secondFile = new FileStream(secondPath, FileMode.Open, FileAccess.Read);
                if (secondPath == null)
                {
                    throw new Exception("Erro abrindo arquivo: " + Path.GetFileName(secondPath));
                }
                TextReader txtReader = CCompare.CompareToTxt(firstPath, firstFile, secondPath, secondFile);
                // Cria o cabeçalho da tabela
                string header = CCompare._HORIZ_ADDRESS_;
                // Drops the first character of the header string, e.g. a 6-character string
                // becomes its last 5 characters.
                header = header.Substring(1, header.Length - 1);
                this.Text = firstPath + " | " + secondPath;
                m_outputListView.Columns[0].Text = header;
                int index = 0; string txt = txtReader.ReadLine();
                while (txt != null)
                {
                    if (index++ >= CCompare.HeaderLengh)
                    {
                        m_outputListView.Items.Add(txt);
                    }
                    txt = txtReader.ReadLine();
                }
                m_outputListView.Update();
            }
            catch
            {
                // Any exception is swallowed here, and the form closes instead of reporting it.
                this.CloseBtn_Click(this, null);
            }
        }
        private void CloseBtn_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void InitCustomFont()
        {
            // Copies the resource bytes into a separate array, which is what gets pinned below.
            System.IO.Stream fontStream = new MemoryStream(GuardusTools.Properties.Resources.lucon);
            byte[] fontdata = new byte[fontStream.Length];
            fontStream.Read(fontdata, 0, (int)fontStream.Length);
            // The byte array stays pinned for the form's lifetime, so the GC cannot move it
            // while the font uses it.
            m_fontDataHandle = System.Runtime.InteropServices.GCHandle.Alloc(
                fontdata, System.Runtime.InteropServices.GCHandleType.Pinned);
            // The collection reads the font from the pinned address, using the stream length as
            // its size.
            m_privateFontCollection.AddMemoryFont(
                m_fontDataHandle.AddrOfPinnedObject(), (int)fontStream.Length);
            fontStream.Close();
        }
        private void SetCustomFont()
        {
            // Uses the first family in the collection, the one just added from memory, at size 8.
            System.Drawing.Font font = new System.Drawing.Font(
                m_privateFontCollection.Families[0].Name, 8, 
                System.Drawing.FontStyle.Regular);
            m_outputListView.Font = font;
        }

        /// <summary>
        /// Widens the column to the first row's text width plus 20 pixels, e.g. text measuring 440
        /// becomes 460; with no items the width is left unchanged.
        /// </summary>
        private void OutputListView_SizeChanged(object sender, EventArgs e)
        {
            if (m_outputListView != null && m_outputListView.Items.Count > 0)
            {
                int width = TextRenderer.MeasureText(
                    m_outputListView.Items[0].Text,
                    m_outputListView.Font).Width + 20;
                m_outputListView.Columns[0].Width = width;
            }
        }
    }
}
