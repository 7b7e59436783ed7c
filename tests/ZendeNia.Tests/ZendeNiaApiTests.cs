/*
 * Calls the managed API directly. The checks cover turning SID lists and external ids into entity
 * ids, the exact messages thrown when no domain can be reached, and a domain controller look-up
 * that reports its failure through a TraceSource instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using CDllExports;
using LoginModuleApi;
using Xunit;

namespace ZendeNia.Tests
{
    public class ZendeNiaApiTests
    {
        /// <summary>
        /// Some calls add a full stop to this text and others do not, so the expected messages
        /// differ by that period.
        /// </summary>
        private const string NoDomain = "The machine cannot reach a domain controller. Active Directory operations are unavailable";

        // The IdentityReferenceCollection form cannot run under Mono, whose collection has no enumerator.
        [Fact]
        public void ExtractGroupsTurnsSidsAndExternalIdsIntoEntityIds()
        {
            var sids = new List<SecurityIdentifier> { new SecurityIdentifier("S-1-5-21-1-2-3-1001") };
            Assert.Equal(new[] { "S-1-5-21-1-2-3-1001" }, ZendeNiaApi.ExtractGroups(sids).Select(id => id.Value));

            var external = new List<ExternalEntityId> { new ExternalEntityId(new ExtEntityId("S-1-5-21-7"), ExternalSource.FromDistinguishedName("CN=Bob,DC=corp,DC=local")) };
            // Only the id value is kept, and the distinguished-name source plays no part in the
            // result.
            Assert.Equal(new[] { "S-1-5-21-7" }, ZendeNiaApi.ExtractGroups(external).Select(id => id.Value));
        }

        [Fact]
        public void DirectoryCallsRefuseOnAMachineThatIsNotJoinedToADomain()
        {
            Assert.Equal(NoDomain + ".", Assert.Throws<InvalidOperationException>(() => ZendeNiaApi.GetExtendedEntityInfo("S-1-5-21-7", null, out _)).Message);
            Assert.Equal(NoDomain + ".", Assert.Throws<InvalidOperationException>(() => ZendeNiaApi.SelectEntities(0, true, true)).Message);
            Assert.Equal(NoDomain, Assert.Throws<InvalidOperationException>(() => ZendeNiaApi.GetCurrentUserDomain(out _)).Message);
            string user = "bob";
            Assert.Equal(NoDomain, Assert.Throws<InvalidOperationException>(() => ZendeNiaApi.GetUserDomain(ref user, out _)).Message);
            Assert.Equal(NoDomain, Assert.Throws<InvalidOperationException>(() => ZendeNiaApi.GetUserDomainFromUser(ref user)).Message);
        }

        [Fact]
        public void DomainControllerLookUpGivesNullAndLogsForADomainItCannotResolve()
        {
            var written = new StringWriter();
            var trace = new TraceSource("ZendeNia.Tests", SourceLevels.All);
            // Clearing the listeners and adding a single writer means the captured text holds only
            // what this test traces.
            trace.Listeners.Clear();
            trace.Listeners.Add(new TextWriterTraceListener(written));

            // The factory takes the trace source and event id 7 and returns the look-up function.
            // The .invalid top-level name is reserved, so it never resolves and the function gives
            // null.
            Assert.Null(ZendeNiaApi.CreateGetDomainControllerFunc(trace, 7)("corp.invalid"));

            // Flushing pushes out anything the listener still holds before its text is read.
            trace.Flush();
            // The line reads source name, level, event id 7, and then the message with the domain
            // name.
            Assert.Contains("ZendeNia.Tests Error: 7 : corp.invalid domain's controller cannot be resolved:", written.ToString());
        }
    }
}
