using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InstallInformation
{
    /// <summary>
    /// Install code of this machine: LoadInformation reads the installation's information file
    /// (absent gives empty), Make derives the 16 hex digit code from it and the machine name.
    /// </summary>
    public class CInstallInformation
    {
        public bool Ready = false;
        public string InstallCode = "";
        private string Information = "";

        public void LoadInformation(string FileName)
        {
            Information = File.Exists(FileName) ? File.ReadAllText(FileName).Trim() : "";
        }

        public void Make()
        {
            byte[] Hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpper() + "|" + Information));
            InstallCode = BitConverter.ToString(Hash, 0, 8).Replace("-", "");
            Ready = true;
        }
    }
}
