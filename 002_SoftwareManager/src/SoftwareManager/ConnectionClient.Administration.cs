/*
 * Handles the administrative requests that arrive on one client connection of the software manager
 * service. Most handlers cut the message-type prefix off PlaintextBeingHandled and parse the rest
 * as JSON. The password-protected handlers force "Password Name" to "Config Password" before
 * calling CheckPassword, so they all check against one stored option. On success they call
 * LicenseHandlerAPI or OptionHandlerAPI, and each reply is a MessageMap string, sometimes followed
 * by a number or JSON. The virtual-client handlers need a bound ConnectionID rather than a
 * password, and the directory and JSON-command handlers send bare payloads with no message prefix.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using AlviZo;


namespace SoftwareManager
    {
    public partial class SoftwareManagerService : BaseClass
        {
        public partial class ConnectionClient : ConnectionBaseClass
            {
            /// <summary>
            /// Produces the stored form of a password, but only for the name "Config Password"; any
            /// other name returns the empty string. The hash comes from
            /// CryptoWrappers.General.SHA1HashString with a fixed salt and the value 100. Changing
            /// the salt text or that value changes the hash produced for the same password.
            /// </summary>
            protected static string SaltPassword(string PasswordName, string Password)
                {
                // Stays empty for every name except "Config Password", so the caller gets ""
                // rather than an exception.
                string RetVal = "";

                if (PasswordName.Equals("Config Password"))
                    {
                    // Encoding.Default uses the machine's code page, so the salt and password
                    // bytes depend on the system's ANSI code page. Non-ASCII input can hash
                    // differently on machines with different code pages.
                    byte[] SaltBytes = Encoding.Default.GetBytes("SERVER_SALT_PLACEHOLDER");
                    RetVal = CryptoWrappers.General.SHA1HashString(Encoding.Default.GetBytes(Password), SaltBytes, 100);
                    }

                return RetVal;
                }


            /// <summary>
            /// Changes the configuration password after the current one passes CheckPassword. The
            /// request is the ChangePasswordRequest prefix followed by JSON. The JSON supplies the
            /// credentials that CheckPassword reads, plus "New Password" and, for the AD case,
            /// "UserGUID".
            /// </summary>
            protected void PasswordChangeHandler()
                {
                // PrefixLength is the prefix's character count, used as a byte offset. The two
                // agree only while the prefix is single-byte under Encoding.Default. For example,
                // a 4-character prefix on a 50-byte message leaves 46 bytes of JSON.
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ChangePasswordRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);


                JObject PassChangeStruct = (JObject)JsonConvert.DeserializeObject(JSONPayload);

                // Overwrites any client-supplied "Password Name". The check then always runs
                // against the config password, and the value read back on the next lines is always
                // "Config Password", so only that option can be written.
                PassChangeStruct["Password Name"] = "Config Password";
                // OK continues with the change. WrongPass, NotADAdmin and any other result each
                // send their own refusal and then fall through to the warning log at the end.
                ConnectionClassTypes.AccessCheckResult CheckResult = CheckPassword(PassChangeStruct);
                if (CheckResult == ConnectionClassTypes.AccessCheckResult.OK)
                    {
                    string NewPass = PassChangeStruct.Value<string>("New Password") ?? "";
                    string PasswordName = PassChangeStruct.Value<string>("Password Name") ?? "";
                    // "ADAdmin" is treated as a marker that is stored verbatim after an AD admin
                    // check. Any other value is salted before it is stored.
                    if (NewPass != "ADAdmin")
                        {
                        string SaltedPassword = "";

                        // An empty new password stores "" instead of a hash of the empty string,
                        // because SaltPassword is skipped.
                        if (NewPass.Length > 0)
                            SaltedPassword = SaltPassword(PasswordName, NewPass);

                        OptionHandlerAPI.Instance.SetOptionString(PasswordName, SaltedPassword);
                        this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                        this.LogInfo("Server configuration password changed.");
                        }
                    else if (NewPass == "ADAdmin")
                        {
                        // The marker is accepted only when the request's UserGUID belongs to an AD
                        // administrator. Otherwise the reply is NotADAdmin and the option is left
                        // as it was.
                        if (ADUtils.IsUserAdmin(PassChangeStruct.Value<string>("UserGUID")))
                            {
                            OptionHandlerAPI.Instance.SetOptionString(PasswordName, NewPass);
                            this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                            }
                        else
                            {
                            this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.NotADAdmin])));
                            }
                        }
                    // Returning here keeps a successful or AD-refused change out of the failure
                    // warning below.
                    return;
                    }
                else if (CheckResult == ConnectionClassTypes.AccessCheckResult.WrongPass)
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                else if (CheckResult == ConnectionClassTypes.AccessCheckResult.NotADAdmin)
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.NotADAdmin])));
                else
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized])));

                // Reached only when CheckPassword did not return OK, after the matching refusal
                // has been sent.
                this.LogWarning("Attempted and failed to change configuration password.");
                }

            /// <summary>
            /// Installs a license file sent as base64 in "LicenseFileBase64" once the config
            /// password is verified. A bad password gets ServerRefuse and bad base64 gets
            /// Unrecognized followed by "1". A nonzero install result gets Unrecognized followed by
            /// that number, and success gets Affirmative.
            /// </summary>
            protected void InstallLicenseFileHandler()
                {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.InstallLicenseFileRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject LicenseStruct = JsonConvert.DeserializeObject<JObject>(JSONPayload);

                LicenseStruct["Password Name"] = "Config Password";
                if (CheckPassword(LicenseStruct) != ConnectionClassTypes.AccessCheckResult.OK)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }

                byte[] LicenseFileBytes;
                try
                    {
                    // A missing field becomes "". FromBase64String returns an empty array for ""
                    // without throwing, so the installer is handed zero bytes.
                    string LicenseFileBase64 = LicenseStruct.Value<string>("LicenseFileBase64") ?? "";
                    LicenseFileBytes = Convert.FromBase64String(LicenseFileBase64);
                    }
                catch
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized] + "1")));
                    return;
                    }

                int CreateNetworkFileRetval;
                LicenseHandlerAPI.Instance.InstallLicenseFile(LicenseFileBytes, out CreateNetworkFileRetval);

                // The nonzero code is appended as decimal text. For example, a result of 3 sends
                // the Unrecognized text followed by "3".
                if (CreateNetworkFileRetval != 0)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized] + CreateNetworkFileRetval)));
                    return;
                    }

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                }

            /// <summary>
            /// After the password check, asks the license handler to lock connections. Affirmative
            /// is sent whatever Retval is; Retval only chooses the log line, with 0 logged as
            /// blocking and anything else as unblocking.
            /// </summary>
            protected void LockConnectionsHandler()
                {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.LockConn].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject LockConnectionStruct = JsonConvert.DeserializeObject<JObject>(JSONPayload);

                LockConnectionStruct["Password Name"] = "Config Password";
                bool PasswordGood = (CheckPassword(LockConnectionStruct) == ConnectionClassTypes.AccessCheckResult.OK);
                if (!PasswordGood)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }

                int Retval;
                LicenseHandlerAPI.Instance.LockConnections(out Retval);
                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                if (Retval == 0)
                    this.LogWarning("Blocking the server for connections.");
                else
                    this.LogWarning("Unblocked - Server open for connections again.");
                }

            /// <summary>
            /// Disconnects a connection from a product after the password check. The whole request
            /// object, password fields and forced "Password Name" included, goes to KickConnection.
            /// "ConnectionID" and "Product" from the same object are echoed in the debug log.
            /// </summary>
            protected void KickConnectionHandler()
                {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.KickConnectionRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject KickConnectionStruct = JsonConvert.DeserializeObject<JObject>(JSONPayload);

                KickConnectionStruct["Password Name"] = "Config Password";
                bool PasswordGood = (CheckPassword(KickConnectionStruct) == ConnectionClassTypes.AccessCheckResult.OK);
                if (!PasswordGood)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }
                int Retval;
                LicenseHandlerAPI.Instance.KickConnection(KickConnectionStruct, out Retval);

                // A nonzero Retval is appended to the Unrecognized reply, and the kick is not
                // logged.
                if (Retval != 0)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized] + Retval)));
                    return;
                    }

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));

                this.LogDebug("Kicking {0} from product {1}", KickConnectionStruct["ConnectionID"], KickConnectionStruct["Product"]);
                }


            /// <summary>
            /// Marks this connection as kicked through setKicked.
            /// </summary>
            public void SendKickNotification(string ConnectionID, string Product)
                {
                    setKicked();                
                }


            /// <summary>
            /// Adds a reservation after the password check by passing the "Reservation" sub-object
            /// to the license handler. A nonzero Retval is sent back appended to Unrecognized. On
            /// success the log shows the reservation JSON.
            /// </summary>
            protected void AddReservationHandler()
                {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.AddReservationRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject ReservationStruct = JsonConvert.DeserializeObject<JObject>(JSONPayload);

                ReservationStruct["Password Name"] = "Config Password";
                bool PasswordGood = (CheckPassword(ReservationStruct) == ConnectionClassTypes.AccessCheckResult.OK);
                if (!PasswordGood)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }
                int Retval;
                // Value<JObject> yields null when "Reservation" is absent, and that null is what
                // AddNewReservation receives.
                LicenseHandlerAPI.Instance.AddNewReservation(ReservationStruct.Value<JObject>("Reservation"), out Retval);

                if (Retval != 0)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized] + Retval)));
                    return;
                    }

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                this.LogInfo("Added reservation:  {0}", ReservationStruct["Reservation"]);
                }

            /// <summary>
            /// Removes a reservation after the password check. Here "Reservation" is read as a
            /// string, not the object that the add handler expects.
            /// </summary>
            protected void RemoveReservationHandler()
                {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.RemoveReservationRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject ReservationStruct = JsonConvert.DeserializeObject<JObject>(JSONPayload);

                ReservationStruct["Password Name"] = "Config Password";
                bool PasswordGood = (CheckPassword(ReservationStruct) == ConnectionClassTypes.AccessCheckResult.OK);
                if (!PasswordGood)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }
                int Retval;
                LicenseHandlerAPI.Instance.RemoveReservation(ReservationStruct.Value<string>("Reservation"), out Retval);

                // A failure replies with plain Unrecognized and no numeric code appended, unlike
                // the add handler.
                if (Retval != 0)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Unrecognized])));
                    return;
                    }

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                this.LogInfo("Removed Reservation");
                }

           

            /// <summary>
            /// Sends the Active Directory listing when a domain controller is found, and
            /// ServerRefuse otherwise. Users, then groups, then OUs are appended to one list and
            /// serialized to JSON. That JSON is compressed by DLLWrapper.CompressData and sent raw,
            /// with no message prefix.
            /// </summary>
            protected void GetADDirectoryHandler()
                {
                if (ADUtils.DCFound())
                    {
                    List<ADObject> ObjectList = new List<ADObject>();
                    ADUtils.GetAllUsers(ref ObjectList, "");
                    ADUtils.GetAllUserGroups(ref ObjectList, "");
                    ADUtils.GetAllOUs(ref ObjectList, "");
                   
                    string JSONPayload = JsonConvert.SerializeObject(ObjectList);

                    byte[] CompressedPayload = null;
                    DLLWrapper.CompressData(out CompressedPayload, Encoding.Default.GetBytes(JSONPayload));
                    this.Send(new List<byte>(CompressedPayload));
                    }
                else
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    }
                } 

            /// <summary>
            /// Creates a virtual client under this connection. The connection must have a
            /// ConnectionID, otherwise the reply is ServerProductRefuseNotBound. The name that
            /// LicenseHandlerAPI generates is returned as AddVirtualClientAccept plus JSON with
            /// only VirtualClientName set.
            /// </summary>
            protected void AddVirtualClientHandler()
                {
                if (this.ConnectionID.Length < 1)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerProductRefuseNotBound])));
                    return;
                    }

                string NewVirtualClientNameOut;
                // Empty IP and name are passed, so the license handler chooses the name returned
                // in NewVirtualClientNameOut.
                LicenseHandlerAPI.Instance.AddVirtualClient(out NewVirtualClientNameOut, this.ConnectionID, "", "");


                string JSONPayload = JsonConvert.SerializeObject(new ConnectionClassTypes.AddRemoveVirtualClientProductStruct() { VirtualClientName = NewVirtualClientNameOut });
                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.AddVirtualClientAccept] + JSONPayload)));
                }

            /// <summary>
            /// Registers the virtual client named in the request, then asks for the requested
            /// product on its behalf. The reply echoes the request with RequestedProduct replaced
            /// by what was actually allocated.
            /// </summary>
            protected void AddVirtualClientProductHandler()
                {
                if (this.ConnectionID.Length < 1)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerProductRefuseNotBound])));
                    return;
                    }

                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.AddVirtualClientProduct].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                ConnectionClassTypes.AddRemoveVirtualClientProductStruct NewProductStruct = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(JSONPayload);

                string ProductAllocated = "";
                string ProductGrantList = "";
                string ProductDeniedList = "";
                string NewVirtualClientNameOut;

                LicenseHandlerAPI.Instance.AddVirtualClient(out NewVirtualClientNameOut, this.ConnectionID, NewProductStruct.VirtualClientIP, NewProductStruct.VirtualClientName);
                // The allowance is requested under the VirtualClientName from the request, not
                // under NewVirtualClientNameOut.
                LicenseHandlerAPI.Instance.GetProductAllowance(out ProductAllocated, out ProductGrantList, out ProductDeniedList, NewProductStruct.RequestedProduct, NewProductStruct.VirtualClientName);
                // Overwriting RequestedProduct makes the reply carry the allocation. For example,
                // if the allocated string is empty, the handler refuses below instead of replying.
                NewProductStruct.RequestedProduct = ProductAllocated;

                if (ProductGrantList.Length > 0)
                    this.LogInfo("License requests granted: {0}", ProductGrantList);
                if (ProductDeniedList.Length > 0)
                    this.LogInfo("License requests denied: {0}", ProductDeniedList);

                // An empty allocation means nothing was granted, so ServerRefuse is sent instead
                // of the accept message.
                if (ProductAllocated.Length == 0)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerRefuse])));
                    return;
                    }

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.AddVirtualClientProductAccept] + JsonConvert.SerializeObject(NewProductStruct))));
                }

            /// <summary>
            /// Releases the requested product for the named virtual client on a bound connection
            /// and replies Affirmative. No result is read back from ReleaseProducts.
            /// </summary>
            protected void RemoveVirtualClientProductHandler()
                {
                if (this.ConnectionID.Length < 1)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerProductRefuseNotBound])));
                    return;
                    }

                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.RemoveVirtualClientProduct].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                ConnectionClassTypes.AddRemoveVirtualClientProductStruct NewProductStruct = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(JSONPayload);

                LicenseHandlerAPI.Instance.ReleaseProducts(NewProductStruct.RequestedProduct, NewProductStruct.VirtualClientName);

                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                }
            /// <summary>
            /// Removes the named virtual client on a bound connection. It always replies
            /// Affirmative once the JSON has been parsed.
            /// </summary>
            protected void RemoveVirtualClientHandler()
                {
                if (this.ConnectionID.Length < 1)
                    {
                    this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.ServerProductRefuseNotBound])));
                    return;
                    }

                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.RemoveVirtualClient].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                ConnectionClassTypes.AddRemoveVirtualClientProductStruct NewVirtualClientStruct = JsonConvert.DeserializeObject<ConnectionClassTypes.AddRemoveVirtualClientProductStruct>(JSONPayload);

                LicenseHandlerAPI.Instance.RemoveVirtualClient(NewVirtualClientStruct.VirtualClientName);
                this.Send(new List<byte>(Encoding.Default.GetBytes(ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.Affirmative])));
                }


            /// <summary>
            /// Replays a message left in UnfinishedBusiness through HandleMessage. The nested
            /// checks skip a null holder, a null list or an empty list, and the debug line is
            /// logged only after the replay.
            /// </summary>
            public void HandleUnfinishedBusiness()
                {
                if (this.UnfinishedBusiness != null)
                    if (this.UnfinishedBusiness.Plaintext != null)
                        if (this.UnfinishedBusiness.Plaintext.Count > 0)
                            {
                            this.HandleMessage(this.UnfinishedBusiness.Plaintext);
                            this.LogDebug("Handling unfinished business");
                            }
                }

            /// <summary>
            /// Besides setting the base log, gives the TCP socket its own EventLog instance with
            /// the same Source and Log. The socket then writes to the same event log without
            /// sharing the object passed in.
            /// </summary>
            public override void SetEventLog(EventLog NewEventLog)
                {
                base.SetEventLog(NewEventLog);

                EventLog ConnectionInterfaceEventLogHandler = new EventLog();
                ConnectionInterfaceEventLogHandler.Source = NewEventLog.Source;
                ConnectionInterfaceEventLogHandler.Log = NewEventLog.Log;
                this.TCPSocket.SetEventLog(ConnectionInterfaceEventLogHandler);
                }
            /// <summary>
            /// Runs a JSON command with no password check. The reply always carries "Reply" set to
            /// the command text, or "" when "Command" is absent. Only "GetLicenseUsage" adds the
            /// usage sections; for example, {"Command":"Foo"} is answered with {"Reply":"Foo"}.
            /// </summary>
            protected void LicenseJSONCmdHandler()
            {
                int PrefixLength = ConnectionClassTypes.MessageMap[ConnectionClassTypes.MessageType.LicenseJSONCmdRequest].Length;
                string JSONPayload = Encoding.Default.GetString(this.PlaintextBeingHandled.ToArray(), PrefixLength, PlaintextBeingHandled.Count - PrefixLength);

                JObject Requestobj = JsonConvert.DeserializeObject<JObject>(JSONPayload);
                JObject response = new JObject();
                // The JObject indexer returns C# null for a missing key, which is mapped to ""
                // here before ToString could be called.
                string cmd = Requestobj["Command"] is null ? "" : Requestobj["Command"].ToString();

                response["Reply"] = cmd;

                if (cmd == "GetLicenseUsage")
                {
                    JObject Key;
                    JObject Client;
                    JObject Reservation;
                    JObject Connection;
                    JObject DeniedList;
                    // The five out values become the Key, Client, Reservation, Connection and
                    // DeniedList members of the reply.
                    LicenseHandlerAPI.Instance.GetLicenseUsage(out Key, out Client, out Reservation, out Connection, out DeniedList);
                    response["Key"] = Key;
                    response["Client"] = Client;
                    response["Reservation"] = Reservation;
                    response["Connection"] = Connection;
                    response["DeniedList"] = DeniedList;
                }

                var jresult = JsonConvert.SerializeObject(response);


                // The reply is bare JSON with no MessageMap prefix, unlike the other handlers'
                // replies.
                Send(new List<byte>(Encoding.Default.GetBytes(jresult)));
            }



        }

        }
    }
