/*
 * Sets up one shared fixture for the directory tests. A small JSON directory of three users and
 * two groups is written to a temporary file, and a GraphServer is started on it. The plug-in's
 * directory client is then pointed at that server's base URL. Every class marked with the
 * Directory collection shares this instance: it is created before the first of their tests and
 * disposed after the last. UseToken must run before any directory call, so that the plug-in is
 * configured and its client sends the given token. SignedIn builds the AuthenticationResult that
 * the sign-in-state tests assign to the plug-in's static LastAuthResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using CDllExports;
using GraphStandIn;
using Microsoft.Identity.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoVex.Tests
{
    // A token source of the test's own: sign-in is not rebuilt, so it hands out a fixed token.
    public sealed class FixedTokenSource : IAccessTokenSource
    {
        /// <summary>
        /// Returned whatever scopes are asked for. DirectoryTests passes an empty string here to
        /// make the server answer 401.
        /// </summary>
        private readonly string Token;
        public FixedTokenSource(string token) { Token = token; }
        public Task<string> GetAccessTokenAsync(string[] scopes, CancellationToken cancellationToken = default) => Task.FromResult(Token);
    }

    /// <summary>
    /// Minimal account for SignedIn. Username is what GetUsername reads. The HomeAccountId
    /// identifier is what GetIdentification is expected to return when the claims hold no oid.
    /// </summary>
    public sealed class TestAccount : IAccount
    {
        public TestAccount(string username) { Username = username; }
        public string Username { get; }
        public string Environment => "login.microsoftonline.com";
        public AccountId HomeAccountId => new AccountId("home-object.home-tenant", "home-object", "home-tenant");
    }

    // The Graph stand-in serving a small directory, and the plug-in configured to use it.
    public sealed class DirectoryFixture : IDisposable
    {
        /// <summary>
        /// u1 belongs to both groups, but only g1 is security-enabled, which the security-only
        /// membership query filters on. Grace has a null mail, so a search for "grace@" can only
        /// match her userPrincipalName. Admins and adventurers differ in case, so the expected
        /// orders check case-insensitive sorting: Admins, adventurers, Alan Turing.
        /// </summary>
        public const string Data = @"{
  ""users"": [
    { ""id"": ""u1"", ""displayName"": ""Ada Lovelace"", ""userPrincipalName"": ""ada@contoso.test"", ""mail"": ""ada@contoso.test"", ""givenName"": ""Ada"", ""surname"": ""Lovelace"" },
    { ""id"": ""u2"", ""displayName"": ""Alan Turing"", ""userPrincipalName"": ""alan@contoso.test"", ""mail"": ""alan@contoso.test"", ""givenName"": ""Alan"", ""surname"": ""Turing"" },
    { ""id"": ""u3"", ""displayName"": ""Grace Hopper"", ""userPrincipalName"": ""grace@contoso.test"", ""mail"": null, ""givenName"": ""Grace"", ""surname"": ""Hopper"" }
  ],
  ""groups"": [
    { ""id"": ""g1"", ""displayName"": ""Admins"", ""mail"": ""admins@contoso.test"", ""securityEnabled"": true },
    { ""id"": ""g2"", ""displayName"": ""adventurers"", ""mail"": null, ""securityEnabled"": false }
  ],
  ""memberships"": { ""u1"": [ ""g1"", ""g2"" ] }
}";

        public readonly GraphServer Graph;
        /// <summary>
        /// GetTempFileName creates an empty file straight away. The constructor overwrites it and
        /// Dispose deletes it.
        /// </summary>
        private readonly string DataFile = Path.GetTempFileName();

        public DirectoryFixture()
        {
            File.WriteAllText(DataFile, Data);
            Graph = new GraphServer(DataFile);
            // GraphBaseUrl is set on the type, not on an instance, so the directory clients that
            // UseToken builds reach this local server.
            EntraGraphDirectoryClient.GraphBaseUrl = Graph.BaseUrl;
        }

        // The plug-in configured, with its directory client on the given token.
        public static void UseToken(string token)
        {
            // Configure is called with the same client id and tenant on each call. Per
            // SignInTests, unchanged settings keep the existing app, and the next line replaces
            // the directory client in any case.
            Assert.Equal(CyvoVexApi.LoginApiResponse.LoginAPI_noerror, CyvoVexApi.Configure("client-id", "tenant-id"));
            CyvoVexApi.DirectoryClient = new EntraGraphDirectoryClient(new FixedTokenSource(token));
        }

        /// <summary>
        /// Builds a result that expires one hour from now and carries the given claims in its
        /// ClaimsPrincipal. The tests read the oid and tid claims from it, and with no claims the
        /// plug-in falls back to account data.
        /// </summary>
        public static AuthenticationResult SignedIn(string username, params Claim[] claims) =>
            new AuthenticationResult("access-token", false, "unique-id", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddHours(1),
                "tenant-id", new TestAccount(username), "id-token", new[] { "User.Read" }, Guid.NewGuid(),
                claimsPrincipal: new ClaimsPrincipal(new ClaimsIdentity(claims)));

        public void Dispose()
        {
            Graph.Dispose();
            File.Delete(DataFile);
            // Reconfigures with a client id that no test uses. Per SignInTests, new settings drop
            // the cached app, the sign-in result and the directory client.
            CyvoVexApi.Configure("reset-client-id");
        }
    }

    /// <summary>
    /// xUnit creates one DirectoryFixture for this collection. Test classes tagged with Name share
    /// that fixture and run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class DirectoryCollection : ICollectionFixture<DirectoryFixture>
    {
        public const string Name = "Directory";
    }
}
