/*
 * Form whose WebBrowser fills it; the Show and ShowDialog overloads hide the base ones, set the
 * browser URL from an absolute string, then display the form modeless or modal.
 */
using System;
using WebBrowser = System.Windows.Forms.WebBrowser;

namespace GuardusTools
{
    public partial class fmShowHtml : System.Windows.Forms.Form
    {
        public fmShowHtml()
        {
            InitializeComponent();
        }

        public new void Show(System.Windows.Forms.IWin32Window owner, string url)
        {
            // A relative or malformed URL throws here, before the form is shown.
            this.webBrowser1.Url = new Uri(url, UriKind.Absolute);
            base.Show(owner);
        }

        public new System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.IWin32Window owner, string url)
        {
            this.webBrowser1.Url = new Uri(url, UriKind.Absolute);
            return base.ShowDialog(owner);
        }
    }
}
