/*
 * Answers UDP discovery probes so clients can find this service and learn its TCP port.
 * StartResponder starts a background thread that binds a UDP socket and waits for a datagram that
 * matches a fixed probe string. It then replies to the sender with a header, the instance
 * identifier, the TCP port and a two-byte checksum. SignalStop clears the Listening flag that the
 * thread polls, and WaitForDone joins the thread. The thread sets Done when it exits, so a new
 * responder can start only after the old one has finished.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        public class BroadcastHandler : BaseClass
        {
            /// <summary>
            /// Bundles the three arguments because Thread.Start passes a single object to
            /// ResponderProcess, which unboxes it on the responder thread.
            /// </summary>
            private struct ParameterStruct
            {
                public int UDPPort;
                public ushort TCPPort;
                public byte[] InstanceIdentifier;
            }
            private Thread ResponderThread;
            private bool Listening;
            /// <summary>
            /// Starts true so the first StartResponder call is allowed. It goes false while a
            /// responder thread runs and returns to true when that thread leaves its loop.
            /// </summary>
            private bool Done = true;

            public BroadcastHandler(EventLog OutputLog) : base(OutputLog)
            {
                OutputEventLog = OutputLog;
            }

            public int StartResponder(int UDPPort, ushort TCPPort, byte[] InstanceIdentifier)
            {
                // Returns -1 without starting anything while a responder is listening or its
                // thread has not finished, so at most one responder thread runs per handler.
                if (Listening || !Done) { return -1; }
                Listening = true;
                Done = false;

                ResponderThread = new Thread(ResponderProcess);
                ResponderThread.Name = "ResponderThread";
                ParameterStruct Parameters = new ParameterStruct();
                Parameters.UDPPort = UDPPort;
                Parameters.TCPPort = TCPPort;
                Parameters.InstanceIdentifier = InstanceIdentifier;
                ResponderThread.Start(Parameters);

                return 0;
            }
            private void ResponderProcess(object Parameters)
            {
                ParameterStruct Params = (ParameterStruct)Parameters;
                // Each pass binds a fresh socket and serves one valid probe. After the reply the
                // socket is disposed and the loop binds again.
                while (Listening)
                {

                    var DALRIVOBroadcastEndpoint = new IPEndPoint(IPAddress.Any, Params.UDPPort);
                    var SourceEndpoint = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        using (UdpClient UDPSocket = new UdpClient(DALRIVOBroadcastEndpoint))
                        {
                            // The 500 ms timeout makes Receive return regularly, so the loops
                            // notice Listening going false within about half a second.
                            UDPSocket.Client.ReceiveTimeout = 500;
                            byte[] BytesReceived = new byte[0];
                            bool Connected = false;
                            while (!Connected && Listening)
                            {
                                while (BytesReceived.Length == 0 && Listening)
                                {
                                    try
                                    {
                                        BytesReceived = UDPSocket.Receive(ref SourceEndpoint);
                                    }
                                    catch (SocketException SWTCP)
                                    {
                                        // Timeouts just repeat the wait. Any other socket error
                                        // reaches the outer catch, which sleeps 100 ms and binds
                                        // again.
                                        if (SWTCP.ErrorCode != (int)SocketError.TimedOut)
                                        {
                                            throw;
                                        }
                                    }
                                }
                                if (BytesReceived.Length != 0)
                                {
                                    var Expected = Encoding.Default.GetBytes("Hughardg!");
                                    // Lengths are compared first so the byte loop never indexes
                                    // past either array; every byte is then checked.
                                    bool Valid = BytesReceived.Length == Expected.Length;
                                    if (Valid)
                                    {
                                        foreach (var i in Enumerable.Range(0, BytesReceived.Length))
                                        {
                                            Valid &= BytesReceived[i] == Expected[i];
                                        }
                                    }
                                    if (Valid)
                                    {
                                        // Generate Response
                                        var Response = Encoding.Default.GetBytes("HUADR!!!");
                                        // The reply is the header bytes, then the instance
                                        // identifier, then the TCP port as two bytes in machine
                                        // byte order from BitConverter.
                                        Response = Response.Concat(Params.InstanceIdentifier).ToArray();
                                        Response = Response.Concat(BitConverter.GetBytes(Params.TCPPort)).ToArray();
                                        byte[] Hash;
                                        using (var SHA = SHA1.Create())
                                        {
                                            Hash = SHA.ComputeHash(Response);
                                        }
                                        // Only the first two bytes of the SHA-1 digest of
                                        // everything before them are appended to the reply.
                                        Hash = new byte[2] { Hash[0], Hash[1] };
                                        Response = Response.Concat(Hash).ToArray();

                                        Connected = true;
                                        // Connecting fixes the destination to the probe's sender,
                                        // so Send needs no endpoint. Setting Connected ends the
                                        // inner loop, and the socket is disposed before the next
                                        // bind.
                                        UDPSocket.Connect(SourceEndpoint);
                                        UDPSocket.Send(Response, Response.Length);
                                    }
                                    else
                                    {
                                        // Clearing the buffer sends the loop back to Receive, and
                                        // a mismatched datagram gets no reply.
                                        BytesReceived = new byte[0];
                                    }
                                }
                            }
                        }
                    }
                    catch { Thread.Sleep(100); }
                }
                Done = true;
            }

            public void SignalStop()
            {
                Listening = false;
            }
            public void WaitForDone()
            {
                try
                {
                    // If StartResponder never created the thread, ResponderThread is null and the
                    // NullReferenceException is swallowed, so stopping still completes.
                    ResponderThread.Join();
                }
                catch (System.NullReferenceException) { }
            }
        }
    }
}
