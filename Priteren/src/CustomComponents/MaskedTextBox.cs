using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CustomComponents
{
    /// <summary>
    /// Text box that, with CanNotBeEmpty, refuses to lose the focus while empty.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
        public enum Mask
        {
            None
        }

        public bool CanNotBeEmpty { get; set; }

        public Mask Masked { get; set; }

        protected override void OnValidating(CancelEventArgs e)
        {
            if (CanNotBeEmpty && Text.Trim().Length == 0)
            {
                e.Cancel = true;
            }
            base.OnValidating(e);
        }
    }
}
