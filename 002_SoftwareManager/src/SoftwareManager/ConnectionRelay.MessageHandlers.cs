/*
 * Runs the relay's side of two conversations at once, one with the master server and one with a
 * client, passing license requests to LicenseHandlerAPI and forwarding client traffic to the
 * master. While SwitchingFromClient is set, the master's greeting reply, bind acknowledgement and
 * product acceptance move one step at a time through rebinding the client's stored struct and
 * products on the master. Each step calls PrepareToRelay as soon as nothing more needs sending.
 * ClientMessageHandler runs a local handler for each client message, then forwards the raw frame
 * to the master. The handlers share the relay flags, the two sockets' nonces and
 * UnfinishedBusiness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Security.Cryptography;
using Newtonsoft.Json;
namespace SoftwareManager
{
	public partial class SoftwareManagerService : BaseClass
	{
		public partial class ConnectionRelay	: ConnectionClassTypes, ConnectionInterface, IDisposable
		{
			private static int ExistingRelays = 0;

			/// <summary>
			/// Client messages the master is expected to answer. ClientMessageHandler keeps a copy
			/// of each such frame in UnfinishedBusiness before forwarding it, and FinishBusiness or
			/// a nonce resync clears that copy.
			/// </summary>
			protected static List<MessageType> MessagesRequiringResponse = new List<MessageType>() {	MessageType.ServerBindRequest,
																										MessageType.ServerProductRequest,
																										MessageType.ServerProductRelease,
																										MessageType.CheckPasswordRequest,
																										MessageType.SetServerOptionsRequest,
																										MessageType.ChangePasswordRequest,
																										MessageType.AddReservationRequest,
																										MessageType.KickConnectionRequest,
																										MessageType.RemoveReservationRequest,
																										MessageType.LicenseJSONCmdRequest,
																										MessageType.InfoQuery,
																										MessageType.KeepAlivePing,
																										MessageType.AddVirtualClient,
																										MessageType.AddVirtualClientAccept,
																										MessageType.RemoveVirtualClient,
																										MessageType.RemoveVirtualClientProduct,
																										MessageType.AvailableSWUpdate,
																										MessageType.InstallLicenseFileRequest
																										};
			/// <summary>
			/// In switching mode, starts rebinding the client on the master. Otherwise the relay
			/// only carries traffic, so both relay directions are switched on and reception from
			/// the client starts.
			/// </summary>
			protected void MasterClientGreetingResponseHandler()
			{
				if (SwitchingFromClient)
				{
					bool BindToServerFinished = true;
					// Rebinding needs a connection ID; without one, or with an empty stored
					// struct, BindToServerFinished stays true and relaying starts at once.
					if (ClientConnectionID.Length > 0)
					{
						string TheClientStruct;
						LicenseHandlerAPI.Instance.GetClientStruct(out TheClientStruct, ClientConnectionID);
						if (TheClientStruct.Length > 0)
						{
							MasterSocket.SendEncrypted(Encoding.Default.GetBytes(MessageMap[MessageType.ServerBindRequest] + TheClientStruct).ToList());
							LogDebug("Binding client on the master");
							// A ServerBindRequest went out, so the next step waits for the
							// master's bind acknowledgement in MasterAcknowledgedBind.
							BindToServerFinished = false;
						}
					}
					if (BindToServerFinished) PrepareToRelay();
				}
				else
				{
					RelayingFromMaster = true;	//If relaying means all communication is encrypted with the other socket, could raw relay from remote.
					RelayingFromClient = true;
					ClientSocket.BeginReceive();
				}
			}

			/// <summary>
			/// An Affirmative carries a second message tag right after its own prefix. The prefix
			/// length is used as a byte offset, so a 20-byte plaintext with a 4-character prefix
			/// leaves 16 bytes to identify. Sub-messages with no entry in MasterAffirmativeHandlers
			/// are ignored.
			/// </summary>
			protected void MasterAffirmativeHandler()
			{
				int len = ConnectionClassTypes.MessageMap[MessageType.Affirmative].Length;
				List<byte> SubMessageBytes = MasterSocket.Plaintext.GetRange(len, MasterSocket.Plaintext.Count - len);
				MessageType SubMessage = DistinguishMessage(SubMessageBytes);
				if (MasterAffirmativeHandlers().ContainsKey(SubMessage))
				{
					MasterAffirmativeHandlers()[SubMessage].DynamicInvoke();
				}
				return;
			}

			/// <summary>
			/// Tells the master to take a nonce one below the client socket's and sets the local
			/// master socket to that same value before sending ClientGreeting. For example, a
			/// client nonce of 10 gives 9 on both sides.
			/// </summary>
			protected void MasterAcknowledgedRelay()
			{
				MasterSocket.SendEncrypted(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.NonceOverride])
				.Concat(BitConverter.GetBytes(ClientSocket.Nonce - 1))));
				MasterSocket.SetNonce(ClientSocket.Nonce - 1);
				MasterSocket.SendEncrypted(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.ClientGreeting])));
			}

			/// <summary>
			/// Tells the master a relay is starting and which client it carries, identified by the
			/// client socket's IP-based ID.
			/// </summary>
			protected void MasterAcknowledgedStrap()
			{
				MasterSocket.SendEncrypted( new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.RelayStarting] + ClientSocket.IPForConnectionID)));
			}

			/// <summary>
			/// Only in switching mode: sends the client's products as a ServerProductRequest and
			/// waits for MasterProductAcceptHandler. If the client holds no products, relaying
			/// starts here instead.
			/// </summary>
			protected void MasterAcknowledgedBind()
			{
				if (SwitchingFromClient)
				{
					bool BindPredicateFinished = true;
					string TheClientProducts = "";

					LicenseHandlerAPI.Instance.GetConnectionProducts(out TheClientProducts, ClientConnectionID);
					if (TheClientProducts.Length > 0)
					{
						MasterSocket.SendEncrypted(Encoding.Default.GetBytes(MessageMap[MessageType.ServerProductRequest] + TheClientProducts).ToList());
						BindPredicateFinished = false;
					}

					if (BindPredicateFinished) PrepareToRelay();
				}
			}

			/// <summary>
			/// In switching mode this is the last rebinding step, so it starts relaying. Otherwise
			/// the bytes after the ServerProductAccept tag are product allowance text for this
			/// client's connection, and the results are only logged.
			/// </summary>
			protected void MasterProductAcceptHandler()
			{
				if (SwitchingFromClient)
				{
					PrepareToRelay();
				}
				else
				{
					int FinalLen = ConnectionClassTypes.MessageMap[MessageType.ServerProductAccept].Length;
					// A plaintext shorter than the tag is rejected before GetString, which would
					// otherwise be given a negative count.
					if (MasterSocket.Plaintext.Count < FinalLen)
					{
						LogDebug("MasterProductAcceptHandler received invalid plaintext length.");
						return;
					}
					string Remainder = System.Text.Encoding.Default.GetString(MasterSocket.Plaintext.ToArray(), FinalLen, MasterSocket.Plaintext.Count - FinalLen);
					string grantedProducts = "";
					string deniedProducts = "";
					string releasedProducts = "";
					LicenseHandlerAPI.Instance.GetProductAllowance(out grantedProducts, out deniedProducts, out releasedProducts, Remainder, ClientConnectionID);
					if (deniedProducts.Length > 0)
					{
						LogDebug("Client license requests granted: {0}", deniedProducts);
					}
					if (releasedProducts.Length > 0)
					{
						LogDebug("Client license requests denied: {0}", releasedProducts);
					}
				}
			}

			/// <summary>
			/// Registers a virtual client under this relay's client connection once the master
			/// accepts it.
			/// </summary>
			protected void MasterAddVirtualClientAcceptHandler()
			{
				int FinalLen = ConnectionClassTypes.MessageMap[MessageType.AddVirtualClientAccept].Length;
				if (MasterSocket.Plaintext.Count < FinalLen)
				{
					LogDebug("MasterAddVirtualClientAcceptHandler received invalid plaintext length.");
					return;
				}
				string virtualClientNameText = System.Text.Encoding.Default.GetString(MasterSocket.Plaintext.ToArray(), FinalLen, MasterSocket.Plaintext.Count - FinalLen);
				// Only a leading '{' triggers JSON parsing. "Lab1" is used as it is, while
				// {"VirtualClientName":"Lab1"} yields "Lab1". JSON that fails to parse drops the
				// message.
				if (virtualClientNameText.Length > 0 && virtualClientNameText[0] == '{')
				{
					try
					{
						var VirtualClientStruct = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(virtualClientNameText);
						virtualClientNameText = VirtualClientStruct.VirtualClientName;
					}
					catch (Exception e)
					{
						LogDebug("MasterAddVirtualClientAcceptHandler failed to deserialize JSON. Error: {0}. Raw: {1}.", e.Message, virtualClientNameText);
						return;
					}
				}
				string Proxy = "";
				LicenseHandlerAPI.Instance.AddVirtualClient(out Proxy, ClientConnectionID, virtualClientNameText, "");
			}

			/// <summary>
			/// The tail must be JSON naming both a virtual client and a product. The allowance is
			/// then requested with the virtual client's name as the connection identity.
			/// </summary>
			protected void MasterAddVirtualClientProductAcceptHandler()
			{
				int FinalLen = ConnectionClassTypes.MessageMap[MessageType.AddVirtualClientProductAccept].Length;
				if (MasterSocket.Plaintext.Count < FinalLen)
				{
					LogDebug("MasterAddVirtualClientProductAcceptHandler received invalid plaintext length.");
					return;
				}
				string jsonString = System.Text.Encoding.Default.GetString(MasterSocket.Plaintext.ToArray(), FinalLen, MasterSocket.Plaintext.Count - FinalLen);
				ConnectionClassTypes.AddRemoveVirtualClientProductStruct parsedRequest;
				try
				{
					parsedRequest = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(jsonString);
				}
				catch (Exception e)
				{
					LogDebug("MasterAddVirtualClientProductAcceptHandler failed to deserialize JSON. Error: {0}. Raw: {1}.", e.Message, jsonString);
					return;
				}
				if (string.IsNullOrWhiteSpace(parsedRequest.VirtualClientName) || string.IsNullOrWhiteSpace(parsedRequest.RequestedProduct))
				{
					LogDebug("MasterAddVirtualClientProductAcceptHandler received invalid request: {0}", jsonString);
					return;
				}
				string grantedProducts = "";
				string deniedProducts = "";
				string releasedProducts = "";
				LicenseHandlerAPI.Instance.GetProductAllowance(out grantedProducts, out deniedProducts, out releasedProducts, parsedRequest.RequestedProduct, parsedRequest.VirtualClientName);
				if (deniedProducts.Length > 0)
				{
					LogDebug("Client license requests granted: {0}", deniedProducts);
				}
				if (releasedProducts.Length > 0)
				{
					LogDebug("Client license requests denied: {0}", releasedProducts);
				}
			}

			/// <summary>
			/// The local handler runs before the relay step. That lets a handler answer the client
			/// itself and set DontRelayNextToMaster before this method decides whether to forward.
			/// </summary>
			protected void ClientMessageHandler()
			{
				MessageType ThisMessage = DistinguishMessage(ClientSocket.Plaintext);
				if (ClientMessageHandlers().ContainsKey(ThisMessage))
				{
					ClientMessageHandlers()[ThisMessage].DynamicInvoke();
				}
				if (RelayingFromClient)
				{
					if (MessagesRequiringResponse.Contains(ThisMessage))
					{
						// Both lists are copied, so later changes to the socket's own lists do not
						// alter the saved frame.
						DataForLater SetUnfinishedBusiness = new DataForLater();
						SetUnfinishedBusiness.Plaintext = new List<byte>(ClientSocket.Plaintext);
						SetUnfinishedBusiness.FinalBuffer = new List<byte>(ClientSocket.FinalBuffer);
						UnfinishedBusiness = SetUnfinishedBusiness;
					}
					// The flag lasts for one message. When it is set, the client's frame is not
					// forwarded. The master is resynced to the client's current nonce instead, and
					// the saved frame is dropped because the master will not answer it.
					if (!DontRelayNextToMaster)
						MasterSocket.Send(ClientSocket.FinalBuffer, true, true);
					else
					{
						DontRelayNextToMaster = false;

						MasterSocket.SendEncrypted(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.NonceOverride])
						.Concat(BitConverter.GetBytes(ClientSocket.Nonce))));
						MasterSocket.SetNonce(ClientSocket.Nonce);
						UnfinishedBusiness = null;
					}
				}
				// Reception restarts after every message, whether or not it was relayed.
				RepeatClient();
			}

			/// <summary>
			/// A client socket failure stops the master-failure timer and shuts the relay down.
			/// </summary>
			protected void ClientErrorCallback()
			{
				RemoveTimer("TimerForMasterFailure");
				ShutdownInstance(false);
			}

			protected void ClientReleasingProductsHandler()
			{
				// Without a connection ID, which ClientBindToServerHandler sets, the release is
				// skipped locally but is still relayed.
				if (ClientConnectionID.Length != 0)
				{
					{
						int FinalLen = ConnectionClassTypes.MessageMap[MessageType.ServerProductRelease].Length;
						if (ClientSocket.Plaintext.Count < FinalLen)
						{
							LogDebug("ClientReleasingProductsHandler received invalid plaintext length.");
							return;
						}
						string Remainder = System.Text.Encoding.Default.GetString(ClientSocket.Plaintext.ToArray(), FinalLen, ClientSocket.Plaintext.Count - FinalLen);
						LicenseHandlerAPI.Instance.ReleaseProducts(Remainder, ClientConnectionID);
					}
				}
			}

			/// <summary>
			/// Releases one product held by a virtual client. Both the name and the product in the
			/// JSON tail must be non-blank.
			/// </summary>
			protected void ClientRemoveVirtualClientProductHandler()
			{
				int FinalLen = ConnectionClassTypes.MessageMap[MessageType.RemoveVirtualClientProduct].Length;
				if (ClientSocket.Plaintext.Count < FinalLen)
				{
					LogDebug("ClientRemoveVirtualClientProductHandler received invalid plaintext length.");
					return;
				}
				string Remainder = System.Text.Encoding.Default.GetString(ClientSocket.Plaintext.ToArray(), FinalLen, ClientSocket.Plaintext.Count - FinalLen);
				ConnectionClassTypes.AddRemoveVirtualClientProductStruct parsedRequest;
				try
				{
					parsedRequest = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(Remainder);
				}
				catch (Exception e)
				{
					LogDebug("ClientRemoveVirtualClientProductHandler failed to deserialize JSON. Error: {0}. Raw: {1}.", e.Message, Remainder);
					return;
				}
				if (string.IsNullOrWhiteSpace(parsedRequest.VirtualClientName) || string.IsNullOrWhiteSpace(parsedRequest.RequestedProduct))
				{
					LogDebug("ClientRemoveVirtualClientProductHandler received invalid request: {0}", Remainder);
					return;
				}
				LicenseHandlerAPI.Instance.ReleaseProducts(parsedRequest.RequestedProduct, parsedRequest.VirtualClientName);
			}

			/// <summary>
			/// Accepts the name either as plain text or as JSON. It is checked for blankness both
			/// before and after parsing, because valid JSON can still carry a blank name.
			/// </summary>
			protected void ClientRemoveVirtualClientHandler()
			{
				int FinalLen = ConnectionClassTypes.MessageMap[MessageType.RemoveVirtualClient].Length;
				if (ClientSocket.Plaintext.Count < FinalLen)
				{
					LogDebug("ClientRemoveVirtualClientHandler received invalid plaintext length.");
					return;
				}
				string Remainder = System.Text.Encoding.Default.GetString(ClientSocket.Plaintext.ToArray(), FinalLen, ClientSocket.Plaintext.Count - FinalLen);
				if (string.IsNullOrWhiteSpace(Remainder))
				{
					LogDebug("ClientRemoveVirtualClientHandler received empty virtual client name.");
					return;
				}
				string virtualClientNameValue = Remainder;
				if (Remainder[0] == '{')
				{
					try
					{
						var VirtualClientStruct = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(Remainder);
						virtualClientNameValue = VirtualClientStruct.VirtualClientName;
					}
					catch (Exception e)
					{
						LogDebug("ClientRemoveVirtualClientHandler could not deserialize request: {0}", e.Message);
						return;
					}
				}

				if (string.IsNullOrWhiteSpace(virtualClientNameValue))
				{
					LogDebug("ClientRemoveVirtualClientHandler received invalid virtual client name. Raw='{0}'", Remainder);
					return;
				}
				LicenseHandlerAPI.Instance.RemoveVirtualClient(virtualClientNameValue);
			}

			/// <summary>
			/// The bytes after the ServerBindRequest tag are the client's struct. AddConnection
			/// registers it under the client's IP-based host and writes the new connection ID into
			/// _ClientConnectionID.
			/// </summary>
			protected void ClientBindToServerHandler()
			{
				int FinalLen = ConnectionClassTypes.MessageMap[MessageType.ServerBindRequest].Length;
				string Hostname = ClientSocket.IPForConnectionID;
				if (ClientSocket.Plaintext.Count < FinalLen)
				{
					LogDebug("ClientBindToServerHandler received invalid plaintext length.");
					return;
				}
				string ClientStruct = System.Text.Encoding.Default.GetString(ClientSocket.Plaintext.ToArray(), FinalLen, ClientSocket.Plaintext.Count - FinalLen);
				LicenseHandlerAPI.Instance.AddConnection(out _ClientConnectionID, ClientStruct, Hostname);
			}

			protected void RepeatClient()
			{
				ClientSocket.BeginReceive();
			}
			public bool ConnectionOK()
			{
				return ClientSocket.IsConnected() && MasterSocket.IsConnected();
			}
			/// <summary>
			/// Tells the master to use the client socket's current nonce and sets the local master
			/// socket to match. Unlike MasterAcknowledgedRelay, there is no minus one. It then
			/// turns on relaying from the client, marks the master side to relay next time, and
			/// ends switching mode.
			/// </summary>
			protected void PrepareToRelay()
			{
				MasterSocket.SendEncrypted(new List<byte>(Encoding.Default.GetBytes(MessageMap[MessageType.NonceOverride])
				.Concat(BitConverter.GetBytes(ClientSocket.Nonce))));
				MasterSocket.SetNonce(ClientSocket.Nonce);
				RelayingFromClient = true;
				RelayFromMasterNextTime = true;
				SwitchingFromClient = false;
			}

			/// <summary>
			/// Answers the client directly with a JSON list of server connections, looked up by the
			/// local address of the client socket. It then sets DontRelayNextToMaster so
			/// ClientMessageHandler does not forward this request.
			/// </summary>
			protected void ClientBackupServerListRequestHandler()
			{
				List<string> BackupList;
				ConnectionHandlerAPI.Instance.GetServerConnections(out BackupList, (ClientSocket.LeSoc.LocalEndPoint as System.Net.IPEndPoint).Address.ToString());
				string SendString = MessageMap[MessageType.BackupServerListResponse];
				SendString += JsonConvert.SerializeObject(BackupList);
				ClientSocket.SendEncrypted(new List<byte>(Encoding.Default.GetBytes(SendString)));
				DontRelayNextToMaster = true;
			}

			/// <summary>
			/// The master's message type is not examined; any acknowledgement clears the saved
			/// frame.
			/// </summary>
			protected void FinishBusiness(MessageType MastersMessage)
			{	//The Acknowledgement that Unfinished business is complete is ignored.
				UnfinishedBusiness = null;
				return;
			}
		}
	}
}
