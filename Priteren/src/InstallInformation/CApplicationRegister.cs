namespace InstallInformation
{
    /// <summary>
    /// Licence and install codes under which this application is registered.
    /// </summary>
    public class CApplicationRegister
    {
        public string LicenceCode { get; set; }
        public string InstallCode { get; set; }
    }
}
