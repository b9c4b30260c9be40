/*
 * Connects a WebSocketComm to JSON messages. Each received payload is handed to a new thread,
 * deserialized into a JsFrame and raised through OnFrameReceived. SendJson serializes a JsFrame
 * and sends it back as a text frame. Any failure while reading or handling a message produces a
 * reply whose st is -1. ControlByte decodes the first byte of a WebSocket frame for WebSocketComm,
 * and JsDownloadInterface is part of the JsFrame data shape.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows;
using System.IO;
using System.Runtime.Serialization.Json;

namespace WebSocket.Json
{
    /// <summary>
    /// Views a WebSocket frame's first byte: FIN is bit 7, RSV1 to RSV3 are bits 6 to 4, and the
    /// opcode is the low four bits. For 0x81, FIN is true and OpCode is 1.
    /// </summary>
    class ControlByte
    {
        private byte m_data;
        public static explicit operator byte(ControlByte value)
        {
            return value.m_data;
        }
        public static explicit operator ControlByte(byte value)
        {
            return new ControlByte(value);
        }
        public bool FIN
        {
            get
            {
                return (this.m_data & 128) != 0;
            }
            set
            {
                if (value)
                {
                    this.m_data = (byte)(this.m_data | 128);
                }
                else
                {
                    this.m_data = (byte)(this.m_data & 127);
                }
            }
        }
        public bool RSV1
        {
            get
            {
                return (this.m_data & 64) != 0;
            }
            set
            {
                if (value)
                {
                    this.m_data = (byte)(this.m_data | 64);
                }
                else
                {
                    this.m_data = (byte)(this.m_data & 191);
                }
            }
        }
        public bool RSV2
        {
            get
            {
                return (this.m_data & 32) != 0;
            }
            set
            {
                if (value)
                {
                    this.m_data = (byte)(this.m_data | 32);
                }
                else
                {
                    this.m_data = (byte)(this.m_data & 223);
                }
            }
        }
        public bool RSV3
        {
            get
            {
                return (this.m_data & 16) != 0;
            }
            set
            {
                if (value)
                {
                    this.m_data = (byte)(this.m_data | 16);
                }
                else
                {
                    this.m_data = (byte)(this.m_data & 239);
                }
            }
        }
        public Opcode OpCode
        {
            get
            {
                return (Opcode)(this.m_data & 15);
            }
            set
            {
                // Clears the low nibble before OR-ing, so only the opcode bits change; a value
                // above 15 would also set flag bits.
                this.m_data = (byte)(this.m_data & 240);
                this.m_data = (byte)(this.m_data | (byte)value);
            }
        }
        public ControlByte() : this(0){ }
        public ControlByte(byte value)
        {
            this.m_data = value;
        }
    }
    /// <summary>
    /// Download interface type and port, carried in JsFrame.iface.
    /// </summary>
    public class JsDownloadInterface
    {
        private int m_type;
        private int m_port;

        public int type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public int port
        {
            get { return m_port; }
            set { m_port = value; }
        }
    }

    class JsonReceiver
    {
        WebSocketComm m_webSocketComm;
        public class JsonReceiverArg : EventArgs
        {
            private JsFrame m_jsFrame;
            public JsFrame JsFrame { get { return m_jsFrame; } }
            public JsonReceiverArg(JsFrame jsFrame)
            {
                this.m_jsFrame = jsFrame;
            }
        }
        /// <summary>
        /// Declared as a plain EventHandler, so handlers cast the EventArgs to JsonReceiverArg to
        /// get the frame.
        /// </summary>
        public event EventHandler OnFrameReceived;

        public JsonReceiver(WebSocketComm webSocketComm)
        {
            m_webSocketComm = webSocketComm;
            // Subscribing happens in the constructor, so this receiver has to be created before
            // WebSocketComm.Start or early frames find no handler.
            m_webSocketComm.OnReceived += WebSocketComm_OnReceived;
        }
        public void SendJson(JsFrame json)
        {
            MemoryStream jsonMemStream = new MemoryStream();
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(JsFrame));
            deserializer.WriteObject(jsonMemStream, json);
            jsonMemStream.Seek(0, SeekOrigin.Begin);
            byte[] buffer=new byte[jsonMemStream.Length];
            // The whole serialized JSON is copied into one buffer; the UTF-8 decoding below is
            // only for the log.
            jsonMemStream.Read(buffer, 0, (int)jsonMemStream.Length);
            string strJson = Encoding.UTF8.GetString(buffer);
            AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("Snd: {0}", strJson));
            // Send(byte[]) wraps the bytes in a text frame, which matches the UTF-8 JSON produced
            // here.
            m_webSocketComm.Send(buffer);
        }
        /// <summary>
        /// Writes each of the first length bytes as two uppercase hex digits, so {0x0A, 0xF3}
        /// becomes "0AF3".
        /// </summary>
        private string TemplateToStr(byte[] template, uint length)
        {
            StringBuilder sbTemplate = new StringBuilder();
            for (ulong ii = 0; ii < (ulong)length; ii++)
            {
                byte b = (byte)template[ii];
                sbTemplate.Append(string.Format("{0}{1}", ((byte)(b >> 4)).ToString("X1"), ((byte)(b & 0x0F)).ToString("X1")));
            }
            return sbTemplate.ToString();
        }
        private byte[] StrToTemplate(string strTemplate)
        {
            // Reverses TemplateToStr. An odd trailing character is dropped, and any non-hex pair
            // makes the whole result null.
            byte[] template = new byte[(strTemplate.Length / 2)];
            try
            {
                for (int ii = 0; ii < template.Length; ii++)
                {
                    string num = strTemplate.Substring(ii * 2, 2);
                    template[ii] = byte.Parse(num, System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch (Exception ex)
            {
                template = null;
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
            return template;
        }
        /// <summary>
        /// Each message runs on its own thread, so two messages can be handled at once, and
        /// OnFrameReceived handlers must cope with that and with any order.
        /// </summary>
        private void ProcessReceived(object arg)
        {
            AppDebugNamespace.AppDebug.getInstance().Log(this, "Task started");
            JsFrame json = null;
            try{
                byte[] buffer = (byte[])arg;
                string jsonStr = System.Text.Encoding.UTF8.GetString(buffer);
                AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("Recv: {0}", jsonStr));
                MemoryStream jsonMemStream = new MemoryStream(buffer);
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(JsFrame));
                jsonMemStream.Seek(0, SeekOrigin.Begin);
                json = (JsFrame)deserializer.ReadObject(jsonMemStream);
                if (OnFrameReceived != null)
                {
                    // An exception thrown by a handler also lands in the catch below, so the frame
                    // as deserialized is sent back with st -1.
                    OnFrameReceived(this, new JsonReceiverArg(json));
                }
            }
            catch (Exception ex)
            {
                if (json == null) {
                    // When deserialization itself failed there is no frame to send back, so the
                    // reply is a default frame with cmd -1.
                    json = new JsFrame();
                }
                json.st = -1;
                SendJson(json);
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
            AppDebugNamespace.AppDebug.getInstance().Log(this, "Task finished");
        }
        private void WebSocketComm_OnReceived(object sender, EventArgs e) 
        {
            try
            {
                WebSocketComm webSocketComm = (WebSocketComm)sender;
                WebSocketComm.OnReceivedArgs args = (WebSocketComm.OnReceivedArgs)e;
                // A separate thread keeps the socket's receive callback free, so parsing and
                // handlers never delay the next receive.
                Thread thread = new Thread(new ParameterizedThreadStart(ProcessReceived));
                thread.Start(args.Data);
            }
            catch (Exception ex)
            {
                // Reached, for example, when e is not OnReceivedArgs; the message is dropped after
                // logging.
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
        }
    }
}
