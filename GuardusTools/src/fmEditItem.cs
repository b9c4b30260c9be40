/*
 * Fixed-size modal dialog holding one text box and OK and Cancel buttons; each button carries its
 * DialogResult, so clicking it closes the dialog with that result.
 */
using System;
using System.Windows.Forms;

namespace GuardusTools
{
	/// <summary>
	/// Value editor of the params screen: the caption names the item, Value is the edited text.
	/// </summary>
	public class fmEditItem : Form
	{
		private TextBox m_valueBox;

		/// <summary>
		/// Value stores nothing itself; it reads and writes the text box, so setting it before
		/// ShowDialog pre-fills the field.
		/// </summary>
		public string Value
		{
			get { return m_valueBox.Text; }
			set { m_valueBox.Text = value; }
		}

		public fmEditItem()
		{
			Button okButton = new Button() { Left = 116, Top = 40, Text = "OK", DialogResult = DialogResult.OK };
			Button cancelButton = new Button() { Left = 196, Top = 40, Text = "Cancela", DialogResult = DialogResult.Cancel };
			m_valueBox = new TextBox() { Left = 12, Top = 12, Width = 260 };

			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new System.Drawing.Size(284, 76);
			// Enter and Esc trigger these buttons, closing the dialog as OK or Cancel.
			AcceptButton = okButton;
			CancelButton = cancelButton;
			Controls.AddRange(new Control[] { m_valueBox, okButton, cancelButton });
		}
	}
}
