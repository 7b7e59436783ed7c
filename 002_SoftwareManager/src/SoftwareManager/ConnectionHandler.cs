using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Timers;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

using Newtonsoft.Json;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        public partial class ConnectionHandlerAPI
        {

            #region Nested classes

            /// <summary>
            /// Structure reflecting the parameters necessary to start up communication with another launch server.
            /// </summary>
            public struct ServerConnectionParameters
            {
                /// <summary>
                /// Address the peer licence server listens on, as read from the scan result.
                /// </summary>
                public string OtherServerIP;
                public int OtherServerPort;
                /// <summary>
                /// Local interface address used to reach the peer. It is passed to ConnectToServer
                /// and later compared against the interface filter in GetServerConnections.
                /// </summary>
                public string LocalIPToOtherServer;
                /// <summary>
                /// Computer SHA of the peer. It identifies the peer in the duplicate-connection
                /// check.
                /// </summary>
                public string OtherServerSHA;

                public ServerConnectionParameters(string OtherIP, int Port, string LocalIP, string Sha)
                {
                    OtherServerIP = OtherIP;
                    OtherServerPort = Port;
                    LocalIPToOtherServer = LocalIP;
                    OtherServerSHA = Sha;
                }
            }



            /// <summary>
            /// Holds tools to monitor & work with the connections to the license service.
            /// </summary>
            private partial class ConnectionHandler : BaseClass
            {

                private static readonly object LockObjectForConnections = new object();

                private static readonly object LockObjectForServerConnectionDuplicatePrevention = new object();


                /// <summary>
                /// In this function we set up the identified connection handler and start it.
                /// </summary>
                /// <param name="TmpConnection">Connection instance to use for the OtherIP/Port pair.</param>
                /// <param name="ConnectionType">Connection type as determined.</param>
                public void ConnectionIdentifiedCallback(ConnectionBaseClass TmpConnection, ConnectionClassTypes.ConnectionTypeEnum ConnectionType)
                {
                    // The remote address is captured before the initial connection is shut down,
                    // because the socket is no longer usable afterwards. It is used to name the
                    // event-log source.
                    string Name = (TmpConnection.ClientSocket.LeSoc.RemoteEndPoint as IPEndPoint).Address.ToString();

                    LogDebug("Spawning connection handler to handle connection with {0}", ConnectionType);

                    ConnectionInterface TmpConn = null;

                    if(ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Client)
                    { // is client or relay for client
                        // Holding LockdownConnections keeps client setup from interleaving with
                        // MasterFail, which takes the same lock. It is re-entrant, so the
                        // MasterFail call below can take it again on the same thread.
                        lock (LockdownConnections)
                        {
                            ServerModeStruct ServerMode = null;
                            OptionHandlerAPI.Instance.GetServerMode(out ServerMode);

                            bool LinkToMasterSuccessful = false;
                            // On a slave the client is relayed to the master. On a master, or
                            // after the relay has failed, the client is served locally.
                            if (ServerMode.Mode == SoftwareManagerService.ServerMode.Slave)
                            { // Build relay
                                LogDebug("Since we are slave to server on {0}, we spawn a relay.", ServerMode.MasterIP);
                                TmpConn = new ConnectionRelay(TmpConnection);
                                LinkToMasterSuccessful = ((ConnectionRelay)TmpConn).ConnectToMaster();

                                // If the master cannot be reached, the relay is dropped and the
                                // client is served locally while MasterFail re-elects a master.
                                if (!LinkToMasterSuccessful)
                                {
                                    LogDebug("Connection to Master seems to have failed.  Running Master Fail procedure.");
                                    TmpConn.ShutdownInstance(true);
                                    MasterFail();
                                }
                            }

                            // LinkToMasterSuccessful is true only when a relay is up. In every
                            // other case a local client connection is created instead.
                            if (!LinkToMasterSuccessful) // only create client if we're actually supposed to.
                            {
                                TmpConn = new ConnectionClient(TmpConnection);
                            }

                            // now add the created connection to the list of connections.
                            lock (LockObjectForConnections)
                            {
                                ActiveConnections.Add(TmpConn);
                                // The initial connection is shut down with true so its socket is
                                // left open for the new connection that has just taken it over.
                                TmpConnection.ShutdownInstance(true);
                            }
                        }

                    }
                    else if (ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Info)
                    {
                        TmpConn = new ConnectionClient(TmpConnection);
                        TmpConnection.ShutdownInstance(true);
                        ((ConnectionClient)TmpConn).SetConnectionType(ConnectionClassTypes.ConnectionTypeEnum.Info);
                        lock (LockObjectForConnections)
                        {
                            ActiveConnections.Add(TmpConn);
                        }
                    }
                    else if (ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Server)
                    {
                        // quickly check to see if the server is already connected (in case of double connections)
                        lock (LockObjectForServerConnectionDuplicatePrevention)
                        {
                            // The check and the add both happen under the duplicate-prevention
                            // lock. StartLinkToServer takes the same lock, so an inbound and an
                            // outbound link to the same peer cannot both be kept.
                            if (!CheckIfServerConnected(TmpConnection.ConnectionID))
                            {
                                TmpConn = new ConnectionServer(TmpConnection);
                                TmpConnection.ShutdownInstance(true); // initial connection can be closed.
                            
                                lock (LockObjectForConnections)
                                {
                                    ActiveConnections.Add(TmpConn);
                                }
                            }
                            else
                            {
                                LogDebug("Server with SHA {0} already connected.  Abandoning connection.", TmpConnection.ConnectionID);
                                // Passing false closes the socket as well, because the peer
                                // already has a live connection.
                                TmpConnection.ShutdownInstance(false);
                                return;
                            }
                        }
                    }
                    else if(ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Uninitialized)
                    {
                        LogDebug("Connection type identification failed.  Giving up and closing connection.");
                        TmpConnection.ShutdownInstance(false);
                        // Returns before the event-log and handling steps, because no connection
                        // object exists for an unknown type.
                        return;
                    }
                    // Event-log sources are per remote address and created on demand.
                    // CreateEventSource needs administrative rights and a source takes effect only
                    // after it is registered. Info connections get no event log.
                    if (OutputEventLog != null)
                    {
                        if (ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Server)
                            Name = "License Server " + Name;
                        else if (ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Client)
                            Name = "Client " + Name;

                        EventLog TmpEventLog = new EventLog();
                        if (!EventLog.SourceExists("Connection from " + Name))
                            EventLog.CreateEventSource("Connection from " + Name, "DALRIVO License Server");

                        TmpEventLog.Source = "Connection from " + Name;
                        TmpEventLog.Log = "DALRIVO License Server";
                        if (ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Server || ConnectionType == ConnectionClassTypes.ConnectionTypeEnum.Client)
                            TmpConn.SetEventLog(TmpEventLog);
                    }

                    // Set Finish callback
                    TmpConn.SetCleanupFunction(CleanupConnection);

                    // handle the connection till its finish
                    TmpConn.HandleTillTheEnd();
                }


                /// <summary>
                /// Cleanup a connection that has finished so that it can be taken off the list.
                /// </summary>
                /// <param name="Connection">Connection to be cleaned up.</param>
                public void CleanupConnection(ConnectionInterface Connection)
                {
                    // During shutdown KillConnections is enumerating ActiveConnections. Removing
                    // an entry here would modify the list while it is enumerated, so cleanup is
                    // skipped.
                    if (DoingShutdown)
                        return;

                    lock (LockObjectForConnections)
                    {
                        ActiveConnections.Remove(Connection);
                        LogDebug("Removed connection from list.  Currently running {0} threads and tracking {1} connections.", Process.GetCurrentProcess().Threads.Count, ActiveConnections.Count);
                    }
                }
                

                /// <summary>
                /// Resolve the behaviour of this server instance in terms of connecting to other servers.
                /// </summary>
                public void ResolveServerConnections()
                {
                    // Scans for peers and starts a link to each one that shares our License ID. It
                    // then elects as master the peer with the earliest launch time that is earlier
                    // than our own, and stores the resulting mode.
                    LogDebug("Scanning for fellow servers on all interfaces.");
                    
                    string ArgumentJson = "";
                    LicenseDLLWrapper.DllResponse Response = DLLWrapper.ScanForServers(out ArgumentJson);

                    // The scan result is a JSON object keyed per server. A null result means no
                    // peers and falls through to master mode.
                    JObject ServerList = (JObject)JsonConvert.DeserializeObject(ArgumentJson);

                    string OurServerComputerSHA = "";
                    LicenseHandlerAPI.Instance.GetComputerSHA(out OurServerComputerSHA);

                    string LicenseIDOfComputer;
                    LicenseHandlerAPI.Instance.GetOption("License ID", out JToken IDToken);
                    // The License ID option must be present. A missing token makes Value throw
                    // here.
                    LicenseIDOfComputer = IDToken.Value<string>();

                    ServerModeStruct ServerMode;
                    OptionHandlerAPI.Instance.GetServerMode(out ServerMode);

                    string OtherServerIP = "";
                    int OtherServerPort = 0;
                    string LocalSendIP = "";
                    // long.MaxValue means no candidate yet, so the first qualifying peer always
                    // wins the comparison below.
                    long OtherServerLaunchTime = long.MaxValue;
                    // Whether the scan still finds the master we are slave to.
                    bool MasterStillFound = false;

                    LicenseHandlerAPI.Instance.GetOption("ServerLaunchedTime", out JToken TokenForServerStartTime);
                    // If no launch time is stored, our time is 0. No peer can then be earlier than
                    // us, so we stay master.
                    long MyStartTime = TokenForServerStartTime.Value<long?>() ?? 0L;

                    if (ServerList != null)
                    {
                        foreach (KeyValuePair<string, JToken> Entry in ServerList)
                        {
                            if (OurServerComputerSHA.Equals(Entry.Value.Value<string>("ComputerSHA") ?? ""))
                            { // this is ourself!  Let's not worry about this too much.
                                continue;
                            }

                            string OtherServerLicenseID = Entry.Value["KeyJson"].Value<string>("License ID") ?? "";

                            if (LicenseIDOfComputer.Equals(Entry.Value["KeyJson"].Value<string>("License ID") ?? ""))
                            { // build a connection, we have the proper license

                                long NewOtherServerLaunchTime = Entry.Value["KeyJson"].Value<long?>("ServerLaunchedTime") ?? 0L;
                                string OtherIP = Entry.Value["ConnectionInfo"].Value<string>("ServerIP") ?? "";
                                int OtherPort = Entry.Value["ConnectionInfo"].Value<int?>("ServerPort") ?? 0;
                                string LocalIP = Entry.Value["ConnectionInfo"].Value<string>("LocalIp") ?? "";
                                string OtherComputerSHA = Entry.Value.Value<string>("ComputerSHA") ?? "";
                                MasterStillFound |= OtherIP.Equals(ServerMode.MasterIP) && OtherPort == ServerMode.MasterPort;

                                // A link is started to every peer with the same License ID, not
                                // only the master. Each link runs on its own thread because
                                // ConnectToServer blocks.
                                Thread LinkThread = new Thread(ConnectionHandlerAPI.Instance.StartLinkToServer);
                                ServerConnectionParameters Params = new ServerConnectionParameters(OtherIP, OtherPort, LocalIP, OtherComputerSHA);
                                LinkThread.Start(Params);

                                // The earliest launch time wins. For example, with our time at 500
                                // and peers at 300 and 200, the peer at 200 becomes master. A tie
                                // with our own time does not qualify.
                                if (NewOtherServerLaunchTime < MyStartTime && NewOtherServerLaunchTime < OtherServerLaunchTime)
                                {
                                    OtherServerIP = OtherIP;
                                    OtherServerPort = OtherPort;
                                    OtherServerLaunchTime = NewOtherServerLaunchTime;
                                    LocalSendIP = LocalIP;
                                }

                            }
                        }
                    }

                    if (OtherServerIP.Length > 0)
                    { // We have found a server that qualifies as a master.
                        // While the scan still finds the current master, an existing slave mode is
                        // replaced only by an older master; a master that is gone is replaced.
                        if (ServerMode.Mode != SoftwareManagerService.ServerMode.Slave || !MasterStillFound || OtherServerLaunchTime < ServerMode.MasterStartTime)
                        {
                            ServerMode = new ServerModeStruct();
                            ServerMode.MasterIP = OtherServerIP;
                            ServerMode.MasterPort = OtherServerPort;
                            ServerMode.LocalIP = LocalSendIP;
                            ServerMode.MasterStartTime = OtherServerLaunchTime;
                            ServerMode.Mode = SoftwareManagerService.ServerMode.Slave;

                            OptionHandlerAPI.Instance.SetServerMode(ServerMode);
                        }
                    }
                    else
                    { // We don't have a master, and if we aren't one we need to be, let's put ourself in that mode.
                        // Master mode clears every master field, so two master-mode values compare
                        // equal in RescanForServers.
                        ServerMode = new ServerModeStruct();
                        ServerMode.MasterIP = "";
                        ServerMode.MasterPort = 0;
                        ServerMode.LocalIP = "";
                        ServerMode.MasterStartTime = 0;
                        ServerMode.Mode = SoftwareManagerService.ServerMode.Master;

                        OptionHandlerAPI.Instance.SetServerMode(ServerMode);
                    }
                    
                }


                /// <summary>
                /// Starts a thread that will connect to another server.
                /// </summary>
                /// <param name="ParamStruct"></param>
                public void StartLinkToServer(object ParamStruct)
                {
                    // Runs on a thread started by ResolveServerConnections. The argument must be a
                    // boxed ServerConnectionParameters.
                    ServerConnectionParameters Params = (ServerConnectionParameters)ParamStruct;
                    bool Successful;
                    ConnectionServer Connection = null;
                    string TmpId;
                    // Creating the connection shares the duplicate-prevention lock with
                    // ConnectionIdentifiedCallback.
                    lock (LockObjectForServerConnectionDuplicatePrevention)
                    {
                        // quickly check to see if the server is already connected (in case of double connections)
                        if (CheckIfServerConnected(Params.OtherServerSHA))
                            return;

                        Connection = new ConnectionServer(OutputEventLog, Params.OtherServerSHA);
                        TmpId = "License Server " + Params.OtherServerIP;
                        if (OutputEventLog != null)
                        {
                            EventLog TmpEventLog = new EventLog();
                            if (!EventLog.SourceExists("Connection from " + TmpId))
                                EventLog.CreateEventSource("Connection from " + TmpId, "DALRIVO License Server");

                            TmpEventLog.Source = "Connection from " + TmpId;
                            TmpEventLog.Log = "DALRIVO License Server";
                            Connection.SetEventLog(TmpEventLog);
                        }

                    }
                    Connection.SetCleanupFunction(CleanupConnection);

                    // Only a link that came up is kept, and it is checked and added under the
                    // duplicate-prevention lock, so an inbound link from the same peer that was
                    // added while this one connected is kept instead.
                    Successful = Connection.ConnectToServer(Params.OtherServerIP, Params.OtherServerPort, Params.LocalIPToOtherServer);

                    lock (LockObjectForServerConnectionDuplicatePrevention)
                    {
                        if (Successful && !CheckIfServerConnected(Params.OtherServerSHA))
                        {
                            lock (LockObjectForConnections)
                            {
                                ActiveConnections.Add(Connection);
                            }
                            return;
                        }
                    }
                    Connection.ShutdownInstance(false);
                }

                
                /// <summary>
                /// Shut down all connections.
                /// </summary>
                public void KillConnections()
                {
                    // Set before taking the lock, so CleanupConnection calls triggered by these
                    // shutdowns return early instead of changing the list being enumerated.
                    DoingShutdown = true;
                    lock(LockObjectForConnections)
                    {
                        foreach (ConnectionInterface ConnectionInstance in ActiveConnections)
                        {
                            ConnectionInstance.ShutdownInstance(false);
                        }
                    }
                }

                /// <summary>
                /// Check if a server with the given computerSHA is already connected.
                /// </summary>
                /// <param name="ServerComputerSHA"></param>
                protected bool CheckIfServerConnected(string ServerComputerSHA)
                {
                    // The lock is re-entrant, so callers that already hold
                    // LockObjectForConnections may call this.
                    lock (LockObjectForConnections)
                    {
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server &&
                                Connection.GetConnectionID().Equals(ServerComputerSHA))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Send the licensefile to all other active servers.
                /// </summary>
                /// IMPORTANT
                /// Utilizes usual messging protocol, since we're dealing with a lot of connections we don't want to hold off too long.
                /// Expect a lot of unexpected responses here.
                public void BroadcastLicenseFile()
                {
                    lock (LockObjectForConnections)
                    {
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server)
                                ((ConnectionServer)Connection).SendLicensefileInfo();
                        }
                    }
                }

                /// <summary>
                /// Broadcast the current reservation table to all servers.
                /// </summary>
                public void BroadcastReservations()
                {
                    lock (LockObjectForConnections)
                    {
                        // The reservations are serialised once and the same string is sent to
                        // every server.
                        LicenseHandlerAPI.Instance.GetReservationsAsString(out string ArgumentJson);

                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server)
                                ((ConnectionServer)Connection).SendReservations(ArgumentJson);
                        }
                    }
                }

                /// <summary>
                /// Broadcast the current options to all servers.
                /// </summary>
                public void BroadcastOptions()
                {
                    lock (LockObjectForConnections)
                    {
                        string Options = OptionHandlerAPI.Instance.GetOptionsAsString();

                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server)
                                ((ConnectionServer)Connection).SendOptions(Options, false);
                        }
                    }
                }

                

                /// <summary>
                /// Kick the first client connection with a given id from the server.
                /// </summary>
                /// <param name="ConnectionID"></param>
                public void SendKickNotification(string ConnectionID, string VirtualID)
                {
                    // Only the first matching client is acted on. An empty VirtualID kicks the
                    // whole client; any other value kicks just that virtual client.
                    lock (LockObjectForConnections)
                    {
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Client && Connection.GetConnectionID() == ConnectionID)
                            {
                                if (VirtualID == "")
                                { // part of kicking a permanent client from the server
                                    ((ConnectionClient)Connection).setKicked();
                                    return;
                                }
                                else
                                { // part of kicking a virtual client from the server
                                    ((ConnectionClient)Connection).kickVirtual(VirtualID);
                                    return;
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Stops the socket from listening.  Used in shutdown.
                /// </summary>
                public void StopListening()
                {
                    lock(lockForStopping)
                    {
                        // The flag is set under lockForStopping before the listener is closed, so
                        // the accept path can tell a deliberate close from a failure.
                        stopping = true;
                    }
                    if (Listener != null)
                    {
                        Listener.Close();
                    }
                }



                /// <summary>
                /// Take in all relays as actual client connections.
                /// </summary>
                protected void TakeCharge()
                {
                    // Converts every relay into a local client so clients are served from our own
                    // database while the master is unavailable.
                    LogDebug("Taking charge of all relays to continue the connections from our own database.");
                    lock (LockObjectForConnections)
                    {
                        List<ConnectionInterface> ConnectionsToAdd = new List<ConnectionInterface>();
                        List<ConnectionInterface> ConnectionsToRemove = new List<ConnectionInterface>();
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Relay)
                            {

                                ConnectionClient NewConnection = new ConnectionClient((ConnectionRelay)Connection);
                                NewConnection.SetCleanupFunction(CleanupConnection);
                                NewConnection.HandleUnfinishedBusiness();
                                ConnectionsToAdd.Add(NewConnection);
                                ConnectionsToRemove.Add(Connection);
                            }
                        }

                        // Changes are collected first and applied after the loop, because
                        // ActiveConnections cannot be modified while it is being enumerated.
                        ActiveConnections.AddRange(ConnectionsToAdd);
                        foreach (ConnectionInterface Connection in ConnectionsToRemove)
                        {
                            // Passing true leaves the client socket open, because the new
                            // ConnectionClient now owns it.
                            Connection.ShutdownInstance(true);
                        }
                    }
                }


                /// <summary>
                /// Initiate a switch to granting connections to master!
                /// </summary>
                /// <param name="MasterIP"></param>
                /// <param name="MasterPort"></param>
                /// <param name="LocalToMaster"></param>
                protected void PassOnTheResponsibility(string MasterIP, int MasterPort, string LocalToMaster)
                {
                    // The reverse of TakeCharge: every local client whose relay reaches the master
                    // becomes a relay to it.
                    // The parameters are not used; ConnectToMaster reads the master from the
                    // stored server mode.
                    LogDebug("Scanning for servers has revealed that we are not the master.  As such, we are passing on all clients to the master and switching to relay.");
                    lock(LockObjectForConnections)
                    {
                        List<ConnectionInterface> ConnectionsToAdd = new List<ConnectionInterface>();
                        List<ConnectionInterface> ConnectionsToRemove = new List<ConnectionInterface>();
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Client)
                            {
                                ConnectionRelay NewConnection = new ConnectionRelay((ConnectionClient)Connection);
                                NewConnection.SetCleanupFunction(CleanupConnection);
                                // A client whose relay cannot reach the master stays a local
                                // client, with its own message handlers back on its socket.
                                if (!NewConnection.ConnectToMaster())
                                {
                                    NewConnection.ShutdownInstance(true);
                                    ((ConnectionClient)Connection).ClientSocket = ((ConnectionClient)Connection).TCPSocket;
                                    continue;
                                }

                                NewConnection.HandleTillTheEnd();
                                ConnectionsToAdd.Add(NewConnection);
                                ConnectionsToRemove.Add(Connection);

                            }
                        }

                        ActiveConnections.AddRange(ConnectionsToAdd);
                        foreach (ConnectionInterface Connection in ConnectionsToRemove)
                        {
                            Connection.ShutdownInstance(true);
                        }
                    }
                }


                /// <summary>
                /// Initiate procedures to find a new master, or overtake as master.
                /// </summary>
                public void MasterFail()
                {
                    // LockdownConnections stops new client setup while roles change. The
                    // DoingShutdown check comes first so shutdown is never blocked by a
                    // re-election.
                    lock(LockdownConnections)
                    { // choose not to lock out connections when we're trying to shut things down!
                        if (DoingShutdown)
                            return; // ignore if we're actually shutting things down

                        // Only one MasterFail runs at a time. Later callers return at once rather
                        // than wait.
                        lock (LockForMasterFail)
                        { // only run MasterFail stuff once at a time.
                            if (MasterFailInProgress)
                                return;
                            else
                                MasterFailInProgress = true;
                        }
                        LogDebug("We are in the MasterFail procedure.  Something must be fishy.");


                        // Relays are taken over locally first, so clients keep service during the
                        // rescan. If we turn out to be a slave, they are handed back below.
                        TakeCharge();

                        // Examine server situation
                        ResolveServerConnections();
                        

                        ServerModeStruct ServerMode;
                        OptionHandlerAPI.Instance.GetServerMode(out ServerMode);
                        if (ServerMode.Mode == SoftwareManagerService.ServerMode.Slave)
                        {
                            PassOnTheResponsibility(ServerMode.MasterIP, ServerMode.MasterPort, ServerMode.LocalIP);
                        }

                        // The flag is reset without LockForMasterFail.
                        MasterFailInProgress = false;
                    }
                }

                /// <summary>
                /// Check master connection, only for when client doesn't believe there is a master connection available.
                /// </summary>
                public bool CheckMasterConnection()
                {
                    ServerModeStruct ServerMode;
                    OptionHandlerAPI.Instance.GetServerMode(out ServerMode);

                    // A master, or a server with no mode set, reports OK because it has no master
                    // link to check.
                    if (ServerMode.Mode != SoftwareManagerService.ServerMode.Slave)
                        return true;

                    lock (LockObjectForConnections)
                    { // on a slave server, should be only one other snowflake like it.
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            // Only the server connection flagged as the master link is checked. If
                            // none is found, the method returns false.
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server && ((ConnectionServer)Connection).IsMasterConnection())
                            {
                                return Connection.ConnectionOK();
                            }
                        }
                    }

                    return false;
                }


                /// <summary>
                /// Gets a list of connected servers from the server connections.
                /// </summary>
                /// <param name="ServerList">List of connected Servers.</param>
                public void GetServerConnections(out List<string> ServerList, string InterfaceFilter)
                {
                    ServerList = new List<string>();
                    lock (LockObjectForConnections)
                    {
                        foreach (ConnectionInterface Connection in ActiveConnections)
                        {
                            if (Connection.GetConnectionType() == ConnectionClassTypes.ConnectionTypeEnum.Server)
                            {
                                // An empty filter returns every connected server. Otherwise only
                                // servers reached through that local interface are returned.
                                if(InterfaceFilter.Equals(""))
                                    ServerList.Add(((ConnectionServer)Connection).OtherServerIP);
                                else if(((ConnectionServer)Connection).LocalIPToOtherServer.Equals(InterfaceFilter))
                                    ServerList.Add(((ConnectionServer)Connection).OtherServerIP);
                            }
                        }
                    }
                }


                /// <summary>
                /// Tries to re-connect to all other license servers and see if the situation has changed.
                /// </summary>
                public void RescanForServers()
                {
                    // A full collection is forced before each rescan.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // Run only if we're not in Isolation mode
                    if (!OptionHandlerAPI.Instance.GetOptionBool("Isolation", false))
                    {
                        ServerModeStruct OldServerMode;
                        OptionHandlerAPI.Instance.GetServerMode(out OldServerMode);
                        ResolveServerConnections();

                        ServerModeStruct NewServerMode;
                        OptionHandlerAPI.Instance.GetServerMode(out NewServerMode);
                        
                        // if the server state has changed, run the master fail procedure.
                        if (!OldServerMode.Equals(NewServerMode))
                        {
                            MasterFail();
                        }
                    }
                }
            }

            #endregion Nested classes
        }
    }
}
