/*
 * Runs one server-to-server connection through its start-up handshake, a license file comparison,
 * option sync and reservation sync, dispatching each incoming message by type through
 * MessageHandlers. The opening side (FirstMover) sends ConnectionStrap with a fresh AES key and IV
 * and starts a ping timer. The accepting side answers with ServerGreetingResponse and its computer
 * SHA. Receiving that greeting sets ConnectionID, releases ResetEventForConnecting and sends
 * license file info, and a matched license leads to an option exchange and then reservations.
 * ShutdownInstance runs its body once and calls MasterFail when this was the master connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SoftwareManager
{
	public partial class SoftwareManagerService : BaseClass
	{
		public partial class ConnectionServer : ConnectionBaseClass
		{
			/// <summary>
			/// Outgoing connection. ConnectionID starts as the other server's SHA, and FirstMover
			/// keeps its default of true.
			/// </summary>
			public ConnectionServer(System.Diagnostics.EventLog OutputLog, string OtherServerSHA) : base(OutputLog)
			{
				ConnectionType = ConnectionTypeEnum.Server;
				ConnectionID = OtherServerSHA;
				++ExistingServer;
				LogDebug("Created ConnectionServer, total clients: {0}", ExistingServer);
			}

			/// <summary>
			/// Connection built from an existing instance. It does not open the handshake, so it
			/// answers with its SHA, and it records the local IP the other server reached.
			/// </summary>
			public ConnectionServer(ConnectionBaseClass OtherInstance) : base(OtherInstance)
			{
				ConnectionType = ConnectionTypeEnum.Server;
				FirstMover = false;
				TCPSocket.ActivityTimeout = 5000;
				LocalIPToOtherServer = TCPSocket.IPForConnectionID;
				++ExistingServer;
				LogDebug("Created ConnectionServer, total clients: {0}", ExistingServer);
			}

			public override void HandleTillTheEnd()
			{
				LogDebug("Server Connection loop starting.");
				//Generate our unique sha to send to the other socket and identify ourselves
				string TheComputerSHA = "";
				// The SHA is needed only on the accepting side, where it is appended to
				// ServerGreetingResponse.
				LicenseHandlerAPI.Instance.GetComputerSHA(out TheComputerSHA);
				if (FirstMover)
				{
					SocketForRelay.AESParams ConnectionParams = SocketForRelay.SpawnAESParams();
					List<byte> ToSend = new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ConnectionStrap]));
					ToSend = ToSend.Concat(ConnectionParams.AESKey).ToList();
					ToSend = ToSend.Concat(ConnectionParams.AESIv).ToList();        //We shouldn't be using the default encoding for servers because of license communication, but we're just sending AES params in the clear right now anyway.
					Send(ToSend);
					// The key and IV are sent in the ConnectionStrap before the socket is switched
					// to them.
					TCPSocket.SetAESParams(ConnectionParams);
					lock (LockForActiveTimers)
					{
						System.Timers.Timer PingTimer = ActiveTimers["PingMachine"] = new System.Timers.Timer(3000);    //sends a ping to the other server every 3 seconds
						PingTimer.Elapsed += PingSender;
						PingTimer.Enabled = true;
					}
				}
				else
				{
					LogInfo("Accepting connection with server on IP {0}", OtherServerIP);
					Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ServerGreetingResponse] + TheComputerSHA)));
				}
				RinseAndRepeat();
			}

			public override void FinishThis()
			{
				ShutdownInstance(false);
			}

			/// <summary>
			/// Checking and setting ShuttingDown under the lock lets only the first of several
			/// concurrent callers proceed; later calls return at once.
			/// </summary>
			public override void ShutdownInstance(bool LeaveSocket)
			{
				lock (LockForShutdownSignal)
				{
					if (ShuttingDown) return;
					ShuttingDown = true;    //Don't call this function more than once.  This should stop a call to shut down every time Pong() receives a SocketDisconnected signal.
				}
				--ExistingServer;
				CleanupTimers();
				ResetEventForConnecting.Set();      //A ConnectToServer still waiting returns rather than hangs.
				ResetEventForConnecting.Dispose();
				LogDebug("Server Connection Finishing.");
				base.ShutdownInstance(LeaveSocket);
				// Base shutdown runs first, then MasterFail is called if this was the master
				// connection.
				if (IsMasterConnection())
				{
					LogDebug("Server Connection is master connection.  Running MasterFail.");
					ConnectionHandlerAPI.Instance.MasterFail();
				}
			}
			/// <summary>
			/// Message types without an entry go to UnknownMessage.
			/// </summary>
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
			/// <summary>
			/// The tail after the tag is the other server's SHA, which becomes ConnectionID.
			/// RemoveRange trims Plaintext in place.
			/// </summary>
			protected void ServerGreetingResponseHandler()
			{
				int FinalLen = MessageMap[MessageType.ServerGreetingResponse].Length;
				TCPSocket.Plaintext.RemoveRange(0, FinalLen);
				ConnectionID = Encoding.Default.GetString(TCPSocket.Plaintext.ToArray());
				ConnectedOK = true;
				ResetEventForConnecting.Set();
				SendLicensefileInfo();  //Ensure other server is exactly same license as this one by comparing dates on license status.
			}
			/// <summary>
			/// Layout: the ServerKeyExchangeInitiate tag, then 8 bytes of install time from
			/// BitConverter, then the whole license file. An empty or missing path makes
			/// File.ReadAllBytes throw, so nothing is sent.
			/// </summary>
			public void SendLicensefileInfo()
			{
				long LicenseFileVersion = OptionHandlerAPI.Instance.GetOptionLong("License File Install Time", 0);
				string License_File_Path = OptionHandlerAPI.Instance.GetOptionString("License File Path", "");
				byte[] LoadedFile = File.ReadAllBytes(License_File_Path);
				List<byte> SendBytes = new List<byte>(System.Text.Encoding.Default.GetBytes(MessageMap[MessageType.ServerKeyExchangeInitiate]));
				SendBytes = SendBytes.Concat(BitConverter.GetBytes(LicenseFileVersion)).ToList();
				SendBytes = SendBytes.Concat(LoadedFile).ToList();
				Send(SendBytes);
			}
			protected void ServerKeyExchangeInitiateHandler()
			{
				int FinalLen = MessageMap[MessageType.ServerKeyExchangeInitiate].Length;
				// With a 6-byte tag and a 1006-byte plaintext, the time is read from bytes 6 to 13
				// and the file is the remaining 992 bytes starting at 14.
				long RemoteTime = BitConverter.ToInt64(TCPSocket.Plaintext.GetRange(FinalLen, 8).ToArray(), 0);
				List<byte> RemoteFile = TCPSocket.Plaintext.GetRange(FinalLen + 8, TCPSocket.Plaintext.Count - FinalLen - 8);
				LicenseHandlerAPI.UpdateStatus LocalUpdated;
				LicenseHandlerAPI.Instance.UpdateLicenseFile(RemoteTime, RemoteFile, out LocalUpdated);
				// After comparing the two license files, the side with the newer one sends it
				// back. A side that just updated broadcasts to its own clients. When the files
				// match, a master pushes its options and a non-master asks for them.
				if (LocalUpdated == LicenseHandlerAPI.UpdateStatus.OtherOutdated)
				{
					SendLicensefileInfo();  //sending back the newer license file to the other server.
				}
				else if (LocalUpdated == LicenseHandlerAPI.UpdateStatus.LocalOutdated)
				{
					ConnectionHandlerAPI.Instance.BroadcastLicenseFile();   //sending the newer license file to our own clients
				}
				else if (LocalUpdated == LicenseHandlerAPI.UpdateStatus.Matched)
				{
					ServerModeStruct TemporaryMode;
					OptionHandlerAPI.Instance.GetServerMode(out TemporaryMode);
					if (TemporaryMode.Mode == ServerMode.Master)
					{
						SendOptions(OptionHandlerAPI.Instance.GetOptionsAsString(), true);
					}
					else
					{
						Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ServerSetupExchangeRequest])));                                        //order it to send us the server options
					}
				}
			}
			/// <summary>
			/// InitialExchange picks the tag. The first-exchange tag makes the receiver merge the
			/// options and then request reservations, while the plain tag only merges.
			/// </summary>
			public void SendOptions(string OptionsString, bool InitialExchange = false)
			{
				string Type = InitialExchange ? MessageMap[MessageType.ServerSetupExchangeInitiateFirst]
															: MessageMap[MessageType.ServerSetupExchangeInitiate];
				List<byte> SendOptionsList = new List<byte>(Encoding.Default.GetBytes(Type + OptionsString));
				Send(SendOptionsList);
			}
			/// <summary>
			/// Only a master answers; a request reaching a non-master gets no reply.
			/// </summary>
			protected void ServerSetupExchangeRequestHandler()
			{
				ServerModeStruct TemporaryMode;
				OptionHandlerAPI.Instance.GetServerMode(out TemporaryMode);
				if (TemporaryMode.Mode == ServerMode.Master)
				{                            //We're sure the other machine is the slave because there's no way to change server options during the initial sync
					SendOptions(OptionHandlerAPI.Instance.GetOptionsAsString(), true);
				}
			}
			/// <summary>
			/// The final option step of the initial sync: merges the master's options, asks for
			/// reservations and marks the sync done.
			/// </summary>
			protected void ServerSetupExchangeInitiateFirstHandler()
			{
				int FinalLen = MessageMap[MessageType.ServerSetupExchangeInitiateFirst].Length;
				TCPSocket.Plaintext.RemoveRange(0, FinalLen);
				OptionHandlerAPI.Instance.MergeServerOptions(Encoding.Default.GetString(TCPSocket.Plaintext.ToArray(), 0, TCPSocket.Plaintext.Count));
				Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ServerReservationsRequest])));   //This is the last message sent in the protocol.
				InitialServerSyncDone = true;   //no longer load server options
			}
			private bool FirstMover = true;
			/// <summary>
			/// Option updates after the initial sync are merged with no reply.
			/// </summary>
			protected void ServerSetupExchangeInitiateHandler()
			{
				int FinalLen = MessageMap[MessageType.ServerSetupExchangeInitiate].Length;
				TCPSocket.Plaintext.RemoveRange(0, FinalLen);
				OptionHandlerAPI.Instance.MergeServerOptions(Encoding.Default.GetString(TCPSocket.Plaintext.ToArray(), 0, TCPSocket.Plaintext.Count));
			}
			/// <summary>
			/// Answers a reservations request with this server's reservations as a
			/// ServerReservationsDictate.
			/// </summary>
			protected void ServerReservationsRequestHandler()
			{
				string ReservationsAsString = "";
				LicenseHandlerAPI.Instance.GetReservationsAsString(out ReservationsAsString);
				SendReservations(ReservationsAsString);
			}

			public void SendReservations(string ReservationsAsString)
			{
				Send(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ServerReservationsDictate] + ReservationsAsString)));
			}
			/// <summary>
			/// Replaces the local reservations with the other server's and marks the initial sync
			/// done.
			/// </summary>
			protected void ServerReservationsDictateHandler()
			{
				int FinalLen = MessageMap[MessageType.ServerReservationsDictate].Length;
				TCPSocket.Plaintext.RemoveRange(0, FinalLen);
				LicenseHandlerAPI.Instance.SetReservationsFromString(Encoding.Default.GetString(TCPSocket.Plaintext.ToArray()));
				InitialServerSyncDone = true;   //no longer load server options
			}
			private static int ExistingServer = 0;
			public string OtherServerIP = "";
			public string LocalIPToOtherServer = "";
			private volatile bool InitialServerSyncDone = false;  //no longer send/receive options
			private int OtherServerPort;
			protected readonly object LockForShutdownSignal = new object();
			protected bool ShuttingDown = false;
			protected bool ConnectedOK = false;
			/// <summary>
			/// Starts unsignaled. It is set by the greeting handler on success, or by shutdown so
			/// waiters do not hang.
			/// </summary>
			protected System.Threading.ManualResetEvent ResetEventForConnecting = new System.Threading.ManualResetEvent(false);
			/// <summary>
			/// Builds a new dictionary on every call, so each incoming message constructs the map
			/// twice in HandleIncommingMessage.
			/// </summary>
			public Dictionary<MessageType, Delegate> MessageHandlers() { return new Dictionary<MessageType, Delegate>(){	{ MessageType.ServerGreetingResponse,           new Action(ServerGreetingResponseHandler) },
																														{ MessageType.KeepAlivePong,                       new Action(KeepAlivePongHandler) },
																														{ MessageType.ServerKeyExchangeInitiate,        new Action(ServerKeyExchangeInitiateHandler) },
																														{ MessageType.Affirmative ,                      new Action(AffirmativeHandler) },
																														{ MessageType.ServerSetupExchangeInitiate,     new Action(ServerSetupExchangeInitiateHandler) },
																														{ MessageType.ServerSetupExchangeRequest,       new Action(ServerSetupExchangeRequestHandler) },
																														{ MessageType.ServerSetupExchangeInitiateFirst,new Action(ServerSetupExchangeInitiateFirstHandler)},
																														{ MessageType.ServerReservationsRequest,           new Action(ServerReservationsRequestHandler) },
																														{ MessageType.ServerReservationsDictate,           new Action(ServerReservationsDictateHandler) }};  }

		}
	}
}
