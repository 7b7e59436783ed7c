using System.Diagnostics;
using Xunit;

namespace SoftwareManager.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void RunStopsAtTheLicenceCheckAndLogsTheRefusal()
        {
            var log = TestLogs.Create("Start Test");
            var service = new SoftwareManagerService(log);

            Assert.Equal(-1, service.Run());

            Assert.Contains(TestLogs.Entries(log), e => e.EntryType == EventLogEntryType.Error
                && e.Message == "Error loading the keyfile.  Dll returned error: \"The license file was not found.\".");
        }
    }
}
