using FrameWorkForm;
using PribeTix.Properties;
using System;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace PribeTix
{
    public partial class fmAboutBox: FormCustomAbout
    {
        public fmAboutBox()
        {
            InitializeComponent();
            // GetCustomAttribute returns null when the attribute is absent, so each of the four
            // attributes must be declared on the assembly or the property read throws here.
            string strEnterprise = ((AssemblyCompanyAttribute)Attribute.
              GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
            string strCopyright = ((AssemblyCopyrightAttribute)Attribute.
                GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;
            string strProductTitle = ((AssemblyTitleAttribute)Attribute.
                GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title;
            string strVersion = ((AssemblyFileVersionAttribute)Attribute.
                GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false)).Version;
            // The version is shown as the localized label, a colon and the file version.
            strVersion = string.Format("{0}: {1}", Resources.strVersion, strVersion);
            labelEnterprise.Text = strEnterprise;
            labelCopyright.Text = strCopyright;
            pictureBoxApplicationLogo.Image = Resources.icon_main.ToBitmap();
            richTextBoxApplicationInfo.Text = strVersion;
            labelCaption.Text = strProductTitle;
            // This is set after InitializeComponent, so this caption overrides the one applied
            // from the form's resources.
            Text = ResourcesManager.GetString("strAbout");
        }
    }
}
