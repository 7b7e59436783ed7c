/*
 * Exercises the plug-in's directory calls against the fixture's local Graph server: searches over
 * users and groups, lookup by id, group memberships, and the errors left when a call is refused or
 * no account exists. Each test calls UseToken first, because the plug-in's state is static and
 * another test may have changed it. Results come back as JSON text; on failure the call returns an
 * empty string and GetLastError holds the reason.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json.Nodes;
using CDllExports;
using Xunit;

namespace CyvoVex.Tests
{
    [Collection(DirectoryCollection.Name)]
    public class DirectoryTests
    {
        /// <summary>
        /// Reduces a search result's value array to "displayName/objectType" strings, e.g. the
        /// group Admins becomes "Admins/Group". This lets one array comparison check membership,
        /// type tags and order together.
        /// </summary>
        private static string[] Found(string json) =>
            JsonNode.Parse(json)["value"].AsArray().Select(e => (string)e["displayName"] + "/" + (string)e["objectType"]).ToArray();

        [Fact]
        public void SearchMergesUsersAndGroupsTaggedAndSortedByName()
        {
            DirectoryFixture.UseToken("test-token");

            // "AD" matches Ada and both groups despite the case difference. The merged list is
            // ordered by name ignoring case, so the user sorts between nothing and Admins and
            // comes first.
            Assert.Equal(new[] { "Ada Lovelace/User", "Admins/Group", "adventurers/Group" }, Found(CyvoVexApi.SearchEntities("AD", true, true)));
            Assert.Equal(new[] { "Ada Lovelace/User" }, Found(CyvoVexApi.SearchEntities("ad", true, false)));
            // Grace has no mail, so this match can only come from her userPrincipalName.
            Assert.Equal(new[] { "Grace Hopper/User" }, Found(CyvoVexApi.SearchEntities("grace@", true, false)));
            Assert.Equal(new[] { "Admins/Group", "adventurers/Group" }, Found(CyvoVexApi.SearchEntities("ad", false, true)));
            // With an empty query and 2 as the last argument, two of the three users and both
            // groups come back, merged in name order. Grace Hopper is the user left out.
            Assert.Equal(new[] { "Ada Lovelace/User", "Admins/Group", "adventurers/Group", "Alan Turing/User" }, Found(CyvoVexApi.SearchEntities("", true, true, 2)));
        }

        [Fact]
        public void EntityByIdIsTheUserElseTheGroup()
        {
            DirectoryFixture.UseToken("test-token");

            var user = JsonNode.Parse(CyvoVexApi.GetEntityById("u1"));
            Assert.Equal("ada@contoso.test", (string)user["userPrincipalName"]);
            Assert.Equal("Lovelace", (string)user["surname"]);
            Assert.Equal("User", (string)user["objectType"]);
            // A group id is not found as a user and is returned as a group. The exact string fixes
            // the property order and shows that securityEnabled is not part of the output.
            Assert.Equal("{\"id\":\"g1\",\"displayName\":\"Admins\",\"mail\":\"admins@contoso.test\",\"objectType\":\"Group\"}", CyvoVexApi.GetEntityById("g1"));
            // An unknown id yields an empty string. The error keeps Graph's 404 status and the
            // response body.
            Assert.Equal("", CyvoVexApi.GetEntityById("nobody"));
            Assert.StartsWith("Graph error getting object 404: ", CyvoVexApi.GetLastError());
            // A blank id also yields an empty string; the error is not checked for this case.
            Assert.Equal("", CyvoVexApi.GetEntityById(" "));
        }

        [Fact]
        public void GroupMembershipsOfAUserAndOfTheSignedInUser()
        {
            DirectoryFixture.UseToken("test-token");

            // Memberships come back in fixture order. With true, only g1 remains, the one
            // security-enabled group.
            Assert.Equal("{\"value\":[\"g1\",\"g2\"]}", CyvoVexApi.GetUserGroupIds("u1"));
            Assert.Equal("{\"value\":[\"g1\"]}", CyvoVexApi.GetUserGroupIds("u1", true));
            Assert.Equal("", CyvoVexApi.GetUserGroupIds(" "));
            Assert.Equal("userObjectId must be provided.", CyvoVexApi.GetLastError());

            // With no sign-in result there is no object id to query, so the call returns an empty
            // string and the error says why.
            Assert.Equal("", CyvoVexApi.GetCurrentUserGroupIds());
            Assert.Equal("No signed-in user object id is available.", CyvoVexApi.GetLastError());
            // The oid claim supplies the object id for the current user's membership query.
            CyvoVexApi.LastAuthResult = DirectoryFixture.SignedIn("ada@contoso.test", new Claim("oid", "u1"));
            Assert.Equal("{\"value\":[\"g1\"]}", CyvoVexApi.GetCurrentUserGroupIds(true));
        }

        [Fact]
        public void RefusedCallsLeaveTheirStatusAndWithoutAnAccountNothingIsAsked()
        {
            DirectoryFixture.UseToken("");
            // A refused search still returns an empty value array, not an empty string. The 401
            // body from the server is kept in the error.
            Assert.Equal("{\"value\":[]}", CyvoVexApi.SearchEntities("ad", true, false));
            Assert.StartsWith("Graph error searching users 401: {\"error\":{\"code\":\"InvalidAuthenticationToken\"", CyvoVexApi.GetLastError());

            // Logout returns 0. With the directory client also removed, each call below returns an
            // empty string and leaves the same no-account error.
            Assert.Equal(0, CyvoVexApi.Logout());
            CyvoVexApi.DirectoryClient = null;
            Assert.Equal("", CyvoVexApi.SearchEntities("ad", true, true));
            Assert.Equal("No signed-in account is available.", CyvoVexApi.GetLastError());
            Assert.Equal("", CyvoVexApi.GetEntityById("u1"));
            Assert.Equal("No signed-in account is available.", CyvoVexApi.GetLastError());
            Assert.Equal("", CyvoVexApi.GetUserGroupIds("u1"));
            Assert.Equal("No signed-in account is available.", CyvoVexApi.GetLastError());
        }
    }
}
