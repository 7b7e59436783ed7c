/*
 * Runs the service's start sequence against two options files written beforehand. It checks that
 * Run gives up with -1 when no licence file is found and that the port from LicenseServer.Json,
 * not the one from Options.json, reaches the connection handler. It also checks that the refusal
 * is logged as an error under the test's own source.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftwareManager.SoftwareManagerService;

namespace SoftwareManager.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void RunTakesItsOptionsThenStopsAtTheLicenceCheckAndLogsTheRefusal()
        {
            ServerFixture.WriteOptionsFile("Options.json", new JObject { ["ConnectionPort"] = 4999 });
            ServerFixture.WriteOptionsFile("LicenseServer.Json", new JObject { ["ConnectionPort"] = 4777 });
            var log = TestLogs.Create("Start Test");
            var service = new SoftwareManagerService(log);
            try
            {
                Assert.Equal(-1, service.Run());

                // 4777 is the LicenseServer.Json value, so Run has read that file and applied its
                // port even though it stopped later at the licence check.
                Assert.Equal(4777, ConnectionHandlerAPI.Instance.GetTCPPort());
                Assert.Contains(TestLogs.Entries(log), e => e.EntryType == EventLogEntryType.Error
                    && e.Message == "Error loading the keyfile.  Dll returned error: \"The license file was not found.\".");
            }
            finally
            {
                // The finally block removes the data folder under the fixture's common data path
                // and the event log folder, even when an assertion fails.
                Directory.Delete(ServerFixture.CommonData + "\\DALRIVO AS", true);
                TestLogs.Delete();
            }
        }
    }
}
