/*
 * Accepts TCP connections over IPv4 on a port and reports them through events. Active binds and
 * listens on a new socket and starts an asynchronous accept. Each completion in OnClientConnect
 * stores the client in a synchronized list, raises OnConnect and, while the server is still marked
 * active, starts the next accept. Deactive clears the active flag, closes the listening socket and
 * closes every stored client. Handlers run on the thread that completes the accept, and AddListner
 * subscribes one object to all four events.
 */
using System;
using System.Collections;

using System.Net;
using System.Net.Sockets;

namespace Priteren.Communication.TCPIP
{
    public class CTCPServer
    {
        /// <summary>
        /// The socket is passed by reference, so a handler may reassign it. In OnClientConnect the
        /// list already holds the accepted socket by then, so a reassignment does not change the
        /// stored entry.
        /// </summary>
        public delegate void ConnectionDelegate(ref Socket soc);
        public delegate void ErrorDelegate(string ErroMessage, Socket soc, int ErroCode);
        public delegate void ListenDelegate();

        public event ConnectionDelegate OnConnect;
        public event ConnectionDelegate OnDisconnect;
        public event ErrorDelegate OnError;
        public event ListenDelegate OnListen;

        public interface IListner
        {
            void OnConnect(ref Socket soc);
            void OnDisconnect(ref Socket soc);
            void OnError(string ErroMessage, Socket soc, int ErroCode);
            void OnListen();
        }
 
        private Socket mainSocket;
        private IPEndPoint ipLocal;
        private bool m_acvived;
        /// <summary>
        /// The synchronized wrapper covers single calls; multi-step work such as pruning or
        /// clearing also locks the list itself.
        /// </summary>
        private ArrayList Clientes = ArrayList.Synchronized(new ArrayList());
        
        public int Port
        {
            get 
            {
                if (ipLocal != null)
                {
                    return ipLocal.Port;
                }
                return 0;
            }
        }

        /// <summary>
        /// Counts stored sockets, which are pruned only when a new client is accepted, so the count
        /// can include clients that have already disconnected.
        /// </summary>
        public int ActiveConnections
        {
            get
            {
                return Clientes.Count;
            }
        }

        public bool Actived
        {
            get
            {
                return m_acvived;
            }            
        }
        /// <summary>
        /// No handler can be attached while the constructor runs, so an invalid port only leaves
        /// ipLocal null, and Port then reports 0.
        /// </summary>
        public CTCPServer(int port)
        {
            try
            {
                ipLocal =  new IPEndPoint(IPAddress.Any, port);
            }
            catch (Exception e) {
                if (OnError != null)
                {
                    OnError(e.Message, null, 0);
                }
            }
        }
        
        public CTCPServer()
        {
        }

        public void AddListner(IListner listner)
        {
            OnConnect += listner.OnConnect;
            OnDisconnect += listner.OnDisconnect;
            OnError += listner.OnError;
            OnListen += listner.OnListen;
        }

        public void RemoveListner(IListner listner)
        {
            OnConnect -= listner.OnConnect;
            OnDisconnect -= listner.OnDisconnect;
            OnError -= listner.OnError;
            OnListen -= listner.OnListen;
        }

        public bool Active(int port)
        {
            ipLocal = new IPEndPoint(IPAddress.Any, port);
            return this.Active();
        }

        /// <summary>
        /// Any existing listener is shut down first, which also closes all current clients.
        /// Listen(0) asks for the smallest backlog. Only a SocketException is caught; on failure
        /// the active flag stays false, and false is returned.
        /// </summary>
        public bool Active()
        {
            try
            {
                if (mainSocket != null)
                {
                    Deactive();
                }
                
                mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                //Bind the address to the listening socket, and call listen on the socket
                mainSocket.Bind(ipLocal);

                //Start listening
                mainSocket.Listen(0);

                //Listen asynchronously, this will return immediately
                mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);

                m_acvived = true;
                if (OnListen != null)
                {
                    OnListen();
                }
            }
            catch (SocketException e)
            {
                if (OnError != null)
                {
                    OnError(e.Message, mainSocket, e.ErrorCode);
                }
            }

            return Actived;
        }

        /// <summary>
        /// Called when client connects to this host
        /// </summary>
        /// <param name="asyn"></param>
        private void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                //Here we complete/end the BeginAccept() asynchronous call
                //by calling EndAccept() - which returns the reference to
                //a new Socket object
                Socket client = mainSocket.EndAccept(asyn);

                try
                {
                    // The client is made non-blocking with lingering off, so its Close returns at
                    // once.
                    client.Blocking = false;
                    client.LingerState = new LingerOption(false, 0);
                    // Disconnected sockets are pruned before the new one is added.
                    ClearClientList();
                    lock (Clientes)
                    {
                        Clientes.Add(client);
                    }

                    if (OnConnect != null)
                    {
                        OnConnect(ref client);
                    }
                }
                catch (SocketException e)
                {
                    if (OnError != null)
                    {
                        OnError(e.Message, client, e.ErrorCode);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // This branch runs when the listening socket has been closed, which is how
                // Deactive ends the accept chain. The flag is cleared so the finally block does
                // not start another accept.
                m_acvived = false;
                if (OnDisconnect != null)
                {
                    OnDisconnect(ref mainSocket);
                }
                if (mainSocket != null)
                {
                    mainSocket.Close();
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                {
                    OnError(e.Message, null, 0);
                }
            }
            finally
            {
                // Re-arming only while active keeps an accept pending after each connection and
                // stops the chain once Deactive has run.
                if (m_acvived) 
                {
                    //Since the main Socket is now free, it can go back and wait for
                    //other clients who are attempting to connect
                    mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
                }
            }
        }


        /// <summary>
        /// Walks backward so RemoveAt does not shift entries not yet visited. A socket that reports
        /// not connected, or is already disposed, is removed.
        /// </summary>
        private void ClearClientList()
        {
            lock (Clientes)
            {
                for (int i = Clientes.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (!( (Socket) Clientes[i] ).Connected) 
                        {
                            Clientes.RemoveAt(i);
                        }
                    }
                    catch (ObjectDisposedException) {
                        Clientes.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Raises OnDisconnect for each client before closing it. An error on one client does not
        /// stop the rest, and the list is emptied at the end.
        /// </summary>
        private void DisconnectAllClients()
        {
            lock (Clientes)
            {
                Socket cli = null;
                for (int i = Clientes.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        cli = (Socket)Clientes[i];

                        if (OnDisconnect != null)
                        {
                            OnDisconnect(ref cli);
                        }

                        cli.Close();
                    }
                    catch { }
                }
                Clientes.Clear();
            }
        }

        /// <summary>
        /// The flag is cleared before the listening socket is closed, so the accept callback that
        /// fails as a result does not re-arm. The method returns true in every case.
        /// </summary>
        public bool Deactive()
        {
            bool retorno = true;

            try
            {
                m_acvived = false;

                if (mainSocket != null)
                {
                    mainSocket.Close();
                    mainSocket = null;
                }

                DisconnectAllClients();
            }
            catch
            {
                retorno = true;
            }

            return retorno;
        }

    }
}
