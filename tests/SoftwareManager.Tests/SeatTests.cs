/*
 * Drives the licence server end to end over TCP with TestClient, whose messages are MessageMap
 * prefixes followed by a text or JSON payload, and checks each reply string against those
 * prefixes. A client greets, then binds with its ClientJson to get a connection ID, and only then
 * may ask for, release or hand on seats. Closing a TestClient sends SeverConnectionRequest, which
 * frees its seats. Server-side effects are read back through ServerFixture.Usage, and each lock is
 * switched back by repeating the same call in a finally block.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;
using static SoftwareManager.SoftwareManagerService.ConnectionClassTypes;

namespace SoftwareManager.Tests
{
    [Collection(ServerCollection.Name)]
    public class SeatTests
    {
        private readonly ServerFixture Server;
        /// <summary>
        /// These prefixes are compared against whole replies; an accepted product request appends
        /// the granted IDs, each followed by a space.
        /// </summary>
        private static readonly string Accept = TestClient.Map(MessageType.ServerProductAccept);
        private static readonly string Refuse = TestClient.Map(MessageType.ServerRefuse);

        public SeatTests(ServerFixture server)
        {
            Server = server;
        }

        [Fact]
        public void BindingGivesAConnectionIdAndIsRefusedWhileLocked()
        {
            using (var client = new TestClient(Server))
            {
                string id = client.Bind("BIND-PC");
                // The ID is the client key (IP, computer name, user and session run together) with
                // -0 appended.
                Assert.Equal("127.0.0.1BIND-PCtester1-0", id);
            }
            // LockConnections toggles: this call locks, and the one in the finally unlocks even if
            // an assertion fails.
            LicenseHandlerAPI.Instance.LockConnections(out _);
            try
            {
                using (var client = new TestClient(Server))
                {
                    // Only a greeting is sent before the bind is refused. A ping from this unbound
                    // client is then answered with LockNotification instead of a pong.
                    client.Greet();
                    Assert.Equal(Refuse, client.Request(MessageType.ServerBindRequest, TestClient.ClientJson("LOCKED-PC")));
                    Assert.Equal(TestClient.Map(MessageType.LockNotification), client.Request(MessageType.KeepAlivePing));
                }
            }
            finally
            {
                LicenseHandlerAPI.Instance.LockConnections(out _);
            }
        }

        [Fact]
        public void SeatsAreGrantedUpToTheCountAndFreedByReleaseAndByClosing()
        {
            using (var unbound = new TestClient(Server))
            {
                unbound.Greet();
                // A product request before binding gets its own refusal rather than the plain
                // ServerRefuse.
                Assert.Equal(TestClient.Map(MessageType.ServerProductRefuseNotBound), unbound.Request(MessageType.ServerProductRequest, "P1"));
            }
            using (var first = new TestClient(Server))
            {
                first.Bind("SEAT-PC-1");
                // Both P1 and P2 are free; NOPE is left out of the granted list without failing
                // the request.
                Assert.Equal(Accept + "P1 P2 ", first.Request(MessageType.ServerProductRequest, "P1 P2 NOPE"));

                string secondId;
                using (var second = new TestClient(Server))
                {
                    secondId = second.Bind("SEAT-PC-2");
                    // P1 has one seat, and the first client holds it.
                    Assert.Equal(Refuse, second.Request(MessageType.ServerProductRequest, "P1"));
                    // Last picks the newest denial recorded for this connection.
                    var denial = ServerFixture.Usage()["DeniedList"].Values<JProperty>().Select(p => p.Value).Last(d => (string)d["ConnectionID"] == secondId);
                    Assert.Equal(new[] { "P1" }, denial["DeniedProducts"].Values<string>());

                    // Releasing P1 frees the seat, so the second client gets it and the first
                    // client is now refused.
                    Assert.Equal(TestClient.Map(MessageType.Affirmative), first.Request(MessageType.ServerProductRelease, "P1"));
                    Assert.Equal(Accept + "P1 ", second.Request(MessageType.ServerProductRequest, "P1"));
                    Assert.Equal(Refuse, first.Request(MessageType.ServerProductRequest, "P1"));
                }
                // Disposing the second client severs it and waits for the close. Its connection
                // entry is then gone, and its P1 seat is free for the first client again.
                Assert.Null(ServerFixture.Usage()["Connection"][secondId]);
                Assert.Equal(Accept + "P1 ", first.Request(MessageType.ServerProductRequest, "P1"));
            }
        }

        [Fact]
        public void KeepAliveIsAnsweredAndKickedConnectionsAreToldOnTheirNextPing()
        {
            using (var admin = new TestClient(Server))
            using (var client = new TestClient(Server))
            {
                // The admin side only greets and never binds, yet its kick and lock requests are
                // answered with Affirmative.
                admin.Greet();
                string id = client.Bind("KICK-PC");
                Assert.Equal(TestClient.Map(MessageType.KeepAlivePong), client.Request(MessageType.KeepAlivePing));
                // The virtual client made here is named after the connection with -Virt0 appended,
                // and the first kick targets it.
                Assert.StartsWith(TestClient.Map(MessageType.AddVirtualClientAccept), client.Request(MessageType.AddVirtualClient));

                var kickVirtual = new JObject { ["Password"] = "", ["ConnectionID"] = id + "-Virt0", ["Product"] = "P2" };
                Assert.Equal(TestClient.Map(MessageType.Affirmative), admin.Request(MessageType.KickConnectionRequest, kickVirtual));
                // A kicked virtual client is reported on the owner's next ping, with its name
                // after the notification. This happens only once: the ping after that gets a plain
                // pong.
                Assert.Equal(TestClient.Map(MessageType.KickNotification) + id + "-Virt0", client.Request(MessageType.KeepAlivePing));
                Assert.Equal(TestClient.Map(MessageType.KeepAlivePong), client.Request(MessageType.KeepAlivePing));

                var kick = new JObject { ["Password"] = "", ["ConnectionID"] = id, ["Product"] = "P2" };
                Assert.Equal(TestClient.Map(MessageType.Affirmative), admin.Request(MessageType.KickConnectionRequest, kick));
                // Kicking the connection itself gives a notification with nothing appended.
                Assert.Equal(TestClient.Map(MessageType.KickNotification), client.Request(MessageType.KeepAlivePing));

                var lockRequest = new JObject { ["Password"] = "" };
                // LockConn toggles like LockConnections. While locked, the ping reports the lock,
                // and the second LockConn in the finally unlocks.
                Assert.Equal(TestClient.Map(MessageType.Affirmative), admin.Request(MessageType.LockConn, lockRequest));
                try
                {
                    Assert.Equal(TestClient.Map(MessageType.LockNotification), client.Request(MessageType.KeepAlivePing));
                }
                finally
                {
                    Assert.Equal(TestClient.Map(MessageType.Affirmative), admin.Request(MessageType.LockConn, lockRequest));
                }
                // Once unlocked, the kicked connection is still told of the kick on its ping.
                Assert.Equal(TestClient.Map(MessageType.KickNotification), client.Request(MessageType.KeepAlivePing));
            }
        }

        [Fact]
        public void LicenceUsageReportsKeyClientsReservationsConnectionsAndDenials()
        {
            using (var client = new TestClient(Server))
            {
                string id = client.Bind("USAGE-PC");
                client.Request(MessageType.ServerProductRequest, "P2");
                // The JSON command returns the same sections as ServerFixture.Usage, plus a Reply
                // field naming the command.
                var usage = JObject.Parse(client.Request(MessageType.LicenseJSONCmdRequest, new JObject { ["Command"] = "GetLicenseUsage" }));

                Assert.Equal("GetLicenseUsage", (string)usage["Reply"]);
                // The connection entry is keyed by the connection ID. The client entry and the
                // key's holder list use the client key, without -0.
                Assert.Equal(1, (int)usage["Connection"][id]["Products"]["P2"]);
                Assert.Equal(1, (int)usage["Client"]["127.0.0.1USAGE-PCtester1"]["Products"]["P2"]);
                Assert.Equal(1, (int)usage["Key"]["LicenseInfo"]["P2"]["Used By"]["127.0.0.1USAGE-PCtester1"]);
                Assert.IsType<JObject>(usage["Reservation"]);
                Assert.IsType<JObject>(usage["DeniedList"]);
            }
        }

        [Fact]
        public void VirtualClientsTakeAndReleaseSeatsOfTheirOwn()
        {
            using (var client = new TestClient(Server))
            {
                string id = client.Bind("VIRTUAL-PC");
                string accepted = TestClient.Map(MessageType.AddVirtualClientAccept);
                string reply = client.Request(MessageType.AddVirtualClient);
                Assert.StartsWith(accepted, reply);
                // The reply is the accept prefix followed by JSON naming the new virtual client.
                string name = (string)JObject.Parse(reply.Substring(accepted.Length))["VirtualClientName"];
                Assert.Equal(id + "-Virt0", name);

                // P1's single seat goes to the virtual client under its own name, and the IP given
                // here is recorded on its client entry.
                var request = new JObject { ["VirtualClientName"] = name, ["RequestedProduct"] = "P1", ["VirtualClientIP"] = "10.1.2.3" };
                string productAccepted = TestClient.Map(MessageType.AddVirtualClientProductAccept);
                reply = client.Request(MessageType.AddVirtualClientProduct, request);
                Assert.StartsWith(productAccepted, reply);
                // The granted product comes back as a space-terminated list.
                Assert.Equal("P1 ", (string)JObject.Parse(reply.Substring(productAccepted.Length))["RequestedProduct"]);
                Assert.Equal(1, (int)ServerFixture.Usage()["Key"]["LicenseInfo"]["P1"]["Used By"][name]);
                Assert.Equal("10.1.2.3", (string)ServerFixture.Usage()["Client"][name]["Virtual Client IP"]);
                request["RequestedProduct"] = "P2";
                Assert.StartsWith(productAccepted, client.Request(MessageType.AddVirtualClientProduct, request));
                // Asking for P2 under the same virtual name is accepted and leaves P1's count for
                // that name at 1.
                Assert.Equal(1, (int)ServerFixture.Usage()["Key"]["LicenseInfo"]["P1"]["Used By"][name]);

                request["RequestedProduct"] = "P1";
                request["VirtualClientName"] = id + "-Virt1";
                // No -Virt1 was ever created for this connection, so the request is refused.
                Assert.Equal(Refuse, client.Request(MessageType.AddVirtualClientProduct, request));

                request["VirtualClientName"] = name;
                // Removing the product frees P1 under the virtual name; removing the virtual
                // client then drops its client entry.
                Assert.Equal(TestClient.Map(MessageType.Affirmative), client.Request(MessageType.RemoveVirtualClientProduct, request));
                Assert.Null(ServerFixture.Usage()["Key"]["LicenseInfo"]["P1"]["Used By"][name]);
                Assert.Equal(TestClient.Map(MessageType.Affirmative), client.Request(MessageType.RemoveVirtualClient, request));
                Assert.Null(ServerFixture.Usage()["Client"][name]);
            }
        }
    }
}
