using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WindowsAPI
{
    public static class CWindowsApi
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string ClassName, string WindowName);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr Handle);

        /// <summary>
        /// Brings the top window with this title to the front; where user32 is missing (Mono),
        /// only this process's own forms are searched.
        /// </summary>
        public static bool SetActiveWindow(string Title)
        {
            try
            {
                IntPtr Handle = FindWindow(null, Title);
                return Handle != IntPtr.Zero && SetForegroundWindow(Handle);
            }
            catch (Exception)
            {
                foreach (Form Form in Application.OpenForms)
                {
                    if (Form.Text == Title)
                    {
                        Form.Activate();
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
