/*
 * Keeps the server's license state as JSON objects behind a singleton API: the key, the clients,
 * the reservations and the open connections. Every public call on LicenseHandlerAPI takes one
 * static lock and forwards to the single static LicenseHandler. When that handler returns true,
 * Rescan runs before the lock is released, so other threads see a change and the cleanup after it
 * together. Clients sit in ClientJson under a handle built from IP and identity fields, and
 * connections sit in ConnectionJson under that handle plus "-n". Virtual clients are copies of a
 * personal client tied to one connection, and Rescan drops orphans and dead clients, then
 * recomputes product use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using CryptoWrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        public partial class LicenseHandlerAPI
        {
            /// <summary>
            /// Created once when the class is first used; the private constructor keeps other code
            /// from making more instances.
            /// </summary>
            private static LicenseHandlerAPI instance = new LicenseHandlerAPI();
            /// <summary>
            /// The one shared handler behind every wrapper below, each of which holds LockObject
            /// while calling it.
            /// </summary>
            private static LicenseHandler Internal = new LicenseHandler();
            private static readonly Object LockObject = new Object();
            private LicenseHandlerAPI() { }
            public static LicenseHandlerAPI Instance
            {
                get { return instance; }
            }

            private void Setup()
            {
            }

            /// <summary>
            /// Rescan runs here, still inside the caller's lock, whenever the handler method
            /// signalled a change by returning true.
            /// </summary>
            private void Teardown(bool Rescan)
            {
                if (Rescan == true)
                {
                    Internal.Rescan();
                }
            }

            /// <summary>
            /// Init returns true, so loading the key is always followed by a full Rescan.
            /// </summary>
            public void Init(string StructString, string ComputerSHA, EventLog OutputLog)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.Init(StructString, ComputerSHA, OutputLog);
                    Teardown(rescan);
                }
            }
            /// <summary>
            /// On a locked server AddConnection returns false with an empty handle and no Rescan
            /// follows; a successful add returns true and triggers one.
            /// </summary>
            public void AddConnection(out string ConnectionHandle, string ClientStructString, string ClientIP)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.AddConnection(out ConnectionHandle, ClientStructString, ClientIP);
                    Teardown(rescan);
                }
            }
            /// <summary>
            /// GetClientStruct returns false whether or not it finds a match, so lookups never
            /// trigger a Rescan.
            /// </summary>
            public void GetClientStruct(out string SerializedClientStruct, string ConnectionHandle)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetClientStruct(out SerializedClientStruct, ConnectionHandle);
                    Teardown(rescan);
                }
            }
            /// <summary>
            /// RemoveConnection returns true, so the Rescan that follows drops any virtual clients
            /// tied to the removed connection and recomputes its client's products without it.
            /// </summary>
            public void RemoveConnection(string ConnectionHandle)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.RemoveConnection(ConnectionHandle);
                    Teardown(rescan);
                }
            }
            public void RemoveVirtualClient(string ConnectionHandle)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.RemoveVirtualClient(ConnectionHandle);
                    Teardown(rescan);
                }
            }
            /// <summary>
            /// The info string is built without changing state and the method returns false, so no
            /// Rescan follows.
            /// </summary>
            public void GetServerInfo(out string ServerInfoString)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetServerInfo(out ServerInfoString);
                    Teardown(rescan);
                }
            }
            public void GetProductAllowance(out bool Allowed, string Product, string ConnectionID)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetProductAllowance(out Allowed, Product, ConnectionID);
                    Teardown(rescan);
                }
            }
            public void GetProductAllowance(out string AllowedProducts, out string PrettyProductNames, out string PrettyDeniedNames, string RequestedProducts, string ConnectionID)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetProductAllowance(out AllowedProducts, out PrettyProductNames, out PrettyDeniedNames, RequestedProducts, ConnectionID);
                    Teardown(rescan);
                }
            }

            public void ReleaseProduct(string Product, string ConnectionID)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.ReleaseProduct(Product, ConnectionID);
                    Teardown(rescan);
                }
            }
            public void ReleaseProducts(string Products, string ConnectionID)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.ReleaseProducts(Products, ConnectionID);
                    Teardown(rescan);
                }
            }
            public void AddNewReservation(string ReservationString, out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.AddNewReservation(ReservationString, out ReturnCode);
                    Teardown(rescan);
                }
            }
            public void AddNewReservation(JObject ReservationObject, out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.AddNewReservation(ReservationObject, out ReturnCode);
                    Teardown(rescan);
                }
            }
            public void LockConnections(out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.LockConnections(out ReturnCode);
                    Teardown(rescan);
                }
            }

            public void IsLocked(out bool locked)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.IsLocked(out locked);
                    Teardown(rescan);
                }
            }

            public void KickConnection(JObject KickRequest, out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.KickConnection(KickRequest, out ReturnCode);
                    Teardown(rescan);
                }
            }

            public void InstallLicenseFile(byte[] LicenseFile, out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.InstallLicenseFile(LicenseFile, out ReturnCode);
                    Teardown(rescan);
                }
            }
            public void RemoveReservation(string ReservationString, out int ReturnCode)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.RemoveReservation(ReservationString, out ReturnCode);
                    Teardown(rescan);
                }
            }

            public void GetLicenseUsage(out JObject key, out JObject client, out JObject reservation, out JObject connection, out JObject deniedlist)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetLicenseUsage(out key, out client, out reservation, out connection, out deniedlist);
                    Teardown(rescan);
                }
            }
            public void GetReservationsAsString (out string ReservationsAsString)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetReservationsAsString(out ReservationsAsString);
                    Teardown(rescan);
                }
            }
            public void SetReservationsFromString (string ReservationsAsString)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.SetReservationsFromString(ReservationsAsString);
                    Teardown(rescan);
                }
            }

            public void GetProductName(string ProductString, out string ProductName)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetProductName(ProductString, out ProductName);
                    Teardown(rescan);
                }
            }

            public void GetOption(string OptionName, out JToken TheOption)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetOption(OptionName, out TheOption);
                    Teardown(rescan);
                }
            }
            public void GetComputerSHA(out string ComputerSHAOut)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetComputerSHA(out ComputerSHAOut);
                    Teardown(rescan);
                }
            }

            public void UpdateLicenseFile(long OtherServerInstallTime, List<byte> OtherServerLicenseFile, out LicenseHandlerAPI.UpdateStatus OutStatus)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.UpdateLicenseFile(OtherServerInstallTime, OtherServerLicenseFile, out OutStatus);
                    Teardown(rescan);
                }
            }
            public void GetConnectionProducts(out string ProductsInUse, string ConnectionID)
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.GetConnectionProducts(out ProductsInUse, ConnectionID);
                    Teardown(rescan);
                }
            }
            /// <summary>
            /// Leaving both optional arguments at their default of "" makes AddVirtualClient
            /// generate a fresh handle with an empty virtual client IP.
            /// </summary>
            public void AddVirtualClient(out string thisClient, string ConnectionHandle, string virtClientIP = "", string OrdainedName = "")
            {
                lock (LockObject)
                {
                    Setup();
                    bool rescan = Internal.AddVirtualClient(out thisClient, ConnectionHandle, virtClientIP, OrdainedName);
                    Teardown(rescan);
                }
            }

        // Starts here...can be moved into another class to hide some of it
        private partial class LicenseHandler : BaseClass
        {
            /// <summary>
            /// Set by Init and included in the GetServerInfo output.
            /// </summary>
            private string ComputerSHA;
            /// <summary>
            /// Replaced wholesale by Init with the parsed key structure; AddConnection reads its
            /// ExpiryDateDealer and ExpiryDate fields.
            /// </summary>
            private JObject KeyJson = new JObject();
            /// <summary>
            /// Client records keyed by client handle; personal clients have no "Parent Connection"
            /// field and virtual ones do, which is how CleanupClientsAndConnections tells them
            /// apart.
            /// </summary>
            private JObject ClientJson = new JObject();
            private JObject ReservationJson = new JObject();
            /// <summary>
            /// Connection records keyed by client handle plus "-n", each holding a "Parent Client"
            /// handle and a "Products" object of per-product use codes.
            /// </summary>
            private JObject ConnectionJson = new JObject();
            private JObject DeniedRequest = new JObject();
            /// <summary>
            /// Cleared by Init; while it is true, AddConnection and AddVirtualClient refuse new
            /// entries.
            /// </summary>
            private bool locked;
            private readonly Dictionary<string, long> LastDeniedAttemptByConnection = new Dictionary<string, long>();// keeps track of what how long a connection has been denied for a given item
            /////////////////// constructor/////////
            public LicenseHandler(EventLog OutputLog) :  base(OutputLog) { }
            public LicenseHandler():base() { }
            public bool GetServerInfo(out string ServerInfoString)
            {
                // add pertinent information from server options: ServerHostname (need the local fqdn of the server)
                JObject ServerInfo = new JObject();
                ServerInfo["KeyJson"] = this.KeyJson;
                ServerInfo["ClientJson"] = this.ClientJson;
                ServerInfo["ReservationJson"] = this.ReservationJson;
                ServerInfo["ConnectionJson"] = this.ConnectionJson;
                string ServerOptionString;
                OptionHandlerAPI.Instance.GetOptions(out ServerOptionString);
                // The option string from OptionHandlerAPI is parsed and nested as an object, so
                // the output holds it as JSON rather than as a quoted string.
                JObject ServerOptionJson = (JObject)JsonConvert.DeserializeObject(ServerOptionString);
                ServerInfo["ServerOptions"] = ServerOptionJson;
                ServerInfo["Server Hostname"] = System.Environment.MachineName;
                ServerInfo["ComputerSHA"] = this.ComputerSHA;
                ServerInfo["Locked"] = this.locked;
                ServerInfoString = JsonConvert.SerializeObject(ServerInfo);
                return false;
            }
        
            public bool Init(string StructString, string ComputerSHA, EventLog OutputLog)
            {
                this.OutputEventLog = OutputLog;
                KeyJson = (JObject)JsonConvert.DeserializeObject(StructString);
                // The launch time is stored in UTC DateTime ticks, which are 100-nanosecond units,
                // and is written into the key object itself.
                KeyJson["ServerLaunchedTime"] = DateTime.UtcNow.Ticks;
                this.ComputerSHA = ComputerSHA;
                this.locked = false;
                LoadReservations();
                return true;
            }

            public bool AddConnection(out string ConnectionHandle, string ClientStructString, string ClientIP)
            {
                if (this.locked)
                {
                    LogWarning("Connection from {0} refused, server is locked", ClientIP);
                    ConnectionHandle = "";
                    return false;
                }
                uint ExpiryDate;
                // A nonzero ExpiryDateDealer takes precedence, and otherwise ExpiryDate is used; a
                // missing or null value becomes 0, which skips the expiry check.
                if (!((KeyJson["ExpiryDateDealer"].Value<uint?>() ?? 0) == 0))
                {
                    ExpiryDate = KeyJson["ExpiryDateDealer"].Value<uint?>() ?? 0;
                }
                else
                {
                    ExpiryDate = KeyJson["ExpiryDate"].Value<uint?>() ?? 0;
                }

                if (ExpiryDate != 0)
                {
                    TimeSpan tSpan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // This holds whole seconds since 1970-01-01 UTC, and dividing by 86400 below
                    // turns it into days. For example, ExpiryDate 20000 at 1728000000 seconds (day
                    // 20000) gives 0 remaining days and logs the warning.
                    long NowMinutes = (long)tSpan.TotalSeconds;
                    int ExpiryRemainingDays = (int)((ExpiryDate - (NowMinutes / (60 * 60 * 24))));
                    if (ExpiryRemainingDays <= 0)
                    {
                        LogWarning("License has expired!");
                        // continue anyway (users have to be able to report it, for crying out loud!
                    }
                }
                // ClientStructString must hold ComputerName, UserName and SessionID, since all
                // three are read to build the handle.
                JObject ClientStruct = (JObject)JsonConvert.DeserializeObject(ClientStructString);
                string NewClientHandle = ClientIP + ClientStruct["ComputerName"].ToString() + ClientStruct["UserName"].ToString() + ClientStruct["SessionID"].ToString();
                ClientStruct["Handle"] = NewClientHandle;
                ClientStruct["IP"] = ClientIP;
                // A client already stored under this handle keeps its existing record, and the
                // freshly parsed struct is discarded.
                if (ClientJson.GetValue(NewClientHandle) == null)
                {
                    ClientJson[NewClientHandle] = ClientStruct;
                }
                int i = 0;
                do
                {
                    ConnectionHandle = NewClientHandle + "-" + i.ToString();
                    i++;
                } while (!(ConnectionJson.GetValue(ConnectionHandle) == null));
                ConnectionJson[ConnectionHandle] = new JObject();
                ConnectionJson[ConnectionHandle]["Parent Client"] = NewClientHandle;
                ConnectionJson[ConnectionHandle]["Products"] = new JObject(); // reduntant, but must make an object for it to recieve products 
                return true;
            }

            public bool AddVirtualClient(out string thisClient, string ConnectionHandle, string virtClientIP, string OrdainedName)
            {
                if (this.locked)
                {
                    LogWarning("Connection from {0} refused, server is locked", OrdainedName);
                    thisClient = "";
                    return false;
                }
                // The parent client's handle is read from the connection record and used to find
                // the record to copy.
                thisClient = ((string)this.ConnectionJson[ConnectionHandle]["Parent Client"]) ?? "";
                // found it.  Make a copy of the Client record of it
                JObject VirtualCopy = (JObject)ClientJson[thisClient].DeepClone();
                // The copy keeps the parent's identity fields but starts without products, and its
                // Parent Connection field makes the cleanup treat it as virtual.
                VirtualCopy["Products"] = null;
                VirtualCopy["Parent Connection"] = ConnectionHandle; // so that we know which virtual client's connection has disappeared, so bring down the virtual client
                VirtualCopy["Virtual Client IP"] = virtClientIP; // for informative error messages
                // find a new handle for it
                int i = 0;
                // A nonempty OrdainedName is used as given, and a client already stored under
                // that name keeps its record, taking the IP given now; only an empty name gets a
                // generated unique handle.
                thisClient = OrdainedName;
                if (OrdainedName != "" && ClientJson[OrdainedName] != null)
                {
                    ClientJson[OrdainedName]["Virtual Client IP"] = virtClientIP;
                    return true;
                }
                if (OrdainedName == "")
                {
                    do
                    {
                        thisClient = ConnectionHandle + "-Virt" + i.ToString();
                        i++;
                    } while (!(ClientJson.GetValue(thisClient) == null));
                }
                VirtualCopy["Handle"] = thisClient;
                ClientJson[thisClient] = VirtualCopy;
                ClientJson[thisClient]["Products"] = new JObject(); // reduntant, but must make an object for it to recieve products 
                return true;
            }
            public bool GetClientStruct(out string SerializedClientStruct, string ConnectionHandle)
            {
                // NOT OPTIMAL!  This can be made better by a better indexing system.....
                foreach (KeyValuePair<string, JToken> pair in ClientJson)
                {
                    // A client matches when the connection handle starts with its handle and
                    // "-", since connection handles are built as client handle + "-n".
                    if ((ConnectionHandle.IndexOf(pair.Key + "-")) == 0)
                    {
                        // The first match in ClientJson order wins, and returning false means no
                        // Rescan follows.
                        SerializedClientStruct = JsonConvert.SerializeObject(pair.Value, Newtonsoft.Json.Formatting.Indented);
                        return false;
                    }
                }
                // With no match the caller gets an empty string, not null.
                SerializedClientStruct = "";
                return false;
            }

            public bool RemoveConnection(string ConnectionHandle)
            {
                // Only the connection entry is removed here; its client's products and any virtual
                // clients tied to it are sorted out by the Rescan that follows.
                ConnectionJson.Remove(ConnectionHandle);
                return true;
            }
            public bool RemoveVirtualClient(string ClientHandle)
            {   // all the connections to it were individually removed by a previous call
                // Removing a handle that is not present leaves ClientJson unchanged.
                ClientJson.Remove(ClientHandle);
                return true;
            }

            public void Rescan()
            {   // remove dead connections, and re-stat usage of all reservations and license products
                // The order matters: dead entries go first, so the "Used By" marks are cleared and
                // reservations redistributed only over clients still present.
                CleanupClientsAndConnections();
                foreach (KeyValuePair<string, JToken> pair in ReservationJson)
                {
                    ((JObject)(pair.Value)).Remove("Used By");
                }
                RedistributeReservations();
                RepopulateKeyUsage();
            }
            private void CleanupClientsAndConnections()
            {
                // Identify and remove dead connections. Since a connection is disabled if overdue pings
                // the connection should be the only source for the client to die (we don't expire personal
                // client licenses)
                foreach (KeyValuePair<string, JToken> pair in new List<KeyValuePair<string, JToken>>(ConnectionJson))
                {
                    // A connection whose Parent Client is no longer in ClientJson is dropped.
                    string PossiblyParentClient = ((JObject)(pair.Value))["Parent Client"].ToString();
                    if (ClientJson.GetValue(PossiblyParentClient) == null)
                    {   // the Connection HAS to have a parent, or how in the world were you able to get the call?
                        ConnectionJson.Remove(pair.Key);
                    }
                }
                List<string> DeadClients = new List<string>();
                foreach (KeyValuePair<string, JToken> pair in ClientJson)
                {
                    // A client with no Parent Connection is personal and lives as long as it has a
                    // connection; any other client is virtual and lives as long as its parent
                    // connection does.
                    if (pair.Value["Parent Connection"] == null)
                    {   // this is a personal client
                        // comb through the connection list...if there is a connection, then we good...no releases or claims needed
                        bool ConnectionFound = false;
                        JObject ComputedProductUsage = new JObject();
                        foreach (KeyValuePair<string, JToken> connection in ConnectionJson)
                        {
                            // Match on the client handle and "-", like GetClientStruct.
                            bool ItsMyConnection = connection.Key.StartsWith(pair.Key + "-");
                            ConnectionFound |= ItsMyConnection;
                            if (ItsMyConnection)
                            {
                                // Every product code other than NOT_IN_USE counts, and a missing
                                // or null code reads as NOT_IN_USE; each counted product is
                                // recorded as IN_USE_NO_RESERVATION_ASSIGNED.
                                JObject ProductUsage = ((JObject)connection.Value).GetValue("Products").Value<JObject>();
                                foreach (KeyValuePair<string, JToken> product in ProductUsage)
                                {
                                    var p = product.Value.Value<int?>() ?? (int)LicenseUseCase.NOT_IN_USE;
                                    if (p != (int)LicenseUseCase.NOT_IN_USE)
                                    {
                                        ComputedProductUsage[product.Key] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                                    }
                                }
                            }
                        }
                        // compare ProductUsage records of this.
                        var RecordedProductUsage = pair.Value.Value<JObject>("Products")??new JObject() ;

                        // diff the old and new lists
                        string ClientName = pair.Value.Value<string>("UserName") + " on " + pair.Value.Value<string>("ComputerName");
                        string ListToLog = "";
                        // For example, recorded {A, B} and computed {B, C} log "released A" and
                        // then "acquired C", using the names from GetProductName.
                        foreach (KeyValuePair<string, JToken> UsedProduct in RecordedProductUsage)
                        {
                            if ((ComputedProductUsage.Value<int?>(UsedProduct.Key) ?? (int)LicenseUseCase.NOT_IN_USE) == (int)LicenseUseCase.NOT_IN_USE)
                            {
                                string ProductName = "";
                                GetProductName(UsedProduct.Key, out ProductName);
                                ListToLog += ((ListToLog.Length == 0)? "": ", ")+ProductName;
                            }
                        }
                        if (ListToLog.Length > 0)
                        {
                            ListToLog = ClientName + " released " + ListToLog;
                            LogInfo(ListToLog);
                        }
                        ListToLog = "";
                        foreach (KeyValuePair<string, JToken> UsedProduct in ComputedProductUsage)
                        {
                            if ((RecordedProductUsage.Value<int?>(UsedProduct.Key) ?? (int)LicenseUseCase.NOT_IN_USE) == (int)LicenseUseCase.NOT_IN_USE)
                            {
                                string ProductName = "";
                                GetProductName(UsedProduct.Key, out ProductName);
                                ListToLog += ((ListToLog.Length == 0) ? "" : ", ") + ProductName;
                            }
                        }
                        if (ListToLog.Length > 0)
                        {
                            ListToLog = ClientName + " acquired " + ListToLog;
                            LogInfo(ListToLog);
                        }
                        // the newly computed product usage takes the place of the recorded one
                        ((JObject)pair.Value)["Products"] = new JObject(ComputedProductUsage);
                        // A personal client with no remaining connection is marked dead; its
                        // products have already been logged as released above.
                        if (!ConnectionFound)
                        {
                            DeadClients.Add(pair.Key);
                        }

                    } else
                    {   // this is a virtual to a personal connection. the parent must be alive, or how did we get this client in the first place.
                        string PossiblyParentConnection = pair.Value.Value<string>("Parent Connection")??"";
                        // A virtual client dies when the connection it was tied to is gone,
                        // including one removed by the first loop of this method.
                        if (ConnectionJson.GetValue(PossiblyParentConnection) == null)
                        {
                            DeadClients.Add(pair.Key);
                        }
                    }
                }
                // Removal waits until after the loop because ClientJson cannot change while it is
                // being enumerated.
                foreach (string DeadClient in DeadClients)
                {
                    ClientJson.Remove(DeadClient);
                }
            }
        }
        }
    }
}
