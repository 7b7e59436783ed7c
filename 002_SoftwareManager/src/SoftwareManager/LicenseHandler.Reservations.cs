using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.ServiceProcess;

using AlviZo;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;
using System.Security.Principal;
using CryptoWrappers;

using System.Text.RegularExpressions;

using System.Runtime.InteropServices;

namespace SoftwareManager
{
	public partial class SoftwareManagerService : BaseClass
	{

		////////////////////////////////////////////////////////////////////////////////////////////////
		//////// MAIN OBJECTS AND FUNCTIONS ////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////////////////////////////////////////////////
		public partial class LicenseHandlerAPI
		{

			////////////////////////////////////////////////////////////////////////////////////////////////
			////////////////////////////////////////////////////////////////////////////////////////////////
			////////////////////////////////////////////////////////////////////////////////////////////////
			////////////////////////////////////////////////////////////////////////////////////////////////
			private partial class LicenseHandler : BaseClass
			{
				/// <summary>
				/// These are the values stored per product in a client's or connection's "Products"
				/// object.
				/// </summary>
				private static class LicenseUseCase
				{
					public static readonly int NOT_IN_USE = 0;
					public static readonly int IN_USE_NO_RESERVATION_ASSIGNED = 1;
					public static readonly int IN_USE_RESERVATION_ASSIGNED = 2;
				}

				////////////////////
				//Handler Functions
				////////////////////
				private bool ReservationValidForClient(JObject Reservation, JObject Client, string Product = null)
				{
					//We need to validate that the product is useful for us.
					//Product must be good regardless of search type.
					//After that, we can assume that the product exists in Reservation["Product"]
					string ReservationProduct = Reservation["Product"].ToString();
					string ClientHandle = Client.Value<string>("Handle");
					if (Product != null && Product != ReservationProduct)
					{
						return false;
					}

                    //Check against handle if it exists.
                    var ReservationUsedBy = Reservation.Value<string>("Used By") ?? ClientHandle;
					// A reservation with no "Used By" takes the client's own handle here, so it
					// passes this check for any client; one with "Used By" set passes only for
					// that handle.
					if (!ReservationUsedBy.Equals(ClientHandle))
					{
						return false;
					}

					//Don't care to match the reservation to much if we're just making sure it's being used.
					if (Product == null)
					{
						// With no product asked for, only a client holding the product without a
						// reservation (value 1) can be matched, so a client already on a
						// reservation (value 2) or not using it at all never counts against a new
						// one.
						if ((Client["Products"].Value<Int32?>(ReservationProduct) ?? LicenseUseCase.NOT_IN_USE) != LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED)
						{
							//Client isn't using this product or using the product from a reservation.  Bad things would happen if we continued.
							return false;
						}
					}

					//Check against IP if it exists.
					string IPString = Reservation.Value<string>("IP");
					string[] IPArray = IPString.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
					bool IPInList = false;
					bool IPEntireListIsEmpty = (IPArray.Length == 0);
					if (IPArray.Length > 0)
					{
						string IP = Client.Value<string>("IP");
						if (IPArray.Contains(IP))
						{
							IPInList = true;
						}
					}
					//Check against Mac if it exists.
					string MacString = Reservation.Value<string>("MacString");
					string[] MacArray = MacString.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
					bool MacInList = false;
					bool MacEntireListIsEmpty = (MacArray.Length == 0);
					if (MacArray.Length > 0)
					{
                        string MacFromClient = Client.Value<string>("MacString");
                        // The client may report several adapters; one shared MAC is enough for a
                        // match.
                        string[] MacArrayClient = MacFromClient.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                        foreach (string Mac in MacArrayClient)
						{
							if (MacArray.Contains(Mac))
							{
								MacInList = true;
								break;
							}
						}
					}
					//Check against ComputerName if it exists.
					string ComputernameString = Reservation.Value<string>("ComputerName");
					string[] ComputerNameArray = ComputernameString.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
					bool ComputerNameInList = false;
					bool ComputerNameEntireListIsEmpty = (ComputerNameArray.Length == 0);
					if (ComputerNameArray.Length > 0)
					{
                        string ComputerName = Client.Value<string>("ComputerName");
                        if (ComputerNameArray.Contains(ComputerName))
						{
							ComputerNameInList = true;
						}
					}

					//Check against ADInfo if it exists.
					List<ADObject> ADListReservation = Reservation.Value<JArray>("AD Criteria").ToObject<List<ADObject>>();
					bool ADInfoMatched = false;
					bool ADInfoValid = (ADListReservation.Count > 0);
					var ClientADInfo = Client.Value<JArray>("UserADInfo") ?? new JArray();
					List<ADObject> ADListConnection = ClientADInfo.ToObject<List<ADObject>>();

					// A client with no directory info can never satisfy the directory criteria,
					// though it can still match on IP, MAC or name.
					if (ADListConnection != null && ADListConnection.Count != 0)
					{
						ADInfoMatched |= ADUtils.UserFitsADList(ADListConnection, ADListReservation);
					}

					//Only test the things that exist in the reservation.
					//IF it matches, we can return true.
					//IF it doesn't match we have to continue to the next item.
					if (!(IPInList || MacInList || ComputerNameInList || ADInfoMatched))
					{
						return false;
					}
					//Check for Strict Matching.
					if (Reservation.Value<bool?>("Strict Match") ?? false == true)
					{
						// Strict matching: every criterion the reservation fills must match, while
						// an empty list counts as passed. With IP and MAC filled and only the IP
						// matching, the client is rejected.
						if (!((MacInList || MacEntireListIsEmpty) &&
							  (IPInList || IPEntireListIsEmpty) &&
							  (ComputerNameInList || ComputerNameEntireListIsEmpty) &&
							  (ADInfoMatched || !ADInfoValid)))
						{
							return false;
						}
					}
					return true;
				}

				////////////////////
				//API Handler Functions
				////////////////////
				public bool AddReservation(string ReservationString, out int ReturnCode)
				{
					//Returncodes:
					// 0: OK
					// 1: Invalid Product
					// 2: Missing a requirement (contains at least one of IP, MAC or Computer Name)
					// 3: No slots left (all taken)
					// 4: Reservation not added because of other internal reasons.

					//Generate a json reservation from string
					JObject ReservationJsonFromString = JsonConvert.DeserializeObject<JObject>(ReservationString);
					return AddReservation(ReservationJsonFromString, out ReturnCode);
				}
				public bool AddReservation(JObject Reservation, out int ReturnCode)
				{
					//Check if a license exists for the product.

					//ReservationValidForClient() requires that our original check passes first.  If it doesn't before we run it, we could have calculus problems due to int sizing.
					//Check for Valid Product.
					string ProductKey = Reservation.Value<string>("Product") ?? "";
					if ((ProductKey.Length == 0) || KeyJson["LicenseInfo"].Value<JObject>(ProductKey) == null)
					{
						ReturnCode = 1;
						return false;
					}

					//In Process.
					string ReservationIP = Reservation.Value<string>("IP") ?? "";
					string ReturnIP = "";
					if (ReservationIP.Length > 0)
					{
						// Commas are turned into spaces so that comma and space separated lists
						// are both accepted. Entries that fail to parse are dropped without an
						// error, and the stored list is rebuilt in IPAddress's canonical form.
						ReservationIP = ReservationIP.Replace(",", " ");
						string[] eachIP = ReservationIP.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
						foreach (string IP in eachIP)
						{
							if (IPAddress.TryParse(IP, out IPAddress ip))
							{
								ReturnIP += ip.ToString() + " ";
							}
						}
					}
					bool IPFilled = ReturnIP.Length > 0;

					//Process the has addresses.
					string ReservationMac = Reservation.Value<string>("MacString") ?? "";
					string ReturnMac = "";
					if (ReservationMac.Length > 0)
					{
						ReservationMac = ReservationMac.Replace(",", " ");
						string[] eachMac = ReservationMac.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
						foreach (string mac in eachMac)
						{
							// Colon separators are stripped and only 12 hex digits are kept,
							// upper-cased, so "aa:bb:cc:dd:ee:ff" is stored as "AABBCCDDEEFF", the
							// same form the client list is compared against.
							string macFixed = mac.Replace(":", "");
							if (Regex.IsMatch(macFixed, @"\A\b[0-9a-fA-F]+\b\Z") && (macFixed.Length == 12))
							{
								ReturnMac += macFixed.ToUpper() + " ";
							}
						}
					}
					bool MacFilled = ReturnMac.Length > 0;

					//Process Computer name addresses.
					string ReservationComputerName = Reservation.Value<string>("ComputerName") ?? "";
					bool ComputerNameFilled = ReservationComputerName.Length > 0;

					//Process AD Criteria
					bool ADCriteriaMatched = false;
					List<ADObject> ADObjects = new List<ADObject>();

					// When a domain controller is reachable, each criterion is looked up again by
					// GUID and kept with its original type, and criteria it cannot find are
					// dropped. Without one, the sent objects are kept as they are.
					if (ADUtils.DCFound())//We found out domain controller.
					{ 
						//Get the info that should be updated.
						List<ADObject> ADCriteria = (Reservation.Value<JArray>("AD Criteria") ?? new JArray()).ToObject<List<ADObject>>();
						foreach (var ADObj in ADCriteria)
						{
							ADObject tempADObj = new ADObject();
							if (ADUtils.GetObject(ref tempADObj, ADUtils.WrapGuid(ADObj.GUID), ""))
							{
								tempADObj = tempADObj.SetType(ADObj.Type);
								ADObjects.Add(tempADObj);
							}
						}
                    }
                    else
                    {
						//Just use what was sent as it's all we have.
						 ADObjects = (Reservation.Value<JArray>("AD Criteria") ?? new JArray()).ToObject<List<ADObject>>();
                    }
					ADCriteriaMatched = ADObjects.Count != 0;

					//Fail if none of the reservation criteria are filled.
					if (!(IPFilled || MacFilled || ComputerNameFilled || ADCriteriaMatched))
					{
						ReturnCode = 2;
						return false;
					}

					//Write the processed reservation to the reservation object
					Reservation["IP"] = ReturnIP;
					Reservation["MacString"] = ReturnMac;
					Reservation["AD Criteria"] = JArray.FromObject(ADObjects);


					JObject UsedBy = KeyJson["LicenseInfo"][ProductKey].Value<JObject>("Used By") ?? new JObject();
					// Free slots are the licensed count minus current users. With a Count of 5 and
					// 5 entries in "Used By", this gives 0 and the fallback search below runs.
					int Count = KeyJson["LicenseInfo"][ProductKey]["Count"].Value<int>() - UsedBy.Count;

					//There might be a reservation on a product that's already in use.
					//That reservation is still valid, and we don't want to reject it because it compares as 0 above.
					//In this case, we want to look through the list of clients to determine their existence as required.
					//NOTE:  We could just not reject this, but there are cases where an outside program (LaunchVNC->RemoteWindows) will fail if we fail in AddReservation.
					//This way ensures that no VNC server can exist if there isn't an associated installed product.
					bool ClientWithReservationFound = (Count > 0);
					if (!ClientWithReservationFound)
					{
						//Look through the list of users.
						foreach (var entry in UsedBy)
						{
							string ClientID = entry.Key;
							// Keys holding "RSRV" are reservations, not clients, so they have no
							// entry in ClientJson to test.
							if (ClientID.IndexOf("RSRV") == -1)
							{
								JObject Client = ClientJson.Value<JObject>(ClientID);
								// A full product still accepts the reservation if a client already
								// using the product without a reservation would fit it, since that
								// client is then covered by the reservation rather than taking a
								// new slot.
								if (ReservationValidForClient(Reservation, Client))
								{
									ClientWithReservationFound = true;
									break;
								}
							}
						}
					}

					//If our current Coount is < 0 then reject.
					if (!ClientWithReservationFound)//We have more things using the reservation keys that we're allowed.
					{
						ReturnCode = 3;
						return false;
					}

					//Generate new reservation UUID.
					int reservationIndex = 0;
					StringBuilder sb = new StringBuilder();
					string reservationIDVal;

					//Do this so make sure we don't generate a UUID that already exists.
					do
					{
						sb.Append("RSRV-");
						sb.AppendFormat("{0}", reservationIndex++);
						reservationIDVal = sb.ToString();
						sb.Clear();
					} while (ReservationJson.Value<JObject>(reservationIDVal) != null);
					// The reservation is only kept in memory here; the AddNewReservation wrappers
					// and RemoveReservation are the ones that write to disk.
					ReservationJson[reservationIDVal] = Reservation;

					ReturnCode = 0;
					return true;
				}

				public bool RemoveReservation(string ReservationID, out int ReturnCode)
				{
					//Returncodes:
					// 0: OK
					// 1: invalid reservation ID

					//Check if the reservation object exists and remove.
					if (ReservationJson.Value<JObject>(ReservationID) != null)
					{
						ReservationJson.Remove(ReservationID);
						DumpReservations();
						ReturnCode = 0;
						return true;
					}
					ReturnCode = 1;
					return false;
				}

				public bool GetLicenseUsage(out JObject key, out JObject client, out JObject reservation, out JObject connection, out JObject deniedlist)
				{
					key = KeyJson;
					client = ClientJson;
					reservation = ReservationJson;
					connection = ConnectionJson;
					deniedlist = DeniedRequest;
					return true;
				}
				public bool AddNewReservation(string ReservationString, out int ReturnCode)
				{
					//Add the reservation.
					if (!AddReservation(ReservationString, out ReturnCode))
					{
						return false;
					}
					if (ReturnCode != 0)
					{
						return false;
					}
					DumpReservations();
					return true;
				}
				public bool AddNewReservation(JObject ReservationObject, out int ReturnCode)
				{
					//Add the reservation.
					if (!AddReservation(ReservationObject, out ReturnCode))
					{
						return false;
					}
					if (ReturnCode != 0)
					{
						return false;
					}
					DumpReservations();
					return true;
				}

				private string FindFinalTagOnHandle(string Product, string ClientID)
				{
					// A virtual connection id ends in "-Virt" followed by digits and is returned
					// as it is.
					if (Regex.IsMatch(ClientID, "-Virt[0-9]+$"))
					{
						//This is a virtual connection.  The consumer handles it for us.
						return ClientID;
					}
					// For a normal client, the first child connection whose "Parent Client" is
					// this client and which holds the product (value 1 or 2) is the one to kick.
					// If there is none, the client id itself is used.
					foreach (var entry in ConnectionJson)
					{
						if (entry.Value.Value<string>("Parent Client") != ClientID)
						{
							continue;
						}
						foreach (var prod in entry.Value.Value<JObject>("Products"))
						{
							if (prod.Key != Product)
							{
								continue;
							}
							if ((int)prod.Value == LicenseUseCase.IN_USE_RESERVATION_ASSIGNED || (int)prod.Value == LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED)
							{
								return entry.Key;
							}
						}
					}
					return ClientID;
				}

				public bool LockConnections(out int ReturnCode)
				{
					// Each call toggles the lock. A code of 0 means the server is now locked and 1
					// means it is unlocked.
					locked = !locked;
					ReturnCode = locked ? 0 : 1;
					return true;

				}

				public bool IsLocked(out bool locked)
				{
					locked = this.locked;
					return true;
				}

				public bool KickConnection(JObject KickRequest, out int ReturnCode)
				{
					//Call the actual code that determines this.
					string Product = KickRequest.Value<string>("Product") ?? "";
					string ConnectionID = KickRequest.Value<string>("ConnectionID") ?? "";

                    string FinalTag = FindFinalTagOnHandle(Product, ConnectionID);

                    bool isVirt = false;
					// For a virtual id, the "-Virt" suffix is stripped so the notification goes to
					// the parent, and the full virtual id is passed along as the second argument.
					if (Regex.IsMatch(ConnectionID, "-Virt[0-9]+$"))
					{
						FinalTag = Regex.Replace(ConnectionID, "-Virt[0-9]+$", "");
						isVirt = true;
					}

					if (Product == "" || FinalTag == "")
					{
						ReturnCode = 1;
						return false;
					}

					ConnectionHandlerAPI.Instance.SendKickNotification(FinalTag, isVirt ? ConnectionID : "");

					ReturnCode = 0;
					return true;
				}

				public bool InstallLicenseFile(byte[] licenseFile, out int ReturnCode)
				{
					ReturnCode = 0;

					if (licenseFile == null || licenseFile.Length == 0)
					{
						ReturnCode = 3;
						return false;
					}

					string licensePath = OptionHandlerAPI.Instance.GetOptionString("License File Path", "");
					if (string.IsNullOrWhiteSpace(licensePath) || !System.IO.File.Exists(licensePath))
					{
						LogWarning("Could not install uploaded license file. Current license file path is invalid.");
						ReturnCode = 2;
						return false;
					}

					// The dry run merges the upload into a throwaway handle so that a bad file is
					// caught before the main handle or the file on disk is touched.
					uint mergeStatus = 0;
					int dryRunHandle = DLLWrapper.NewHandle();
					try
					{
						var dryCheck = DLLWrapper.CheckFile(dryRunHandle, licensePath);
						if (dryCheck != LicenseDLLWrapper.DllResponse.SUCCESS)
						{
							LogWarning("Could not open current license file for dry-run merge.");
							ReturnCode = (int)dryCheck;
							return false;
						}

						var dryMerge = DLLWrapper.MergeLicenseFileMem(dryRunHandle, licenseFile, out mergeStatus);
						if (dryMerge != LicenseDLLWrapper.DllResponse.SUCCESS)
						{
							LogWarning("Uploaded license file could not be merged/validated.");
							ReturnCode = (int)dryMerge;
							return false;
						}
					}
					finally
					{
						// The dry-run handle is released on every path, including the early
						// returns.
						DLLWrapper.DestroyInstance(dryRunHandle);
					}

					// A merge status of 0 means the upload added nothing. The method then returns
					// false with code 0, so callers must read both values to tell "unchanged" from
					// a failure.
					if (mergeStatus == 0)//Our key is the same as uploaded key.
					{
						LogInfo("Uploaded license file matched current license. Nothing changed.");
						ReturnCode = 0;
						return false;
					}

					var merge = DLLWrapper.MergeLicenseFileMem(DLLWrapper.MainHandle, licenseFile, out mergeStatus);
					if (merge != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						LogWarning("Uploaded license file passed dry-run but failed real merge.");
						ReturnCode = (int)merge;
						return false;
					}

					var update = DLLWrapper.UpdateLicenseFile(DLLWrapper.MainHandle, false);
					if (update != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						LogWarning("Could not write updated license file.");
						ReturnCode = (int)update;
						return false;
					}

					// The install time in UTC ticks is what UpdateLicenseFile compares between
					// servers to decide which side is newer.
					OptionHandlerAPI.Instance.SetOptionLong("License File Install Time", DateTime.UtcNow.Ticks);

					string licenseJson = "";
					var info = DLLWrapper.GetLicenseInfo(DLLWrapper.MainHandle, out licenseJson);
					if (info != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						LogWarning("License file was updated, but server could not reload license info.");
						ReturnCode = (int)info;
						// The file on disk is already updated at this point, so true is returned
						// even though KeyJson still holds the old info.
						return true;
					}

					KeyJson = JsonConvert.DeserializeObject<JObject>(licenseJson);

					SoftwareManagerService.ServerModeStruct CurrentServerMode;
					OptionHandlerAPI.Instance.GetServerMode(out CurrentServerMode);
					// Only a master pushes the new file on to other servers.
					if (CurrentServerMode.Mode == ServerMode.Master)
					{
						ConnectionHandlerAPI.Instance.BroadcastLicenseFile();
					}

					LogInfo("Installed uploaded license file.");
					ReturnCode = 0;
					return true;
				}
				private bool DumpReservations()
				{
					string CommonAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
					string SoftwareManagerProductFolder = CommonAppData + "\\DALRIVO AS\\Software Manager";
					string ReservationFilePath = SoftwareManagerProductFolder + "\\Reservations.Json";

					if (!System.IO.Directory.Exists(SoftwareManagerProductFolder))
					{
						System.IO.Directory.CreateDirectory(SoftwareManagerProductFolder);
						if (!System.IO.Directory.Exists(SoftwareManagerProductFolder))
						{
							//Last ditch effort failed.  We can't dump the reservations.
							return false;
						}
					}
					string ReservationAsString = JsonConvert.SerializeObject(ReservationJson, Formatting.Indented);
					// OpenWrite does not truncate an existing file, so SetLength(0) is needed to
					// keep a shorter JSON from leaving old bytes at the end.
					using (FileStream fileStream = File.OpenWrite(ReservationFilePath))
					{
						fileStream.SetLength(0);
						// The system default code page is used here, and LoadReservations reads
						// the file the same way.
						byte[] writeThis = System.Text.Encoding.Default.GetBytes(ReservationAsString);
						fileStream.Write(writeThis, 0, writeThis.Length);
					}

					ServerModeStruct CurrentServerMode;
					OptionHandlerAPI.Instance.GetServerMode(out CurrentServerMode);
					// Only a master broadcasts, so every change written here also reaches the
					// other servers.
					if (CurrentServerMode.Mode == ServerMode.Master)
					{
						ConnectionHandlerAPI.Instance.BroadcastReservations();
					}
					return true;
				}

				public bool GetReservationsAsString(out string ReservationsAsString)
				{
					ReservationsAsString = JsonConvert.SerializeObject(ReservationJson, Formatting.Indented);
					return false;
				}

				public bool SetReservationsFromString(string ReservationsAsString)
				{
					ReservationJson = JsonConvert.DeserializeObject<JObject>(ReservationsAsString);
					DumpReservations();
					return true;
				}
				public bool LoadReservations()
				{
					//If the file doesn't exist there's nothing to do.
					string CommonAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
					string SoftwareManagerProductFolder = CommonAppData + "\\DALRIVO AS\\Software Manager";
					string ReservationFilePath = SoftwareManagerProductFolder + "\\Reservations.Json";
					if (!File.Exists(ReservationFilePath))
					{
						return false;
					}

					//the file exists, so there's something to read.
					string text;
					using (StreamReader sr = new StreamReader(ReservationFilePath, Encoding.Default))
					{
						text = sr.ReadToEnd();
					}
					try//In the event of a string representation failure, fail.
					{
						JObject ReservationsFileAsJSON = JsonConvert.DeserializeObject<JObject>(text);
						foreach (var entry in ReservationsFileAsJSON)
						{
							//Add the reservation.
							int ReturnCode = 0;
							// Each stored reservation is passed through AddReservation again, so
							// the same cleanup and slot checks apply on load. One that fails is
							// skipped, and the others still load under new ids.
							AddReservation(entry.Value.Value<JObject>(), out ReturnCode);
							if (ReturnCode != 0)
							{
								LogWarning("Reservations file corrupt.  One Reservation lost.");
							}
						}
					}
					catch (Exception ex)
					{
						// Any failure while parsing abandons the rest of the file; reservations
						// added before the error stay in memory.
						LogError("Could not parse reservations file.  All reservations lost.  \n{0}", ex.ToString());
						return false;
					}
					return true;
				}

				public bool GetProductName(string ProductString, out string ProductName)
				{
					ProductName = (KeyJson["LicenseInfo"].Value<JObject>(ProductString) ?? new JObject()).Value<string>("Name") ?? "";
					return false;
				}
				public bool GetOption(string OptionName, out JToken TheOption)//Use the underlying option object to handle this.
				{
					TheOption = KeyJson.Value<JToken>(OptionName).DeepClone();
					return false;
				}

				public bool GetComputerSHA(out string ComputerSHAOut)
				{
					ComputerSHAOut = ComputerSHA;
					return false;
				}

				public bool UpdateLicenseFile(long OtherServerInstallTime, List<byte> OtherServerLicenseFile, out UpdateStatus OutStatus)
				{
					LogInfo("Synchronizing license file with other server.");

					long localInstallTime = OptionHandlerAPI.Instance.GetOptionLong("License File Install Time", 0);
					string localLicensePath = OptionHandlerAPI.Instance.GetOptionString("License File Path", "");

					OutStatus = UpdateStatus.Matched;
					// If our file was installed later, nothing is merged here; the caller is told
					// to send our file to the other server instead.
					if (localInstallTime > OtherServerInstallTime)
					{
						LogInfo("The other server's file is outdated.  Sending our file to them.");
						OutStatus = UpdateStatus.OtherOutdated;
						LogInfo("Our keys are matched.  No reason to do anything.");
						return true;
					}

					int handle = DLLWrapper.NewHandle();
					LicenseDLLWrapper.DllResponse response = DLLWrapper.CheckFile(handle, localLicensePath);
					if (response != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						DLLWrapper.DestroyInstance(handle);
						LogWarning("Could not open license file.");
						return false;
					}
					uint mergeReturnCode;
					response = DLLWrapper.MergeLicenseFileMem(handle, OtherServerLicenseFile.ToArray(), out mergeReturnCode);
					if (response != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						DLLWrapper.DestroyInstance(handle);
						LogWarning("Could not merge license files.  Something is wrong!");
						return false;
					}
					DLLWrapper.DestroyInstance(handle);
					// A merge status of 0 from the throwaway handle means their file adds nothing
					// to ours, so the main handle is left untouched.
					if (mergeReturnCode == 0)
					{
						LogInfo("Keys match.  Nothing needs to be done.");
						return false;
					}
					response = DLLWrapper.MergeLicenseFileMem(DLLWrapper.MainHandle, OtherServerLicenseFile.ToArray(), out mergeReturnCode);
					if (response != LicenseDLLWrapper.DllResponse.SUCCESS)
					{
						return false;
					}
					DLLWrapper.UpdateLicenseFile(DLLWrapper.MainHandle, false);
					// The other server's install time is stored rather than the current time, so
					// both servers hold equal times and the next sync does not bounce the file
					// back.
					OptionHandlerAPI.Instance.SetOptionLong("License File Install Time", OtherServerInstallTime);
					string licenseInfoAsString = "";
					LicenseDLLWrapper.DllResponse licenseInfoRes =  DLLWrapper.GetLicenseInfo(DLLWrapper.MainHandle, out licenseInfoAsString);
					KeyJson = JsonConvert.DeserializeObject<JObject>(licenseInfoAsString);
					OutStatus = UpdateStatus.LocalOutdated;
					LogInfo("Their key changed our key.  Broadcasting our new merged key to everyone.");
					return true;
				}
                public bool GetConnectionProducts(out string ProductsInUse, string ConnectionID)
                {
					ProductsInUse = "";
					var Connection = ConnectionJson[ConnectionID].Value<JObject>();
					if (Connection != null)
                    {
						foreach (var product in Connection.Value<JObject>("Products"))
                        {
							if ((int)product.Value == LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED ||
								(int)product.Value == LicenseUseCase.IN_USE_RESERVATION_ASSIGNED)
                            {
								ProductsInUse +=  product.Key + " ";
                            }
                        }
                    }
					return false;
                }
            }
			public enum UpdateStatus
			{
				Matched = 0,
				OtherOutdated = 1,
				LocalOutdated = 2,
			}
		}
	}
}
