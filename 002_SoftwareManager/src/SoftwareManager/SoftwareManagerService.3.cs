using AlviZo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {

        //  ConnectionBaseClass
        //
        //  This is the base class of all messaging connections to the task.  This provides
        //  the events handling code of each type and the inherited classes setup the 
        //  interpretation of the messages to be sent and handling of the responses.
        //
        public partial class ConnectionBaseClass : ConnectionClassTypes
        {
            //  SendLatestSWInstaller
            //
            //  Sends the newest installer found in the update folder to the other side in
            //  chunks.  If no installer is found, only a size header is sent.
            //
            protected void SendLatestSWInstaller()
            {
                string BaseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string sourceFolder = BaseFolder + @"\CIMCO AS\DALRIVO Update";
                System.IO.Directory.CreateDirectory(sourceFolder);
                var directory = new System.IO.DirectoryInfo(sourceFolder);
                var files = directory.GetFiles("*.exe");
                Version largestVersion = new Version(0, 0, 0);
                uint fileSize = 0;
                string fileName = "";
                string filePath = "";

                long totalTransfer = 0;
                long totalPayloadTransfer = 0;
                string exceptionMessage = "";

                foreach (var file in files)
                {
                    try
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(file.FullName);
                        if (fileVersion.CompanyName.Contains("DALRIVO"))
                        {
                            Version actualVersion = new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart);
                            if (actualVersion > largestVersion)
                            {
                                largestVersion = actualVersion;
                                fileSize = (uint)file.Length;
                                fileName = file.Name;
                                filePath = file.FullName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptionMessage = ex.Message;
                    }
                }
                
                if (filePath.Length == 0)
                {
                    // nothing to transfer

                    string sendMessageResult = "";
                    var transferSize = new List<byte>();
                    transferSize.AddRange(new byte[] { 8, 8, 8, 3 });
                    transferSize.Add((byte)((fileSize >> 24) & 0xff));
                    transferSize.Add((byte)((fileSize >> 16) & 0xff));
                    transferSize.Add((byte)((fileSize >> 8) & 0xff));
                    transferSize.Add((byte)((fileSize >> 0) & 0xff));
                    try
                    {
                        TCPSocket.Send(transferSize, false, false);
                        totalTransfer += transferSize.Count();
                    }
                    catch (Exception ex)
                    {
                        sendMessageResult = ex.Message;
                    }
                    return;
                }

                System.IO.FileStream fs = null;
                try { fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read); }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    return;
                }

                int stepSize = 32768;
                long fileRead = 0;
                for (int i = 0; ; ++i)
                {
                    byte[] buffer = new byte[stepSize];
                    long readSize = fs.Read(buffer, 0, stepSize);
                    if (readSize == 0)
                        break;
                    fileRead += readSize;
                    string sendMessageResult = "";

                    var streamMessage = new List<byte>();
                    if (i == 0)
                    {
                        // add stream start message and the size
                        streamMessage.AddRange(new byte[] { 8, 8, 8, 1 });
                        streamMessage.Add((byte)((fileSize >> 24) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 16) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 8) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 0) & 0xff));
                        fileRead += streamMessage.Count();
                        try
                        {
                            TCPSocket.Send(streamMessage, false, false);
                            totalTransfer += streamMessage.Count();
                        }
                        catch (Exception ex)
                        {
                            sendMessageResult = ex.Message;
                            break;
                        }
                    }

                    streamMessage.Clear();
                    streamMessage.AddRange(new byte[] { 8, 8, 8, 4 });
                    streamMessage.Add((byte)((readSize >> 24) & 0xff));
                    streamMessage.Add((byte)((readSize >> 16) & 0xff));
                    streamMessage.Add((byte)((readSize >> 8) & 0xff));
                    streamMessage.Add((byte)((readSize >> 0) & 0xff));
                    for (int j = 0; j < readSize; ++j)
                    {
                        streamMessage.Add(buffer[j]);
                    }
                    try
                    {
                        TCPSocket.Send(streamMessage, false, false);
                        totalTransfer += streamMessage.Count();
                        totalPayloadTransfer += streamMessage.Count();
                    }
                    catch (Exception ex)
                    {
                        sendMessageResult = ex.Message;
                        break;
                    }
                }
                fs.Close();

            }

            //  GetConnectionID
            //
            //  Anyone can get the connection ID since it will not have any meaning without
            //  first accessing TCPServer.
            //
            public string GetConnectionID()
            {
                return ConnectionID;
            }

            //  ConnectionOK
            //
            //  Returns a true if connected to the other side immediately after this command
            //  is called.
            //
            public bool ConnectionOK()
            {
                return TCPSocket.IsConnected();
            }
        };


        //  ConnectionClassTypes
        //
        //  This is the basic message passing class that handles all connections for this
        //  task.
        //
        public class ConnectionClassTypes : BaseClass
        {
            //  The next few items are used to track the number of connections created, and
            //  the number that still live.  Do not use this to track connections, at least
            //  to HandleTracker.  The structure of this class makes it extremely tough to
            //  capture all the end conditions for the purpose of simplifying this data.
            private static int                      ActiveConnections       = 0;


            //  This acts as a specific constructor.  The idea is to get available objects at the
            //  time the child class initializes without passing every single thing.
            public ConnectionClassTypes(EventLog OutputEventLog)
              : base(OutputEventLog)
            {
                UnfinishedBusiness = null;
                ++ActiveConnections;
            }

            //  This overridden version does extra cleanup.
            //
            public override void Dispose()
            {
                try
                {
                    --ActiveConnections;
                    LogDebug("Closed connection class.  Non-collected connection classes: {0}", ActiveConnections);
                    base.Dispose();
                    CleanupTimers();
                }
                catch { }
                System.GC.SuppressFinalize(this);
            }

            //  SetCleanupFunction
            //
            //  This can be called to add a cleanup that is performed when this object is destructed.
            //
            public void SetCleanupFunction(Action<ConnectionInterface> CleanupFunc)
            {
                this.CleanupFunc = CleanupFunc;
            }

            //  DistinguishMessage
            //
            //  Returns the message type whose directive text starts the given plaintext.
            //
            public static MessageType DistinguishMessage(List<byte> Plaintext)
            {
                string actualMessage = Encoding.Default.GetString(Plaintext.ToArray());
                foreach (var message in MessageMap.ToArray())
                {
                    if (actualMessage.StartsWith(message.Value))
                    {
                        return message.Key;
                    }
                }

                return MessageType.Unknown;
            }

            //  GetConnectionType
            //
            //  This allows any connection to know what type of connection any
            //  other connection is.  Since we manipulate these with the same
            //  base class, this will allow us to manage them without much trouble.
            //
            public ConnectionTypeEnum GetConnectionType()
            {
                return ConnectionType;
            }

            //  SetConnectionType
            //
            //  Allows for resetting type after the initial connection type is set.
            //
            public void SetConnectionType(ConnectionTypeEnum NewType)
            {
                ConnectionType = NewType;
            }

            //  CleanupTimers
            //
            //  This virtual function is called when we destroy this particular item.  It 
            //  cleans up active timers that this class uses.
            //
            protected virtual void CleanupTimers()
            {
                //  We have to do this inside of lock because we iterate our Timer dictionary, so
                //  we do not want to be modifying it while cleaning up.
                lock (LockForActiveTimers)
                {
                    foreach (var Timer in ActiveTimers)
                    {
                        Timer.Value.Stop();
                        Timer.Value.Dispose();
                    }
                    ActiveTimers.Clear();
                }
            }

            //  RemoveTimer
            //
            //  This allows any timer in this class to be force stopped with this convenience function.
            //
            protected void RemoveTimer(String TimerName)
            {
                lock (LockForActiveTimers)
                {
                    if (ActiveTimers.ContainsKey(TimerName))
                    {
                        ActiveTimers[TimerName].Stop();
                        ActiveTimers[TimerName].Dispose();
                        ActiveTimers.Remove(TimerName);
                    }
                }
            }


            //  DataForLater
            //
            //  This is a kludgy hack.  This assists in recovering from bad encryption whjen
            //  the client and server are first talking to each other.
            //
            public class DataForLater
            {
                public List<Byte>     Plaintext;
                public List<Byte>     FinalBuffer;
            };
            public DataForLater UnfinishedBusiness { get; protected set; }


            //  AccessCheckResult
            //
            //  Just an error check enum.
            //
            public enum AccessCheckResult { OK, InvalidPass, WrongPass, NotADAdmin };


            protected         Action<ConnectionInterface>    CleanupFunc;
            protected         Dictionary<String, System.Timers.Timer> ActiveTimers = new Dictionary<string, System.Timers.Timer>();
            protected         readonly object         LockForActiveTimers = new object();



            //  ConnectionTypeEnum
            //
            //  A connection is broken into on of these classes, which handle it in very different ways.
            //
            public enum ConnectionTypeEnum
            {
                Uninitialized,          // Typically this is us before we have determined which connection 
                                        // type we need to construct.
                Client,                 // The typical client connection
                Server,                 // A server connection is blocked users for the client connection and is only
                                        // capable of managing server functions.
                Relay,                  // This is the connection type we use to coerce the initial protocol 
                                        // handshake when we do not know the other client's protocol type.
                Info,                   // An info connection is used by the client to locate all possible servers
                                        // available.
            };
            public ConnectionTypeEnum               ConnectionType;

            //  MessageMap
            //
            //  The directive text that starts each type of message.
            //
            public static Dictionary<MessageType, string> MessageMap = new Dictionary<MessageType, string>
            {
                { MessageType.ConnectionStrap, "Allow me to break the ice." },
                { MessageType.Unrecognized, "What the hell is going on here?" },
                { MessageType.InfoQuery, "Who is your daddy and what does he do?" },

                { MessageType.Affirmative, "Affirmative." },

                { MessageType.SeverConnectionRequest, "Get to the choppa!" },
                { MessageType.SeverConnectionConfirm, "Get out of here!" },
                { MessageType.ServerBindRequest, "You are mine now!  You belong to me!" },
                { MessageType.ServerRefuse, "Fuck YOU asshole!" },
                { MessageType.ServerProductRequest, "Give me the goddamn page!" },
                { MessageType.ServerProductAccept, "Here is a couple of acres." },
                { MessageType.CheckPasswordRequest, "Are you Sarah Conner?" },
                { MessageType.ServerProductRefuseNotBound, "When the governor gets here, call me." },
                { MessageType.ServerProductRelease, "I let him go." },
                { MessageType.KeepAlivePing, "I'll be back!" },
                { MessageType.KeepAlivePong, "Stick around." },
                { MessageType.SetServerOptionsRequest, "Listen to me very carefully!" },
                { MessageType.ChangePasswordRequest, "You are not you, you are me." },
                { MessageType.AddReservationRequest, "I need your clothes, your boots and your motorcycle." },
                { MessageType.RemoveReservationRequest, "Consider this a divorce!" },
                { MessageType.LicenseJSONCmdRequest, "LicenseJSONCmd" },

                { MessageType.ClientGreeting, "Client Here" },
                { MessageType.ClientGreetingResponse, "Why hello there, Client" },
                { MessageType.ServerGreeting, "Server Here" },
                { MessageType.ServerGreetingResponse, "Hello there, aren't you a handsome program!" },
                { MessageType.ServerKeyExchangeInitiate, "Show you mine and you'll show me yours" },
                { MessageType.NonceOverride, "Now, you listen to me!" },
                { MessageType.RelayStarting, "Are you ready?  Here comes the pain!" },
                { MessageType.InfoGreeting, "I just wanna get to know you." },
                { MessageType.InfoGreetingResponse, "Take it slow and let's see how it goes." },
                { MessageType.GetADDirectory, "Put your hands in the air and give me all your info." },
                { MessageType.NotADAdmin, "You have no power here!" },
                { MessageType.BackupServerListRequest, "Is there someone else I can talk to?" },
                { MessageType.BackupServerListResponse, "Are you seeing someone else?" },
                { MessageType.ServerSetupExchangeInitiate, "Here's how we're going to do it." },
                { MessageType.ServerSetupExchangeRequest, "Please tell me how we're going to do it." },
                { MessageType.ServerSetupExchangeInitiateFirst, "Welcome, here's how we're going to do it." },
                { MessageType.ServerReservationsRequest, "What's what and what's whose" },
                { MessageType.ServerReservationsDictate, "Let me tell you what's what!" },
                { MessageType.AddVirtualClient, "I'm a clone baby!" },
                { MessageType.AddVirtualClientAccept, "Googoo gaga." },
                { MessageType.AddVirtualClientProduct, "And one for my friend." },
                { MessageType.AddVirtualClientProductAccept, "More drinking, yay." },
                { MessageType.RemoveVirtualClientProduct, "He's been a bad boy." },
                { MessageType.RemoveVirtualClient, "KILL IT WITH FIRE!" },
                { MessageType.LicenseFileRequest, "License File Request stuff." },
                { MessageType.KickConnectionRequest, "What is going on in this message map?" },
                { MessageType.KickNotification, "See ya later :)" },
                { MessageType.LockConn, "YOU SHALL NOT PASS!" },
                { MessageType.LockNotification, "heyo server is locked m8" },
                { MessageType.AvailableSWUpdate, "Is there any SW update available?" },
                { MessageType.SendLatestSWInstaller, "I want the latest SW installer" },
                { MessageType.InstallLicenseFileRequest, "Install license file request" },

            };

            //  MessageType
            //
            //  This defines the specific set of messages that can be passed.
            //
            public enum MessageType
            {
                // Response messages (that do not return a message)
                Unknown,
                ConnectionStrap,
                InfoQuery,
                Unrecognized,

                // Server commands                       
                Affirmative,
                SeverConnectionRequest,
                SeverConnectionConfirm,
                ServerBindRequest,          // Bind the user to licensing database if their domain allows.
                ServerProductRequest,       // Request seats of products handled by this server.
                ServerRefuse,               // Are competing connections reserving all the seats of a network seat set.
                ServerProductAccept,        // How licensing is implemented in 2021 DALRIVO Edit versions
                ServerProductRefuseNotBound,// User is trying to get licenses without licensing database access
                ServerProductRelease,       // Closing a product
                KeepAlivePing,              // For server licensing, we need to do the occassional message passing to ensure clients haven't disconnected.
                KeepAlivePong,
                SetServerOptionsRequest,    // To make licensing portable, we'll encrypt a data set into the files and passwords here can control the default behavior of the server.
                CheckPasswordRequest,       // File encryption passwords are also the password to change some configurations.
                ChangePasswordRequest,
                AddReservationRequest,
                RemoveReservationRequest,
                LicenseJSONCmdRequest,      // Let the server have full access over visibility of data.  Must be licensing admin to issue.

                // Connection negotiation and handshake
                ClientGreeting,             // Strap message of three ^C will distinguish the connection message during handshaking
                ClientGreetingResponse,     // The stock response to this message.
                ServerGreeting,             // Invloved with the initial load out of key stuff.
                ServerGreetingResponse,     // Another canned message of no substance whatsoever.
                ServerKeyExchangeInitiate,  // Prelude to ultimate exchange and encryption negotiation.
                NonceOverride,


                // Informational and relay
                RelayStarting,              // These two should be self-descriptive
                InfoGreeting,               // These two should be self-descriptive
                InfoGreetingResponse,       // These two should be self-descriptive
                GetADDirectory,             // Internal use only -- this is sent only to the config app.  :)
                NotADAdmin,                 // This is returned if a UserGUID {on the license server} is not a licensing admin
                
                BackupServerListRequest,    // Returns a list of servers where we are ready to listen for this client, but are not the master
                BackupServerListResponse,
                ServerSetupExchangeInitiate,
                ServerSetupExchangeRequest,
                ServerSetupExchangeInitiateFirst,// Because sometimes random messages get sent we need some handling within the message handlers to distinguish that.
                ServerReservationsRequest,  // We follow this up sometimes by a server bind request and/or ping to establish the float of seats
                ServerReservationsDictate,  // This is from master to a server to establish the residual float of seats
                AddVirtualClient,
                AddVirtualClientAccept,
                AddVirtualClientProduct,
                AddVirtualClientProductAccept,
                RemoveVirtualClient,
                RemoveVirtualClientProduct,
                LicenseFileRequest,
                KickConnectionRequest,
                KickNotification,
                LockConn,
                LockNotification,
                AvailableSWUpdate,
                SendLatestSWInstaller,
                InstallLicenseFileRequest,
            };


            protected struct AddRemoveVirtualClientProductStruct
            {
                public String VirtualClientName;
                public String RequestedProduct;
                public String VirtualClientIP;
            }
        };

        //  ConnectionClient
        //
        //  This wraps a single TCPSocket.  The idea is that multiple handles to
        //  the TCPSocket using the same connection ID are bound to the same TCPSocket
        //  instance, so this class will actively monitor and provide arguments to
        //  the sockets based on what we need to do with clients.
        //
        //  This can also be extended to host so called data pump sockets that go beyond
        //  the sending and receiving of our standard command messaging.
        //
        public partial class ConnectionClient : ConnectionBaseClass
        {
            // A list of message handlers
            public Dictionary<MessageType, Delegate> MessageHandlers()
            {
                return new Dictionary<MessageType, Delegate>
                {
                    { MessageType.ServerBindRequest,                new Action(BindRequestHandler) },
                    { MessageType.ServerProductRequest,             new Action(ProductRequestHandler) },
                    { MessageType.ServerProductRelease,             new Action(ProductReleaseHandler) },
                    { MessageType.CheckPasswordRequest,             new Action(PasswordCheckHandler) },
                    { MessageType.SetServerOptionsRequest,          new Action(SetOptionsHandler) },
                    { MessageType.ChangePasswordRequest,            new Action(PasswordChangeHandler) },
                    { MessageType.AddReservationRequest,            new Action(AddReservationHandler) },
                    { MessageType.RemoveReservationRequest,         new Action(RemoveReservationHandler) },
                    { MessageType.LicenseJSONCmdRequest,            new Action(LicenseJSONCmdHandler) },
                    { MessageType.GetADDirectory,                   new Action(GetADDirectoryHandler) },
                    { MessageType.AddVirtualClient,                 new Action(AddVirtualClientHandler) },
                    { MessageType.AddVirtualClientProduct,          new Action(AddVirtualClientProductHandler) },
                    { MessageType.RemoveVirtualClient,              new Action(RemoveVirtualClientHandler) },
                    { MessageType.RemoveVirtualClientProduct,       new Action(RemoveVirtualClientProductHandler) },
                    { MessageType.KickConnectionRequest,            new Action(KickConnectionHandler) },
                    { MessageType.LockConn,                         new Action(LockConnectionsHandler) },
                    { MessageType.InstallLicenseFileRequest,        new Action(InstallLicenseFileHandler) },
                };
            }


            // Its not the ideal situation but...we maintain a count 
            //  of how many clients we have to administrator tasks.
            //
            private static int      ExistingClients             = 0;


            //  Just do the necessary initialization as usual.
            //
            public ConnectionClient(ConnectionBaseClass OtherInstance)
              : base(OtherInstance)
            {
                ConnectionType = ConnectionTypeEnum.Client;
                ++ExistingClients;
                LogDebug("Created ConnectionClient, total clients: {0}", ExistingClients);
            }

            // if this constructor is called, it is a CLIENT connection handed over from a ConnectionRelay
            public ConnectionClient(ConnectionRelay OtherInstance) : base(OtherInstance.OutputEventLog)
            {
                ConnectionType = ConnectionTypeEnum.Client;
                ConnectionID = OtherInstance.ClientConnectionID;
                ClientSocket = OtherInstance.HandOffToNormalConnection();
                UnfinishedBusiness = OtherInstance.UnfinishedBusiness;

                ++ExistingClients;
                LogDebug("Created ConnectionClient, total clients: {0}", ExistingClients);
            }

            public override void HandleTillTheEnd()
            {
                LogDebug("Client Connection loop starting.");

                if (ConnectionType == ConnectionTypeEnum.Client)
                {
                    Send(new List<byte>(
                            Encoding.Default.GetBytes(
                                ConnectionClassTypes.MessageMap[MessageType.ClientGreetingResponse])
                           )
                        );
                }
                else if (ConnectionType == ConnectionTypeEnum.Info)
                {
                    Send(new List<byte>(
                            Encoding.Default.GetBytes(
                                ConnectionClassTypes.MessageMap[MessageType.InfoGreetingResponse])
                           )
                        );
                }

                RinseAndRepeat();
            }

            public override void FinishThis()
            {
                LogDebug("Client Connection finishing.");

                ShutdownInstance(false);
            }

            public override void ShutdownInstance(bool LeaveSocket)
            {
                ExistingClients--;

                if (ConnectionID.Length > 0 && !LeaveSocket)
                {
                    LicenseHandlerAPI.Instance.RemoveConnection(ConnectionID);
                }
                base.ShutdownInstance(LeaveSocket);
            }

            public SocketForRelay HandoffToRelay()
            {
                LogDebug("We have a new master now.  Relaying active clients to the new master.");
                ShutdownInstance(true);
                return ClientSocket;
            }


            //  HandleIncommingMessage
            //
            protected override void HandleIncommingMessage(MessageType ThisMessage)
            {
                if (MessageHandlers().ContainsKey(ThisMessage))
                {
                    MessageHandlers()[ThisMessage].DynamicInvoke();
                }
                else
                {
                    UnknownMessage();
                }
            }

            //  BindRequestHandler
            //
            //  If any client sends the BindRequest message, we need to take the client name and
            //  propagate that to the license side.  If all that works, then we send the affirmative
            //  message with the ID that the ClientList uses.
            //
            //  Clients may be bound independently, but the instance of ConnectionClient we work
            //  on will become bound to that client ID.  If additional connections try to bind with
            //  the same client name, any that exist before we turn off the transaction block will
            //  get the refusal response.  However, it is possible to have multiple ClientConnection
            //  instances have the same client ID in the current android implementations.  This is why
            //  we ultimately need to bind upon request for a product - specifically for network seats.
            //
            protected void BindRequestHandler()
            {
                int DirectiveLen = ConnectionClassTypes.MessageMap[MessageType.ServerBindRequest].Length;
                String IPFromConnection = TCPSocket.IPForConnectionID;
                String ClientName = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), DirectiveLen, PlaintextBeingHandled.Count() - DirectiveLen);
                LicenseHandlerAPI.Instance.AddConnection(out ConnectionID, ClientName, IPFromConnection);

                if (ConnectionID != "")
                {
                    // send success
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative] +
                                                           MessageMap[MessageType.ServerBindRequest] +
                                                           ConnectionID)));
                     LogInfo("Connection from {0} bound for licensing", TCPSocket.IPForConnectionID);
                }
                else
                {
                    // send failure
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.ServerRefuse])));
                }
            }

            //  ProductRequestHandler
            //
            //  Many product requests may come in repeatedly from a client.  The ideal is
            //  to have a request type that can remember what the seat request is.  The
            //  original plan of just letting this request drive the reservation bogged down
            //  at t250ms for every client.  This slowed down the client interface too much.
            //
            //  The desire is to have a long won't ask again request style that would
            //  lock the client under ideal scenario into the float seat of the server.
            //
            protected void ProductRequestHandler()
            {
                if (ConnectionID.Length < 1)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.ServerProductRefuseNotBound])));
                    return;
                }
                int DirectiveLen = ConnectionClassTypes.MessageMap[MessageType.ServerProductRequest].Length;
                String ProductRequest = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), DirectiveLen, PlaintextBeingHandled.Count() - DirectiveLen);
                String GrantTransactions = "";
                String AllowedProducts = "";
                String DisallowedProducts = "";

                LicenseHandlerAPI.Instance.GetProductAllowance(out GrantTransactions, out AllowedProducts, out DisallowedProducts, ProductRequest, ConnectionID);
                if (AllowedProducts.Length > 0)
                {
                    LogDebug("License requests granted: {0}", AllowedProducts);
                }
                if (DisallowedProducts.Length > 0)
                {
                    LogDebug("License requests denied: {0}", DisallowedProducts);
                }

                if (GrantTransactions.Length == 0)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.ServerRefuse])));
                }
                else
                {
                    Send(
                    new List<byte>(
                        Encoding.Default.GetBytes(MessageMap[MessageType.ServerProductAccept] +
                                                  GrantTransactions)));
                }
            }

            //  ProductReleaseHandler
            //
            //  The hibernation module in Edit will release licensing seats.  No message passing is 
            //  required to close a document that is not hybernating.  Instead, some periodic message
            //  must repeatedly get sent for liveness monitoring, or a client, or a server whose connection
            //  was severed has no idea whether they are closed properly or not.
            //
            protected void ProductReleaseHandler()
            {
                if (ConnectionID.Length < 1)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.ServerProductRefuseNotBound])));
                    return;
                }
                int DirectiveLen = ConnectionClassTypes.MessageMap[MessageType.ServerProductRelease].Length;
                String ProductRelease = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), DirectiveLen, PlaintextBeingHandled.Count() - DirectiveLen);

                LicenseHandlerAPI.Instance.ReleaseProducts(ProductRelease, ConnectionID);
                Send(
                    new List<byte>(
                        Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative])));
            }

            //  SetOptionsHandler
            //
            //  This requests liveness in the instantaneous connection.  This could help in the idea that
            //  we often need to dyanmically update a local client to dicate whether it should be in
            //  diagnostic mode or not.
            //
            protected void SetOptionsHandler()
            {
                int DirectiveLen = ConnectionClassTypes.MessageMap[MessageType.SetServerOptionsRequest].Length;
                String Options = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), DirectiveLen, PlaintextBeingHandled.Count() - DirectiveLen);

                OptionHandlerAPI.Instance.SetOptions(Options);
                Send(
                    new List<byte>(
                        Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative])));
            }

            //  PasswordCheckHandler
            //
            //  This is looking for the status of whether this password mechanism has been activated
            //  at all.  We are alraedy activated if we are not sending a ChangePasswordRequest, so
            //  it makes no sense to bother confirming, and return an AddReservation directed toward
            //  the initial ConnectionID.  Any additional attempts to check the password go through.
            //
            protected void PasswordCheckHandler()
            {
                int DirectiveLen = ConnectionClassTypes.MessageMap[MessageType.CheckPasswordRequest].Length;
                String PasswordRequest = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), DirectiveLen, PlaintextBeingHandled.Count() - DirectiveLen);
                var pwdObj = (JObject)JsonConvert.DeserializeObject(PasswordRequest);
                AccessCheckResult CheckResult = CheckPassword(pwdObj);

                if (CheckResult == AccessCheckResult.OK)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative])));
                }
                else if (CheckResult == AccessCheckResult.WrongPass)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.ServerRefuse])));
                }
                else if (CheckResult == AccessCheckResult.NotADAdmin)
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.NotADAdmin])));
                }
                else
                {
                    Send(
                        new List<byte>(
                            Encoding.Default.GetBytes(MessageMap[MessageType.Unrecognized])));
                }
            }

            //  CheckPassword
            //
            //  This is the new user-based licensing code to determine if a user trying to view
            //  licensing information is a registered user.  For backword compatibility, we cannot
            //  know whether a server has been provisioned with this new ADAccess, nor a configuration
            //  to use it, but we can know whether the client is trying to use it.  Because of the
            //  range of possible passwords, what we will do here is start with a fixed dependency,
            //  use one dependency with the password, then use the second dependency with the user name.
            //
            //  The point of all this is to distinguish between pop errors potentially being caused by
            //  tampering, or to return a message to the user that says that the local ADAccess was
            //  not found at all on the server.
            //
            protected static AccessCheckResult CheckPassword(JObject PasswordRequest)
            {
                if (PasswordRequest.Value<String>("Password Name") == null)
                {
                    return AccessCheckResult.InvalidPass;
                }
                // The integration password is an appSettings entry of the service's .config file; unset, it opens nothing.
                String HardcodeString = System.Configuration.ConfigurationManager.AppSettings["Integration Password"] ?? "";
                String Check1 = "";
                String Check2 = "";
                String Check3 = "";

                if (PasswordRequest.Value<String>("Password Name").Equals("Config Password"))
                {
                    Check3 = OptionHandlerAPI.Instance.GetOptionString("Config Password", "");

                    if (Check3.Equals("ADAdmin"))
                    {
                        Check2 = PasswordRequest.Value<String>("UserGUID") ?? "";
                    }
                    else
                    {
                        Check1 = PasswordRequest.Value<String>("Password");
                        Check1 = SaltPassword("Config Password", Check1);

                        if (HardcodeString.Length != 0)
                        {
                            HardcodeString = CryptoWrappers.General.SHA1HashString(Encoding.Default.GetBytes(HardcodeString),
                                                                                   Encoding.Default.GetBytes("I know now why you cry, but it is something I can never do."),
                                                                                   100);
                            HardcodeString = SaltPassword("Config Password", HardcodeString);
                        }
                    }
                }
                else
                {
                    return AccessCheckResult.InvalidPass;
                }

                if (Check3.Equals("ADAdmin"))
                {
                    if (ADUtils.IsUserAdmin(Check2))
                    {
                        return AccessCheckResult.OK;
                    }
                    else
                    {
                        return AccessCheckResult.NotADAdmin;
                    }
                }
                else if (Check3.Equals(Check1) ||
                        Check3.Length == 0 ||
                        (HardcodeString.Length != 0 && Check1.Equals(HardcodeString))
                    )
                {
                    return AccessCheckResult.OK;
                }
                return AccessCheckResult.WrongPass;
            }
        }
    }
}
