/*
 * Exposes connection handling as a process-wide singleton: every method of ConnectionHandlerAPI
 * below forwards to one private ConnectionHandler held statically. That handler owns the IPv4
 * listening socket. StartListening binds it and waits for the first client.
 * ConnectionAcceptHandler then runs for each accepted connection, re-arms the next accept, and
 * hands the new socket to a ConnectionBaseClass that works out what kind of connection it is.
 * TCPPort must be set before listening starts.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using AlviZo;


namespace SoftwareManager
    {
    public partial class SoftwareManagerService : BaseClass
        {
        public partial class ConnectionHandlerAPI
            {
            private static readonly object LockObject = new object();

            /// <summary>
            /// The private constructor, together with the static instance, leaves Instance as the
            /// only way in.
            /// </summary>
            private ConnectionHandlerAPI() { }

            private static ConnectionHandlerAPI instance = new ConnectionHandlerAPI();
            /// <summary>
            /// Built at type initialisation with no event log, so its logging helpers write nothing
            /// until SetEventLog supplies one.
            /// </summary>
            private static ConnectionHandler Internal = new ConnectionHandler();

            public static ConnectionHandlerAPI Instance { get { return instance; } }



            public void SetTCPPort(UInt16 TCPPort)
                {
                // The value is only stored; it is used when StartListening next binds, so the
                // socket that is already listening keeps its old port.
                Internal.TCPPort = TCPPort;
                }
            public UInt16 GetTCPPort()
                {
                return Internal.TCPPort;
                }




            public void StartListening()
                {
                Internal.StartListening();
                }

            public void StartLinkToServer(object ParamStruct)
                {
                Internal.StartLinkToServer(ParamStruct);
                }


            public void KillConnections()
                {
                Internal.KillConnections();
                }


            public void BroadcastLicenseFile()
                {
                Internal.BroadcastLicenseFile();
                }

            public void BroadcastOptions()
                {
                Internal.BroadcastOptions();
                }

            public void BroadcastReservations()
                {
                Internal.BroadcastReservations();
                }

            public void SendKickNotification(string ConnectionID, string VirtualID)
                {
                Internal.SendKickNotification(ConnectionID, VirtualID);
                }

            public void StopListening()
                {
                Internal.StopListening();
                }

            public void MasterFail()
                {
                Internal.MasterFail();
                }
            public void ResolveServerConnections()
                {
                Internal.ResolveServerConnections();
                }
            public void RescanForServers()
                {
                Internal.RescanForServers();
                }

            public bool CheckMasterConnection()
                {
                return Internal.CheckMasterConnection();
                }


            public void SetEventLog(EventLog outputLog)
                {
                Internal.SetEventLog(outputLog);
                }

            public void GetServerConnections(out List<string> ServerList, string InterfaceFilter)
                {
                Internal.GetServerConnections(out ServerList,InterfaceFilter );
                }

            private partial class ConnectionHandler : BaseClass
                {
                public UInt16 TCPPort;
                protected bool TerminateListener = false;

                protected List<ConnectionInterface> ActiveConnections = new List<ConnectionInterface>();

                private Socket Listener;

                private readonly object LockForMasterFail = new object();
                private readonly object LockdownConnections = new object();

                private bool MasterFailInProgress = false;
                private bool DoingShutdown = false;

                public ConnectionHandler(EventLog OutputEventLog = null) : base(OutputEventLog)
                    {
                    }

                private object lockForStopping = new object();
                private bool stopping = false;

                public void StartListening()
                {

                        IPEndPoint LocalEndPoint = new IPEndPoint(IPAddress.Any, TCPPort);
                    Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    try
                        {
                        Listener.Bind(LocalEndPoint);
                        // Up to 100 pending connections can queue before they are accepted.
                        Listener.Listen(100);
                        this.LogInfo("License Server {0} started listening for clients.", VersionNumbers.SoftwareManagerServiceString);
                        // BeginAccept starts the first accept and WaitOne blocks the caller until
                        // a client has been accepted; every later accept is chained from
                        // ConnectionAcceptHandler.
                        Listener.BeginAccept(new AsyncCallback(ConnectionAcceptHandler), Listener).AsyncWaitHandle.WaitOne();
                        }
                    catch (Exception ex)
                        {
                        // A bind or listen failure, such as the port already being in use, is
                        // logged and the socket closed, leaving the server without a listener.
                        this.LogWarning("Got an error listening for connections:  {0}\n", ex.ToString());
                        Listener.Close();
                        }
                    }

                public void ConnectionAcceptHandler(IAsyncResult AR)
                    {
                    Socket HandlerSocket = (Socket)AR.AsyncState;
                    SocketForRelay AcceptedSocket = null;

                    string ClientIP = "";

                    bool BailOutOfFunction = false;
                            
                    try
                        {
                        // EndAccept completes the accept begun for this callback, and the
                        // SocketForRelay wrapper is given the handler's event log.
                        AcceptedSocket = new SocketForRelay(HandlerSocket.EndAccept(AR), this.OutputEventLog);
                        }
                    catch (System.ObjectDisposedException ex)
                        {
                        // EndAccept throws ObjectDisposedException once the listener has been
                        // closed, so the accept is dropped without logging.
                        string ExceptionString = ex.ToString();
                        BailOutOfFunction = true;
                        }
                    catch (System.Net.Sockets.SocketException ex)
                        {
                        string ExceptionString = ex.ToString();
                        this.LogDebug("Error accepting the connection: {0}, {1}", ExceptionString, ex.ErrorCode);
                        this.LogWarning("Some client abandoned connection during initialization.");

                        try { AcceptedSocket.Dispose(); }
                        catch
                            {

                            }

                        BailOutOfFunction = true;
                        }

                    try
                        {
                        // The next accept is armed before this connection is processed, even after
                        // a failed accept, so one bad client does not end listening.
                        HandlerSocket.BeginAccept(new AsyncCallback(ConnectionAcceptHandler), HandlerSocket);
                        }
                    catch (Exception ex)
                        {
                        lock (lockForStopping)
                            {
                            // With stopping set, a failed re-arm is taken as the end of listening
                            // and is left silent.
                            if (stopping)
                                {
                                return;
                                }
                            }

                        this.LogWarning("Error while restarting the accept procedure:  {0}", ex.ToString());
                        this.LogWarning("Starting listener over from scratch.");
                        HandlerSocket.Close();
                        // Otherwise a new socket is bound on the same port; because this re-enters
                        // StartListening, this callback thread waits there for the next client.
                        this.StartListening();
                        BailOutOfFunction = true;
                        }

                    if (BailOutOfFunction)
                        return;

                    ClientIP = ((IPEndPoint)AcceptedSocket.LeSoc.RemoteEndPoint).Address.ToString();
                    this.LogDebug("New connection incoming from {0}.  Spawning base class to identify connection type.", ClientIP);

                    ConnectionBaseClass NewConnection = new ConnectionBaseClass(this.OutputEventLog);
                    NewConnection.ClientSocket = AcceptedSocket;
                    // The connection starts as a plain ConnectionBaseClass; FindConnectionType
                    // identifies it and reports through ConnectionIdentifiedCallback.
                    NewConnection.FindConnectionType(ConnectionIdentifiedCallback);
                    }


                }
            }

        }
    }
