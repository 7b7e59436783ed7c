/*
 * Checks the plug-in's settings and sign-in state. It covers which Configure calls keep or drop
 * the cached app, sign-in result and directory client, and how username, tenant and identification
 * are read from the last authentication result. It also checks that an interactive login fails
 * with a reason when the sign-in service cannot be reached. The class is in the Directory
 * collection, so it never runs alongside the directory tests whose static plug-in state it
 * changes.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using CDllExports;
using Xunit;

namespace CyvoVex.Tests
{
    [Collection(DirectoryCollection.Name)]
    public class SignInTests
    {
        [Fact]
        public void ConfigureNeedsAClientIdAndNewSettingsDropTheAppTheResultAndTheDirectoryClient()
        {
            // A blank client id is refused with unspecified, and the error says the id is
            // required.
            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_unspecified, CyvoVexApi.Configure(" "));
            Assert.Equal("clientId must be set.", CyvoVexApi.GetLastError());

            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_noerror, CyvoVexApi.Configure("client-a", null, true));
            // Creates the directory client, so the test can check that an unchanged configuration
            // keeps it.
            CyvoVexApi.EnsureDirectoryClient();
            var app = CyvoVexApi.App;
            var client = CyvoVexApi.DirectoryClient;
            CyvoVexApi.LastAuthResult = DirectoryFixture.SignedIn("ada@contoso.test");
            Assert.NotNull(app);
            Assert.NotNull(client);

            // An empty tenant counts the same as the earlier null, so the settings are unchanged.
            // The app, client and sign-in result are all kept, and no error is left.
            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_noerror, CyvoVexApi.Configure("client-a", "", true));
            Assert.Same(app, CyvoVexApi.App);
            Assert.Same(client, CyvoVexApi.DirectoryClient);
            Assert.NotNull(CyvoVexApi.LastAuthResult);
            Assert.Null(CyvoVexApi.GetLastError());

            // Changing the tenant drops all three cached objects.
            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_noerror, CyvoVexApi.Configure("client-a", "tenant-a", true));
            Assert.Null(CyvoVexApi.App);
            Assert.Null(CyvoVexApi.DirectoryClient);
            Assert.Null(CyvoVexApi.LastAuthResult);
        }

        [Fact]
        public void SignInStateIsReadFromTheLastAuthenticationResult()
        {
            CyvoVexApi.Configure("client-b", "tenant-b");
            // Before any sign-in result, IsLoggedIn returns 0 and the getters return empty
            // strings.
            Assert.Equal(0, CyvoVexApi.IsLoggedIn());
            Assert.Equal("", CyvoVexApi.GetUsername());
            Assert.Equal("", CyvoVexApi.GetIdentification());

            CyvoVexApi.LastAuthResult = DirectoryFixture.SignedIn("ada@contoso.test", new Claim("tid", "tenant-b"), new Claim("oid", "object-1"));
            // Only the part of the username before '@' is returned.
            Assert.Equal("ada", CyvoVexApi.GetUsername());
            Assert.Equal("tenant-b", CyvoVexApi.GetTenantId());
            // When an oid claim is present, it is used as the identification.
            Assert.Equal("object-1", CyvoVexApi.GetIdentification());

            // Without claims, the tenant is empty and the identification falls back to the
            // account's HomeAccountId identifier. A username without '@' is returned whole.
            CyvoVexApi.LastAuthResult = DirectoryFixture.SignedIn("ada");
            Assert.Equal("ada", CyvoVexApi.GetUsername());
            Assert.Equal("", CyvoVexApi.GetTenantId());
            Assert.Equal("home-object.home-tenant", CyvoVexApi.GetIdentification());
            // A username that starts with '@' is also returned whole rather than as an empty
            // string.
            CyvoVexApi.LastAuthResult = DirectoryFixture.SignedIn("@contoso.test");
            Assert.Equal("@contoso.test", CyvoVexApi.GetUsername());

            Assert.Equal(0, CyvoVexApi.Logout());
            Assert.Null(CyvoVexApi.LastAuthResult);
        }

        [Fact]
        public async Task LoginCannotReachTheSignInServiceHereAndSaysWhy()
        {
            CyvoVexApi.Configure("client-c", "tenant-c");

            // The sign-in service cannot be reached, so the login returns unspecified, leaves a
            // non-empty error and sets no result.
            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_unspecified, await CyvoVexApi.LoginAsync(IntPtr.Zero));
            Assert.False(string.IsNullOrEmpty(CyvoVexApi.GetLastError()));
            Assert.Null(CyvoVexApi.LastAuthResult);
        }
    }
}
