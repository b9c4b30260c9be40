using System.Drawing;
using System.Windows.Forms;

namespace FrameWorkForm
{
    /// <summary>
    /// Base of the programs' About dialogs: the derived form fills the labels, the logo and the
    /// information text; the base lays them out with a close button.
    /// </summary>
    public class FormCustomAbout : Form
    {
        /// <summary>
        /// These controls are protected so that the derived About form can fill them.
        /// </summary>
        protected Label labelEnterprise;
        protected Label labelCopyright;
        protected Label labelCaption;
        protected PictureBox pictureBoxApplicationLogo;
        protected RichTextBox richTextBoxApplicationInfo;
        protected Button buttonOk;

        public FormCustomAbout()
        {
            pictureBoxApplicationLogo = new PictureBox() { Left = 12, Top = 12, Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.CenterImage };
            // The caption uses the form's own font in bold.
            labelCaption = new Label() { Left = 88, Top = 12, Width = 280, Font = new Font(Font, FontStyle.Bold) };
            labelEnterprise = new Label() { Left = 88, Top = 36, Width = 280 };
            labelCopyright = new Label() { Left = 88, Top = 60, Width = 280 };
            richTextBoxApplicationInfo = new RichTextBox() { Left = 12, Top = 88, Size = new Size(356, 80), ReadOnly = true };
            buttonOk = new Button() { Left = 293, Top = 178, Text = "OK", DialogResult = DialogResult.OK };

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 212);
            AcceptButton = buttonOk;
            // One button is both Accept and Cancel, so Enter and Escape both close the dialog with
            // OK.
            CancelButton = buttonOk;
            Controls.AddRange(new Control[] { pictureBoxApplicationLogo, labelCaption, labelEnterprise, labelCopyright, richTextBoxApplicationInfo, buttonOk });
        }
    }
}
