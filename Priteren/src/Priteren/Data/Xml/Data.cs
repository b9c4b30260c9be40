namespace Priteren.Data.Xml
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Data
    {
        #region Propriedades
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Rec", IsNullable = false)]
        public FileAttributesRec[] File
        {
            get
            {
                return this.fileField;
            }
            set
            {
                this.fileField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Rec", IsNullable = false)]
        public ProgramScheduleRec[] ProgramSchedule
        {
            get
            {
                return this.programScheduleField;
            }
            set
            {
                this.programScheduleField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Rec", IsNullable = false)]
        public DownloadAttributesRec[] Download
        {
            get
            {
                return this.downloadField;
            }
            set
            {
                this.downloadField = value;
            }
        }
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Rec", IsNullable = false)]
        public EnterpriseAttributesRec[] Enterprise
        {
            get
            {
                return this.enterpriseField;
            }
            set
            {
                this.enterpriseField = value;
            }
        }

        /// <remarks/>
        public Reader Reader
        {
            get
            {
                return this.readerField;
            }
            set
            {
                this.readerField = value;
            }
        }

        /// <remarks/>
        public DataProgramDestination ProgramDestination
        {
            get
            {
                return this.programDestinationField;
            }
            set
            {
                this.programDestinationField = value;
            }
        }
        #endregion

        #region Variáveis Internas
        private FileAttributesRec[] fileField;

        private ProgramScheduleRec[] programScheduleField;

        private DownloadAttributesRec[] downloadField;

        private EnterpriseAttributesRec[] enterpriseField;

        private Reader readerField;

        private DataProgramDestination programDestinationField;
        #endregion
    }
}
