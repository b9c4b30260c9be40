/*
 * Defines the data shapes for the JSON messages exchanged over the WebSocket. JsFrame is the
 * top-level message and nests a server address, a download interface, an identifier and a reader
 * description. JsonReceiver serializes and deserializes JsFrame with DataContractJsonSerializer,
 * so the lowercase property names are the JSON keys, and renaming them changes the wire format.
 */
using System.Runtime.Serialization;

namespace WebSocket.Json
{
    public class JsFrame
    {
        /// <summary>
        /// -1 marks a frame with no command, such as one built by the parameterless constructor.
        /// </summary>
        private int m_command = -1;
        /// <summary>
        /// Defaults to 1; JsonReceiver sets it to -1 on a frame it sends back after a failure.
        /// </summary>
        private int m_status = 1;
        private JsServerAddres m_server;
        /// <summary>
        /// JsDownloadInterface is declared in JsonReceiver.cs.
        /// </summary>
        private JsDownloadInterface m_iface;
        private JsIdentifier m_identifier;
        private JsReader m_reader;
        private string m_softwareVersion;
        [DataMember]
        public int cmd
        {
            get { return m_command; }
            set { m_command = value; }
        }
        [DataMember]
        public int st
        {
            get { return m_status; }
            set { m_status = value; }
        }
        [DataMember]
        public JsServerAddres server
        {
            get { return m_server; }
            set { m_server = value; }
        }
        [DataMember]
        public JsDownloadInterface iface
        {
            get { return m_iface; }
            set { m_iface = value; }
        }
        [DataMember]
        public JsIdentifier identifier
        {
            get { return m_identifier; }
            set { m_identifier = value; }
        }
        [DataMember]
        public JsReader reader
        {
            get { return m_reader; }
            set { m_reader = value; }
        }
        [DataMember]
        public string version
        {
            get { return m_softwareVersion; }
            set { m_softwareVersion = value; }
        }
        public JsFrame()
        {
        }
        public JsFrame(int command, int status)
        {
            m_command = command;
            m_status = status;
        }
        /// <summary>
        /// version is not among these parameters and stays null unless it is set through the
        /// property.
        /// </summary>
        public JsFrame(int command, int status, JsServerAddres server, JsDownloadInterface dwlInterface, JsIdentifier identifier, JsReader reader)
        {
            m_command = command;
            m_status = status;
            m_server = server;
            m_iface = dwlInterface;
            m_identifier = identifier;
            m_reader = reader;
        }
    }
    /// <summary>
    /// Wraps a single serial number, carried in JsFrame.identifier.
    /// </summary>
    public class JsIdentifier
    {
        private string m_identifier;
        public string serialNumber
        {
            get { return m_identifier; }
            set { m_identifier = value; }
        }
        public JsIdentifier()
        {
        }
        public JsIdentifier(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }
    }
    /// <summary>
    /// Describes a reader by numeric type, serial number and firmware version, carried in
    /// JsFrame.reader.
    /// </summary>
    public class JsReader
    {
        private int m_type;
        private string m_serialNumber;
        private string m_firmwareVersion;
        public int type
        {
            get { return m_type; }
            set { m_type = value; }
        }
        public string serialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value; }
        }
        public string firmwareVersion
        {
            get { return m_firmwareVersion; }
            set { m_firmwareVersion = value; }
        }
        public JsReader()
        {

        }
        public JsReader(int type, string serialNumber, string fwVersion)
        {
            this.m_type = type;
            this.m_serialNumber = serialNumber;
            this.m_firmwareVersion = fwVersion;
        }
    }
    /// <summary>
    /// Server endpoint carried in JsFrame.server; port is a plain int with no range check.
    /// </summary>
    public class JsServerAddres
    {
        private string m_address;
        private int m_port;
        [DataMember]
        public string address
        {
            get { return m_address; }
            set { m_address = value; }
        }
        [DataMember]
        public int port
        {
            get { return m_port; }
            set { m_port = value; }
        }
        public JsServerAddres() { }
    }
}
