/*
 * Static hub that owns one main module and the list of data modules sharing its ODBC connection.
 * LoadConfig copies the GDB settings of the loaded configuration into the main module's connection
 * fields, so it goes after Start and before OpenDatabase. Each module passed to SetConnectionTo
 * takes the current connection and gets OnSetError attached. When a module raises that event, the
 * handler can reopen and hand the new connection to every listed module.
 */
using Resource;
using System.Collections.Generic;
using System.Data.Odbc;
using ErrorControl;

namespace DataModule
{
    /// <summary>
    /// Holds the single main module whose connection every data module shares; Start must precede
    /// all other calls but GetApplicationConfig, which starts and loads the config when needed.
    /// </summary>
    public static class CDataModuleControl
    {
        private static CDataModuleMain DataModuleMain;
        /// <summary>
        /// Modules to refresh after a reconnect; every access is made under a lock on the list
        /// itself.
        /// </summary>
        private static readonly List<CDataModule> DataModules = new List<CDataModule>();

        public static void Start()
        {
            // Replaces the main module and empties the list, so modules registered before a second
            // Start get no later connection updates unless they are registered again.
            DataModuleMain = new CDataModuleMain();
            lock (DataModules)
                DataModules.Clear();
        }

        public static void LoadConfig()
        {
            // Needs Start first, because DataModuleMain is null until then.
            DataModuleMain.LoadConfig();
            DataModuleMain.Host = DataModuleMain.ApplicationConfig.GDB.Host;
            DataModuleMain.Port = DataModuleMain.ApplicationConfig.GDB.Port;
            DataModuleMain.Password = DataModuleMain.ApplicationConfig.GDB.Password;
            DataModuleMain.Driver = DataModuleMain.ApplicationConfig.GDB.Driver;
            DataModuleMain.Alias = DataModuleMain.ApplicationConfig.GDB.Alias;
            DataModuleMain.User = DataModuleMain.ApplicationConfig.GDB.User;
        }

        public static bool OpenDatabase()
        {
            return DataModuleMain.OpenDatabase();
        }

        public static int GetEnterpriseCode()
        {
            return DataModuleMain.EnterpriseCode;
        }

        public static OdbcConnection GetConnection()
        {
            return DataModuleMain.Connection;
        }

        public static void SetConnectionTo(CDataModule DataModule)
        {
            DataModule.Connection = DataModuleMain.Connection;
            DataModule.OnSetError += new OnSetErrorHandler(OnSetError);
            lock (DataModules)
                if (!DataModules.Contains(DataModule))
                    DataModules.Add(DataModule);
        }

        public static void OnSetError(object source, int ErrorCode, int NativeError, string NativeMessage)
        {
            // Native error 2006 reopens the database; every module moves to the new connection.
            if (NativeError == 2006)
            {
                OpenDatabase();
                // OpenDatabase runs first, so every listed module receives the reopened
                // connection; unlisted modules keep their old one.
                lock (DataModules)
                    foreach (CDataModule DataModule in DataModules)
                        DataModule.Connection = DataModuleMain.Connection;
            }
        }

        public static ApplicationConfig.CApplicationConfig GetApplicationConfig()
        {
            if (DataModuleMain == null)
                Start();
            // Loads the configuration only; the connection fields stay unset until this class's
            // LoadConfig copies them.
            if (DataModuleMain.ApplicationConfig == null)
                DataModuleMain.LoadConfig();
            return DataModuleMain.ApplicationConfig;
        }
    }
}
