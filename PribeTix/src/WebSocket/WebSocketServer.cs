/*
 * Accepts TCP clients, runs the WebSocket opening handshake on each, wraps the socket in a polling
 * WebSocketComm and announces it through OnClientConnected. Accepting is a chain of
 * BeginAcceptTcpClient callbacks. Each callback handles one client, waits while the count of open
 * clients is at MaxClients, and then arms the next accept unless Stop was called. m_webSockets is
 * shared between the accept callback, which adds clients, and each client's polling thread, which
 * removes them through WebSocketComm_OnDisconnected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;

namespace WebSocket
{
    public class WebSocketServer : TcpListener
    {
        /// <summary>
        /// With the default of 1, the accept callback waits until the current client disconnects
        /// before accepting another, and further connections stay in the listener backlog
        /// meanwhile.
        /// </summary>
        public static int MaxClients = 1;
        private bool m_stopped;
        private List<WebSocketComm> m_webSockets;

        public class OnClientConnectedArgs : EventArgs
        {
            private WebSocketComm m_webSocketComm;
            public WebSocketComm WebSocketComm { get { return m_webSocketComm; } }
            public OnClientConnectedArgs(WebSocketComm webSocketComm)
            {
                this.m_webSocketComm = webSocketComm;
            }
        }

        public event EventHandler OnClientConnected;

        public WebSocketServer(IPEndPoint localEP) : base(localEP)
        {
            m_webSockets = new List<WebSocketComm>();
        }
        /// <summary>
        /// The decimal port is truncated to int, so 8080.9 becomes 8080.
        /// </summary>
        public WebSocketServer(IPAddress localaddr, decimal port) : this(new IPEndPoint(localaddr, (int)port)){}
        public void Start()
        {
            base.Start();
            m_stopped = false;
            AppDebugNamespace.AppDebug.getInstance().Log(this, "Waiting for new connections");
            base.BeginAcceptTcpClient(TcpWaitConnection, this);
        }
        public void Stop()
        {
            // Set before base.Stop, so the pending accept, which completes with an exception once
            // the listener stops, does not arm a new one.
            m_stopped = true;
            base.Stop();
            // A copy is iterated because polling threads may remove clients from the list at the
            // same time.
            WebSocketComm[] clients = m_webSockets.ToArray();
            foreach (WebSocketComm webSocketComm in clients)
            {
                webSocketComm.Close();
            }
        }
        private bool ShakeHands(Socket client)
        {
            bool retVal = true;
            try{
                // A NetworkStream created this way does not own the socket, so disposing these
                // streams leaves the connection open; disposing the writer flushes the response.
                using (var stream = new NetworkStream(client)) {
                    using (var reader = new StreamReader(stream))
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.NewLine = "\r\n"; // HTTP needs CRLF; Mono on Linux writes "\n"
                            string line = null;
                            string secWebSocketKey = "";
                            while (line != "") 
                            {
                                // Reads request lines up to the blank line that ends the headers.
                                // At end of stream ReadLine returns null and the next call throws,
                                // and a read past ReceiveTimeout throws too, so either case fails
                                // the handshake.
                                line = reader.ReadLine();
                                if (line.StartsWith("Sec-WebSocket-Key"))
                                {
                                    secWebSocketKey = new Regex("Sec-WebSocket-Key: (.*)").Match(line).Groups[1].Value.Trim();
                                }
                            }

                            string responseKey = "Sec-WebSocket-Accept: ";
                            // The accept value is the Base64 SHA-1 hash of the client key joined
                            // to the fixed GUID from the WebSocket standard.
                            responseKey += System.Convert.ToBase64String(
                                    SHA1.Create().ComputeHash(
                                        Encoding.UTF8.GetBytes(
                                            secWebSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));

                            writer.WriteLine("HTTP/1.1 101 Web Socket Protocol Handshake");
                            writer.WriteLine("Upgrade: WebSocket");
                            writer.WriteLine("Connection: Upgrade");
                            writer.WriteLine(responseKey);
                            writer.WriteLine("");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
                retVal = false;
            }
            return retVal;
        }
        private void TcpWaitConnection(IAsyncResult ar)
        {
            TcpClient tcpClient = null;
            try
            {
                tcpClient = ((TcpListener)ar.AsyncState).EndAcceptTcpClient(ar);
                AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("* * * Client {0} connected * * *\r\n", tcpClient.Client.RemoteEndPoint));
                // Checked before the handshake, so an extra client is closed without an upgrade
                // response.
                if (m_webSockets.Count >= MaxClients)
                {
                    throw new Exception("Maximum number of connections has been reached");
                }
                // Sets a 1.5 s limit on synchronous reads, which bounds how long the handshake
                // waits for headers.
                tcpClient.ReceiveTimeout = 1500;
                // A failed handshake goes to the catch, which closes the client and re-arms the
                // accept.
                if (!ShakeHands(tcpClient.Client))
                {
                    throw new Exception("Handshake failed");
                }
                WebSocketComm webSocketComm = new WebSocketComm(tcpClient.Client, true);
                // Subscribed before Start so every disconnect removes the client from the list;
                // that removal is what ends the wait loop below.
                webSocketComm.OnDisconnected += WebSocketComm_OnDisconnected;
                m_webSockets.Add(webSocketComm);

                if (OnClientConnected != null)
                {
                    OnClientConnected(this, new OnClientConnectedArgs(webSocketComm));
                }
                // Receiving and polling start only now that this server and the OnClientConnected
                // handlers have subscribed to the client.
                webSocketComm.Start();
                // Blocks this callback, and so further accepts, while the server is full, and
                // resumes once a client is removed.
                while (m_webSockets.Count >= MaxClients)
                {
                    Thread.Sleep(1000);
                }
                AppDebugNamespace.AppDebug.getInstance().Log(this, "Client disconnected");
            }
            catch (Exception ex)
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                AppDebugNamespace.AppDebug.getInstance().Log(this, ex.Message);
            }
            if (!m_stopped)
            {
                AppDebugNamespace.AppDebug.getInstance().Log(this, "Waiting for new connections");
                BeginAcceptTcpClient(TcpWaitConnection, this);
            }
        }
        private void WebSocketComm_OnDisconnected(object sender, EventArgs e)
        {
            try
            {
                WebSocketComm webSocketComm = (WebSocketComm)sender;
                // Removed before logging, because reading RemoteEndPoint of a closed socket can
                // throw and the empty catch would otherwise skip the removal.
                m_webSockets.Remove(webSocketComm);
                AppDebugNamespace.AppDebug.getInstance().Log(this, string.Format("Client {0} disconnected\r\n", webSocketComm.Socket.RemoteEndPoint));
            }
            catch { }
        }
    }
}
