using System;
using System.Drawing;
using System.Windows.Forms;

namespace FrameWorkForm
{
    /// <summary>
    /// Modal message box with a detail text and OK (and optionally Cancel). The static fields are
    /// set before ShowModal; Canceled tells whether Cancel closed it. Without a display the
    /// message goes to the error output instead.
    /// </summary>
    public static class FormMessage
    {
        /// <summary>
        /// These fields are static and keep their values between calls. Set all of them before each
        /// ShowModal.
        /// </summary>
        public static string Message = "";
        public static string MessageDetail = "";
        public static string Caption = "";
        public static bool ButtonCancelVisible = false;
        public static bool Canceled = false;

        public static void ShowModal()
        {
            // Canceled is cleared first, so a display that fails reports not canceled.
            Canceled = false;
            try
            {
                using (Form Form = new Form())
                {
                    Label LabelMessage = new Label() { Left = 12, Top = 12, Size = new Size(396, 48), Text = Message };
                    // Bare "\n" breaks are turned into NewLine so the multiline box shows them.
                    // The box is hidden when there is no detail.
                    TextBox TextBoxDetail = new TextBox() { Left = 12, Top = 64, Size = new Size(396, 96), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = (MessageDetail ?? "").Replace("\n", Environment.NewLine), Visible = !String.IsNullOrEmpty(MessageDetail) };
                    Button ButtonOk = new Button() { Left = 252, Top = 170, Text = "OK", DialogResult = DialogResult.OK };
                    Button ButtonCancel = new Button() { Left = 333, Top = 170, Text = "Cancelar", DialogResult = DialogResult.Cancel, Visible = ButtonCancelVisible };

                    Form.Text = Caption;
                    Form.ClientSize = new Size(420, 204);
                    Form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    Form.StartPosition = FormStartPosition.CenterScreen;
                    Form.MaximizeBox = false;
                    Form.MinimizeBox = false;
                    Form.AcceptButton = ButtonOk;
                    Form.Controls.AddRange(new Control[] { LabelMessage, TextBoxDetail, ButtonOk, ButtonCancel });

                    // Closing with the title-bar button also returns Cancel. Requiring
                    // ButtonCancelVisible means an OK-only box never reports Canceled.
                    Canceled = Form.ShowDialog() == DialogResult.Cancel && ButtonCancelVisible;
                }
            }
            catch (Exception)
            {
                // If the form cannot be shown, caption, message and detail go to the error output
                // instead.
                Console.Error.WriteLine(Caption + ": " + Message + Environment.NewLine + MessageDetail);
            }
        }
    }
}
