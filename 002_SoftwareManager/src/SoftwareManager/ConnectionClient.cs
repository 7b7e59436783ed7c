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
                String IntegrationPassword = System.Configuration.ConfigurationManager.AppSettings["Integration Password"] ?? "";
                String SaltedPassword = "";
                String UserGUID = "";
                String StoredPassword = "";

                if (PasswordRequest.Value<String>("Password Name").Equals("Config Password"))
                {
                    StoredPassword = OptionHandlerAPI.Instance.GetOptionString("Config Password", "");

                    if (StoredPassword.Equals("ADAdmin"))
                    {
                        UserGUID = PasswordRequest.Value<String>("UserGUID") ?? "";
                    }
                    else
                    {
                        SaltedPassword = PasswordRequest.Value<String>("Password");
                        SaltedPassword = SaltPassword("Config Password", SaltedPassword);

                        if (IntegrationPassword.Length != 0)
                        {
                            IntegrationPassword = CryptoWrappers.General.SHA1HashString(Encoding.Default.GetBytes(IntegrationPassword),
                                                                                   Encoding.Default.GetBytes("I know now why you cry, but it is something I can never do."),
                                                                                   100);
                            IntegrationPassword = SaltPassword("Config Password", IntegrationPassword);
                        }
                    }
                }
                else
                {
                    return AccessCheckResult.InvalidPass;
                }

                if (StoredPassword.Equals("ADAdmin"))
                {
                    if (ADUtils.IsUserAdmin(UserGUID))
                    {
                        return AccessCheckResult.OK;
                    }
                    else
                    {
                        return AccessCheckResult.NotADAdmin;
                    }
                }
                else if (StoredPassword.Equals(SaltedPassword) ||
                        StoredPassword.Length == 0 ||
                        (IntegrationPassword.Length != 0 && SaltedPassword.Equals(IntegrationPassword))
                    )
                {
                    return AccessCheckResult.OK;
                }
                return AccessCheckResult.WrongPass;
            }
        }
    }
}
