/*
 * Holds ODBC connection settings and opens a connection from them. It builds a connection string
 * from the fields, closes any earlier connection, opens a new one and clears the shared CErrorList
 * on success. If an OdbcException with one specific error code occurs and the host is a loopback
 * name, it swaps in the local machine's first address and tries again recursively. Other failures
 * are added to CErrorList and give false.
 */
using System;
using Resource;
using System.Data.Odbc;
using ErrorControl;
using System.Windows.Forms;
using System.Net;

namespace DataModule
{
    public class CDataModuleCustomMain
    {
        public OdbcConnection Connection;
        public string Driver;
        public string Host;
        public int Port;
        public string Alias;
        public string User;
        public string Password;
        public int EnterpriseCode;
        
        public bool OpenDatabase()
        {
            bool Result = true;
            // Set to 1 on every call, whether or not the open succeeds.
            EnterpriseCode = 1;
            string ConnectionString = "DRIVER=" + Driver + ";SERVER=" + Host + ";PORT=" + Port + ";DATABASE=" + Alias + ";UID=" + User + ";PASSWORD=" + Password + ";OPTION=3";
            if (Connection != null)
            {
                // Closed before being replaced; anything holding the old reference keeps a closed
                // connection until it is given the new one.
                Connection.Close();
            }

            Connection = new OdbcConnection(ConnectionString);
            try
            {
                Connection.Open();
                CErrorList.DeleteAll();
            }
            catch (OdbcException e)
            {
                if (e.ErrorCode == -2146232009)
                {
                    if (Host.CompareTo("127.0.0.1") == 0 || Host.CompareTo("localhost") == 0)
                    {
                        Host = Dns.GetHostName();
                        IPHostEntry ipinfo = Dns.GetHostEntry(Host);
                        Host = ipinfo.AddressList[0].ToString();
                        Result = OpenDatabase();
                    }
                    else
                    {
                        CErrorList.Add(CError.CannotConnectToDataBase, e.Message, e.ErrorCode, e.Message);
                        Result = false;
                    }
                }
                else
                {
                    CErrorList.Add(CError.CannotConnectToDataBase, e.Message, e.ErrorCode, e.Message);
                    Result = false;
                }
            }
            return Result;
        }
    }
}
