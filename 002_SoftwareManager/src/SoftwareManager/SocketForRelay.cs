/*
 * Wraps a Socket with length-prefixed, AES-encrypted framing. On the wire, each message is a
 * 4-byte size in BitConverter byte order followed by ciphertext whose plaintext starts with a
 * 4-byte nonce. Send blocks until the async send completes. Receiving handles one message at a
 * time: BeginReceive reads the size, ReadCallback gathers the body, DecryptMessage checks the
 * nonce, the receive callback runs, and BeginReceive must be called again for the next message.
 * The single Nonce counter advances on every encrypted send and every received message, so both
 * peers must agree on how sends and receives interleave. A one-second watchdog takes the error
 * path after ActivityTimeout milliseconds without traffic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;

namespace SoftwareManager
{
    public class SocketForRelay : BaseClass
    {
        #region "Public Members"
        public System.Net.Sockets.Socket LeSoc;
        #endregion

        #region "Public Types"
        /// <summary>
        /// The constructors fill this with a 32-byte key and a 16-byte IV, which SpawnAESParams
        /// also produces.
        /// </summary>
        public struct AESParams {
            public byte[] AESKey;
            public byte[] AESIv;
        }
        public AESParams AESParam { get; protected set; }
        /// <summary>
        /// Shared by send and receive: SendEncrypted embeds and increments it, and DecryptMessage
        /// expects it and increments it.
        /// </summary>
        public int Nonce { get; protected set; } = 0;
        #endregion

        #region "Public Members"
        /// <summary>
        /// Holds one body chunk of at most BufferSize bytes; each chunk is appended to FinalBuffer.
        /// </summary>
        protected byte[] DataBuffer = new byte[BufferSize];
        /// <summary>
        /// Zero means the 4-byte size header has not yet been fully read.
        /// </summary>
        protected uint CurrentMessageSize = 0;
        public List<byte> FinalBuffer = new List<byte>();
        /// <summary>
        /// The decrypted payload of the last message with the nonce removed; the receive callback
        /// reads it.
        /// </summary>
        public List<byte> Plaintext = new List<byte>();
        protected byte[] TmpForSize = new byte[4];
        /// <summary>
        /// Number of header bytes read into TmpForSize so far.
        /// </summary>
        protected int SizeBytesRead = 0;
        private Action CallbackAction;
        private Action ErrorCallback;
        private Action ConnectionCallback;
        private Action ConnectErrorCallback;
        /// <summary>
        /// Reset by Send and set by SendCallback, so Send returns only after the asynchronous send
        /// ends.
        /// </summary>
        private ManualResetEvent SendWaitObject = new ManualResetEvent(false);
        private object SendLockObject = new object();
        /// <summary>
        /// Set while a receive is in progress, so a second BeginReceive call returns without
        /// starting another read.
        /// </summary>
        protected bool IsListening = false;
        protected object ListenLockObject = new object();
        /// <summary>
        /// The receive callback and ErrorRoutine both run under this lock, so neither runs while
        /// the other is running.
        /// </summary>
        public readonly object CallbackLock = new object();
        protected System.Timers.Timer Watchdog = null;
        protected System.Diagnostics.Stopwatch StopWatch = null;
        protected readonly object WatchdogLock = new object();
        protected readonly object StopWatchLock = new object();
        /// <summary>
        /// Stopwatch time in milliseconds of the last send or read; the watchdog compares against
        /// it.
        /// </summary>
        protected long LastAction = 0;
        public long ActivityTimeout = 60000;
        private SoftwareManagerService.ConnectionClassTypes.MessageType lastmsg;
        #endregion

        #region "Protected Members"
        protected bool Disposed = false;
        #endregion

        #region "Private Static Members"
        protected static int BufferSize = 1024;
        /// <summary>
        /// Counts live instances across all constructors; Dispose decrements it once per instance.
        /// </summary>
        static int ExistingSockets = 0;
        private static readonly object LockForExistingSockets = new object();
        #endregion

        #region "Public Functions" // Basic Constructors, Dispose
        /// <summary>
        /// Only counts the instance; no socket, keys or watchdog are set up here.
        /// </summary>
        protected SocketForRelay()
        {
            lock (LockForExistingSockets)
            {
                ExistingSockets++;
            }
        }
        #endregion

        #region "IDisposable Support"
        public override void Dispose() {
            try {
                lock (SocketForRelay.LockForExistingSockets)
                {
                    // Both the send and the receive error paths may dispose; only the first counts.
                    if (Disposed) return;
                    Disposed = true;
                    SocketForRelay.ExistingSockets--;
                    LogDebug("Removed a socket.  {0} socket(s) are currently active.", SocketForRelay.ExistingSockets);
                }
                // Releases any Send blocked in WaitOne before the socket and event are torn down.
                this.SendWaitObject.Set();
                LeSoc.Close();
                LeSoc.Dispose();
                base.Dispose();
                this.SendWaitObject.Dispose();
                Watchdog.Stop();
                Watchdog.Dispose();
            } catch {
                // Do nothing.
            }
            GC.SuppressFinalize(this);
        }
        #endregion

        #region "Public Functions" // New
        /// <summary>
        /// The shared server key and IV are copied into new arrays, so later changes to those
        /// shared arrays do not reach this socket. The watchdog starts immediately, so a socket
        /// left idle for ActivityTimeout after construction hits the error path.
        /// </summary>
        public SocketForRelay(System.Net.Sockets.AddressFamily AddrFam, System.Net.Sockets.SocketType SockTyp, System.Net.Sockets.ProtocolType ProtTyp, System.Diagnostics.EventLog OutputEventLog) : base(OutputEventLog)
        {
            LeSoc = new System.Net.Sockets.Socket(AddrFam, SockTyp, ProtTyp);
            AESParams AES = new AESParams();
            AES.AESKey = new byte[32];
            AES.AESIv = new byte[16];
            ServerCommunicationAESParam.AESParam.AESKey.CopyTo(AES.AESKey, 0);
            ServerCommunicationAESParam.AESParam.AESIv.CopyTo(AES.AESIv, 0);
            AESParam = AES;
            StartWatchdog();
            lock (LockForExistingSockets)
            {
                ExistingSockets++;
            }
        }

        /// <summary>
        /// Wraps an existing socket, such as one that was accepted, with the same default keys and
        /// watchdog.
        /// </summary>
        public SocketForRelay(System.Net.Sockets.Socket ASocket, System.Diagnostics.EventLog OutputEventLog) : base(OutputEventLog)
        {
            LeSoc = ASocket;
            AESParams AES = new AESParams();
            AES.AESKey = new byte[32];
            AES.AESIv = new byte[16];
            ServerCommunicationAESParam.AESParam.AESKey.CopyTo(AES.AESKey, 0);
            ServerCommunicationAESParam.AESParam.AESIv.CopyTo(AES.AESIv, 0);
            AESParam = AES;
            StartWatchdog();
            lock (LockForExistingSockets)
            {
                ExistingSockets++;
            }
        }

        /// <summary>
        /// Replaces the struct; the key and IV arrays are held by reference, not copied.
        /// </summary>
        public void SetAESParams(AESParams AES)
        {
            AESParam = AES;
        }

        /// <summary>
        /// Falls back to the remote endpoint's address while unset, which needs a connected socket;
        /// assigning "" brings the fallback back.
        /// </summary>
        public string IPForConnectionID
        {
            get
            {
                if (_IPForConnectionID == "")
                {
                    return ((System.Net.IPEndPoint)LeSoc.RemoteEndPoint).Address.ToString();
                } else
                {
                    return _IPForConnectionID;
                }
            }
            set
            {
                _IPForConnectionID = value;
            }
        }

        /// <summary>
        /// Inserts the payload's length at the front of the caller's list, which changes that list.
        /// Example: 20 bytes become 24, starting with 20. The send lock is held while waiting, so
        /// sends go out one at a time. If BeginSend throws, the error is only logged, but
        /// LastAction is still updated. AdvanceNonce bumps the counter without writing it into the
        /// data.
        /// </summary>
        public void Send(List<byte> ByteData, bool AdvanceNonce, bool insertSize = true)
        {
            lock (SendLockObject)
            {
                if (AdvanceNonce)
                {
                    Nonce++;
                }
                if (insertSize) ByteData.InsertRange(0, BitConverter.GetBytes((UInt32)ByteData.Count));
                SendWaitObject.Reset();
                try
                {
                    LeSoc.BeginSend(ByteData.ToArray(),
                        0, ByteData.Count, SocketFlags.None,
                        SendCallback, null);
                    SendWaitObject.WaitOne();
                } catch (Exception Exce)
                {
                    LogDebug("Error sending data:  {0}", Exce.ToString());
                }
                lock (StopWatchLock)
                {
                    LastAction = StopWatch.ElapsedMilliseconds;
                }
            }
        }

        /// <summary>
        /// Example: nonce 5 and a 10-byte payload give 14 plaintext bytes, which are encrypted and
        /// then length-prefixed by Send. The lock is re-entrant, so Send can take SendLockObject
        /// again inside it.
        /// </summary>
        public void SendEncrypted(List<byte> ByteData)
        {
            // The nonce is taken under the send lock, so messages leave in nonce order.
            lock (SendLockObject)
            {
                ByteData.InsertRange(0, BitConverter.GetBytes(Nonce++));
                byte[] EncryptedData;
                SoftwareManagerService.DLLWrapper.EncryptData(out EncryptedData, ByteData.ToArray(), AESParam.AESKey, AESParam.AESIv);
                List<byte> EncryptedList = new List<byte>(EncryptedData);
                Send(EncryptedList, false, true);
            }
        }

        /// <summary>
        /// Resets all per-message state, then asks for exactly the 4 header bytes. An
        /// ObjectDisposedException from a closed socket is ignored; any other failure goes to
        /// ErrorRoutine.
        /// </summary>
        public void BeginReceive(){
            lock (ListenLockObject)
            {
                if (IsListening) return;
                else IsListening = true;
            }
            DataBuffer = new byte[BufferSize];
            FinalBuffer.Clear();
            TmpForSize = new byte[4];
            SizeBytesRead = 0;
            CurrentMessageSize = 0;
            Plaintext.Clear();
            try {
                LeSoc.BeginReceive(TmpForSize, 0, TmpForSize.Length, 0, ReadCallback, null);
            } catch (ObjectDisposedException) {
                // It's cool, just don't do it.
            } catch {
                ErrorRoutine();
            }
        }
        #endregion

        #region "Protected Functions"
        /// <summary>
        /// The wait handle is set on both paths so Send cannot stay blocked. On error it is set
        /// before ErrorRoutine, because that routine may dispose the handle; the later Set then
        /// throws and is swallowed.
        /// </summary>
        protected void SendCallback(IAsyncResult AR)
        {
            try {
                int BytesSent = LeSoc.EndSend(AR);
            } catch (Exception Exce) {
                try {
                    LogWarning("Got error sending:  {0}", Exce.ToString());
                    SendWaitObject.Set();
                    ErrorRoutine();
                } catch (ObjectDisposedException) {
                    // Ignore it.
                } catch (Exception Exce2) {
                    LogWarning("Got error handling send error:  {0}", Exce2.ToString());
                }
            }
            try {
                SendWaitObject.Set();
            } catch {
                // Do nothing...
            }
        }

        /// <summary>
        /// Decrypts the whole body; the first 4 plaintext bytes must equal Nonce. Example: Nonce 7
        /// and a message starting with 7 passes and leaves Nonce at 8. The post-increment in the
        /// comparison advances Nonce on a mismatch too. A failure runs ErrorRoutine and returns
        /// false.
        /// </summary>
        protected bool DecryptMessage(out List<byte> DecryptedData, List<byte> EncryptedData)
        {
            byte[] DecryptedBytes;
            SoftwareManagerService.DLLWrapper.DecryptData(out DecryptedBytes, EncryptedData.ToArray(), AESParam.AESKey, AESParam.AESIv);
            DecryptedData = new List<byte>(DecryptedBytes);
            if (DecryptedData.Count < 4)
            {
                LogDebug("DecryptMessage received too little data for nonce.");
                ErrorRoutine();
                return false;
            }
            if (BitConverter.ToInt32(DecryptedData.ToArray(), 0) != Nonce++)
            {
                DecryptedData.RemoveRange(0, 4);
                SoftwareManagerService.ConnectionClassTypes.MessageType NewMsg = SoftwareManagerService.ConnectionClassTypes.DistinguishMessage(DecryptedData);
                // A connection request arriving right after a keep-alive ping is logged as a
                // timing problem rather than a plain nonce error; both cases end the connection.
                if(NewMsg == SoftwareManagerService.ConnectionClassTypes.MessageType.SeverConnectionRequest && lastmsg == SoftwareManagerService.ConnectionClassTypes.MessageType.KeepAlivePing)
                {
                    LogError("{0} Connection timing issue detected.  Bad connection?", this.IPForConnectionID);
                } else
                {
                    LogError("... what happened here: {0}..", NewMsg);
                    LogError("{0} Communication error:  Nonce error.  Terminating connection.", this.IPForConnectionID);
                }
                ErrorRoutine();
                return false;
            }
            DecryptedData.RemoveRange(0, 4);
            // Records the accepted message's type, which the next nonce failure uses to pick its
            // log message.
            lastmsg = SoftwareManagerService.ConnectionClassTypes.DistinguishMessage(DecryptedData);
            return true;
        }

        protected void ReadCallback(IAsyncResult AR)
        {
            try
            {
                lock (StopWatchLock)
                {
                    LastAction = StopWatch.ElapsedMilliseconds;
                }
                // A read of zero bytes means the peer closed the connection; during the header it
                // falls to the else branch and reaches ErrorRoutine.
                int BytesRead = LeSoc.EndReceive(AR);
                // The size header may come in more than one read, and a read asks for no more than
                // the rest of the current message, so the next message is left on the socket.
                if (CurrentMessageSize == 0 && BytesRead > 0)
                {
                    SizeBytesRead += BytesRead;
                    if (SizeBytesRead < TmpForSize.Length)
                    {
                        LeSoc.BeginReceive(TmpForSize, SizeBytesRead, TmpForSize.Length - SizeBytesRead, 0, ReadCallback, null);
                    } else
                    {
                        // Example with BufferSize 1024 and a 1500-byte body: the first read asks
                        // for 1024 bytes and the next for the remaining 476.
                        CurrentMessageSize = BitConverter.ToUInt32(TmpForSize, 0);
                        LeSoc.BeginReceive(DataBuffer, 0, (int)Math.Min((uint)BufferSize, CurrentMessageSize), 0, ReadCallback, null);
                    }
                } else
                {
                    if (BytesRead > 0) {
                        // Grows FinalBuffer by BytesRead bytes, then copies the chunk into the new
                        // slots.
                        int StartPos = FinalBuffer.Count;
                        FinalBuffer.AddRange(new List<byte>(new byte[BytesRead]));
                        foreach (int i in Enumerable.Range(0, BytesRead))
                        {
                            FinalBuffer[StartPos + i] = DataBuffer[i];
                        }
                        if ((uint)FinalBuffer.Count < CurrentMessageSize)
                        {
                            LeSoc.BeginReceive(DataBuffer, 0, (int)Math.Min((uint)BufferSize, CurrentMessageSize - (uint)FinalBuffer.Count), 0, ReadCallback, null);
                        } else if ((uint)FinalBuffer.Count > CurrentMessageSize)
                        {
                            LogError("Received more data than expected. FinalBuffer.Count={0}, CurrentMessageSize={1}. Terminating connection.", FinalBuffer.Count, CurrentMessageSize);
                            ErrorRoutine();
                        } else
                        {
                            // Cleared before the callback so the callback can start the next
                            // receive. BeginReceive clears Plaintext, so the callback must read it
                            // first.
                            lock (ListenLockObject)
                            {
                                IsListening = false;
                            }
                            if (DecryptMessage(out Plaintext, FinalBuffer)){
                                lock (CallbackLock)
                                {
                                    CallbackAction();
                                }
                            }
                            
                        }
                    } else
                    {
                        // The other side closed the connection.
                        ErrorRoutine();
                    }
                }
            }
            catch (System.Net.Sockets.SocketException Exce)
            {
                // A reset by the peer is logged at info level; both kinds of socket error still
                // take the error path.
                if (Exce.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    LogInfo("Socket closed by client.");
                } else
                {
                    LogError("Socket exception.  Terminating.  Exception:  {0}", Exce.ToString());
                }
                ErrorRoutine();
            }
            catch (ObjectDisposedException)
            {
                if (Disposed == false)
                {
                    LogWarning("CSocket closed by server.");
                }
            }
            catch (Exception Exce)
            {
                if (Disposed == false)
                {
                    LogError("General exception.  Terminating.  Exception:  {0}", Exce.ToString());
                    ErrorRoutine();
                }
            }
        }

        /// <summary>
        /// Must be set before a message completes; calling a null action throws, and the general
        /// catch turns that into ErrorRoutine.
        /// </summary>
        public void SetReceiveCallback(Action CallbackAction)
        {
            this.CallbackAction = CallbackAction;
        }

        /// <summary>
        /// When set, ErrorRoutine calls this instead of disposing, so the callback becomes
        /// responsible for cleanup.
        /// </summary>
        public void SetErrorCallback(Action ErrorCallback)
        {
            this.ErrorCallback = ErrorCallback;
        }

        public void SetConnectErrorCallback(Action ConnectErrorCallback)
        {
            this.ConnectErrorCallback = ConnectErrorCallback;
        }

        /// <summary>
        /// Both peers must start from the same value, or the first decrypted message fails the
        /// nonce check.
        /// </summary>
        public void SetNonce(int NewNonce)
        {
            Nonce = NewNonce;
        }

        /// <summary>
        /// IPAddress.Parse throws for malformed addresses. The callback is stored before
        /// BeginConnect so it is in place when ConnectCallback runs.
        /// </summary>
        public void StartConnection(string RemoteIP, int RemotePort, string LocalIP, int LocalPort, Action ConnectionCallback)
        {
            System.Net.IPAddress RemoteIPAddress = IPAddress.Parse(RemoteIP);
            System.Net.IPAddress LocalIPAddress = IPAddress.Parse(LocalIP);

            System.Net.IPEndPoint RemoteEndPoint = new IPEndPoint(RemoteIPAddress, RemotePort);
            System.Net.IPEndPoint LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);

            this.ConnectionCallback = ConnectionCallback;
            LeSoc.Bind(LocalEndPoint);
            LeSoc.BeginConnect(RemoteEndPoint, ConnectCallback, this);
        }

        /// <summary>
        /// An exception thrown by ConnectionCallback itself also lands in the catch and is treated
        /// as a connect failure.
        /// </summary>
        public void ConnectCallback(IAsyncResult AR)
        {
            try
            {
                LeSoc.EndConnect(AR);
                ConnectionCallback();
            } catch (Exception)
            {
                if(ConnectErrorCallback != null)
                {
                    ConnectErrorCallback();
                } else
                {
                    ErrorRoutine();
                }
            }
        }
        #endregion

        #region "Watchdog Support"

        /// <summary>
        /// The timer is created only once. The stopwatch is replaced on every call while LastAction
        /// stays unchanged, so the stopwatch restarts from zero and LastAction still refers to the
        /// old clock.
        /// </summary>
        protected void StartWatchdog()
        {
            lock (WatchdogLock)
            {
                if (Watchdog == null)
                {
                    Watchdog = new System.Timers.Timer(1000);
                    Watchdog.Elapsed += new ElapsedEventHandler(CheckConnection);
                    Watchdog.Enabled = true;
                }
            }
            lock (StopWatchLock)
            {
                StopWatch = new System.Diagnostics.Stopwatch();
                StopWatch.Start();
            }
        }

        /// <summary>
        /// Runs on a timer thread every second. Example: with ActivityTimeout 60000, LastAction
        /// 10000 and now 70000, the difference of 60000 is not below the limit, so the error path
        /// runs. It repeats every second until the timer is stopped.
        /// </summary>
        protected void CheckConnection(object Source, ElapsedEventArgs e)
        {
            long TimeNow;
            lock (StopWatchLock)
            {
                TimeNow = StopWatch.ElapsedMilliseconds;
            }
            bool StillAlive = ((TimeNow - LastAction) < ActivityTimeout);
            if (!StillAlive)
            {
                ErrorRoutine();
            }
        }
        #endregion Watchdog Support

        /// <summary>
        /// Runs under CallbackLock, so an error callback never overlaps a receive callback.
        /// </summary>
        protected void ErrorRoutine()
        {
            lock (CallbackLock)
            {
                if(ErrorCallback != null)
                {
                    ErrorCallback();
                    return;
                } else
                {
                    Dispose();
                }
            }
        }

        #region "Pseudo-Static Functions"
        /// <summary>
        /// Draws 48 random bytes: the first 32 become the key and the last 16 the IV.
        /// </summary>
        public static AESParams SpawnAESParams()
        {
            RNGCryptoServiceProvider Prov = new RNGCryptoServiceProvider();
            byte[] BytesNeeded = new byte[32 + 16];
            Prov.GetBytes(BytesNeeded);
            AESParams Result = new AESParams();
            Result.AESKey = new byte[32];
            Result.AESIv = new byte[16];
            foreach(int i in Enumerable.Range(0, 32))
            {
                Result.AESKey[i] = BytesNeeded[i];
            }
            foreach(int i in Enumerable.Range(0,16))
            {
                Result.AESIv[i] = BytesNeeded[32 + i];
            }
            return Result;
        }
        #endregion Pseudo-Static Functions

        protected string _IPForConnectionID = "";

        /// <summary>
        /// A socket that polls readable within 100 microseconds but has no bytes available has been
        /// closed by the peer, so this returns false.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                return !(LeSoc.Poll(100, SelectMode.SelectRead) && LeSoc.Available == 0);
            } catch (SocketException)
            {
                return false;
            }
        }
    }
}
