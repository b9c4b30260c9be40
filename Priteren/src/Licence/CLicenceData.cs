using System;

namespace Licence
{
    /// <summary>
    /// Class that store the register information
    /// </summary>
    public class CLicenceData
    {
        /// <summary>
        /// Check code of the record.
        /// </summary>
        public Int64 Check;


        /// <summary>
        /// Constructor of the Class CLicenceData
        /// </summary>
        public CLicenceData()
        {
        }
    }


    /// <summary>
    /// Class that store the Registration information
    /// </summary>
    public class CLicenceRegister : CLicenceData
    {
        /// <summary>
        /// Code of the licence. 
        /// </summary>
        public String LicenceCode;


        /// <summary>
        /// Code of the device where the Szs Manager is to be installed.
        /// </summary>
        public String InstallCode;


        /// <summary>
        /// Code of the customer who is registering the Szs Manager.
        /// </summary>
        public String RegisterCode;


        /// <summary>
        /// Code of the licence package (optional).
        /// </summary>
        public String PackageCode;


        /// <summary>
        /// Constructor of the Class CLicenceRegister
        /// </summary>
        public CLicenceRegister()
        {
        }
    }



    /// <summary>
    /// Class that store the Licence Application Module
    /// </summary>
    public class CLicenceApplicationModule : CLicenceData
    {
        /// <summary>
        /// Code of the Application.
        /// </summary>
        public Int32 Code;


        /// <summary>
        /// Version.
        /// </summary>
        public Int64 Version;


        /// <summary>
        /// Register date.
        /// </summary>
        public DateTime Register;



        /// <summary>
        /// Constructor of the Class CLicenceApplicationModule
        /// </summary>
        public CLicenceApplicationModule()
        {
        }
    }


    /// <summary>
    /// Class that store the Operation
    /// </summary>
    public class CLicenceOperation : CLicenceData
    {
        /// <summary>
        /// Code of the Application Module.
        /// </summary>
        public Int32 ApplicationModuleCode;


        /// <summary>
        /// Operation Code.
        /// </summary>
        public Int32 Code;

        /// <summary>
        /// Enabled.
        /// </summary>
        public Boolean Enabled;



        /// <summary>
        /// Constructor of the Class CLicenceOperation
        /// </summary>
        public CLicenceOperation()
        {
        }
    }

    /// <summary>
    /// Class that store the RemoteDownload
    /// </summary>
    public class CLicenceRemoteDownload : CLicenceData
    {
        /// <summary>
        /// Code of the reader type.
        /// </summary>
        public Int32 ReaderTypeCode;


        /// <summary>
        /// Enabled.
        /// </summary>
        public Boolean Enabled;



        /// <summary>
        /// Constructor of the Class CLicenceRemoteDownload
        /// </summary>
        public CLicenceRemoteDownload()
        {
        }
    }


    /// <summary>
    /// Class that store the Licence Option
    /// </summary>
    public class CLicenceOptions : CLicenceData
    {
        /// <summary>
        /// Max checkpoints to monitor.
        /// </summary>
        public Int64 MaxCheckPointMonitor;


        /// <summary>
        /// Max User to make access the report by web.
        /// </summary>
        public Int64 MaxUserReportWeb;


        /// <summary>
        /// Max number of readers
        /// </summary>
        public Int64 MaxReader;


        /// <summary>
        /// Constructor of the Class CLicenceOptions
        /// </summary>
        public CLicenceOptions()
        {
        }
    }


    /// <summary>
    /// Class that store the Product
    /// </summary>
    public class CLicenceProduct : CLicenceData
    {
        /// <summary>
        /// Product Code.
        /// </summary>
        public Int32 Code;

        /// <summary>
        /// Model Code.
        /// </summary>
        public Int32 ModelCode;

        /// <summary>
        /// Serial of the product
        /// </summary>
        public String Serial;


        /// <summary>
        /// Constructor of the Class CLicenceProduct
        /// </summary>
        public CLicenceProduct()
        {
        }
    }
}
