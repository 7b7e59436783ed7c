/*
 * Runs one TCP connection: each incoming message is matched to a message type and sent either to a
 * built-in handler here or to the overridable HandleIncommingMessage. Assigning ClientSocket
 * connects the socket's receive and error callbacks to this object. After each handled message the
 * next receive is armed, unless a greeting handler has set StopListening. FindConnectionType
 * starts a ten-second watchdog and waits for a client, info or server greeting, then reports the
 * identified type (or Uninitialized on timeout) through the stored callback. Handlers read the
 * current message from PlaintextBeingHandled, which HandleMessage sets under LockForHandling, and
 * they reply through Send.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;

namespace SoftwareManager
{
    partial class SoftwareManagerService
    {
        public partial class ConnectionBaseClass : ConnectionClassTypes, ConnectionInterface
        {
            /// <summary>
            /// Set by setKicked. Once it is set, every later keep-alive is answered with a kick
            /// notice instead of a pong.
            /// </summary>
            private bool beenKicked = false;
            /// <summary>
            /// A one-shot request: the next keep-alive sends the kick notice with virtualToKick
            /// appended, then both fields are reset.
            /// </summary>
            private bool kickVirtualClient = false;
            private string virtualToKick = "";
            /// <summary>
            /// Set by the greeting handlers so that BaseHandleIncommingMessage skips re-arming the
            /// receive once. It resets itself after use.
            /// </summary>
            private bool StopListening = false;
            public string ConnectionID = "";
            public SocketForRelay TCPSocket { get; protected set; }
            /// <summary>
            /// The setter gives the socket its own EventLog with this object's source and log. It
            /// registers the receive and error callbacks under the socket's CallbackLock so both
            /// change together.
            /// </summary>
            public SocketForRelay ClientSocket { get => TCPSocket; set {
                    TCPSocket = value;
                    var EventLog = new EventLog();
                    EventLog.Source = OutputEventLog.Source;
                    EventLog.Log = OutputEventLog.Log;
                    TCPSocket.SetEventLog(EventLog);
                    lock (TCPSocket.CallbackLock)
                    {
                        TCPSocket.SetReceiveCallback(BaseHandleIncommingMessage);
                        TCPSocket.SetErrorCallback(FinishThis);
                    }
                } 
            }
            private Action<ConnectionBaseClass, ConnectionTypeEnum> IdentificationCallback;

            /// <summary>
            /// Takes over another instance's connection ID and socket. Assigning through
            /// ClientSocket points the socket's callbacks at the new instance.
            /// </summary>
            public ConnectionBaseClass(ConnectionBaseClass OtherInstance) : base(OtherInstance.OutputEventLog)
            {
                ConnectionID = OtherInstance.ConnectionID;
                ClientSocket = OtherInstance.TCPSocket;
            }
            public ConnectionBaseClass(EventLog OutputLog) : base(OutputLog)
            {
                ConnectionType = ConnectionTypeEnum.Uninitialized;
                
            }
            protected List<byte> PlaintextBeingHandled = null;

            /// <summary>
            /// Builds a fresh table on each call. Message types not in the table fall through to
            /// HandleIncommingMessage.
            /// </summary>
            private Dictionary<MessageType, Delegate> BaseMessageHandlers()
            {
                return new Dictionary<MessageType, Delegate>()
                {
                    { MessageType.InfoQuery, new Action(InfoRequestHandler) },
                    { MessageType.ConnectionStrap, new Action(ConnectionStrapHandler) },
                    { MessageType.SeverConnectionRequest, new Action(CloseRequestHandler) },
                    { MessageType.ClientGreeting, new Action(ClientGreetingHandler) },
                    { MessageType.ServerGreeting, new Action(ServerGreetingHandler) },
                    { MessageType.KeepAlivePing, new Action(KeepAliveHandler) },
                    { MessageType.NonceOverride, new Action(NonceOverrideHandler) },
                    { MessageType.RelayStarting, new Action(RelayStartHandler) },
                    { MessageType.InfoGreeting, new Action(InfoGreetingHandler) },
                    { MessageType.BackupServerListRequest, new Action(BackupServerListRequestHandler) },
                    { MessageType.LicenseFileRequest, new Action(LicenseFileRequestHandler) },
                    { MessageType.AvailableSWUpdate, new Action(AvailableSWUpdate) },
                    { MessageType.SendLatestSWInstaller, new Action(SendLatestSWInstaller) },
                };
            }

            protected void Send(List<byte> Message)
            {
                TCPSocket.SendEncrypted(Message);
            }

            public virtual void HandleTillTheEnd() { }

            public void setKicked()
            {
                beenKicked = true;
            }
            public void kickVirtual(string virtualID)
            {
                kickVirtualClient = true;
                virtualToKick = virtualID;
            }
            /// <summary>
            /// Arms one receive. When data arrives, the socket calls BaseHandleIncommingMessage.
            /// </summary>
            public void RinseAndRepeat()
            {
                TCPSocket.BeginReceive();
            }

            protected object LockForHandling = new object();

            protected void KeepAliveHandler()
            {
                // Checks in priority order: a locked license sends a lock notice, then a kicked
                // connection gets a kick notice, then a pending virtual-client kick is sent, and
                // only otherwise a plain pong.
                bool Locked;
                LicenseHandlerAPI.Instance.IsLocked(out Locked);
                if (Locked)
                {
                    Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.LockNotification])));
                }
                else if (beenKicked)
                {
                    Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.KickNotification])));
                }
                else if (kickVirtualClient)
                {
                    Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.KickNotification] + virtualToKick)));
                    kickVirtualClient = false;
                    virtualToKick = "";
                }
                else
                {
                    Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.KeepAlivePong])));
                }
            }

            /// <summary>
            /// Used as the socket's error callback and for close requests. It disposes the socket,
            /// runs CleanupFunc and then clears the timers.
            /// </summary>
            public virtual void FinishThis()
            {
                LogDebug("ConnectionBase with connection type {0} finishing.", ConnectionType);
                ShutdownInstance();
                CleanupTimers();
            }
            /// <summary>
            /// Exceptions from shutdown are swallowed, so Dispose never throws.
            /// </summary>
            public override void Dispose()
            {
                try
                {
                    ShutdownInstance();
                }
                catch { }
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// With LeaveSocket set, this object is torn down while the socket stays open.
            /// </summary>
            public virtual void ShutdownInstance(bool LeaveSocket = false)
            {
                if (!LeaveSocket)
                {
                    TCPSocket.Dispose();
                }
                if (CleanupFunc != null) { CleanupFunc.DynamicInvoke(this); }
                base.Dispose();
            }
               
            /// <summary>
            /// Runs on the socket's receive callback with the message in TCPSocket.Plaintext. After
            /// a greeting, StopListening suppresses the next receive, so the owner of the
            /// identification callback decides what happens next.
            /// </summary>
            protected void BaseHandleIncommingMessage()
            {
                HandleMessage(TCPSocket.Plaintext);
                if (StopListening) 
                { 
                    StopListening = false; 
                }
                else
                {
                    RinseAndRepeat(); 
                }
            }
            public void HandleMessage(List<byte> Plaintext)
            {
                // The lock keeps PlaintextBeingHandled stable while a handler runs, because
                // handlers read it instead of receiving it as an argument.
                lock (LockForHandling)
                {
                    PlaintextBeingHandled = Plaintext;
                    var ThisMessage = DistinguishMessage(PlaintextBeingHandled);
                    if (BaseMessageHandlers().ContainsKey(ThisMessage))
                    {
                        BaseMessageHandlers()[ThisMessage].DynamicInvoke();
                    }
                    else
                    {
                        HandleIncommingMessage(ThisMessage);
                    }
                }
            }
            /// <summary>
            /// Does nothing by default; subclasses override it for their own message types.
            /// </summary>
            protected virtual void HandleIncommingMessage(MessageType ThisMessage)
            {
                return;
            }
            public void FindConnectionType(Action<ConnectionBaseClass, ConnectionTypeEnum> IdentifiedCallback)
            {
                LogDebug("Finding connection type.");
                IdentificationCallback = IdentifiedCallback;
                lock (LockForActiveTimers)
                {
                    // If no greeting arrives within 10,000 ms, IdentificationTimeout reports
                    // Uninitialized.
                    Timer IdentificationWatchdog = ActiveTimers["IdentificationWatchdog"] = new Timer(10000);
                    IdentificationWatchdog.Elapsed += IdentificationTimeout;
                    IdentificationWatchdog.Enabled = true;
                }
                RinseAndRepeat();
            }
            protected void IdentificationTimeout(Object Source, ElapsedEventArgs e)
            {
                // Without a stored callback the timer is left running and nothing is reported.
                if (IdentificationCallback != null)
                {
                    RemoveTimer("IdentificationWatchdog");
                    IdentificationCallback.DynamicInvoke(this, ConnectionTypeEnum.Uninitialized);
                }
            }

            protected void InfoRequestHandler()
            {
                string ServerInfo = null;
                LicenseHandlerAPI.Instance.GetServerInfo(out ServerInfo);
                byte[] Compressed = null;
                // Server info is compressed before Send passes it to SendEncrypted.
                DLLWrapper.CompressData(out Compressed, Encoding.Default.GetBytes(ServerInfo));
                Send(new List<byte>(Compressed));
            }
            protected void ConnectionStrapHandler()
            {
                var MessageHeaderLength = MessageMap[MessageType.ConnectionStrap].Length;
                // The message must be exactly the header plus 48 bytes. Anything else gets the
                // Unrecognized reply and leaves the socket's keys unchanged.
                if (PlaintextBeingHandled.Count != (MessageHeaderLength + 48))
                {
                    UnknownMessage();
                    return;
                }
                var AESParams = new SocketForRelay.AESParams();
                AESParams.AESKey = new byte[32];
                AESParams.AESIv = new byte[16];
                // With a 10-byte header and a total length of 58, bytes 10 to 41 become the
                // 32-byte AES key and bytes 42 to 57 become the 16-byte IV.
                foreach (var i in Enumerable.Range(0, AESParams.AESKey.Length))
                {
                    AESParams.AESKey[i] = PlaintextBeingHandled[MessageHeaderLength + i];
                }
                foreach (var i in Enumerable.Range(0, AESParams.AESIv.Length))
                {
                    AESParams.AESIv[i] = PlaintextBeingHandled[MessageHeaderLength + AESParams.AESKey.Length + i];
                }
                // The new key and IV are handed to the socket before the acknowledgement below is
                // sent.
                TCPSocket.SetAESParams(AESParams);
                Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative] + MessageMap[MessageType.ConnectionStrap])));

            }
            protected void ClientGreetingHandler()
            {
                // The callback runs before the watchdog is removed, and StopListening keeps the
                // base loop from arming another receive.
                if (IdentificationCallback != null)
                {
                    IdentificationCallback.DynamicInvoke(this, ConnectionTypeEnum.Client);
                }
                RemoveTimer("IdentificationWatchdog");
                StopListening = true;
            }
            protected void InfoGreetingHandler()
            {
                if (IdentificationCallback != null)
                {
                    IdentificationCallback.DynamicInvoke(this, ConnectionTypeEnum.Info);
                }
                RemoveTimer("IdentificationWatchdog");
                StopListening = true;
            }
            protected void CloseRequestHandler()
            {
                FinishThis();
            }
            protected void UnknownMessage()
            {
                byte[] Compressed = null;
                DLLWrapper.CompressData(out Compressed, Encoding.Default.GetBytes(MessageMap[MessageType.Unrecognized]));
                Send(new List<byte>(Compressed));
            }
            protected void ServerGreetingHandler()
            {
                string CIMCOsha = "";
                LicenseHandlerAPI.Instance.GetComputerSHA(out CIMCOsha);
                var MessageHeaderLength = MessageMap[MessageType.ServerGreeting].Length;
                // Everything after the header is taken as the connection ID text.
                ConnectionID = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(), MessageHeaderLength, PlaintextBeingHandled.Count - MessageHeaderLength);
                if (IdentificationCallback != null)
                {
                    IdentificationCallback.DynamicInvoke(this, ConnectionTypeEnum.Server);
                }
                RemoveTimer("IdentificationWatchdog");
                StopListening = true;
            }
            
            protected void NonceOverrideHandler()
            {
                int MessageHeaderLength = MessageMap[MessageType.NonceOverride].Length;
                // Reads the four bytes right after the header as an Int32 in machine byte order.
                // If fewer than four bytes follow, BitConverter throws.
                TCPSocket.SetNonce(BitConverter.ToInt32(PlaintextBeingHandled.ToArray(), MessageHeaderLength));
            }
            
            protected void RelayStartHandler()
            {
                int MessageHeaderLength = MessageMap[MessageType.RelayStarting].Length;
                // The text after the header is stored on the socket, then the relay start is
                // acknowledged.
                TCPSocket.IPForConnectionID = Encoding.Default.GetString(PlaintextBeingHandled.ToArray(),
                    MessageHeaderLength, PlaintextBeingHandled.Count - MessageHeaderLength);
                Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.Affirmative] + MessageMap[MessageType.RelayStarting])));
            }

            protected void BackupServerListRequestHandler()
            {
                List<string> BackupServers;
                // Passes this socket's local IP address along with the request for server
                // connections.
                ConnectionHandlerAPI.Instance.GetServerConnections(out BackupServers, ((IPEndPoint)ClientSocket.LeSoc.LocalEndPoint).Address.ToString());
                string Response = MessageMap[MessageType.BackupServerListResponse];
                Response += JsonConvert.SerializeObject(BackupServers);
                Send(new List<byte>(Encoding.Default.GetBytes(Response)));
            }
            protected void LicenseFileRequestHandler()
            {
                // Sends the license file's raw bytes without compression. If the option is empty
                // or the file is missing, File.ReadAllBytes throws.
                Send(new List<byte>(File.ReadAllBytes(OptionHandlerAPI.Instance.GetOptionString("License File Path", ""))));
            }

            protected void AvailableSWUpdate() {
                var programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string productFolder = programDataFolder + @"\CIMCO AS\DALRIVO Update";

                System.IO.Directory.CreateDirectory(productFolder);

                var directoryInfo = new DirectoryInfo(productFolder);

                // Only .exe files directly inside the update folder are considered. The folder is
                // created first so GetFiles does not fail when it is absent.
                var exeFiles = directoryInfo.GetFiles("*.exe");

                int highestVersion = 0;
                Version highestFileVersion = new Version(0, 0, 0);
                long fileSize = 0;
                string fileName = "";
                string errorMessage = "";

                foreach (var file in exeFiles)
                {
                    try
                    {
                        var versionInfo = FileVersionInfo.GetVersionInfo(file.FullName);

                        if (versionInfo.ProductName.Contains("DALRIVO"))
                        {
                            // The reported number joins the major, minor and build digits. Version
                            // 1.12.3 becomes 1123 and 1.2.30 becomes 1230, even though 1.12.3 is
                            // the newer version.
                            var concatenateVersion = versionInfo.FileMajorPart.ToString();
                            concatenateVersion += versionInfo.FileMinorPart.ToString();
                            concatenateVersion += versionInfo.FileBuildPart.ToString();

                            var fileVersion = Int32.Parse(concatenateVersion);

                            // Versions are compared part by part; the concatenated digits are only what is reported.
                            var actualVersion = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
                            if (actualVersion > highestFileVersion) {
                                highestFileVersion = actualVersion;
                                highestVersion = fileVersion;
                                fileSize = file.Length;
                                fileName = file.Name;
                            }
                        }
                    }
                    catch (Exception ex) 
                    { 
                        // A file is skipped if its version info can't be read, it has no product
                        // name, or its joined digits overflow Int32. Only the last such error
                        // message is kept.
                        errorMessage = ex.Message;
                    }
                }

                // If no file matches, the reply carries version 0, an empty name and size 0.
                var availableFile = new JObject();
                availableFile["availversion"] = highestVersion;
                availableFile["filename"] = fileName;
                availableFile["filesize"] = fileSize;

                byte[] Compressed = null;
                DLLWrapper.CompressData(out Compressed, Encoding.Default.GetBytes(availableFile.ToString()));
                Send(new List<byte>(Compressed));
            }
        }
    }
}
