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
    }
}
