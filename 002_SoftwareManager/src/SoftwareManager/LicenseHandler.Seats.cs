/*
 * Tracks which clients and connections hold which licensed products, and matches unused seat
 * reservations to clients. Requests go through GetProductAllowance. Ids ending in "-Virt" plus
 * digits go straight to the client table, and other ids go through their connection to the parent
 * client. A product is granted when the client already holds it, when a reservation covers it, or
 * when the key's "Count" exceeds the entries under that product's "Used By". RepopulateKeyUsage
 * rebuilds those "Used By" entries from ReservationJson and ClientJson, and
 * RedistributeReservations binds free reservations to clients marked
 * IN_USE_NO_RESERVATION_ASSIGNED, while denied requests are logged and kept in DeniedRequest,
 * trimmed by age and size.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static SoftwareManager.SoftwareManagerService;
using CryptoWrappers;
using System.Security.Cryptography.X509Certificates;

namespace SoftwareManager
{
    public partial class SoftwareManagerService : BaseClass
    {
        public partial class LicenseHandlerAPI
        {
            partial class LicenseHandler : BaseClass
            {
                /// <summary>
                /// Assigns unused reservations to clients, first by elimination and then by a
                /// fewest-candidates choice, calling itself until nothing is left to choose.
                /// reservationChanges maps a reservation key to the clients it could go to, and
                /// clientChanges maps a client to a product to the reservations that could cover
                /// it, so every possible pairing is recorded from both sides.
                /// </summary>
                private void RedistributeReservations()
                {
                    JObject reservationChanges = new JObject();
                    JObject clientChanges = new JObject();

                    foreach (KeyValuePair<string, JToken> reserve in ReservationJson)
                    {
                        // Only reservations with no "Used By" are candidates, and
                        // ReservationValidForClient gets a null product, so the match does not
                        // depend on any one requested product.
                        if (reserve.Value.Value<JObject>().GetValue("Used By") is null)
                        {
                            foreach (KeyValuePair<string, JToken> client in ClientJson)
                            {
                                if (ReservationValidForClient(reserve.Value.Value<JObject>(), client.Value.Value<JObject>(), null))
                                {
                                    if (reservationChanges.GetValue(reserve.Key) is null)
                                    {
                                        reservationChanges[reserve.Key] = new JObject();
                                    }
                                    if (clientChanges.GetValue(client.Key) is null)
                                    {
                                        clientChanges[client.Key] = new JObject();
                                    }
                                    reservationChanges[reserve.Key].Value<JObject>()[client.Key] = true;
                                    string prod = reserve.Value.Value<JObject>()["Product"].ToString();

                                    if (clientChanges[client.Key].Value<JObject>().GetValue(prod) is null)
                                    {
                                        clientChanges[client.Key].Value<JObject>()[prod] = new JObject();
                                    }
                                    clientChanges[client.Key].Value<JObject>()[prod].Value<JObject>()[reserve.Key] = true;
                                }
                            }
                        }
                    }

                    // Repeats until a full pass assigns nothing, because each assignment can leave
                    // another reservation or client with a single candidate.
                    bool CheckForLastClient = false;
                    do
                    {
                        CheckForLastClient = false;
                        List<string> toRemove = new List<string>();
                        foreach (KeyValuePair<string, JToken> reserve in reservationChanges)
                        {
                            string prod = ReservationJson[reserve.Key]["Product"].ToString();
                            List<string> removes = new List<string>();
                            foreach (KeyValuePair<string, JToken> client in reserve.Value.Value<JObject>())
                            {
                                // A client stays a candidate only while it uses the reservation's
                                // product without a reservation; a client already given one, or no
                                // longer using the product, is dropped.
                                if ((int)ClientJson[client.Key]["Products"][prod] != (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED)
                                {
                                    removes.Add(client.Key);
                                }
                            }

                            foreach (string remove in removes)
                            {
                                reserve.Value.Value<JObject>().Remove(remove);

                                // A reservation left with no clients is queued for removal; the
                                // same key can be queued more than once, and removing an absent
                                // property from a JObject simply returns false.
                                if (reserve.Value.Count() == 0)
                                {
                                    toRemove.Add(reserve.Key);
                                }
                            }

                            // With exactly one candidate left the choice is forced. The
                            // reservation goes to that client, the client's product becomes
                            // IN_USE_RESERVATION_ASSIGNED, and the product leaves the client's
                            // candidate map so the client cannot also claim a second reservation
                            // for it.
                            if (reserve.Value.Value<JObject>().Count == 1)
                            {
                                CheckForLastClient = true;
                                
                                toRemove.Add(reserve.Key);

                                foreach (KeyValuePair<string, JToken> client in reserve.Value.Value<JObject>())
                                {
                                    clientChanges[client.Key].Value<JObject>().Remove(prod);

                                    if (clientChanges[client.Key].Value<JObject>().Count == 0)
                                    {
                                        clientChanges.Remove(client.Key);
                                    }
                                    
                                    ReservationJson[reserve.Key]["Used By"] = client.Key;
                                    ClientJson[client.Key]["Products"][prod] = (int)LicenseUseCase.IN_USE_RESERVATION_ASSIGNED;
                                }
                            }
                        }

                        foreach (string remove in toRemove)
                        {
                            reservationChanges.Remove(remove);
                        }

                        toRemove = new List<string>();
                        // The second pass works from the client side. Reservations taken in the
                        // pass above are dropped from each client's per-product set, and if
                        // exactly one reservation remains for that product, the client gets it.
                        foreach (KeyValuePair<string, JToken> client in clientChanges)
                        {
                            string mainClient = client.Key;

                            foreach (KeyValuePair<string, JToken> reserve in client.Value.Value<JObject>())
                            {
                                List<string> toRemoveProds = new List<string>();
                                foreach (JToken jReserve in reserve.Value)
                                {
                                    JProperty pReserve = (JProperty)jReserve;
                                    // The inner keys here are reservation keys; they are gathered
                                    // first and removed after the loop instead of during it.
                                    if (ReservationJson[pReserve.Name]["Used By"] is not null)
                                    {
                                        toRemoveProds.Add(pReserve.Name);
                                    }
                                }

                                foreach (string prod in toRemoveProds)
                                {
                                    reserve.Value.Value<JObject>().Remove(prod);
                                }

                                string prodCheck = reserve.Key;
                                // For example, a client whose set for a product held R1 and R2,
                                // with R1 just given to someone else, keeps only R2 and receives
                                // it; R2 is then queued for removal from reservationChanges.
                                if (reserve.Value.Value<JObject>().Count == 1)
                                {
                                    CheckForLastClient = true;
                                    foreach (JToken jreserv in reserve.Value.Value<JObject>().Properties())
                                    {
                                        JProperty preserv = (JProperty)jreserv;
                                        toRemove.Add(preserv.Name);
                                        ClientJson[mainClient]["Products"][prodCheck] = (int)LicenseUseCase.IN_USE_RESERVATION_ASSIGNED;
                                        ReservationJson[preserv.Name]["Used By"] = mainClient;
                                    }
                                }
                             }
                        }

                        foreach (string remove in toRemove)
                        {
                            reservationChanges.Remove(remove);
                        }
                    } while (CheckForLastClient);

                    // Nothing open here means every candidate reservation was either assigned by
                    // elimination or had no client left.
                    if (reservationChanges.Count == 0)
                    {
                        return;
                    }

                    // oldestClient ends up holding a reservation key and oldestProd a client key;
                    // a zero oldestCount marks that no pairing has been chosen yet.
                    string oldestClient = "";
                    string oldestProd = "";
                    int oldestCount = 0;

                    foreach (KeyValuePair<string, JToken> reserve in reservationChanges)
                    {
                        string prod = ReservationJson[reserve.Key]["Product"].ToString();
                        foreach (JToken jClient in reserve.Value)
                        {
                            JProperty client = (JProperty)jClient;
                            // The score is the reservation's candidate clients plus that client's
                            // candidate reservations for the same product. A reservation open to 2
                            // clients, paired with a client that could take 3 reservations of the
                            // product, scores 5. The lowest score wins, and because the comparison
                            // is strict, the first pairing found wins a tie.
                            int ThisCount = reserve.Value.Value<JObject>().Count + clientChanges[client.Name][prod].Value<JObject>().Count;
                            if (ThisCount < oldestCount || oldestCount == 0)
                            {
                                oldestClient = reserve.Key;
                                oldestProd = client.Name;
                                oldestCount = ThisCount;
                            }
                        }
                    }
                    
                    // Only one pairing is fixed per call. The recursive call rebuilds both maps
                    // from the updated ReservationJson, and since this reservation now has "Used
                    // By", it is no longer a candidate.
                    ReservationJson[oldestClient]["Used By"] = oldestProd;
                    ClientJson[oldestProd]["Products"][ReservationJson[oldestClient]["Product"].ToString()] = (int)LicenseUseCase.IN_USE_RESERVATION_ASSIGNED;

                    RedistributeReservations();

                    return;
                }

                /// <summary>
                /// Rebuilds each licensed product's "Used By" so its property count equals the
                /// reservations for that product plus the clients using it as
                /// IN_USE_NO_RESERVATION_ASSIGNED. The allowance checks compare that count with the
                /// product's "Count".
                /// </summary>
                private void RepopulateKeyUsage()
                {
                    foreach (KeyValuePair<string, JToken> prod in KeyJson["LicenseInfo"].Value<JObject>())
                    {
                        // A fresh object replaces the old one, so entries for released products or
                        // removed reservations do not linger.
                        prod.Value["Used By"] = new JObject();
                        foreach (KeyValuePair<string, JToken> reserve in ReservationJson)
                        {
                            if (reserve.Value["Product"].ToString().Equals(prod.Key))
                            {
                                // Only the keys and their count matter here. Every reservation for
                                // the product counts, assigned or not, so reserved seats come out
                                // of the shared pool.
                                prod.Value["Used By"][reserve.Key] = (int)1;
                            }
                        }

                        foreach (KeyValuePair<string, JToken> client in ClientJson)
                        {
                            // Value<int?> yields null for a product the client does not list, and
                            // null never equals the enum value, so such clients are skipped.
                            if (client.Value["Products"].Value<int?>(prod.Key) == (int)(LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED))
                            {
                                prod.Value["Used By"][client.Key] = (int)1;
                            }
                        }
                    }
                }

                /// <summary>
                /// Removes one product from the entry's "Products". Ids ending in "-Virt" and
                /// digits are looked up in ClientJson and all others in ConnectionJson. Returns
                /// true on every path that completes, including when the product was not listed.
                /// </summary>
                public bool ReleaseProduct(string Product, string ConnectionID)
                {
                    JObject ClientEntry;
                    if (Regex.IsMatch(ConnectionID, "-Virt[0-9]+$"))
                    {
                        ClientEntry = ClientJson[ConnectionID].Value<JObject>();
                    }
                    else
                    {
                        ClientEntry = ConnectionJson[ConnectionID].Value<JObject>();
                    }
                    if (ClientEntry["Products"][Product] is not null)
                    {
                        ClientEntry["Products"].Value<JObject>().Remove(Product);
                    }
                    return true;
                }

                public bool ReleaseProducts(string Products, string ConnectionID)
                {
                    // A null separator array splits on whitespace and drops empty pieces, so "A
                    // B" yields two products and "" or "   " yields none.
                    string[] ProductsSplit = Products.Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
                    string PrettyProductNames = "";
                    foreach(string Product in ProductsSplit)
                    {
                        ReleaseProduct(Product, ConnectionID);
                        
                        string ProductName;
                        GetProductName(Product, out ProductName);
                        // Products for which GetProductName gives an empty name are still released
                        // but are left out of the log line.
                        if (ProductName.Length > 0)
                        {
                            if (PrettyProductNames.Length > 0)
                            {
                                PrettyProductNames += ", ";
                            }
                            PrettyProductNames += ProductName;
                        }
                    }

                    if (PrettyProductNames.Length > 0)
                    {
                        LogInfo("Released products {0}", PrettyProductNames);
                    }

                    // False only when the string held no product codes, even though nothing was
                    // released either way.
                    if (ProductsSplit.Length == 0)
                    {
                        return false;
                    }
                    return true;
                }

                /// <summary>
                /// There are three outcomes. An unknown product gives false with Allowed false. A
                /// product whose "Custom" text contains "LicenseServerDisabled" gives false with
                /// Allowed true, so callers return it as allowed without recording any use.
                /// Otherwise the result is true and the caller decides Allowed.
                /// </summary>
                private bool ProductExistsAndIsLicenseServer(string Product, out bool Allowed)
                {
                    Allowed = true;
                    // does the product exist?
                    if (KeyJson["LicenseInfo"].Value<JObject>().Value<JObject>(Product) == null)
                    {
                        Allowed = false;
                        return false;
                    }

                    string Custom = KeyJson["LicenseInfo"].Value<JObject>().Value<JObject>(Product).Value<string>("Custom");
                    if (Custom.Contains("LicenseServerDisabled"))
                    {
                        return false;
                    }
                    return true;
                }

                /// <summary>
                /// Stops at the first reservation that ReservationValidForClient accepts for this
                /// client and product.
                /// </summary>
                private bool RequestCanUseReservation(JObject Client, string Product)
                {
                    foreach (KeyValuePair<string, JToken> reservation in ReservationJson)
                    {
                        if (ReservationValidForClient(reservation.Value.Value<JObject>(), Client, Product))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Handles a client addressed directly by its id. The return value matches Allowed,
                /// except for a "LicenseServerDisabled" product, which returns false with Allowed
                /// true.
                /// </summary>
                public bool GetProductAllowanceVirt(out bool Allowed, string Product, string ClientID)
                {
                    if (!ProductExistsAndIsLicenseServer(Product, out Allowed))
                    {
                        return false;
                    }

                    Allowed = false;

                    JObject Client = ClientJson[ClientID].Value<JObject>();

                    // A missing "Products" object or product key counts as NOT_IN_USE. Any other
                    // status means the client already holds the product, so the request succeeds
                    // without changing any count.
                    if (((Client["Products"] ?? new JObject()).Value<int?>(Product) ?? (int)LicenseUseCase.NOT_IN_USE) != (int)LicenseUseCase.NOT_IN_USE)
                    {
                        Allowed = true;
                        return true;
                    }


                    if (RequestCanUseReservation(Client, Product))
                    {
                        // The mark is IN_USE_NO_RESERVATION_ASSIGNED even when a reservation
                        // matched; RedistributeReservations is what binds a reservation and turns
                        // the mark into IN_USE_RESERVATION_ASSIGNED.
                        Client["Products"][Product] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                        Allowed = true;
                        return true;
                    }

                    // This is the shared-pool check. With "Count" 5 and 5 entries under "Used By"
                    // the request is refused, and with 4 entries it is granted. "Used By" is not
                    // updated here; RepopulateKeyUsage rebuilds it.
                    if (KeyJson["LicenseInfo"][Product]["Count"].Value<int>() > KeyJson["LicenseInfo"][Product]["Used By"].Value<JObject>().Count)
                    {
                        Client["Products"][Product] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                        Allowed = true;
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Handles a connection. Status and reservations are checked on the client named by
                /// the connection's "Parent Client", but the grant is written to the connection's
                /// own "Products".
                /// </summary>
                public bool GetProductAllowance(out bool Allowed, string Product, string ConnectionID)
                {
                    if (Regex.IsMatch(ConnectionID, "-Virt[0-9]+$"))
                    {
                        return GetProductAllowanceVirt(out Allowed, Product, ConnectionID);
                    }

                    if (!ProductExistsAndIsLicenseServer(Product, out Allowed))
                    {
                        return false;
                    }

                    Allowed = false;
                    JObject Connection = ConnectionJson[ConnectionID].Value<JObject>();
                    JObject Client = ClientJson[Connection["Parent Client"].Value<string>()].Value<JObject>();

                    // When the parent client already holds the product, the connection is granted
                    // it too without any count check.
                    if (((Client["Products"] ?? new JObject()).Value<int?>(Product) ?? (int)LicenseUseCase.NOT_IN_USE) != (int)LicenseUseCase.NOT_IN_USE)
                    {
                        Connection["Products"][Product] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                        Allowed = true;
                        return true;
                    }

                    if (RequestCanUseReservation(Client, Product))
                    {
                        Connection["Products"][Product] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                        Allowed = true;
                        return true;
                    }

                    if (KeyJson["LicenseInfo"][Product]["Count"].Value<int>() > KeyJson["LicenseInfo"][Product]["Used By"].Value<JObject>().Count)
                    {
                        Connection["Products"][Product] = (int)LicenseUseCase.IN_USE_NO_RESERVATION_ASSIGNED;
                        Allowed = true;
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Checks each whitespace-separated product and returns the allowed codes, their
                /// readable names and the readable denied names as space-separated strings, each
                /// item followed by a space. Returns true when at least one product was allowed.
                /// Any denial is logged and may be stored in DeniedRequest.
                /// </summary>
                public bool GetProductAllowance(out string AllowedProducts, out string PrettyProductNames, out string PrettyDeniedNames, string RequestedProducts, string ConnectionID)
                {
                    string [] ProductsSplit = RequestedProducts.Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
                    AllowedProducts = "";
                    string DeniedProducts = "";
                    PrettyProductNames = "";
                    PrettyDeniedNames = "";

                    foreach (string Product in ProductsSplit)
                    {
                        bool Allowed = false;
                        // The return value is ignored and only Allowed is used, so a
                        // "LicenseServerDisabled" product lands in the allowed lists.
                        GetProductAllowance(out Allowed, Product, ConnectionID);

                        string PrettyName;
                        GetProductName(Product, out PrettyName);

                        if (Allowed)
                        {
                            AllowedProducts += Product + " ";
                            PrettyProductNames += PrettyName + " ";
                        }
                        else
                        {
                            // A denied product with no readable name is shown by its code.
                            PrettyDeniedNames += (PrettyName.Length > 0 ? PrettyName : Product) + " ";
                            DeniedProducts += Product + " ";
                        }
                    }

                    //check to see if this connection was denied something and log if it was.
                    if (PrettyDeniedNames.Length > 0)
                    {
                        JObject Connection = ConnectionJson.Value<JObject>(ConnectionID);
                        // The id may be a connection or, when no connection matches, a client id
                        // such as a virtual one; if neither resolves, the log names "Someone
                        // somewhere".
                        JObject Client = (Connection == null) ? ClientJson.Value<JObject>(ConnectionID) : ClientJson.Value<JObject>(Connection.Value<string>("Parent Client"));
                        string who = (Client == null) ? "Someone somewhere" : Client.Value<string>("UserName") + " on " + Client.Value<string>("ComputerName");


                        LogInfo(who + " was denied " + PrettyDeniedNames);

                        //get current time in Unix millaseconds since unix epoch
                        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        //remove all denied attempts older than 24 hours
                        long cutoff = now - 24L * 60 * 60 * 1000;

                        //get all keys that are older than the cuttoff.... 
                        List<string> oldKeys = DeniedRequest.Properties()
                            .Where(p => long.TryParse(p.Name, out long t) && t < cutoff)
                            .Select(p => p.Name)
                            .ToList();

                        //and finally remove all the old keys.
                        foreach (string key in oldKeys)
                        {
                            // The cutoff is 86,400,000 ms before now; keys that do not parse as
                            // numbers are never removed by this age check.
                            DeniedRequest.Remove(key);
                        }

                        // 2d. Remove old-entries from the recent mem table
                        List<string> oldKeys2 = LastDeniedAttemptByConnection
                                        .Where(kvp => kvp.Value < cutoff)
                                        .Select(kvp => kvp.Key)
                                        .ToList();

                        foreach (string key in oldKeys2)
                        {
                            LastDeniedAttemptByConnection.Remove(key);
                        }



                        // grab this connection’s most recent denial timestamp
                        string connKey = ConnectionID ?? "";
                        // A denial from the same connection within 15000 ms of its previous one is
                        // logged but not stored. Because the timestamp is refreshed even then, a
                        // connection denied every 10 seconds is stored once and stays suppressed
                        // until it pauses for 15 seconds.
                        bool isRecent = LastDeniedAttemptByConnection.TryGetValue(connKey, out long lastTs) && (now - lastTs < 15000);

                        // always update the timestamp
                        LastDeniedAttemptByConnection[connKey] = now;

                        if (!isRecent)
                        {
                            //to avoid collisions, make sure the key doesn't exist.
                            string newKey = now.ToString();
                            // Several denials stored in the same millisecond get consecutive keys;
                            // if 1000 is taken, 1001 is tried next.
                            while (DeniedRequest[newKey] != null)
                            {
                                newKey = (long.Parse(newKey) + 1).ToString();
                            }


                            // DeniedProducts holds raw codes with trailing spaces, and splitting
                            // it again drops the empty pieces.
                            JArray productsJson = new JArray(DeniedProducts.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));
                            JObject denied = new JObject
                            {
                                // store both raw ms and a human-friendly string
                                ["Timestamp"] = now,
                                ["Time"] = DateTimeOffset.FromUnixTimeMilliseconds(now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                ["ConnectionID"] = connKey,
                                ["DeniedProducts"] = productsJson
                            };


                            //enforce a max limit of 10,000 on the DeniedRequest object. We remove the 
                            //oldest keys first.
                            const int maxEntries = 10000;
                            if (DeniedRequest.Count >= maxEntries)
                            {
                                // Makes room for the entry added below, so that with 10000 stored,
                                // one is removed and the count is back at 10000 after the add.
                                // Keys are sorted numerically so the oldest go first, and keys
                                // that do not parse sort last.
                                int removeCount = DeniedRequest.Count - maxEntries + 1;
                                var sortedKeys = DeniedRequest.Properties()
                                    .OrderBy(p => long.TryParse(p.Name, out long t) ? t : long.MaxValue)
                                    .Take(removeCount)
                                    .Select(p => p.Name)
                                    .ToList();

                                foreach (var key in sortedKeys)
                                {
                                    DeniedRequest.Remove(key);
                                }
                            }

                            DeniedRequest[newKey] = denied;
                        }
                    }
                    // Success means at least one product was allowed, regardless of how many were
                    // denied.
                    return AllowedProducts.Length > 0;
                }
            }
        }

    }
}
