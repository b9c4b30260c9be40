using System;
using System.Windows.Forms;

using MelriVan;
using AppDebugNamespace;

using System.Net;


namespace PribeTix
{
    static class Program
    {
        // Mutex unique system reference. It is only used to ensure a unique application
        // instance in the windows system. (uuid online generator)
        // http://www.hoax-slayer.com/generate-universally-unique-identifier.html
        public static string UUID = "4ccedbba-56ed-11e5-885d-feff819cdc9f";

        public static object IpAddress { get; private set; }

        // unique system mutex
        private static System.Threading.Mutex s_mutex = null;

        // create mutex acl
        public static System.Security.AccessControl.MutexSecurity CreateMutexSecurity()
        {
            var mutexSecurity = new System.Security.AccessControl.MutexSecurity();

            var mutexAccessRule = new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow);

            mutexSecurity.AddAccessRule(mutexAccessRule);

            return mutexSecurity;
        }

        /// <summary>
        /// Load the settings back to the memory.
        /// </summary>
        private static void SettingsReload()
        {
            global::PribeTix.Properties.Settings.Default.Reload();

            // set the autostart...
            string path = Application.ExecutablePath;
            Microsoft.Win32.RegistryKey rkeyCurrentUser = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run\\");

            if (global::PribeTix.Properties.Settings.Default.RunOnSystemStartup)
            {
                rkeyCurrentUser.SetValue("PribeTix", path, Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                if (rkeyCurrentUser.GetValue("PribeTix") != null)
                    rkeyCurrentUser.DeleteValue("PribeTix");
            }

            rkeyCurrentUser.Close();
        }

        /// <summary>
        /// pribeTix Main entry point.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        [STAThread]
        static void Main(string[] args)
        {
            ResourcesManager.Language = "pt";

            // Carrega os setting do aplicativo na memoria. (Application settings in memory).
            SettingsReload();

            bool isNew;
            string mutexName = String.Format(@"Global\{0}", UUID);

            // create instance mutex...
            s_mutex = new System.Threading.Mutex(true, mutexName, out isNew, CreateMutexSecurity());

            if (isNew)
            {
                // create the debug singlenton instance.
                AppDebug.createInstance();
                AppDebug.getInstance().Log(null, "Program.Main()");

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new PribeTix(global::PribeTix.Properties.Resources.icon_main, IPAddress.Loopback, global::PribeTix.Properties.Settings.Default.tcpPort));
                }
                catch (Exception e)
                {
                    AppDebug.getInstance().Log(null, e.Message);
                }

                AppDebug.getInstance().Log(null, "Exit");
            }
        }
    }
}
