/*
 * Checks the server's network entry points against the shared fixture. These are the UDP discovery
 * answer, the greeting and framing of encrypted messages, and the timeout for a connection that
 * never identifies. Also covered are the compressed info query and how a slave whose master is
 * unreachable becomes master. The last two tests set the server mode through the option handler
 * singleton and read it back after the server has acted.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;
using static SoftwareManager.SoftwareManagerService.ConnectionClassTypes;

namespace SoftwareManager.Tests
{
    [Collection(ServerCollection.Name)]
    public class DiscoveryAndHandshakeTests
    {
        private readonly ServerFixture Server;

        public DiscoveryAndHandshakeTests(ServerFixture server)
        {
            Server = server;
        }

        [Fact]
        public void DiscoveryDatagramIsAnsweredWithIdentifierPortAndCheck()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The timeout makes the test fail rather than hang if no answer arrives.
                udp.Client.ReceiveTimeout = 5000;
                // The datagram goes to port 4451 on loopback; 9 is its length in bytes.
                udp.Send(Encoding.Default.GetBytes("Hughardg!"), 9, new IPEndPoint(IPAddress.Loopback, 4451));
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] answer = udp.Receive(ref from);

                // Expected answer: a fixed tag, the instance identifier, and the TCP port as two
                // bytes in machine byte order. The first two bytes of the SHA1 of all that follow.
                byte[] body = Encoding.Default.GetBytes("HUADR!!!").Concat(Server.InstanceIdentifier).Concat(BitConverter.GetBytes((ushort)Server.Port)).ToArray();
                byte[] check = SHA1.Create().ComputeHash(body).Take(2).ToArray();
                Assert.Equal(body.Concat(check).ToArray(), answer);
            }
        }

        [Fact]
        public void StrapGreetingUnknownMessageAndSever()
        {
            using (var client = new TestClient(Server))
            {
                client.Greet();

                // Two messages in one write are answered one by one: the nonce goes up once for each message and each reply.
                byte[] Frame(string message, int nonce)
                {
                    // A frame holds the nonce as four bytes ahead of the message text, encrypted
                    // with the connection's AES key and IV. A four-byte unsigned length of the
                    // encrypted data is put in front.
                    DLLWrapper.EncryptData(out byte[] encrypted, BitConverter.GetBytes(nonce).Concat(TestClient.Bytes(message)).ToArray(), client.Socket.AESParam.AESKey, client.Socket.AESParam.AESIv);
                    return BitConverter.GetBytes((uint)encrypted.Length).Concat(encrypted).ToArray();
                }
                int first = client.Socket.Nonce;
                string ping = TestClient.Map(MessageType.KeepAlivePing);
                // Both pings go out in one send, with nonces first and first+2. The replies are
                // expected to carry first+1 and first+3, so the client's nonce is set before each
                // receive.
                client.Socket.LeSoc.Send(Frame(ping, first).Concat(Frame(ping, first + 2)).ToArray());
                client.Socket.SetNonce(first + 1);
                Assert.Equal(TestClient.Map(MessageType.KeepAlivePong), TestClient.Text(client.Receive()));
                client.Socket.SetNonce(first + 3);
                Assert.Equal(TestClient.Map(MessageType.KeepAlivePong), TestClient.Text(client.Receive()));

                // Unknown text gets the Unrecognized reply, which arrives compressed and is
                // unzipped here.
                client.Send(TestClient.Bytes("Nobody knows this message."));
                Assert.Equal(TestClient.Map(MessageType.Unrecognized), TestClient.Unzip(client.Receive()));
                client.Send(TestClient.Bytes(TestClient.Map(MessageType.SeverConnectionRequest)));
                // A sever request makes the server close the connection within five seconds.
                Assert.True(client.WaitUntilClosed(5000));
            }
        }

        [Fact]
        public void ConnectionThatNeverIdentifiesIsClosedAfterTheTimeout()
        {
            using (var client = new TestClient(Server))
            {
                Assert.True(client.Socket.IsConnected());
                // A client that never sends a greeting is disconnected by the server; the wait
                // allows up to 15 seconds.
                Assert.True(client.WaitUntilClosed(15000));
            }
        }

        [Fact]
        public void InfoQueryReturnsTheCompressedServerInformation()
        {
            using (var client = new TestClient(Server))
            {
                // The info greeting is answered first. The info query's reply is zipped JSON.
                Assert.Equal(TestClient.Map(MessageType.InfoGreetingResponse), client.Request(MessageType.InfoGreeting));
                var info = JObject.Parse(TestClient.Unzip(client.RequestBytes(MessageType.InfoQuery)));

                // The licence id and computer SHA come from the fixture's data. Each named section
                // of the info must be a JSON object.
                Assert.Equal("LICENCE-ID-1", (string)info["KeyJson"]["License ID"]);
                Assert.Equal(ServerFixture.ComputerSha, (string)info["ComputerSHA"]);
                Assert.False((bool)info["Locked"]);
                foreach (var part in new[] { "ClientJson", "ReservationJson", "ConnectionJson", "ServerOptions" })
                    Assert.IsType<JObject>(info[part]);
            }
        }

        /// <summary>
        /// A slave configuration whose master port comes from FreeTcpPort, so no master answers on
        /// loopback.
        /// </summary>
        private static ServerModeStruct SlaveOfAClosedPort() =>
            new ServerModeStruct { Mode = ServerMode.Slave, MasterIP = "127.0.0.1", MasterPort = ServerFixture.FreeTcpPort(), LocalIP = "127.0.0.1", MasterStartTime = 5 };

        [Fact]
        public void WithNoOtherServerFoundARescanMakesTheServerMasterThroughMasterFail()
        {
            OptionHandlerAPI.Instance.SetServerMode(SlaveOfAClosedPort());
            // Debug logging is on around the rescan for the log entry checked below, and is
            // switched off in finally whatever the rescan does.
            BaseClass.DoDebugLogging = true;
            try
            {
                ConnectionHandlerAPI.Instance.RescanForServers();
            }
            finally
            {
                BaseClass.DoDebugLogging = false;
            }

            OptionHandlerAPI.Instance.GetServerMode(out var mode);
            // After MasterFail the mode is master with a start time of 0, and every other field is
            // compared at its default through Equals.
            Assert.True(mode.Equals(new ServerModeStruct { Mode = ServerMode.Master, MasterStartTime = 0 }));
            Assert.Contains(TestLogs.Entries(Server.Log), e => e.Message.StartsWith("We are in the MasterFail procedure."));
        }

        [Fact]
        public void ASlaveWhoseMasterCannotBeReachedServesItsClientsItself()
        {
            OptionHandlerAPI.Instance.SetServerMode(SlaveOfAClosedPort());
            using (var client = new TestClient(Server))
            {
                // Binding still succeeds and returns the IP, the computer name, tester1 and -0
                // joined together. Afterwards the server reports itself as master.
                Assert.Equal("127.0.0.1SLAVE-PCtester1-0", client.Bind("SLAVE-PC"));
            }
            OptionHandlerAPI.Instance.GetServerMode(out var mode);
            Assert.Equal(ServerMode.Master, mode.Mode);
        }
    }
}
