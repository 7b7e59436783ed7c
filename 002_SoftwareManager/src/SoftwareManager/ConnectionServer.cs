/*
 * Connects this service as a client to another server and drives the early handshake on that link.
 * ConnectToServer builds the relay socket, wires its receive and error callbacks, and starts an
 * asynchronous connect. It then blocks on ResetEventForConnecting until the event is set, at the
 * latest by the two-second ConnectTimeout timer, and returns ConnectedOK. An Affirmative message
 * that carries ConnectionStrap makes the server answer with a ServerGreeting holding the computer
 * SHA. Timer-driven pings go out only once InitialServerSyncDone is true. IsMasterConnection
 * compares the address trio saved during the connect with the configured master.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        public partial class ConnectionServer : ConnectionBaseClass
        {
            // no need for an await here...BeginConnect is async and returns right away.
            public bool ConnectToServer(string OtherServerIP, int OtherServerPort, string LocalIPToOtherServer)
            {
                try
                {
                    LogInfo("Initiating server connection with server on IP {0}", OtherServerIP);
                    // A new socket is created on every call, so any earlier TCPSocket on this
                    // object is replaced rather than reused.
                    this.TCPSocket = new SocketForRelay(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, OutputEventLog);

                    // Both callbacks and the activity timeout are set while holding the socket's
                    // CallbackLock, so other code that takes that lock sees all of them set
                    // together.
                    lock (this.TCPSocket.CallbackLock)
                    {
                        this.TCPSocket.SetReceiveCallback(this.BaseHandleIncommingMessage);
                        this.TCPSocket.SetErrorCallback(this.FinishThis);
                        // dump the connection if no activity from other end for 5 seconds
                        // the ConnectToServer function will respond immediately if an error occurs
                        // so no need to poll for that.
                        this.TCPSocket.ActivityTimeout = 5000;
                    }
                    // ConnectedOK is cleared and the event reset before connecting, so a connection
                    // that completes at once is not lost and only a signal from this attempt wakes
                    // the wait.
                    this.ConnectedOK = false;
                    this.ResetEventForConnecting.Reset();
                    this.TCPSocket.StartConnection(OtherServerIP, OtherServerPort, LocalIPToOtherServer, 0, this.ConnectCallback);
                    // save these for later reconnection, if needed
                    this.OtherServerIP = OtherServerIP;
                    this.OtherServerPort = OtherServerPort;
                    this.LocalIPToOtherServer = LocalIPToOtherServer;
                    lock (LockForActiveTimers)
                    {
                        // The timer is stored under a fixed key, so a second connect attempt
                        // replaces the entry, and ConnectTimeout removes it by the same key; the
                        // interval of 2000 means 2000 milliseconds.
                        this.ActiveTimers["TimerForConnectTimeout"] = new System.Timers.Timer(2000);
                        this.ActiveTimers["TimerForConnectTimeout"].Elapsed += this.ConnectTimeout;
                        this.ActiveTimers["TimerForConnectTimeout"].Enabled = true;
                    }

                    // This blocks the calling thread; if the timeout releases it, ConnectedOK
                    // holds whatever was written since it was cleared above.
                    this.ResetEventForConnecting.WaitOne();
                    return this.ConnectedOK;
                } catch (Exception e) {
                    // Any failure while setting up or waiting disposes the socket and reports
                    // false to the caller.
                    LogError("General Exception.  Terminating.  Exception: {0}", e.ToString());
                    this.TCPSocket.Dispose();
                    return false;
                }
            }

            protected void ConnectTimeout(object Source, ElapsedEventArgs e)
            {
                // The timer entry is dropped before the wait is released, and ConnectedOK is left
                // untouched, so a timed-out attempt returns its current value.
                this.RemoveTimer("TimerForConnectTimeout");
                this.ResetEventForConnecting.Set();
            }
            protected void ConnectCallback()
            {
                // This runs as the connect completion; an exception from the message loop ends the
                // connection through FinishThis, the same handler the socket uses for errors.
                try
                {
                    // call back for servervalidate switches us to server reconnect mode...
                    this.HandleTillTheEnd();
                } catch (Exception e) {
                    this.LogError("General exception.  Terminating.  Exception:  {0}", e.ToString());
                    this.FinishThis();
                }
            }
            protected void KeepAlivePongHandler()
            {
                LogDebug("Got pong from {0}.  Ignoring.", ConnectionID);
            }
            protected void AffirmativeHandler()
            {   // got an ACK...Cool!
                // The Affirmative prefix is cut off and the rest is classified again; for example,
                // a 3-byte prefix and 10 bytes of plaintext give GetRange(3, 7). Any follow-up
                // type other than ConnectionStrap is ignored.
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative].Length;
                List<byte> Rest = this.TCPSocket.Plaintext.GetRange(PrefixLength, this.TCPSocket.Plaintext.Count - PrefixLength);
                ConnectionClassTypes.MessageType Message = ConnectionClassTypes.DistinguishMessage(Rest);
                if (Message == ConnectionClassTypes.MessageType.ConnectionStrap)
                {
                    this.AfterConnectionStrap();
                }
            }

            protected void AfterConnectionStrap()
            {
                string ComputerSHA;
                LicenseHandlerAPI Instance = LicenseHandlerAPI.Instance;
                Instance.GetComputerSHA(out ComputerSHA);
                // The greeting is the ServerGreeting prefix followed directly by the computer SHA,
                // encoded with the system's default code page.
                this.Send(new List<byte>(System.Text.Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerGreeting] + ComputerSHA)));
            }

            protected void PingSender(Object Source, ElapsedEventArgs e)
            {
                // Pings are held back until the initial server sync is done, so the first
                // keepalive goes out only after that flag turns true.
                if (this.InitialServerSyncDone == false) {
                    return;
                }
                LogDebug("Sending a ping to fellow server {0}.", ConnectionID);
                // everything before this: AnErrorOccurred, and finishing this task will destroy all this connection stuff.
                this.Send(new List<byte>(System.Text.Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.KeepAlivePing])));
            }
            public bool IsMasterConnection()
            {
                ServerModeStruct ServerMode;
                OptionHandlerAPI.Instance.GetServerMode(out ServerMode);
                // Returns true only when the master IP, the master port and the local IP all match
                // the values saved by the last ConnectToServer call.
                if ((ServerMode.MasterIP.Equals(this.OtherServerIP)) && (ServerMode.MasterPort == this.OtherServerPort) && (ServerMode.LocalIP.Equals(this.LocalIPToOtherServer)))
                {
                    return true;
                }
                return false;
            }

        }
    }
}
