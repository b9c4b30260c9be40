/*
 * Edits two persisted application settings, the decoder executable path and the dump files folder.
 * The constructor loads both into text boxes, the browse buttons change only the text boxes, OK
 * writes them to Settings.Default and saves, and Cancel reloads the stored values before closing.
 * A canceled or failing browse dialog leaves the text unchanged.
 */
using System;
using System.Windows.Forms;
using GuardusTools.Properties;
using System.IO;

namespace GuardusTools
{
    public partial class fmSettings : Form
    {
        public fmSettings()
        {
            InitializeComponent();

            // Text boxes start from the stored values, so an unchanged OK saves the same paths
            // again.
            m_decoderPathTextBox.Text = Settings.Default.DecoderPath;
            m_dumpFilesPathTextBox.Text = Settings.Default.PathToDumpFiles;
        }

        /// <summary>
        /// Returns false with a null path when the dialog is not confirmed or throws; cancel is
        /// signalled by the exception caught below.
        /// </summary>
        private bool GetNewDirectoryPath(string oldPath, out string newPath)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.SelectedPath = oldPath;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    throw new Exception("Operação cancelada");
                }

                newPath = dlg.SelectedPath;
                return true;
            }
            catch
            {
                newPath = null;
                return false;
            }
        }

        /// <summary>
        /// Same contract for files; the dialog opens in the folder of the current path, if any.
        /// </summary>
        private bool GetNewFilePath(string oldPath, string filter, out string newPath)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                if (!string.IsNullOrEmpty(oldPath))
                {
                    // A malformed old path makes GetDirectoryName throw, which is caught and
                    // reported as false.
                    dlg.InitialDirectory = Path.GetDirectoryName(oldPath);
                }
                dlg.Filter = filter;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    throw new Exception("Operação cancelada");
                }

                newPath = dlg.FileName;
                return true;
            }
            catch
            {
                newPath = null;
                return false;
            }
        }

        private void DecoderPathBtn_Click(object sender, EventArgs e)
        {
            string path;
            if (GetNewFilePath(m_decoderPathTextBox.Text, "Arquivo Executável|*.exe", out path))
            {
                m_decoderPathTextBox.Text = path;
            }
        }

        private void DumpMemoryPathBtn_Click(object sender, EventArgs e)
        {
            string path;
            if (GetNewDirectoryPath(m_dumpFilesPathTextBox.Text, out path))
            {
                m_dumpFilesPathTextBox.Text = path;
            }
        }

        private void m_cancelBtn_Click(object sender, EventArgs e)
        {
            // Reload discards every unsaved change to Settings.Default, not only this form's.
            Settings.Default.Reload();
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void m_okBtn_Click(object sender, EventArgs e)
        {
            Settings.Default.DecoderPath = m_decoderPathTextBox.Text;
            Settings.Default.PathToDumpFiles = m_dumpFilesPathTextBox.Text;
            // Both values are persisted together only here.
            Settings.Default.Save();

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
