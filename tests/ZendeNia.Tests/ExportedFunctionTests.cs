/*
 * Calls the plug-in's exported C functions through delegates bound by name. Strings go in as ANSI
 * copies, and returned buffers are read back and released through Take. The checks cover each
 * function's return code and output on a machine that has no domain to answer directory calls.
 */
using System;
using System.Linq;
using CDllExports;
using Xunit;
using static ZendeNia.Tests.Exports;

namespace ZendeNia.Tests
{
    public unsafe class ExportedFunctionTests
    {
        [Fact]
        public void ErrorNamesComeFromTheEnumAndNumbersOutsideIt()
        {
            var getErrorName = Bind<ErrorName>("GetErrorName");
            foreach (ZendeNiaErrors error in Enum.GetValues(typeof(ZendeNiaErrors)))
            {
                byte* name;
                // Each defined error value returns 0 and its enum name as a C string.
                Assert.Equal(0, getErrorName(&name, (int)error));
                Assert.Equal(error.ToString(), Take(name));
            }
            byte* number;
            // 42 comes back as its own digits, "42", with return code 0.
            Assert.Equal(0, getErrorName(&number, 42));
            Assert.Equal("42", Take(number));
        }

        [Fact]
        public void UserFitsADListMatchesByGuidOrSidAndRejectsOtherText()
        {
            var userFits = Bind<Fit>("UserFitsADList");
            const string user = "[{\"GUID\":\"<GUID=1>\",\"SID\":\"S-1-5-21-1\",\"Type\":1},{\"GUID\":\"<GUID=2>\",\"SID\":\"S-1-5-21-2\",\"Type\":2}]";
            // fit starts at -1, so each successful call is seen to overwrite it.
            int fit = -1;

            // The list entry shares SID S-1-5-21-2 with the user's second group but has a
            // different GUID, which is enough for a fit of 1.
            Assert.Equal(0, userFits(&fit, CString(user), CString("[{\"GUID\":\"<GUID=9>\",\"SID\":\"S-1-5-21-2\",\"Type\":2}]")));
            Assert.Equal(1, fit);
            // This time only the GUID <GUID=1> matches, and that also fits.
            Assert.Equal(0, userFits(&fit, CString(user), CString("[{\"GUID\":\"<GUID=1>\",\"SID\":\"S-1-5-21-9\",\"Type\":1}]")));
            Assert.Equal(1, fit);
            // When neither the GUID nor the SID matches, the call still succeeds with 0 and writes
            // a fit of 0.
            Assert.Equal(0, userFits(&fit, CString(user), CString("[{\"GUID\":\"<GUID=9>\",\"SID\":\"S-1-5-21-9\",\"Type\":2}]")));
            Assert.Equal(0, fit);
            // A list that is not JSON returns CouldNotParseJson, and fit still reads 0 afterwards.
            Assert.Equal((int)ZendeNiaErrors.CouldNotParseJson, userFits(&fit, CString(user), CString("not json")));
            Assert.Equal(0, fit);
        }

        [Fact]
        public void DirectoryLookUpsAnswerTheirNoDomainResults()
        {
            byte* bytes;
            char* chars;
            // With no domain, some look-ups return a named error code while PerformSearch and the
            // user-info calls return a plain 1, including for a blank id.
            Assert.Equal((int)ZendeNiaErrors.CouldNotFetchDomainController, Bind<Output>("GetDomainController")(&bytes));
            Assert.Equal(1, Bind<ByteOutput>("PerformSearch")(&bytes, CString("(objectClass=user)")));
            foreach (var name in new[] { "GetUserInfo", "GetExtendedUserInfo", "GetExtendedUserInfoById" })
                Assert.Equal(1, Bind<CharOutput>(name)(&chars, CString("bob")));
            Assert.Equal(1, Bind<CharOutput>("GetExtendedUserInfoById")(&chars, CString(" ")));
            Assert.Equal((int)ZendeNiaErrors.CouldNotFetchGroupMembership, Bind<Groups>("GetUserGroupsMembership")(&bytes, CString("0f4b2e4c-52b4-4bb9-9b0c-7e1d7cf7a9a1"), true));

            var verify = Bind<Verify>("VerifyPasswordAndGetUser");
            // Every password check returns CouldNotVerifyPassword, including those with an empty
            // user name or an empty password.
            Assert.Equal((int)ZendeNiaErrors.CouldNotVerifyPassword, verify(&chars, CString("bob"), CString("secret")));
            Assert.Equal((int)ZendeNiaErrors.CouldNotVerifyPassword, verify(&chars, CString(""), CString("secret")));
            Assert.Equal((int)ZendeNiaErrors.CouldNotVerifyPassword, verify(&chars, CString("bob"), CString("")));

            var extractDomain = Bind<ByteOutput>("ExtractDomain");
            Assert.Equal((int)ZendeNiaErrors.NotLoggedInToAD, extractDomain(&bytes, CString("bob")));
            // ExtractDomain returns NotLoggedInToAD even when the name already carries a domain
            // after the @.
            Assert.Equal((int)ZendeNiaErrors.NotLoggedInToAD, extractDomain(&bytes, CString("bob@corp.local")));
        }

        [Fact]
        public void GetUserGivesAnEmptyObjectForAGuidAndFailsWithoutTheCurrentAccountsSid()
        {
            var getUser = Bind<ByteOutput>("GetUser");
            byte* json;
            // A GUID string succeeds with an object holding nothing but Type 0.
            Assert.Equal(0, getUser(&json, CString("0f4b2e4c-52b4-4bb9-9b0c-7e1d7cf7a9a1")));
            Assert.Equal("{\"Type\":0}", Take(json));
            // An empty string returns 1.
            Assert.Equal(1, getUser(&json, CString("")));
        }

        [Fact]
        public void SelectEntitiesOpensThePickerAndReturnsTheEmptySelection()
        {
            byte* json;
            // The call returns success with an empty JSON array, which Take reads and hands back
            // to the plug-in.
            Assert.Equal(0, Bind<Select>("SelectEntities")(&json, 0, true, true));
            Assert.Equal("[]", Take(json));
        }
    }
}
