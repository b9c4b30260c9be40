using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Linq;

using MelriVan;
using WebSocket;
using WebSocket.Json;
using AppDebugNamespace;

using Priteren.Common;
using Priteren.Downloadi;
using System.IO;
using System.Net;

namespace PribeTix
{
    using Structs = Priteren.Common.Structs;

    /// <summary>
    /// Web Server class creation and manager to receive connections from 
    /// web browsers.
    /// </summary>
    class PribeTix : System.Windows.Forms.ApplicationContext
    {
        public int TcpPort { get { return m_tcpPort; } set { m_tcpPort = value; } }

        /// <summary>
        /// PribeTix class instantiation.
        /// </summary>
        /// <param name="icon">Application system tray icon.</param>
        /// <param name="localaddr">Local IP address where the webserver shall listen for connections.</param>
        /// <param name="port">Connection port for the web server be attended.</param>
        public PribeTix(System.Drawing.Icon icon, IPAddress localaddr, decimal port)
        {
            m_canceled = new ManualResetEvent(false);
            m_jsonReceivers = new Dictionary<WebSocketComm, JsonReceiver>();

            m_menuSystray = new MenuSystray();
            m_menuSystray.OnExit += ProcessMenuOnExit;

            // Create a webserver object.
            m_listener = new WebSocketServer(localaddr, port);

            m_trayIcon = new System.Windows.Forms.NotifyIcon()
            {
                Icon = icon,
                ContextMenu = m_menuSystray,
                Visible = true
            };

            if (!Start())
            {
                ProcessMenuOnExit(this, EventArgs.Empty);
                throw new Exception("Erro Iniciando servidor");
            }
        }
        
        /// <summary>
        /// System tray contextual exit event.
        /// </summary>
        protected void ProcessMenuOnExit(object sender, EventArgs args)
        {
            m_trayIcon.Visible = false;
            Stop();
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Start the web server monitoring at the configured TCP port.
        /// When the communication with a web browser is succesfully initialized it notifies 
        /// me by calling the OnClientConnected function.
        /// </summary>
        /// <returns>True for success or false for error.</returns>
        public bool Start()
        {
            bool retVal;

            try
            {
                m_listener.Start();
                m_listener.OnClientConnected += OnClientConnected;
                retVal = true;
            }
            catch (Exception e) 
            {
                retVal = false;
                m_trayIcon.ShowBalloonTip(5000, null, e.Message, System.Windows.Forms.ToolTipIcon.Error);
            }

            return retVal;
        }

        /// <summary>
        /// Stop the webserver operation.
        /// </summary>
        public void Stop()
        {
            m_listener.Stop();

            if (m_idownload != null)
                m_idownload.Close();
        }

        // OnClientConnected event handler. It is raised each time a new
        // websocket is initired
        private void OnClientConnected(object sender, EventArgs e)
        {
            WebSocketServer ws = (WebSocketServer)sender;
            WebSocketServer.OnClientConnectedArgs oeArg = (WebSocketServer.OnClientConnectedArgs)e;
            JsFrame jFrame = new JsFrame() { cmd = 1, st = 0 };

            JsonReceiver jsonReceiver = new JsonReceiver(oeArg.WebSocketComm);
            jsonReceiver.OnFrameReceived += Process_OnFrameReceived;

            oeArg.WebSocketComm.OnDisconnected += WebSocketComm_OnDisconnected;

            m_jsonReceivers.Add(oeArg.WebSocketComm, jsonReceiver);
        }

        /// <summary>
        /// It is called to process the Set Monitor button command received from the web browser.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver instance.</param>
        /// <param name="jFrame">Js Set Monitor frame received from the web browser.</param>
        private void ProcessSetInterface(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            AppDebug.getInstance().Log(this, "ProcessSelectInterface");
            jsonReceiver.SendJson(jFrame);
            jFrame.st = 1;

            // close the previous connection
            if (m_idownload != null)
                if (m_idownload.IsOpen())
                    m_idownload.Close();

            // select the right interface
            switch (jFrame.iface.type)
            {
                // serial
                case 0x04:
                    {
                        m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                        string portName = string.Format("COM{0}", jFrame.iface.port);
                        m_idownload = new CDownloadiSerial(portName);
                        AppDebug.getInstance().Log(this, "Download-i Serial em " + portName);
                    }
                    break;

                // Download-i
                case 0x0F: // new
                case 0xA1: // old
                    m_handshakeMode = _HandshakeMode.IR_HANDSHAKE;
                    m_idownload = new CDownloadiUSBv2007(0);  // For backward compatibility
                    AppDebug.getInstance().Log(this, "Download-i USB IR");
                    break;

                case 0x05: // new
                case 0xA0: // old
                    m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                    m_idownload = new CDownloadiUSBv2007(0);  // For backward compatibility
                    AppDebug.getInstance().Log(this, "Download-i USB");
                    break;

                // usb cable PnP
                case 0xA6:
                    m_handshakeMode = _HandshakeMode.IR_HANDSHAKE;
                    m_idownload = new CDownloadHID();
                    AppDebug.getInstance().Log(this, "USB Cable PnP 1-wire");
                    break;

                case 0xA7:
                    m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                    m_idownload = new CDownloadHID();
                    AppDebug.getInstance().Log(this, "USB Cable PnP IR");
                    break;

                // usb cable infrared
                case 0x0C:
                    m_handshakeMode = _HandshakeMode.IR_HANDSHAKE;
                    m_idownload = new CUSBCable();
                    AppDebug.getInstance().Log(this, "USB Cable IR");
                    break;

                // usb cable
                case 0x0D:
                    m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                    m_idownload = new CUSBCable();
                    AppDebug.getInstance().Log(this, "USB Cable 1 Wire");
                    break;

                // new interface DallasSemiconductors
                case 0x10:
                    m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                    m_idownload = new CDownloadDS9490R();
                    AppDebug.getInstance().Log(this, "USB Dallas Cable 1 Wire");
                    break;

                // invalid interface.
                default:
                    if (m_idownload != null)
                        m_idownload.Close();
                    m_idownload = null;
                    AppDebug.getInstance().Log(this, "Invalid interface");
                    break;
            }

            // check for errors while open the communication port.
            if (m_idownload == null || !m_idownload.Open())
                jFrame.st = 2; // fail

            jFrame.cmd = 6;
            jsonReceiver.SendJson(jFrame);
        }

        /// <summary>
        /// It will report that the client needs to press the identifier button.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver instance.</param>
        /// <param name="jFrame">Js Identifier frame received from the web browser.</param>
        private void ProcessReadIdentifier(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            Structs._IdentifierCode idCode = new Structs._IdentifierCode();

            // diz que esta começando o processo...
            jsonReceiver.SendJson(jFrame);
            try
            {
                jFrame.cmd = 6; // browser
                jFrame.st = 16; // instruction identifier

                while (!m_canceled.WaitOne(50))
                {
                    // verifica se a interface ainda esta operante.
                    if (!m_idownload.IsOpen()) throw new Exception();

                    // continua pedindo para o usuário pressionar o botão identificador.
                    jsonReceiver.SendJson(jFrame);

                    if (m_idownload.TBFirst(ref idCode, 50))
                    {
                        jFrame.st = 17;
                        jFrame.identifier = new JsIdentifier(idCode.ToString());
                        jsonReceiver.SendJson(jFrame);

                        break;
                    }
                }
            }
            catch (Exception)
            {
                jFrame.st = 13;	// Connection lost
                jsonReceiver.SendJson(jFrame);
            }
        }

        /// <summary>
        /// Try to find a guardus on the line and report the Gxi information.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver instance.</param>
        /// <param name="jFrame">Js Identifier frame received from the web browser.</param>
        private void ProcessReaderInfo(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            Structs._GuardusId guardusId = new Structs._GuardusId();

            // diz que esta começando o processo...
            jsonReceiver.SendJson(jFrame);

            jFrame.cmd = 6; // browser
            try
            {
                while(true)
                {
                    if (TryGuardusHandshake(jsonReceiver))
                    {
                        if (m_idownload.GetGuardusAppProtocol().TPReadGuardusId(ref guardusId, m_localTimeout))
                        {
                            jFrame.st = 19; // reader information on
                            jFrame.reader = new JsReader((int)guardusId.Model, guardusId.SerialNumber.ToString(), guardusId.ApplicationFirmwareVersion.ToString());
                            jFrame.cmd = 6; // browser
                            jsonReceiver.SendJson(jFrame);
                            break;
                        }
                    }
                    else
                        break;
                }
            }
            catch (Exception)
            {
                jFrame.st = 13;	// Connection lost
                jsonReceiver.SendJson(jFrame);
            }
        }

        /// <summary>
        /// Start the Gol-Volley communication.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver instance.</param>
        /// <param name="jFrame">Js Start Download received from the web browser.</param>
        private void ProcessStartDownload(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            jsonReceiver.SendJson(jFrame);
            try
            {
                if (!TryGuardusHandshake(jsonReceiver)) throw new Exception();
                if (!ConnectToGolComm(jsonReceiver, jFrame)) throw new Exception();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Process the webserver Stop Interface command.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver instance.</param>
        /// <param name="jFrame">Json frame with the stop interface command.</param>
        private void ProcessStopInterface(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            jsonReceiver.SendJson(jFrame);
            m_canceled.Set();

            if (m_idownload != null)
                if (m_idownload.IsOpen())
                {
                    m_idownload.Close();
                    m_idownload = null;
                }

            jFrame.cmd = 6; // browser
            jFrame.st = 4; // select interface
            jsonReceiver.SendJson(jFrame);
        }

        /// <summary>
        /// It will report the current software build version.
        /// </summary>
        /// <param name="jsonReceiver">Json receiver class instance.</param>
        /// <param name="jFrame">Application version message json frame.</param>
        private void ProcessGetVersion(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            string build = ((System.Reflection.AssemblyFileVersionAttribute)System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyFileVersionAttribute), false)).Version;

            jFrame.version = build;
            jsonReceiver.SendJson(jFrame);
        }

        private void Process_OnFrameReceived(object sender, EventArgs e)
        {
            JsonReceiver jsonReceiver = (JsonReceiver)sender;
            JsFrame jsFrame = ((JsonReceiver.JsonReceiverArg)e).JsFrame;

            Console.WriteLine(jsFrame.ToString());
            AppDebug.getInstance().Log(this, string.Format("\r\nRcv: {0}", jsFrame.ToString()));

            m_canceled.Reset();
            switch ((JSON_COMMAND)jsFrame.cmd)
            {
                case JSON_COMMAND.SET_INTERFACE:
                    ProcessSetInterface(jsonReceiver, jsFrame);
                    break;

                case JSON_COMMAND.START_READ_IDENTIFIER:
                    ProcessReadIdentifier(jsonReceiver, jsFrame);
                    break;

                case JSON_COMMAND.START_READER_INFO:
                    ProcessReaderInfo(jsonReceiver, jsFrame);
                    break;

                case JSON_COMMAND.START_DOWNLOAD:
                    ProcessStartDownload(jsonReceiver, jsFrame);
                    break;

                case JSON_COMMAND.STOP_INTERFACE:
                    ProcessStopInterface(jsonReceiver, jsFrame);
                    break;

                case JSON_COMMAND.GET_SW_VERSION:
                    ProcessGetVersion(jsonReceiver, jsFrame);
                    break;

                default:
                    jsFrame.st = -1;
                    jsonReceiver.SendJson(jsFrame);
                    break;
            }
        }

        // Websocket disconnected event handler
        private void WebSocketComm_OnDisconnected(object sender, EventArgs e)
        {
            WebSocketComm ws = (WebSocketComm)sender;
            ws.OnDisconnected -= WebSocketComm_OnDisconnected;

            JsonReceiver jsonReceiver = m_jsonReceivers[ws];
            jsonReceiver.OnFrameReceived -= Process_OnFrameReceived;
            m_jsonReceivers.Remove(ws);

            ws.Close();

            // close the ui communication port.
            if (m_idownload != null)
                m_idownload.Close();
        }

        public bool TryGuardusHandshake(JsonReceiver jsonReceiver)
        {
            bool success = false;
            JsFrame jFrame = new JsFrame(6 /* browser */, 3 /* seeking guardus */);

            while (!success)
            {
                if (m_canceled.WaitOne(1000))
                    break;

                if (!m_idownload.IsOpen())
                {
                    jFrame.st = 13; // comm lost.
                    jsonReceiver.SendJson(jFrame);
                    throw new Exception();
                }

                jsonReceiver.SendJson(jFrame);
                if (!m_idownload.TPHandshake(m_handshakeMode, m_localTimeout))
                {
                    // try the other way...
                    if (m_handshakeMode == _HandshakeMode.AP1W_HANDSHAKE)
                        m_handshakeMode = _HandshakeMode.AP2W_HANDSHAKE;
                    else if (m_handshakeMode == _HandshakeMode.AP2W_HANDSHAKE)
                        m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
                }
                else
                {
                    // send intructions to open the device.
                    jFrame.st = 15; // instruction open
                    jsonReceiver.SendJson(jFrame);
                    success = true;
                }
            }

            return success;
        }

        public bool ConnectToGolComm(JsonReceiver jsonReceiver, JsFrame jFrame)
        {
            bool retval;
            JsFrame json = new JsFrame(6 /* browser */, 10 /* connecting tcp */);
            jsonReceiver.SendJson(json);

            try
            {
                // V3.5.0 - Conexão com o servidor TCP nas configurações.
                var address = jFrame.server.address;
                var port = jFrame.server.port;

                m_golComm = new TcpClient(address, port);
                StreamReader streamReader =new StreamReader(m_golComm.GetStream());

                string sMessage = streamReader.ReadLine();
                if (!sMessage.EndsWith("CONNECT R1Server"))
                {
                    m_golComm.Close();
                    throw new Exception(string.Format("Invalid connection received from {0}", m_golComm.Client.RemoteEndPoint.ToString()));
                }

                // create receiver gol-communication objec that will announce every received command and notify through events
                m_golCommReceiver = new GolCommReceiver(m_golComm.Client, jsonReceiver);
                m_golCommReceiver.OnReceivingDataServer += GolCommReceiver_OnReceivingDataServer;
                m_golCommReceiver.OnGuardusCommand += GolCommReceiver_OnGuardusCommand;
                m_golCommReceiver.OnGxCommand += GolCommReceiver_OnGxCommand;
                m_golCommReceiver.OnDliCommand += GolCommReceiver_OnDliCommand;
                m_golCommReceiver.Start();

                // notify the browser about the connection status (succesfuly)
                json.st = 8; // connected to web client
                retval = true;
            }
            catch (Exception)
            {
                // notify the browser about the connection status.
                retval = false;
                json.st = 9; // connection fail
            }

            jsonReceiver.SendJson(json);

            return retval;
        }

        public void DisconnectFromGolComm()
        {
            if (m_golComm != null)
                m_golComm.Close();

            m_golComm = null;
        }

        /// <summary>
        /// Just a piece of code to check the tcp-socket connection 
        /// status.
        /// </summary>
        /// <param name="socket">Tcp-ip socket instance.</param>
        private bool TcpIsConnected(Socket socket)
        {
            bool part1;

            byte[] tmp = new byte[1];
            bool bOldBlocking = socket.Blocking;   // preserva o estado original

            try
            {
                socket.Blocking = false;

                part1 = (socket.Receive(tmp, 0, 1, SocketFlags.Peek) > 0);
            }
            catch (SocketException)
            {
                part1 = true;
            }
            catch (Exception)
            {
                part1 = false;
            }
            finally
            {
                socket.Blocking = bOldBlocking;
            }

            return part1;
        }

        private void GolCommReceiver_OnReceivingDataServer(object sender, EventArgs e)
        {
            GolCommReceiver golCommReceiver = (GolCommReceiver)sender;
            JsonReceiver jsonReceiver = (JsonReceiver)golCommReceiver.Notifier;
            jsonReceiver.SendJson(new JsFrame(6 /* browser */, 5 /* app receiving */));
        }

        private void GolCommReceiver_OnGuardusCommand(object sender, EventArgs e)
        {
            GolCommReceiver golCommReceiver = (GolCommReceiver)sender;
            GolCommReceiverAsyncObject golRAsyncObj = (GolCommReceiverAsyncObject)e;

            if (m_idownload == null) return;

            JsonReceiver jsonReceiver = (JsonReceiver)golCommReceiver.Notifier;
            jsonReceiver.SendJson(new JsFrame(6 /* browser */, 6 /* app waiting reply */));

            m_idownload.Purge();
            m_idownload.SetBytesToReceive(golRAsyncObj.Frame.ReplySize);
            m_idownload.SetTimeout(golRAsyncObj.Frame.LocalTimeout);
            m_idownload.Send(golRAsyncObj.Frame.Data, 0, golRAsyncObj.Frame.DataLen);

            byte[] data = new byte[256];

            int rlen = m_idownload.Receive(data, 0, golRAsyncObj.Frame.ReplySize);

            var js = new JsFrame(6 /* browser */, 7 /* reply to line */);
            if (rlen == 0 && !m_idownload.GetGuardusAppProtocol().TPQuery(250) && !m_idownload.TPHandshake(m_handshakeMode, 1000))
                js = new JsFrame(6 /* browser */, 18 /* lost wireless connection */);

            jsonReceiver.SendJson(js);

            // send to server
            m_golComm.Client.Send(data, 0, rlen, SocketFlags.None);
        }

        private void GolCommReceiver_OnGxCommand(object sender, EventArgs e)
        {
            GolCommReceiver golCommReceiver = (GolCommReceiver)sender;
            GolCommReceiverAsyncObject golRAsyncObj = (GolCommReceiverAsyncObject)e;

            Priteren.Protocol.C0C1Protocol.CInfraredBuffer infraredBuffer = new Priteren.Protocol.C0C1Protocol.CInfraredBuffer();

            byte[] testFrame = golRAsyncObj.GxBuffer;
            infraredBuffer.Decode(ref testFrame, testFrame.Length);

            byte deviceAddress = testFrame[0];
            byte commandId = testFrame[1];

            // Envia um pacote fake para identificar leitor correto. Modelo 0xA4, versao de protocolo ph1
            if (deviceAddress >= 0xA0)
            {
                infraredBuffer.Reset();
                infraredBuffer.AddData(deviceAddress);      // Tunnel request address.
                infraredBuffer.AddData(commandId);          // Tunnel request command id.
                infraredBuffer.AddData((byte)0);            // Flags
                infraredBuffer.AddData((ushort)0xA4);       // Modelo
                infraredBuffer.AddData((ushort)0x00);       // Versao
                infraredBuffer.AddData((ushort)0x00);       // Revisao
                infraredBuffer.AddData((uint)0x00);         // Serial
                infraredBuffer.AddData((ushort)0x0080);     // Versão de protocolo.Gx Ph I
                infraredBuffer.AddData("PribeTix");

                if (m_idownload != null)
                {
                    if (m_idownload.GetGuardusAppProtocol().GetType().IsSubclassOf(typeof(Priteren.Protocol.Hardware.GuardusGx.CGxProtocol)))
                        infraredBuffer.AddData((byte)2);    // Protocolo ICP (Gx)
                    else
                        infraredBuffer.AddData((byte)1);    // Protolo IR
                }
                else
                    infraredBuffer.AddData((byte)0);

                infraredBuffer.Close();

                // send reply to the communication server...
                m_golComm.Client.Send(infraredBuffer.DataBuffer, 0, infraredBuffer.DataLen, SocketFlags.None);

                return;
            }

            // Operacao normal com o leitor guardus.
            {
                UInt32 rlen = 0;
                byte[] rbuffer = new byte[512];

                JsonReceiver jsonReceiver = (JsonReceiver)golCommReceiver.Notifier;
                jsonReceiver.SendJson(new JsFrame(6 /* browser */, 6 /* app waiting reply */));

                if (m_idownload == null) return;

                m_idownload.Purge();

                // send command to the gx (button)
                m_idownload.Send(golRAsyncObj.GxBuffer, 0, golRAsyncObj.GxBuffer.Length);

                System.Threading.Thread.Sleep(5);
                while (true)
                {
                    if (m_idownload.ReceiveByte(ref rbuffer[rlen]))
                    {
                        if (rbuffer[rlen++] == 0xC1) break;
                        continue;
                    }

                    // Timeout!
                    jsonReceiver.SendJson(new JsFrame(6 /* browser */, 18 /* lost wireless connection */));
                    return;
                }

                // send to the server
                m_golComm.Client.Send(rbuffer, 0, (int)rlen, SocketFlags.None);
            }
        }

        private void GolCommReceiver_OnDliCommand(object sender, EventArgs e)
        {
            GolCommReceiver golCommReceiver = (GolCommReceiver)sender;
            JsonReceiver jsonReceiver = (JsonReceiver)golCommReceiver.Notifier;
            GolCommReceiverAsyncObject golRAsyncObj = (GolCommReceiverAsyncObject)e;

            m_golCommReceiver.Stop();

            if (golRAsyncObj.Frame.Param == 0x03)
            {
                // read identifier...
                jsonReceiver.SendJson(new JsFrame(6 /* browser */, 11 /* gol identifier */));
            }
            else if (golRAsyncObj.Frame.Param == 0x04)
            {
                // stop button pressed...
                jsonReceiver.SendJson(new JsFrame(6 /* browser */, 14 /* gol stop */));
            }
        }

        private WebSocketServer m_listener = null;
        private Dictionary<WebSocketComm, WebSocket.Json.JsonReceiver> m_jsonReceivers = null;
        private int m_tcpPort = 2001;

        public static System.Windows.Forms.NotifyIcon m_trayIcon;
        private MenuSystray m_menuSystray;

        /// <summary>
        /// Application generic c# tcp-socket client.
        /// </summary>
        private TcpClient m_golComm;

        private IDownloadi m_idownload;
        private int m_localTimeout = 5000;
        private _HandshakeMode m_handshakeMode = _HandshakeMode.AP1W_HANDSHAKE;
        private GolCommReceiver m_golCommReceiver;
        private ManualResetEvent m_canceled;
    }

    // Esta classe é utilizada um método para descobrir o intervalo
    // de tempo para que o windowsXP descarregue a conexão usb do leitor na 
    // troca de interfaces monitoração/download.
    class PribeTixTest
    {
        public static void Run(PribeTix pribeTix)
        {
            Thread.Sleep(1000);
        }
    }
}
