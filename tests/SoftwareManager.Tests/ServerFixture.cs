/*
 * Starts one licence server for every test class in the Licence server collection and tears it
 * down after the last one, since the handlers it drives are reached through static Instance
 * properties. The constructor writes a licence file and an options file pointing at it, loads the
 * options, sets a free TCP port and initialises the licence handler from LicenceInfo. It then
 * starts the broadcast responder and the listening thread and resolves server connections.
 * TestClient reaches that server through SocketForRelay: it connects, swaps in a fresh AES key
 * with ConnectionStrap, then sends one encrypted request per call and waits for the reply that the
 * receive callback queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;
using static SoftwareManager.SoftwareManagerService.ConnectionClassTypes;

namespace SoftwareManager.Tests
{
    /// <summary>
    /// xUnit shares one ServerFixture among all classes that name this collection and runs their
    /// tests one at a time, so each test sees the server state the previous one left.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
        public const string Name = "Licence server";
    }

    // Does what SoftwareManagerService.Run() does once GetLicenseFromFile has succeeded, with the
    // licence info that the licence library would hand over, on a free TCP port.
    public sealed class ServerFixture : IDisposable
    {
        public const string ComputerSha = "SERVER-UNDER-TEST-SHA";
        /// <summary>
        /// P1 has one seat, P2 two, and P3 five with the LicenseServerDisabled custom value; the
        /// tests rely on these counts.
        /// </summary>
        public static readonly string LicenceInfo = new JObject
        {
            ["LicenseInfo"] = new JObject
            {
                ["P1"] = new JObject { ["Name"] = "Product One", ["Count"] = 1, ["Custom"] = "" },
                ["P2"] = new JObject { ["Name"] = "Product Two", ["Count"] = 2, ["Custom"] = "" },
                ["P3"] = new JObject { ["Name"] = "Product Three", ["Count"] = 5, ["Custom"] = "LicenseServerDisabled" },
            },
            ["ExpiryDate"] = 0,
            ["ExpiryDateDealer"] = 0,
            ["License ID"] = "LICENCE-ID-1",
        }.ToString();

        // The folders the code writes to, spelt as the code spells them.
        public static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string OptionsFolder = CommonData + "\\DALRIVO AS\\Software Manager";
        public static readonly string UpdateFolder = CommonData + "\\CIMCO AS\\DALRIVO Update";

        public readonly EventLog Log;
        public readonly int Port;
        /// <summary>
        /// Handed to the broadcast responder along with the TCP port.
        /// </summary>
        public readonly byte[] InstanceIdentifier = { 1, 2, 3, 4, 5, 6, 7, 8 };
        /// <summary>
        /// The process ID keeps this file apart from the files of other test runs on the same
        /// machine.
        /// </summary>
        public readonly string LicenceFilePath = Path.Combine(Path.GetTempPath(), "SoftwareManager.Tests.licence." + Process.GetCurrentProcess().Id);
        private readonly BroadcastHandler Responder;

        public ServerFixture()
        {
            // Dispose deletes both folders recursively, so the fixture refuses to start where
            // either one already exists.
            Assert.False(Directory.Exists(CommonData + "\\DALRIVO AS"), "the tests need a machine without licence server data");
            Assert.False(Directory.Exists(CommonData + "\\CIMCO AS"), "the tests need a machine without licence server data");
            Log = TestLogs.Create("Licence Server Tests");
            // Only the bytes matter: the peer exchange test compares them with what the server
            // sends.
            File.WriteAllBytes(LicenceFilePath, Encoding.ASCII.GetBytes("not a licence key, only bytes to hand on"));
            // LoadOptions below reads this file, so it has to be written first.
            WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = LicenceFilePath });

            DLLWrapper = new LicenseDLLWrapper(false);
            OptionHandlerAPI.Instance.LoadOptions();
            OptionHandlerAPI.Instance.SetServerMode(new ServerModeStruct());
            Port = FreeTcpPort();
            ConnectionHandlerAPI.Instance.SetTCPPort((ushort)Port);
            ConnectionHandlerAPI.Instance.SetEventLog(Log);
            // The licence handler is initialised from the JSON info and server SHA directly,
            // without reading the licence file.
            LicenseHandlerAPI.Instance.Init(LicenceInfo, ComputerSha, Log);

            Responder = new BroadcastHandler(Log);
            // The responder is given the TCP port and the identifier to announce.
            Responder.StartResponder(4451, (ushort)Port, InstanceIdentifier);
            // The thread is a background thread, so listening cannot keep the test process alive.
            new Thread(ConnectionHandlerAPI.Instance.StartListening) { IsBackground = true }.Start();
            ConnectionHandlerAPI.Instance.ResolveServerConnections();
        }

        public static int FreeTcpPort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, leaving
            // the port for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WriteOptionsFile(string name, JObject options)
        {
            Directory.CreateDirectory(OptionsFolder);
            // The path is joined with a backslash, as the server code joins it, rather than with
            // Path.Combine.
            File.WriteAllText(OptionsFolder + "\\" + name, options.ToString());
        }

        public static JObject ReadOptionsFile(string name) => JObject.Parse(File.ReadAllText(OptionsFolder + "\\" + name));

        public static JObject Usage()
        {
            LicenseHandlerAPI.Instance.GetLicenseUsage(out var key, out var client, out var reservation, out var connection, out var denied);
            // Each section is deep-cloned, so the snapshot does not change when later requests
            // alter the handler's state.
            return new JObject { ["Key"] = key.DeepClone(), ["Client"] = client.DeepClone(), ["Reservation"] = reservation.DeepClone(), ["Connection"] = connection.DeepClone(), ["DeniedList"] = denied.DeepClone() };
        }

        public static void SetPassword(string password) => OptionHandlerAPI.Instance.SetOptionString("Config Password", password);

        public void Dispose()
        {
            // The responder is stopped and awaited, listening stops before the remaining
            // connections are killed, and then the files and folders the run wrote are removed.
            Responder.SignalStop();
            Responder.WaitForDone();
            ConnectionHandlerAPI.Instance.StopListening();
            ConnectionHandlerAPI.Instance.KillConnections();
            File.Delete(LicenceFilePath);
            Directory.Delete(CommonData + "\\DALRIVO AS", true);
            if (Directory.Exists(CommonData + "\\CIMCO AS"))
                Directory.Delete(CommonData + "\\CIMCO AS", true);
            TestLogs.Delete();
        }
    }

    // A client of the licence server, on the socket class the service itself uses to reach others.
    public sealed class TestClient : IDisposable
    {
        public readonly SocketForRelay Socket;
        /// <summary>
        /// The socket's receive callback fills this with one entry per decrypted message, and
        /// Receive drains it.
        /// </summary>
        private readonly BlockingCollection<byte[]> Replies = new BlockingCollection<byte[]>();

        public TestClient(ServerFixture server, bool strap = true)
        {
            Socket = new SocketForRelay(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, server.Log);
            var connected = new ManualResetEventSlim();
            // ToArray copies the decrypted bytes, so a queued reply stays whole while the socket
            // receives the next one.
            Socket.SetReceiveCallback(() => Replies.Add(Socket.Plaintext.ToArray()));
            Socket.StartConnection("127.0.0.1", server.Port, "127.0.0.1", 0, connected.Set);
            // StartConnection signals through the callback; five seconds without that signal fails
            // the test.
            Assert.True(connected.Wait(5000), "connected");
            // With strap on, every client can send encrypted requests as soon as it is
            // constructed. The expected reply is Affirmative followed by ConnectionStrap.
            if (strap)
                Assert.Equal(Map(MessageType.Affirmative) + Map(MessageType.ConnectionStrap), Strap());
        }

        public static string Map(MessageType type) => MessageMap[type];

        /// <summary>
        /// Encoding.Default is used in both directions, so Text and Bytes round-trip with the same
        /// encoding.
        /// </summary>
        public static byte[] Bytes(string text) => Encoding.Default.GetBytes(text);

        public static string Text(byte[] bytes) => Encoding.Default.GetString(bytes);

        public static string Unzip(byte[] compressed)
        {
            // Some replies, such as the update announcement, arrive gzip-compressed and are read
            // back as text here.
            using (var zipped = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
            using (var reader = new StreamReader(zipped, Encoding.Default))
                return reader.ReadToEnd();
        }

        // ConnectionStrap under the key the socket has, then the new key for all that follows.
        public string Strap()
        {
            var key = SocketForRelay.SpawnAESParams();
            // The key and IV follow the message prefix and are encrypted with the key the socket
            // has now. SetAESParams switches keys before the reply is read, so the reply is
            // decrypted with the new key.
            Send(Bytes(Map(MessageType.ConnectionStrap)).Concat(key.AESKey).Concat(key.AESIv).ToArray());
            Socket.SetAESParams(key);
            return Text(Receive());
        }

        public void Send(byte[] message) => Socket.SendEncrypted(new List<byte>(message));

        public byte[] Receive(int timeoutMs = 10000)
        {
            // A receive is started for each expected reply; the callback queues it, and TryTake
            // waits up to the timeout.
            Socket.BeginReceive();
            Assert.True(Replies.TryTake(out var reply, timeoutMs), "a reply came");
            return reply;
        }

        public byte[] RequestBytes(MessageType type, string payload = "")
        {
            Send(Bytes(Map(type) + payload));
            return Receive();
        }

        public string Request(MessageType type, string payload = "") => Text(RequestBytes(type, payload));

        public string Request(MessageType type, JObject payload) => Request(type, payload.ToString(Formatting.None));

        public void Greet()
        {
            Assert.Equal(Map(MessageType.ClientGreetingResponse), Request(MessageType.ClientGreeting));
        }

        // Greets as a client and binds it; returns the connection ID.
        public string Bind(string computerName, string macString = "")
        {
            Greet();
            // The reply starts with Affirmative and ServerBindRequest, and the rest is the
            // connection ID.
            var reply = Request(MessageType.ServerBindRequest, ClientJson(computerName, macString));
            string bound = Map(MessageType.Affirmative) + Map(MessageType.ServerBindRequest);
            Assert.StartsWith(bound, reply);
            return reply.Substring(bound.Length);
        }

        public static JObject ClientJson(string computerName, string macString = "") =>
            new JObject { ["ComputerName"] = computerName, ["UserName"] = "tester", ["SessionID"] = "1", ["MacString"] = macString };

        public bool WaitUntilClosed(int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            // IsConnected is polled every 50 ms until the socket closes or the time runs out.
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (!Socket.IsConnected())
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        // Closes as a client closes: SeverConnectionRequest, then the server ends the connection.
        public void Dispose()
        {
            // Only a connected socket is asked to sever. The wait lets the server finish closing
            // before the socket is disposed.
            if (Socket.IsConnected())
            {
                Send(Bytes(Map(MessageType.SeverConnectionRequest)));
                WaitUntilClosed(5000);
            }
            Socket.Dispose();
        }
    }
}
