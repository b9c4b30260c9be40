/*
 * Drives licence handling. Load reads Register.xml through the shared CLicenceXML, CheckInstall
 * then compares the loaded install code with the one computed for this device, and
 * StartApplication launches the Register program from the installation path. CheckInstall depends
 * on Load having run first, because until then LicenceRegister still holds the defaults set by the
 * CLicenceXML constructor.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using CustomFunction;
using ErrorControl;
using InstallInformation;
using WindowsAPI;

namespace Licence
{
    public class CLicence
    {
        public CLicenceXML LicenceXML;
        public CLicence()
        {
            LicenceXML = new CLicenceXML();
        }

        public void StartApplication(Form OwnerForm, Boolean Wait)
        {
            try
            {
                String ProgramDataPath;
                ProgramDataPath = CCustomFunction.GetInstallationPath();
                // Launches InstallationPath\Register\Register.EXE; Wait and OwnerForm are passed
                // unchanged to ProcessStart.
                CCustomFunction.ProcessStart(CCustomFunction.PathCombine(false, ProgramDataPath, "Register", "Register.EXE"), Wait, OwnerForm, "");
                CWindowsApi.SetActiveWindow("Register");
            }
            catch(Exception e)
            {
                // Failures are recorded in the error list and not rethrown, so the caller never
                // sees an exception from here.
                CErrorList.Add(CError.GenericError, e.Message, 0, e.Message, e);
            }
        }


        public Boolean CheckInstall()
        {
            CInstallInformation Install = new CInstallInformation();
            CApplicationRegister ApplicationRegister = new CApplicationRegister();
            Boolean Retorno = false;
            
            // Any of these four fixed install codes is accepted without reading device
            // information, and the stored licence and install codes are copied as they are.
            if    ((LicenceXML.LicenceRegister.InstallCode == "23101977ABCD0001") || 
                   (LicenceXML.LicenceRegister.InstallCode == "23101977ABCD0002") ||
                    (LicenceXML.LicenceRegister.InstallCode == "23101977ABCD0003") ||
                      (LicenceXML.LicenceRegister.InstallCode == "23101977ABCD0004"))
            {
                ApplicationRegister.LicenceCode = LicenceXML.LicenceRegister.LicenceCode;
                ApplicationRegister.InstallCode = LicenceXML.LicenceRegister.InstallCode;
                Retorno =  true;
            }
            else
            {
                // Device information is loaded from Install.txt in the program data folder and
                // built with Make only when Install is not already Ready.
                if (Install.Ready == false)
                {
                    Install.LoadInformation(CCustomFunction.GetProgramDataPath() + "Install.txt");
                    Install.Make();
                }

                // In all other cases the check passes only when the install code computed for this
                // device equals the one decrypted from Register.xml.
                if (Install.InstallCode == LicenceXML.LicenceRegister.InstallCode)
                {
                    ApplicationRegister.LicenceCode = LicenceXML.LicenceRegister.LicenceCode;
                    ApplicationRegister.InstallCode = Install.InstallCode ;
                    Retorno = true;
                }
            }


            return Retorno;
        }


        public Int32 Load()
        {
            return LicenceXML.Load();
        }

    }
}
