/*
 * Drives the server's configuration requests over an encrypted TestClient connection. It checks
 * both the replies and what is written to the options and reservation files. The configuration
 * password is set, stored as a salted hash, checked, and used to guard changes; AD admin mode,
 * server options, product reservations and the licence file are covered too. The option and
 * licence handlers are shared singletons. For that reason, each test that changes the password,
 * options or reservations restores them in a finally block. The Server collection keeps these
 * tests from overlapping with the other tests that use the same fixture.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;
using static SoftwareManager.SoftwareManagerService.ConnectionClassTypes;

namespace SoftwareManager.Tests
{
    [Collection(ServerCollection.Name)]
    public class ConfigurationTests
    {
        private readonly ServerFixture Server;
        /// <summary>
        /// Reply texts are looked up once from the message map, so each assertion compares whole
        /// strings.
        /// </summary>
        private static readonly string Affirmative = TestClient.Map(MessageType.Affirmative);
        private static readonly string Refuse = TestClient.Map(MessageType.ServerRefuse);
        private static readonly string Unrecognized = TestClient.Map(MessageType.Unrecognized);

        public ConfigurationTests(ServerFixture server)
        {
            Server = server;
        }

        /// <summary>
        /// Body of a password check. The name must be "Config Password"; any other name, or none,
        /// makes the request unrecognized, as checked below.
        /// </summary>
        private static JObject Password(string password) => new JObject { ["Password Name"] = "Config Password", ["Password"] = password };

        [Fact]
        public void ConfigurationPasswordIsSetSaltedAndChecked()
        {
            using (var client = new TestClient(Server))
            {
                client.Greet();
                try
                {
                    // While no password is set, any password passes the check, and an empty
                    // current password allows setting a new one.
                    Assert.Equal(Affirmative, client.Request(MessageType.CheckPasswordRequest, Password("anything")));
                    Assert.Equal(Affirmative, client.Request(MessageType.ChangePasswordRequest, new JObject { ["Password"] = "", ["New Password"] = "s3cret" }));

                    // The stored value is recomputed here with the same hash helper, salt and
                    // count, so the file must hold the hash and never the plain password.
                    string stored = (string)ServerFixture.ReadOptionsFile("LicenseServer.Json")["Config Password"];
                    Assert.Equal(CryptoWrappers.General.SHA1HashString(TestClient.Bytes("s3cret"), TestClient.Bytes("SERVER_SALT_PLACEHOLDER"), 100), stored);
                    Assert.Equal(Affirmative, client.Request(MessageType.CheckPasswordRequest, Password("s3cret")));
                    // A wrong password is refused both when checking it and when it is given as
                    // the current password in a change.
                    Assert.Equal(Refuse, client.Request(MessageType.CheckPasswordRequest, Password("wrong")));
                    Assert.Equal(Refuse, client.Request(MessageType.ChangePasswordRequest, new JObject { ["Password"] = "wrong", ["New Password"] = "" }));
                    // A body without a password name, or with a different one, is unrecognized
                    // rather than refused.
                    Assert.Equal(Unrecognized, client.Request(MessageType.CheckPasswordRequest, new JObject { ["Password"] = "s3cret" }));
                    Assert.Equal(Unrecognized, client.Request(MessageType.CheckPasswordRequest, new JObject { ["Password Name"] = "Other Password", ["Password"] = "" }));
                    // A hash of a built-in string under a second fixed salt is refused as a
                    // password.
                    string builtIn = CryptoWrappers.General.SHA1HashString(TestClient.Bytes("<integration-password>"), TestClient.Bytes("I know now why you cry, but it is something I can never do."), 100);
                    Assert.Equal(Refuse, client.Request(MessageType.CheckPasswordRequest, Password(builtIn)));
                }
                finally
                {
                    // Clearing the password restores the open state that the other tests assume.
                    ServerFixture.SetPassword("");
                }
            }
        }

        [Fact]
        public void AdAdminModeAnswersNotAdAdminWithoutADomainController()
        {
            // The stored password "ADAdmin" puts the check into AD admin mode. LoadOptions is
            // needed so the server reads the file written here.
            ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = Server.LicenceFilePath, ["Config Password"] = "ADAdmin" });
            OptionHandlerAPI.Instance.LoadOptions();
            try
            {
                using (var client = new TestClient(Server))
                {
                    client.Greet();
                    var check = Password("");
                    // A user GUID is supplied, but no domain controller is reachable, so the reply
                    // is NotADAdmin instead of affirmative or refused.
                    check["UserGUID"] = "0f4b2e4c-52b4-4bb9-9b0c-7e1d7cf7a9a1";
                    Assert.Equal(TestClient.Map(MessageType.NotADAdmin), client.Request(MessageType.CheckPasswordRequest, check));
                }
            }
            finally
            {
                ServerFixture.SetPassword("");
            }
        }

        [Fact]
        public void ServerOptionsAreStoredAndReadBack()
        {
            // A path with non-ASCII letters checks that saving the options writes such characters
            // back unchanged.
            const string NonAsciiPath = "/srv/lisens/nøkkel-æøå.lic";
            using (var client = new TestClient(Server))
            {
                client.Greet();
                try
                {
                    ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = NonAsciiPath });
                    OptionHandlerAPI.Instance.LoadOptions();
                    // The server takes DebugLog and AllowV7 from the request, but the file still
                    // shows an empty Config Password afterwards.
                    Assert.Equal(Affirmative, client.Request(MessageType.SetServerOptionsRequest, new JObject { ["DebugLog"] = true, ["AllowV7"] = 1, ["Config Password"] = "ignored" }));

                    var stored = ServerFixture.ReadOptionsFile("LicenseServer.Json");
                    Assert.True((bool)stored["DebugLog"]);
                    Assert.Equal(1, (int)stored["AllowV7"]);
                    Assert.Equal("", (string)stored["Config Password"]);
                    Assert.Equal(NonAsciiPath, (string)stored["License File Path"]);

                    // The value is changed in memory and then the saved file is reloaded. DebugLog
                    // returning to true shows that LoadOptions replaces in-memory values with the
                    // file's.
                    OptionHandlerAPI.Instance.SetOptionBool("DebugLog", false);
                    Assert.False(OptionHandlerAPI.Instance.GetOptionBool("DebugLog"));
                    ServerFixture.WriteOptionsFile("LicenseServer.Json", stored);
                    OptionHandlerAPI.Instance.LoadOptions();
                    Assert.True(OptionHandlerAPI.Instance.GetOptionBool("DebugLog"));
                    Assert.Equal(1, OptionHandlerAPI.Instance.GetOptionInt("AllowV7"));
                }
                finally
                {
                    // Restores the options file the fixture started with, and reloads it.
                    ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["License File Path"] = Server.LicenceFilePath });
                    OptionHandlerAPI.Instance.LoadOptions();
                }
            }
        }

        [Fact]
        public void ReservationsAreStoredGivenToTheMatchingClientRemovedAndLoadedAtInit()
        {
            using (var admin = new TestClient(Server))
            using (var client = new TestClient(Server))
            {
                admin.Greet();
                // Each add request carries the empty admin password and one reservation.
                JObject Add(JObject reservation) => new JObject { ["Password"] = "", ["Reservation"] = reservation };
                JObject Reservation(string product, string ip) => new JObject
                {
                    ["Product"] = product, ["IP"] = ip, ["MacString"] = "", ["ComputerName"] = "", ["AD Criteria"] = new JArray(), ["Strict Match"] = false,
                };

                // Each failure appends its own number to the Unrecognized reply. An unknown
                // product gives 1 and an empty IP gives 2. A second P1 reservation, added after
                // the first succeeded, gives 3.
                Assert.Equal(Unrecognized + "1", admin.Request(MessageType.AddReservationRequest, Add(Reservation("NOPE", "127.0.0.1"))));
                Assert.Equal(Unrecognized + "2", admin.Request(MessageType.AddReservationRequest, Add(Reservation("P1", ""))));
                Assert.Equal(Affirmative, admin.Request(MessageType.AddReservationRequest, Add(Reservation("P1", "127.0.0.1"))));
                Assert.Equal(Unrecognized + "3", admin.Request(MessageType.AddReservationRequest, Add(Reservation("P1", "10.0.0.9"))));
                try
                {
                    var stored = JObject.Parse(File.ReadAllText(ServerFixture.OptionsFolder + "\\Reservations.Json"));
                    // The stored IP carries a trailing space, and the same form comes back after
                    // the reload below.
                    Assert.Equal("127.0.0.1 ", (string)stored["RSRV-0"]["IP"]);

                    string id = client.Bind("RESERVED-PC");
                    Assert.Equal(TestClient.Map(MessageType.ServerProductAccept) + "P1 ", client.Request(MessageType.ServerProductRequest, "P1"));
                    Assert.Equal("127.0.0.1RESERVED-PCtester1", (string)ServerFixture.Usage()["Reservation"]["RSRV-0"]["Used By"]);

                    // The file is kept before removal so it can be written back to test loading at
                    // Init.
                    string saved = File.ReadAllText(ServerFixture.OptionsFolder + "\\Reservations.Json");
                    Assert.Equal(Affirmative, admin.Request(MessageType.RemoveReservationRequest, new JObject { ["Password"] = "", ["Reservation"] = "RSRV-0" }));
                    Assert.Empty(ServerFixture.Usage()["Reservation"]);
                    // Removing an id that no longer exists is unrecognized.
                    Assert.Equal(Unrecognized, admin.Request(MessageType.RemoveReservationRequest, new JObject { ["Password"] = "", ["Reservation"] = "RSRV-0" }));

                    File.WriteAllText(ServerFixture.OptionsFolder + "\\Reservations.Json", saved);
                    // Init with the restored file loads RSRV-0 from disk again.
                    LicenseHandlerAPI.Instance.Init(ServerFixture.LicenceInfo, ServerFixture.ComputerSha, Server.Log);
                    Assert.Equal("127.0.0.1 ", (string)ServerFixture.Usage()["Reservation"]["RSRV-0"]["IP"]);
                }
                finally
                {
                    // Removes the reloaded reservation so later tests start with none; the out
                    // value is ignored.
                    LicenseHandlerAPI.Instance.RemoveReservation("RSRV-0", out _);
                }
            }
        }

        [Fact]
        public void LicenceFileIsSentAndAnInstalledFileMustPassTheLicenceCheck()
        {
            using (var client = new TestClient(Server))
            {
                client.Greet();
                // The licence file request returns the installed file's raw bytes.
                Assert.Equal(File.ReadAllBytes(Server.LicenceFilePath), client.RequestBytes(MessageType.LicenseFileRequest));

                var install = new JObject { ["Password"] = "", ["LicenseFileBase64"] = "not base64!" };
                // Text that is not Base64 fails with code 1. Valid Base64 of a file the licence
                // check rejects fails with the DLL's invalid-licence code.
                Assert.Equal(Unrecognized + "1", client.Request(MessageType.InstallLicenseFileRequest, install));
                install["LicenseFileBase64"] = Convert.ToBase64String(TestClient.Bytes("a licence the stand-in refuses"));
                Assert.Equal(Unrecognized + (int)LicenseDLLWrapper.DllResponse.LICENSE_ERROR_INVALID_LICENSE, client.Request(MessageType.InstallLicenseFileRequest, install));

                try
                {
                    Assert.Equal(Affirmative, client.Request(MessageType.ChangePasswordRequest, new JObject { ["Password"] = "", ["New Password"] = "s3cret" }));
                    install["Password"] = "wrong";
                    // Once a password is set, an install with the wrong password is refused.
                    Assert.Equal(Refuse, client.Request(MessageType.InstallLicenseFileRequest, install));
                }
                finally
                {
                    // Clears the password again so the other tests find it open.
                    ServerFixture.SetPassword("");
                }
            }
        }
    }
}
