/*
 * Checks the licence handler's seat rules by calling LicenseHandlerAPI and OptionHandlerAPI
 * directly on the server that the shared ServerFixture starts, without going through a socket.
 * Connect and Reserve record every connection handle and new reservation ID they create, and
 * Dispose removes them after each test, so that the one-seat P1 and two-seat P2 start the next
 * test free. Request and the local Grant helper ask for seats. ServerFixture.Usage snapshots key,
 * client, reservation, connection and denial state, and the assertions read it by client keys made
 * of IP, computer name, user name and session ID run together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;

namespace SoftwareManager.Tests
{
    // The rules that seat licensing rests on, through the licence and option handlers' own API.
    [Collection(ServerCollection.Name)]
    public class LicenseRulesTests : IDisposable
    {
        private readonly ServerFixture Server;
        /// <summary>
        /// Holds the handles returned by AddConnection and the reservation IDs found by Reserve.
        /// Dispose walks both lists, and the case loop in the matching test clears them itself
        /// after calling Dispose.
        /// </summary>
        private readonly List<string> Connections = new List<string>();
        private readonly List<string> Reservations = new List<string>();

        public LicenseRulesTests(ServerFixture server)
        {
            Server = server;
        }

        /// <summary>
        /// xUnit calls this after each test, and the matching test also calls it between its cases.
        /// Reservations are removed before connections.
        /// </summary>
        public void Dispose()
        {
            foreach (var reservation in Reservations)
                LicenseHandlerAPI.Instance.RemoveReservation(reservation, out _);
            foreach (var connection in Connections)
                LicenseHandlerAPI.Instance.RemoveConnection(connection);
        }

        /// <summary>
        /// Uses TestClient.ClientJson, so every client made here has user tester and session 1, and
        /// its client key ends in tester1.
        /// </summary>
        private string Connect(string computerName, string ip, string mac = "") => Connect(TestClient.ClientJson(computerName, mac), ip);

        private string Connect(JObject client, string ip)
        {
            LicenseHandlerAPI.Instance.AddConnection(out var handle, client.ToString(), ip);
            Connections.Add(handle);
            return handle;
        }

        private static bool Request(string product, string connection)
        {
            // This is the single-product overload, so only whether the product was granted comes
            // back.
            LicenseHandlerAPI.Instance.GetProductAllowance(out bool allowed, product, connection);
            return allowed;
        }

        private int Reserve(JObject reservation)
        {
            // AddNewReservation returns no ID, so the reservation names are listed before and
            // after the add, and the new ones are whatever appeared in between. The difference is
            // empty when nothing was added.
            var before = ServerFixture.Usage()["Reservation"].Children<JProperty>().Select(p => p.Name).ToList();
            // The code is what the tests compare: 0 when the reservation is added, 3 when P2's
            // seats are all reserved, and 2 when no IP or MAC entry survives cleaning.
            LicenseHandlerAPI.Instance.AddNewReservation(reservation, out int code);
            Reservations.AddRange(ServerFixture.Usage()["Reservation"].Children<JProperty>().Select(p => p.Name).Except(before));
            return code;
        }

        /// <summary>
        /// AD Criteria starts empty and Strict Match off unless a caller sets them.
        /// </summary>
        private static JObject Reservation(string product, string ip = "", string mac = "", string computerName = "", bool strict = false) => new JObject
        {
            ["Product"] = product, ["IP"] = ip, ["MacString"] = mac, ["ComputerName"] = computerName, ["AD Criteria"] = new JArray(), ["Strict Match"] = strict,
        };

        [Fact]
        public void ReservationsTakeASeatAndGoToClientsAlreadyUsingTheProduct()
        {
            // P2 has two seats. The reservation for RES-A holds one before RES-A asks for
            // anything, so the other two clients share a single free seat: RES-B takes it, RES-C
            // is refused, and RES-A is still granted through its reservation.
            string reservedFor = Connect("RES-A", "10.0.0.1");
            string other = Connect("RES-B", "10.0.0.2");
            string third = Connect("RES-C", "10.0.0.3");
            Assert.Equal(0, Reserve(Reservation("P2", computerName: "RES-A")));

            Assert.True(Request("P2", other));
            Assert.False(Request("P2", third));
            Assert.True(Request("P2", reservedFor));

            var usage = ServerFixture.Usage();
            // The reservation is marked as used by RES-A's client key, and that client shows 2 for
            // P2. The key lists the seat holders as the reservation's own ID and then RES-B, with
            // no separate entry for RES-A.
            Assert.Equal("10.0.0.1RES-Atester1", (string)usage["Reservation"][Reservations[0]]["Used By"]);
            Assert.Equal(2, (int)usage["Client"]["10.0.0.1RES-Atester1"]["Products"]["P2"]);
            Assert.Equal(new[] { Reservations[0], "10.0.0.2RES-Btester1" }, usage["Key"]["LicenseInfo"]["P2"]["Used By"].Children<JProperty>().Select(p => p.Name));
        }

        [Fact]
        public void ReservationsForAFullProductAreRedistributedAmongItsUsers()
        {
            // Both clients share one IP, and their two requests fill P2's two seats before any
            // reservation exists.
            string first = Connect("SHARED-1", "10.0.0.5");
            string second = Connect("SHARED-2", "10.0.0.5");
            Assert.True(Request("P2", first));
            Assert.True(Request("P2", second));

            // Two reservations matching that IP are accepted although P2 is full; a third, with no
            // seat left to reserve, returns 3.
            Assert.Equal(0, Reserve(Reservation("P2", ip: "10.0.0.5")));
            Assert.Equal(0, Reserve(Reservation("P2", ip: "10.0.0.5")));
            Assert.Equal(3, Reserve(Reservation("P2", ip: "10.0.0.5")));

            var usage = ServerFixture.Usage();
            // Each reservation goes to a different one of the two users. The result is sorted
            // because which user gets which reservation is not checked. The key then lists only
            // the two reservations as holders, so the clients' own seats were folded into them.
            Assert.Equal(new[] { "10.0.0.5SHARED-1tester1", "10.0.0.5SHARED-2tester1" }, Reservations.Select(r => (string)usage["Reservation"][r]["Used By"]).OrderBy(x => x));
            Assert.Equal(Reservations, usage["Key"]["LicenseInfo"]["P2"]["Used By"].Children<JProperty>().Select(p => p.Name));
        }

        [Fact]
        public void AReservationMatchesByIpMacOrComputerNameAndStrictlyOnAllItNames()
        {
            // Each tuple holds the reservation, computer name, IP, client MAC list and whether P1
            // must be granted. A MAC given with colons in lower case matches the same address
            // upper-cased without separators in a space-separated list, and a computer-name list
            // matches any one name. Without Strict Match one matching field is enough; with it,
            // the client's MAC has to match too.
            var cases = new[]
            {
                (Reservation("P1", ip: "10.0.1.1"), "ANY-PC", "10.0.1.1", "", true),
                (Reservation("P1", ip: "10.0.1.1"), "ANY-PC", "10.0.1.2", "", false),
                (Reservation("P1", mac: "aa:bb:cc:dd:ee:ff"), "ANY-PC", "10.0.1.3", "001122334455 AABBCCDDEEFF", true),
                (Reservation("P1", computerName: "NAMED-PC OTHER-PC"), "OTHER-PC", "10.0.1.4", "", true),
                (Reservation("P1", ip: "10.0.1.5", mac: "AABBCCDDEEFF"), "ANY-PC", "10.0.1.5", "", true),
                (Reservation("P1", ip: "10.0.1.6", mac: "AABBCCDDEEFF", strict: true), "ANY-PC", "10.0.1.6", "", false),
                (Reservation("P1", ip: "10.0.1.7", mac: "AABBCCDDEEFF", strict: true), "ANY-PC", "10.0.1.7", "AABBCCDDEEFF", true),
            };
            foreach (var (reservation, computerName, ip, mac, granted) in cases)
            {
                // P1 has one seat, held by the reservation once added, so a grant here can only
                // come through the reservation.
                Assert.Equal(0, Reserve(reservation));
                // The reservation's JSON is the failure message, naming the case that broke.
                Assert.True(granted == Request("P1", Connect(computerName, ip, mac)), reservation.ToString());
                // Removing the reservation and connection frees P1's only seat for the next case.
                // Clearing the lists keeps the final Dispose from removing them a second time.
                Dispose();
                Reservations.Clear();
                Connections.Clear();
            }
        }

        [Fact]
        public void AReservationByDirectoryObjectGoesOnlyToClientsThatCarryIt()
        {
            // Adds one directory entry of type 1, carrying the given SID, to an ordinary client.
            JObject UserOf(string computerName, string sid)
            {
                var client = TestClient.ClientJson(computerName);
                client["UserADInfo"] = new JArray(new JObject { ["SID"] = sid, ["Type"] = 1 });
                return client;
            }
            string outsider = Connect(UserOf("AD-OUTSIDER", "S-1-5-21-7-2200"), "10.0.3.1");
            string member = Connect(UserOf("AD-MEMBER", "S-1-5-21-7-1105"), "10.0.3.2");
            var reservation = Reservation("P1");
            // The criterion names only a SID, with type 2, and is expected to match the client
            // whose directory entries carry that SID.
            reservation["AD Criteria"] = new JArray(new JObject { ["SID"] = "S-1-5-21-7-1105", ["Type"] = 2 });
            Assert.Equal(0, Reserve(reservation));

            // P1's only seat is held by the reservation, so the client without the SID is refused
            // and the one with it is granted.
            Assert.False(Request("P1", outsider));
            Assert.True(Request("P1", member));
            // The two ADObjects differ only in the second argument, one of them null. They must
            // hash and compare equal for the set to end with a single member.
            Assert.Single(new HashSet<AlviZo.ADObject>
            {
                new AlviZo.ADObject("", "<GUID=1>", "S-1-5-21-7-1105", "", "", AlviZo.ADObject.ObjectType.Group),
                new AlviZo.ADObject("", null, "S-1-5-21-7-1105", "", "", AlviZo.ADObject.ObjectType.Group),
            });
        }

        [Fact]
        public void AClientOwnsOnlyConnectionsMadeUnderItsOwnHandle()
        {
            // Both sessions are on the same computer and IP and differ only in user name and
            // session ID.
            JObject Session(string user, string session) => new JObject { ["ComputerName"] = "JENS-PC", ["UserName"] = user, ["SessionID"] = session, ["MacString"] = "" };
            string jens = Connect(Session("jens", "2"), "10.0.4.1");
            string jens2 = Connect(Session("jens2", "5"), "10.0.4.1");
            string third = Connect("THIRD-PC", "10.0.4.2");

            // Only the second session and a third client take P2, which fills both seats; the
            // first session holds nothing.
            Assert.True(Request("P2", jens2));
            Assert.True(Request("P2", third));

            LicenseHandlerAPI.Instance.RemoveConnection(jens);
            // The first session's client key is its IP, computer name, user name and session ID
            // run together. That spells the same as the second session's IP, computer name and
            // user name without a session ID. After the first connection is removed, that key must
            // be gone even though the second session still holds a seat.
            Assert.Null(ServerFixture.Usage()["Client"]["10.0.4.1JENS-PCjens2"]);
        }

        [Fact]
        public void AddingAReservationCleansItsIpAndMacLists()
        {
            // The IP list mixes a comma-and-space, a bare comma and an entry that is not an
            // address. The MAC list mixes colon and dash separators, lower case, and entries that
            // are not whole addresses.
            Assert.Equal(0, Reserve(Reservation("P2", ip: "10.0.0.1, bogus,10.0.0.2", mac: "aa:bb:cc:dd:ee:ff,123,00-11")));

            var stored = ServerFixture.Usage()["Reservation"][Reservations[0]];
            // Valid IPs are kept in order, each followed by a space. The MAC is stored upper-cased
            // with its separators removed, and 123 and 00-11 are dropped.
            Assert.Equal("10.0.0.1 10.0.0.2 ", (string)stored["IP"]);
            Assert.Equal("AABBCCDDEEFF ", (string)stored["MacString"]);
            // With nothing left after cleaning, the reservation is refused with code 2.
            Assert.Equal(2, Reserve(Reservation("P2", ip: "bogus", mac: "123")));
        }

        [Fact]
        public void DenialsAreLoggedOncePer15SecondsAConnectionAndKeptForADayWhileServerDisabledProductsPass()
        {
            // The denial list is read once here and checked again at the end. An entry keyed by a
            // Unix-millisecond time one second more than a day old is written into it, and the
            // test expects that entry to be gone after the next denial.
            LicenseHandlerAPI.Instance.GetLicenseUsage(out _, out _, out _, out _, out JObject denied);
            long dayAgo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 24L * 60 * 60 * 1000 - 1000;
            denied[dayAgo.ToString()] = new JObject { ["ConnectionID"] = "long gone" };
            string holder = Connect("HOLDER", "10.0.2.1");
            string first = Connect("DENIED-1", "10.0.2.2");
            string second = Connect("DENIED-2", "10.0.2.3");
            // HOLDER fills P1's single seat, so both DENIED clients will be refused it.
            Assert.True(Request("P1", holder));

            string Grant(string products, string connection)
            {
                // The multi-product overload takes a space-separated list. It returns the granted
                // IDs and the denied product names as space-terminated strings.
                LicenseHandlerAPI.Instance.GetProductAllowance(out string granted, out _, out string deniedNames, products, connection);
                return granted + "/ " + deniedNames;
            }
            // P3 carries the LicenseServerDisabled custom value and is granted. P1 is denied under
            // its name, Product One, and NOPE, unknown to the licence, is denied under its ID.
            Assert.Equal("P3 / Product One NOPE ", Grant("P1 P3 NOPE", first));
            // A second refusal for the same connection straight after the first is still a
            // refusal, but it must not add another denial entry.
            Assert.Equal("/ Product One ", Grant("P1", first));
            Assert.Equal("/ Product One ", Grant("P1", second));

            Assert.Null(denied[dayAgo.ToString()]);
            var entries = denied.Children<JProperty>().Select(p => p.Value).ToList();
            // There is exactly one entry for each connection: the repeat for the first connection
            // within 15 seconds was not logged, while the second connection's first denial was.
            Assert.Single(entries, e => (string)e["ConnectionID"] == first);
            Assert.Single(entries, e => (string)e["ConnectionID"] == second);
            // The logged entry lists product IDs rather than names, and it leaves out P3, which
            // was granted.
            Assert.Equal(new[] { "P1", "NOPE" }, entries.Single(e => (string)e["ConnectionID"] == first)["DeniedProducts"].Values<string>());
        }

        [Fact]
        public void OptionsKeepOnlyWhatEachSourceMaySet()
        {
            // The port is kept so the first assertion can show that SetOptions left it alone.
            int port = OptionHandlerAPI.Instance.GetOptionInt("ConnectionPort");
            try
            {
                // SetOptions stores none of these keys: the port, password, licence file path and
                // Isolation keep their old values, and AllowV7 stays unset.
                OptionHandlerAPI.Instance.SetOptions(new JObject { ["ConnectionPort"] = 1, ["Config Password"] = "x", ["License File Path"] = "elsewhere", ["Isolation"] = true, ["AllowV7"] = 0 }.ToString());
                Assert.Equal(port, OptionHandlerAPI.Instance.GetOptionInt("ConnectionPort"));
                Assert.Equal("", OptionHandlerAPI.Instance.GetOptionString("Config Password"));
                Assert.Equal(Server.LicenceFilePath, OptionHandlerAPI.Instance.GetOptionString("License File Path"));
                Assert.False(OptionHandlerAPI.Instance.GetOptionBool("Isolation"));
                // AllowV7 is still absent, so the supplied default -1 comes back.
                Assert.Equal(-1, OptionHandlerAPI.Instance.GetOptionInt("AllowV7", -1));
                // The install time is expected to be set before this test and to survive the
                // server merge below.
                long installTime = OptionHandlerAPI.Instance.GetOptionLong("License File Install Time");
                Assert.NotEqual(0, installTime);

                // MergeServerOptions does store the password, Isolation and ADEnabled, and it
                // returns true here. The repeat, with those values already in place, returns
                // false.
                Assert.True(OptionHandlerAPI.Instance.MergeServerOptions(new JObject { ["Config Password"] = "from master", ["Isolation"] = true, ["ADEnabled"] = false }.ToString()));
                Assert.Equal("from master", OptionHandlerAPI.Instance.GetOptionString("Config Password"));
                Assert.True(OptionHandlerAPI.Instance.GetOptionBool("Isolation"));
                Assert.False(OptionHandlerAPI.Instance.GetOptionBool("ADEnabled", true));
                Assert.Equal(installTime, OptionHandlerAPI.Instance.GetOptionLong("License File Install Time"));
                Assert.False(OptionHandlerAPI.Instance.MergeServerOptions(new JObject { ["Config Password"] = "from master", ["Isolation"] = true }.ToString()));
            }
            finally
            {
                // The options are restored by writing the fixture's file and reloading it. This
                // drops the merged password and Isolation before later tests run.
                ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = Server.LicenceFilePath });
                OptionHandlerAPI.Instance.LoadOptions();
            }
            Assert.False(OptionHandlerAPI.Instance.GetOptionBool("Isolation"));
            Assert.Equal("", OptionHandlerAPI.Instance.GetOptionString("Config Password"));
        }
    }
}
