/*
 * Forwards a client's traffic on this server to the master server over a second socket, so a slave
 * server can pass its clients on to the master. A relay is built from a newly identified
 * connection or from an existing local client, and either way it takes over that client's socket
 * and its callbacks. ConnectToMaster must run first: it opens the master socket and blocks until
 * it connects, fails or a one-second watchdog fires. HandleTillTheEnd then hands the client's AES
 * key to the master and starts reading. Master messages are dispatched through a handler table and
 * forwarded to the client while the relay flags allow, and master socket errors lead to a delayed
 * check that reconnects or falls back to the handler's MasterFail procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Net.Sockets;
using Timer = System.Timers.Timer;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        #region Nested classes

        /// <summary>
        /// Class to manage relaying between current server and out to actual master.
        /// </summary>
        public partial class ConnectionRelay : ConnectionClassTypes, ConnectionInterface
        {

            /// <summary>
            /// Empty for a relay built from ConnectionBaseClass; the ConnectionClient constructor
            /// copies the client's ID in. ShutdownInstance releases the license connection only
            /// when this is non-empty.
            /// </summary>
            public string ClientConnectionID
            {
                get { return _ClientConnectionID; }
                protected set { _ClientConnectionID = value; }
            }

            public string GetConnectionID()
            {
                return ClientConnectionID;
            } 

            protected SocketForRelay ClientSocket = null;
            protected SocketForRelay MasterSocket = null;

            /// <summary>
            /// Built anew on each call; MasterMessageHandler calls it twice per message, once to
            /// look up and once to invoke. A master message type missing from the table gets no
            /// handler but can still be forwarded.
            /// </summary>
            protected Dictionary<MessageType, Delegate> MasterMessageHandlers()
            {
                Dictionary<MessageType, Delegate> TmpDict = new Dictionary<MessageType, Delegate>();
                TmpDict.Add(MessageType.Affirmative, new Action(MasterAffirmativeHandler));
                TmpDict.Add(MessageType.ClientGreetingResponse, new Action(MasterClientGreetingResponseHandler));
                TmpDict.Add(MessageType.ServerProductAccept, new Action(MasterProductAcceptHandler));
                TmpDict.Add(MessageType.AddVirtualClientAccept, new Action(MasterAddVirtualClientAcceptHandler));
                TmpDict.Add(MessageType.AddVirtualClientProductAccept, new Action(MasterAddVirtualClientProductAcceptHandler));

                return TmpDict;
            }

            /// <summary>
            /// Same fresh-table pattern as MasterMessageHandlers, keyed by relay start, strap and
            /// bind.
            /// </summary>
            protected Dictionary<MessageType, Delegate> MasterAffirmativeHandlers()
            {
                Dictionary<MessageType, Delegate> TmpDict = new Dictionary<MessageType, Delegate>();
                TmpDict.Add(MessageType.RelayStarting, new Action(MasterAcknowledgedRelay));
                TmpDict.Add(MessageType.ConnectionStrap, new Action(MasterAcknowledgedStrap));
                TmpDict.Add(MessageType.ServerBindRequest, new Action(MasterAcknowledgedBind));

                return TmpDict;
            }

            /// <summary>
            /// Handlers for messages arriving from the client through ClientMessageHandler, which
            /// both constructors install on the client socket.
            /// </summary>
            protected Dictionary<MessageType, Delegate> ClientMessageHandlers()
            {
                Dictionary<MessageType, Delegate> TmpDict = new Dictionary<MessageType, Delegate> ();
                TmpDict.Add(MessageType.ServerProductRelease, new Action(ClientReleasingProductsHandler));
                TmpDict.Add(MessageType.ServerBindRequest, new Action(ClientBindToServerHandler));
                TmpDict.Add(MessageType.BackupServerListRequest, new Action(ClientBackupServerListRequestHandler));
                TmpDict.Add(MessageType.RemoveVirtualClient, new Action(ClientRemoveVirtualClientHandler));
                TmpDict.Add(MessageType.RemoveVirtualClientProduct, new Action(ClientRemoveVirtualClientProductHandler));
                
                return TmpDict;
            }



            /// <summary>
            /// Result of the latest ConnectToMaster attempt, written by the connect, error and
            /// watchdog callbacks before they signal ResetEventForConnectionOK.
            /// </summary>
            protected bool ConnectedToServerOK = true;
            protected ManualResetEvent ResetEventForConnectionOK = new ManualResetEvent(false);

            protected string _ClientConnectionID = "";

            /// <summary>
            /// Used by ConnectionIdentifiedCallback on a slave server; that caller then shuts the
            /// original connection down with LeaveClient true, so the socket lives on in this
            /// relay.
            /// </summary>
            public ConnectionRelay(ConnectionBaseClass BaseClassInstance) : base (BaseClassInstance.OutputEventLog)
            {
                ClientSocket = BaseClassInstance.TCPSocket;
                // we take ownership of the passed in socket here, relay should receipt.
                lock (ClientSocket.CallbackLock)
                {
                    ClientSocket.SetReceiveCallback(ClientMessageHandler);
                    ClientSocket.SetErrorCallback(ClientErrorCallback);
                }

                ConnectionType = ConnectionTypeEnum.Relay;

                ExistingRelays++;
                LogDebug("Created ConnectionRelay, total clients: {0}", ExistingRelays);
            }


            /// <summary>
            /// Used by PassOnTheResponsibility. Copies the client's ID so shutdown can release its
            /// license connection, and sets SwitchingFromClient, which the reconnect path in
            /// MasterErrorForRealsies sets as well.
            /// </summary>
            public ConnectionRelay(ConnectionClient ClientInstance) : base(ClientInstance.OutputEventLog)
            {
                ClientSocket = ClientInstance.TCPSocket;
                // we take ownership of the passed in socket here, relay should receipt.
                lock (ClientSocket.CallbackLock)
                {
                    ClientSocket.SetReceiveCallback(ClientMessageHandler);
                    ClientSocket.SetErrorCallback(ClientErrorCallback);
                }
                ConnectionType = ConnectionTypeEnum.Relay;

                ClientConnectionID = ClientInstance.GetConnectionID();
                SwitchingFromClient = true;

                ExistingRelays++;
                LogDebug("Created ConnectionRelay, total clients: {0}", ExistingRelays);
            }

            public void HandleTillTheEnd()
            {
                // Strap layout: the ConnectionStrap directive text in the default encoding, then
                // the client's AES key, then its IV.
                List<byte> StrapMessage = new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ConnectionStrap]));
                StrapMessage = StrapMessage.Concat(ClientSocket.AESParam.AESKey).ToList();
                StrapMessage = StrapMessage.Concat(ClientSocket.AESParam.AESIv).ToList();

                // The strap goes out under the master socket's current parameters; only afterwards
                // is the socket switched to the client's key, so buffers from the master can be
                // passed to the client unchanged.
                MasterSocket.SendEncrypted(StrapMessage);
                MasterSocket.SetAESParams(ClientSocket.AESParam);

                // Relies on ConnectToMaster having created MasterSocket.
                MasterSocket.BeginReceive();
            }

            /// <summary>
            /// Blocks the calling thread until a callback signals: ConnectCallback yields true,
            /// MasterConnectErrorCallback or ConnectionOKTimeout yield false. Any earlier master
            /// socket is disposed first, so calling this again, as MasterErrorForRealsies does,
            /// replaces the link.
            /// </summary>
            public bool ConnectToMaster()
            {
                OptionHandlerAPI.Instance.GetServerMode(out ServerModeStruct ServerMode);

                if (MasterSocket != null)
                {
                    MasterSocket.Dispose();
                }




                MasterSocket = new SocketForRelay(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, OutputEventLog);
                MasterSocket.LeSoc.SendTimeout = 1000;
                lock (MasterSocket.CallbackLock)
                {
                    MasterSocket.SetReceiveCallback(MasterMessageHandler);
                    MasterSocket.SetErrorCallback(MasterErrorCallback);
                    MasterSocket.SetConnectErrorCallback(MasterConnectErrorCallback);
                }

                // The event is reset before StartConnection, so a callback that fires at once is
                // not lost.
                ResetEventForConnectionOK.Reset();

                MasterSocket.StartConnection(ServerMode.MasterIP, ServerMode.MasterPort, ServerMode.LocalIP, 0, ConnectCallback);

                lock (LockForActiveTimers)
                {
                    // The one-second watchdog is what keeps WaitOne from blocking indefinitely
                    // when the connection neither succeeds nor reports an error.
                    Timer ConnectionWatcher = ActiveTimers["ConnectionOKWatchDog"] = new Timer(1000);
                    ConnectionWatcher.Elapsed += ConnectionOKTimeout;
                    ConnectionWatcher.Enabled = true;
                }
                ResetEventForConnectionOK.WaitOne();

                return ConnectedToServerOK;
            }


            protected void ConnectionOKTimeout(object Source, ElapsedEventArgs e)
            {
                RemoveTimer("ConnectionOKWatchDog");
                
                ConnectedToServerOK = false;
                ResetEventForConnectionOK.Set();
            }

            protected void ConnectCallback()
            {
                // Stops and discards the watchdog, if registered, before reporting success.
                RemoveTimer("ConnectionOKWatchDog");

                ConnectedToServerOK = true;
                ResetEventForConnectionOK.Set();

            }


            /// <summary>
            /// The catch covers an error callback arriving after Dispose has disposed the event,
            /// where Set throws ObjectDisposedException.
            /// </summary>
            protected void MasterConnectErrorCallback()
            {
                ConnectedToServerOK = false;
                try
                {
                    ResetEventForConnectionOK.Set();
                }
                catch { }
            }


            protected bool RelayingFromMaster = false;
            protected bool RelayingFromClient = false;
            /// <summary>
            /// When a handler sets this, forwarding starts with the next master message, since
            /// MasterMessageHandler checks it only after deciding about the current one.
            /// </summary>
            protected bool RelayFromMasterNextTime = false;
            protected bool DontRelayNextToMaster = false;
            /// <summary>
            /// Keeps at most one master failure timer pending; cleared again by
            /// MasterErrorForRealsies after a reconnect or before MasterFail.
            /// </summary>
            protected bool SetMasterFailTimerAlready = false;
            protected bool SwitchingFromClient = false;

            #region Message Handlers
            /// <summary>
            /// The handler runs first so it can change the relay flags, then the raw FinalBuffer is
            /// forwarded if RelayingFromMaster is set, and last receiving is re-armed. Example: a
            /// handler that sets RelayFromMasterNextTime while RelayingFromMaster is false leaves
            /// this message unforwarded and the next one forwarded.
            /// </summary>
            protected void MasterMessageHandler()
            {

                MessageType MasterMessage = ConnectionClassTypes.DistinguishMessage(MasterSocket.Plaintext);
                if (MasterMessageHandlers().ContainsKey(MasterMessage))
                {
                    MasterMessageHandlers()[MasterMessage].DynamicInvoke();
                }

                if (RelayingFromMaster)
                {
                    ClientSocket.Send(MasterSocket.FinalBuffer, true, true);
                    FinishBusiness(MasterMessage);
                }
                if (RelayFromMasterNextTime)
                {
                    RelayingFromMaster = true;
                }


                RepeatMaster();

            }

            protected void RepeatMaster()
            {
                // MasterMessageHandler calls this after each message to keep reading from the
                // master.
                MasterSocket.BeginReceive();
            }

            /// <summary>
            /// Errors are debounced: the first starts a one-second timer for
            /// MasterErrorForRealsies, and later ones are ignored while SetMasterFailTimerAlready
            /// stays set.
            /// </summary>
            protected void MasterErrorCallback()
            {
                lock (LockForActiveTimers)
                {
                    if (SetMasterFailTimerAlready)
                        return;
                    else
                        SetMasterFailTimerAlready = true;

                    Timer LongerTimeForMasterFail = ActiveTimers["TimerForMasterFailure"] = new Timer(1000);

                    LongerTimeForMasterFail.Elapsed += MasterErrorForRealsies;
                    LongerTimeForMasterFail.Enabled = true;
                }
            }



            /// <summary>
            /// Asks the handler whether this server's master link is OK; on a non-slave server that
            /// check reports true. If so, the relay reconnects and resends the strap through
            /// HandleTillTheEnd; if reconnecting fails, MasterFail has the handler take charge of
            /// relays as local clients.
            /// </summary>
            protected void MasterErrorForRealsies(Object Source, ElapsedEventArgs e)
            {
                LogDebug("Master connection in relay failed without client doing so.");

                lock (LockForActiveTimers)
                {
                    // RemoveTimer takes the same lock again, which Monitor allows on the same
                    // thread.
                    RemoveTimer("TimerForMasterFailure");
                }

                bool MasterOk = ConnectionHandlerAPI.Instance.CheckMasterConnection();

                if (MasterOk)
                {//The connection to the server from relay will be bad.  Check with the individual...
                    LogDebug("Master connection reports OK despite relay master socket failing.  Attempting reconnect.");

                    bool Success = ConnectToMaster();
                    MasterOk = Success;
                    if (Success)
                    {
                        LogDebug("Reconnect OK.  Continuing relay.");
                        // An error on the new master socket starts the timer again.
                        SetMasterFailTimerAlready = false;
                        SwitchingFromClient = true;
                        HandleTillTheEnd();
                    }

                    if (!MasterOk)
                    {
                        LogDebug("Relay says master connection is dead fo' sho'!  Running MasterFail");
                        SetMasterFailTimerAlready = false;
                        ConnectionHandlerAPI.Instance.MasterFail();
                    }
                }

            }
            #endregion Message Handlers


            /// <summary>
            /// Releases timers, the wait event and both sockets, then runs the cleanup function,
            /// which for handler-owned relays takes this relay off the active list. An exception in
            /// any step is swallowed and the steps after it are skipped.
            /// </summary>
            public override void Dispose()
            {
                ExistingRelays--;

                try
                {
                    CleanupTimers();
                    ResetEventForConnectionOK.Dispose();

                    MasterSocket.Dispose();
                    if (ClientSocket != null)
                    {
                        ClientSocket.Dispose();
                    }
                    if (CleanupFunc != null)
                    {
                        CleanupFunc.DynamicInvoke(this);
                    }
                    base.Dispose();
                }
                catch { }

                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// With LeaveClient true the client socket is detached so Dispose leaves it open for
            /// its new owner, as when TakeCharge turns the relay into a ConnectionClient. With
            /// false the client's license connection is also removed when an ID is known.
            /// </summary>
            public void ShutdownInstance(bool LeaveClient)
            {
                // shut down relay connection without the client if required.

                if (!LeaveClient)
                { // leave is used when converting from relay into straight client connection
                    if (ClientConnectionID.Length > 0)
                        LicenseHandlerAPI.Instance.RemoveConnection(ClientConnectionID);
                }
                else
                {
                    ClientSocket = null;
                }
                Dispose();
            }

            /// <summary>
            /// The relay keeps its own reference to the returned socket; TakeCharge shuts the relay
            /// down with LeaveClient true after building the client, which clears it.
            /// </summary>
            public SocketForRelay HandOffToNormalConnection()
            {
                LogDebug("Handing off client from relay to local connection.");
                lock (LockForActiveTimers)
                {
                    RemoveTimer("TimerForMasterFailure");
                }
                return ClientSocket;
            }


        }


        #endregion Nested classes
    }
}
