using System;
using System.Windows.Forms;

namespace PribeTix
{
    /// <summary>
    /// This is the tray menu with Settings, About and Exit. Exit only raises OnExit; the owner of
    /// the menu does the shutdown.
    /// </summary>
    class MenuSystray : System.Windows.Forms.ContextMenu
    {
        public event EventHandler OnExit;

        public MenuSystray()
        {
            string strSettings = ResourcesManager.GetString("strSettings");
            string strAbout = ResourcesManager.GetString("strAbout");
            string strExit = ResourcesManager.GetString("strExit");

            this.MenuItems.Add(new System.Windows.Forms.MenuItem(strSettings, OnSettingsClicked));
            this.MenuItems.Add(new System.Windows.Forms.MenuItem(strAbout, OnAboutClicked));
            this.MenuItems.Add(new System.Windows.Forms.MenuItem(strExit, OnExitClicked));
        }

        protected void OnSettingsClicked(object sender, EventArgs e)
        {
            var tmp = new Form1(global::PribeTix.Properties.Settings.Default.RunOnSystemStartup, global::PribeTix.Properties.Settings.Default.tcpPort);

            // Cancel leaves the settings unchanged and the program running.
            if (tmp.ShowDialog() == DialogResult.OK)
            {
                global::PribeTix.Properties.Settings.Default.RunOnSystemStartup = tmp.RunOnSystemStartup;
                // The dialog limits the port to 1..65535, so the cast loses nothing.
                global::PribeTix.Properties.Settings.Default.tcpPort = (int)tmp.ServerTcpPort;
                // The settings are saved before the restart below so that the new process starts
                // with these values.
                global::PribeTix.Properties.Settings.Default.Save();
                OnExitClicked(this, EventArgs.Empty); // free the port and the clients for the new instance
                Application.Restart();
            }
        }

        protected void OnAboutClicked(object sender, EventArgs e)
        {
            fmAboutBox tmp = new fmAboutBox();

            tmp.ShowDialog();
        }

        protected void OnExitClicked(object sender, EventArgs e)
        {
            if (this.OnExit != null)
                this.OnExit(this, EventArgs.Empty);
        }
    }
}
