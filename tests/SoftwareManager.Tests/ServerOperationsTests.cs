/*
 * Covers the server's operations beyond seats: the software update announcement and installer
 * stream, the backup server list and directory request, the peer server greeting with its licence,
 * option and reservation exchange, and the service's periodic timer. MakeInstaller compiles tiny
 * executables with versioned file resources into the update folder for the server to find. The
 * installer stream is read straight from the underlying socket with ReadExactly and BigEndian,
 * because it arrives as framed raw bytes. Tests that change the update folder, licence info or
 * options file restore them in finally blocks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;
using static SoftwareManager.SoftwareManagerService.ConnectionClassTypes;

namespace SoftwareManager.Tests
{
    [Collection(ServerCollection.Name)]
    public class ServerOperationsTests
    {
        private readonly ServerFixture Server;

        public ServerOperationsTests(ServerFixture server)
        {
            Server = server;
        }

        // A small program whose version resource names DALRIVO, as an installer's does.
        private static void MakeInstaller(string name, string version)
        {
            // Only the file version changes between calls, and the file name the caller passes
            // carries the same version.
            string source = "[assembly: System.Reflection.AssemblyProduct(\"DALRIVO Software\")]\n"
                + "[assembly: System.Reflection.AssemblyCompany(\"DALRIVO AS\")]\n"
                + "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n"
                + "class Installer { static void Main() { } }\n";
            // GenerateExecutable writes an .exe straight into the update folder; any compile error
            // fails the test.
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(ServerFixture.UpdateFolder, name) };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.Empty(result.Errors);
        }

        private static byte[] ReadExactly(Socket socket, int count)
        {
            var data = new byte[count];
            // Socket.Receive may return fewer bytes than asked for, so it is called repeatedly
            // until count bytes have arrived.
            for (int read = 0; read < count;)
                read += socket.Receive(data, read, count - read, SocketFlags.None);
            return data;
        }

        /// <summary>
        /// Reads four bytes as a big-endian int; for example, 0, 0, 1, 2 gives 258.
        /// </summary>
        private static int BigEndian(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

        [Fact]
        public void NewestInstallerIsAnnouncedAndStreamed()
        {
            Directory.CreateDirectory(ServerFixture.UpdateFolder);
            try
            {
                using (var client = new TestClient(Server))
                {
                    client.Greet();
                    // With the folder empty, the gzip JSON announcement reports availversion 0.
                    var none = JObject.Parse(TestClient.Unzip(client.RequestBytes(MessageType.AvailableSWUpdate)));
                    Assert.Equal(0, (int)none["availversion"]);
                    client.Send(TestClient.Bytes(TestClient.Map(MessageType.SendLatestSWInstaller)));
                    // A request for the installer when there is nothing to send is answered by an
                    // eight-byte header whose last four bytes read as zero.
                    Assert.Equal(new byte[] { 8, 8, 8, 3, 0, 0, 0, 0 }, ReadExactly(client.Socket.LeSoc, 8));

                    // Of the three versions, 3.1.0 is the newest, and it is the one announced and
                    // sent.
                    MakeInstaller("Setup-2.9.5.exe", "2.9.5");
                    MakeInstaller("Setup-2.9.15.exe", "2.9.15");
                    MakeInstaller("Setup-3.1.0.exe", "3.1.0");
                    byte[] newest = File.ReadAllBytes(ServerFixture.UpdateFolder + "\\Setup-3.1.0.exe");

                    var available = JObject.Parse(TestClient.Unzip(client.RequestBytes(MessageType.AvailableSWUpdate)));
                    // Version 3.1.0 is announced as 310, together with its file name and size.
                    Assert.Equal(310, (int)available["availversion"]);
                    Assert.Equal("Setup-3.1.0.exe", (string)available["filename"]);
                    Assert.Equal(newest.Length, (long)available["filesize"]);

                    client.Send(TestClient.Bytes(TestClient.Map(MessageType.SendLatestSWInstaller)));
                    byte[] header = ReadExactly(client.Socket.LeSoc, 8);
                    // A start header gives the total length. Chunks then follow, each with its own
                    // header and length, until the whole file has arrived; the result must match
                    // byte for byte.
                    Assert.Equal(new byte[] { 8, 8, 8, 1 }, header.Take(4));
                    Assert.Equal(newest.Length, BigEndian(header, 4));
                    var received = new List<byte>();
                    while (received.Count < newest.Length)
                    {
                        byte[] chunkHeader = ReadExactly(client.Socket.LeSoc, 8);
                        Assert.Equal(new byte[] { 8, 8, 8, 4 }, chunkHeader.Take(4));
                        received.AddRange(ReadExactly(client.Socket.LeSoc, BigEndian(chunkHeader, 4)));
                    }
                    Assert.Equal(newest, received);
                }
            }
            finally
            {
                Directory.Delete(ServerFixture.UpdateFolder, true);
            }
        }

        [Fact]
        public void BackupServerListAndDirectoryAreAnswered()
        {
            using (var client = new TestClient(Server))
            {
                client.Greet();
                string response = TestClient.Map(MessageType.BackupServerListResponse);
                string reply = client.Request(MessageType.BackupServerListRequest);
                Assert.StartsWith(response, reply);
                ConnectionHandlerAPI.Instance.GetServerConnections(out var servers, "127.0.0.1");
                // The list after the prefix must equal what GetServerConnections gives for
                // 127.0.0.1.
                Assert.Equal(servers, JsonConvert.DeserializeObject<List<string>>(reply.Substring(response.Length)));

                // The directory request is refused on this server.
                Assert.Equal(TestClient.Map(MessageType.ServerRefuse), client.Request(MessageType.GetADDirectory));
            }
        }

        [Fact]
        public void PeerServerIsGreetedAndExchangesLicenceOptionsAndReservations()
        {
            // A link to the peer that cannot be made, on a thread of its own as the scan starts it.
            var link = new Thread(ConnectionHandlerAPI.Instance.StartLinkToServer) { IsBackground = true };
            // FreeTcpPort gives a port that nothing listens on, so the link attempt fails and the
            // thread ends.
            link.Start(new ConnectionHandlerAPI.ServerConnectionParameters("127.0.0.1", ServerFixture.FreeTcpPort(), "127.0.0.1", "PEER-SHA"));
            Assert.True(link.Join(10000), "the link attempt ended");
            using (var peer = new TestClient(Server))
            {
                // The greeting carries the peer's SHA and is answered with this server's
                // ComputerSha; after it, exactly one server connection is listed.
                Assert.Equal(TestClient.Map(MessageType.ServerGreetingResponse) + ServerFixture.ComputerSha, peer.Request(MessageType.ServerGreeting, "PEER-SHA"));
                ConnectionHandlerAPI.Instance.GetServerConnections(out var servers, "127.0.0.1");
                Assert.Single(servers);

                byte[] peerFile = TestClient.Bytes("the peer's licence bytes");
                // The message is the prefix, then the peer's install time as eight bytes in
                // BitConverter's machine order, then the peer's licence file bytes.
                byte[] Exchange(long installTime) => TestClient.Bytes(TestClient.Map(MessageType.ServerKeyExchangeInitiate)).Concat(BitConverter.GetBytes(installTime)).Concat(peerFile).ToArray();

                // With an install time of 0, the server answers in the same layout with its own
                // install time and its own licence file.
                peer.Send(Exchange(0));
                byte[] ours = peer.Receive();
                int prefix = TestClient.Map(MessageType.ServerKeyExchangeInitiate).Length;
                Assert.Equal(TestClient.Map(MessageType.ServerKeyExchangeInitiate), TestClient.Text(ours.Take(prefix).ToArray()));
                Assert.Equal(OptionHandlerAPI.Instance.GetOptionLong("License File Install Time"), BitConverter.ToInt64(ours, prefix));
                Assert.Equal(File.ReadAllBytes(Server.LicenceFilePath), ours.Skip(prefix + 8));

                // With long.MaxValue as the install time, the server answers instead with
                // ServerSetupExchangeInitiateFirst and its options as JSON.
                peer.Send(Exchange(long.MaxValue));
                string options = TestClient.Text(peer.Receive());
                string first = TestClient.Map(MessageType.ServerSetupExchangeInitiateFirst);
                Assert.StartsWith(first, options);
                Assert.Equal(Server.LicenceFilePath, (string)JObject.Parse(options.Substring(first.Length))["License File Path"]);

                string dictate = TestClient.Map(MessageType.ServerReservationsDictate);
                // The reservations come back after the dictate prefix, as the same JSON as the
                // usage snapshot.
                string reservations = peer.Request(MessageType.ServerReservationsRequest);
                Assert.StartsWith(dictate, reservations);
                Assert.Equal(ServerFixture.Usage()["Reservation"], JObject.Parse(reservations.Substring(dictate.Length)));
            }
            // Once the peer has closed, GetServerConnections with an empty address returns none.
            ConnectionHandlerAPI.Instance.GetServerConnections(out var left, "");
            Assert.Empty(left);
        }

        [Fact]
        public void PeriodicMaintenanceWarnsOfExpiryEndsTheOldServerRescansAndReloadsOptions()
        {
            var log = TestLogs.Create("Maintenance Test");
            // The service has its own log, so the timer's warnings can be read back.
            var service = new SoftwareManagerService(log);
            string oldServer = Path.Combine(Path.GetTempPath(), OldServerKiller.OldServerProcessName);
            // The sleep program, copied under the old server's process name, gives OnTimer a
            // running process of that name to end.
            File.Copy("/bin/sleep", oldServer, true);
            var expired = JObject.Parse(ServerFixture.LicenceInfo);
            // With this expiry date the timer is expected to log the expiry warning.
            expired["ExpiryDate"] = 1000;
            try
            {
                // The licence handler is re-initialised with the expired copy before the first
                // timer run and with the normal info before the second.
                LicenseHandlerAPI.Instance.Init(expired.ToString(), ServerFixture.ComputerSha, Server.Log);
                service.OnTimer(null, null);
                Assert.Contains(TestLogs.Entries(log), e => e.Message == "License has expired!" && e.EntryType == EventLogEntryType.Warning);

                LicenseHandlerAPI.Instance.Init(ServerFixture.LicenceInfo, ServerFixture.ComputerSha, Server.Log);
                // The process sleeps for 60 seconds, well past the five-second wait, so it can
                // only end in time if the timer ends it.
                using (var running = Process.Start(oldServer, "60"))
                {
                    var options = ServerFixture.ReadOptionsFile("LicenseServer.Json");
                    options["DebugLog"] = true;
                    // DebugLog is set only in the file and the server mode is reset to its
                    // default. The second timer run must therefore reload the options and rescan
                    // to turn debug logging on and reach Master.
                    ServerFixture.WriteOptionsFile("LicenseServer.Json", options);
                    OptionHandlerAPI.Instance.SetServerMode(new ServerModeStruct());

                    service.OnTimer(null, null);

                    Assert.True(running.WaitForExit(5000));
                    Assert.True(BaseClass.DoDebugLogging);
                    OptionHandlerAPI.Instance.GetServerMode(out var mode);
                    Assert.Equal(ServerMode.Master, mode.Mode);
                }
            }
            finally
            {
                // Every change is undone even if an assertion failed: the licence info, the
                // options file and loaded options, the static debug flag and the copied program.
                LicenseHandlerAPI.Instance.Init(ServerFixture.LicenceInfo, ServerFixture.ComputerSha, Server.Log);
                ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = Server.LicenceFilePath });
                OptionHandlerAPI.Instance.LoadOptions();
                BaseClass.DoDebugLogging = false;
                File.Delete(oldServer);
            }
        }
    }
}
