/*
 * Looks up users and groups in the Microsoft Graph directory and returns the results as JSON
 * strings. Each public call first asks the caller-supplied token source for a token, then builds a
 * fresh HttpClient with bearer and ConsistencyLevel headers through CreateHttpClient. Search
 * results from the users and groups endpoints are tagged with an objectType property, merged and
 * sorted by display name. A lookup by id tries the user endpoint and then the group endpoint, and
 * group membership comes from a POST to getMemberGroups. Failed requests return an empty string
 * (or an empty result list) and leave a message in the shared static CyvoVexApi.LastError.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Identity.Client;

namespace CDllExports
{
    /// <summary>
    /// Supplies the bearer tokens that EntraGraphDirectoryClient puts on every Graph request.
    /// </summary>
    public interface IAccessTokenSource
    {
        // Acquires a Microsoft Graph access token for the requested scopes.
        Task<string> GetAccessTokenAsync(string[] scopes, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Every method returns JSON text and does not throw on request errors.
    /// </summary>
    public interface IEntraDirectoryClient
    {
        // Returns Graph search results as JSON ({"value":[...]}).
        Task<string> SearchAsync(string searchText, bool includeUsers, bool includeGroups, int top, CancellationToken cancellationToken);

        // Returns Graph object JSON when the id is found as a user or group; otherwise returns an empty string.
        Task<string> GetByIdAsync(string objectId, CancellationToken cancellationToken);

        // Returns Graph transitive group membership IDs as JSON (returns raw Graph response).
        Task<string> GetUserGroupIdsAsync(string userObjectId, bool securityEnabledOnly, CancellationToken cancellationToken);
    }

    // Microsoft Graph implementation; the token source is supplied by the caller.
    public sealed class EntraGraphDirectoryClient : IEntraDirectoryClient
    {
        /// <summary>
        /// Every public method requests a token for exactly these two scopes.
        /// </summary>
        private static readonly string[] DirectoryScopes = new[]
        {
            "User.ReadBasic.All",
            "GroupMember.Read.All"
        };

        // Address of the Microsoft Graph service that every call goes to.
        public static string GraphBaseUrl = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Asked for a new token on every public call, so tokens are never cached in this class.
        /// </summary>
        private readonly IAccessTokenSource _tokenSource;

        /// <summary>
        /// A null source is rejected here, so later calls can use _tokenSource without checks.
        /// </summary>
        public EntraGraphDirectoryClient(IAccessTokenSource tokenSource)
        {
            if (tokenSource == null) throw new ArgumentNullException("tokenSource");
            _tokenSource = tokenSource;
        }

        /// <summary>
        /// Copies each object in the response's "value" array into target, adding objectType. Empty
        /// json or a missing "value" array adds nothing, and non-object entries are skipped. The
        /// clone is needed because a System.Text.Json node can have only one parent.
        /// </summary>
        private static void MergeArray(string json, string objectType, JsonArray target)
        {
            if (string.IsNullOrEmpty(json)) return;

            JsonNode doc = JsonNode.Parse(json);
            JsonArray values = doc?["value"] as JsonArray;
            if (values == null) return;

            foreach (var item in values.OfType<JsonObject>())
            {
                JsonObject tagged = item.DeepClone().AsObject();
                tagged["objectType"] = objectType;
                target.Add(tagged);
            }
        }

        /// <summary>
        /// The top limit applies to each type separately, so top=10 with both flags set can return
        /// up to 20 items. With both flags false the result is {"value":[]}. If one search fails,
        /// the other's results are still returned.
        /// </summary>
        public async Task<string> SearchAsync(string searchText, bool includeUsers, bool includeGroups, int top, CancellationToken cancellationToken)
        {
            string accessToken = await _tokenSource.GetAccessTokenAsync(DirectoryScopes, cancellationToken).ConfigureAwait(false);

            using (var client = CreateHttpClient(accessToken))
            {
                var merged = new JsonArray();

                if (includeUsers)
                {
                    string usersJson = SearchUsers(client, searchText, top);
                    MergeArray(usersJson, "User", merged);
                }

                if (includeGroups)
                {
                    string groupsJson = SearchGroups(client, searchText, top);
                    MergeArray(groupsJson, "Group", merged);
                }

                // Sorting is ordinal and ignores case, and a missing displayName sorts as an empty
                // string. For example, [missing, "beta", "Alpha"] becomes [missing, "Alpha",
                // "beta"].
                var sorted = merged
                    .OfType<JsonObject>()
                    .OrderBy(x => x["displayName"] == null ? string.Empty : x["displayName"].ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The sorted objects still belong to merged, so they must be cloned before another
                // array can hold them.
                var outArr = new JsonArray();
                foreach (var o in sorted) outArr.Add(o.DeepClone());

                var root = new JsonObject();
                root["value"] = outArr;
                return root.ToJsonString();
            }
        }

        /// <summary>
        /// A blank id returns an empty string before any token is requested. A user match is
        /// returned before any group lookup is made.
        /// </summary>
        public async Task<string> GetByIdAsync(string objectId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(objectId)) return string.Empty;
            string accessToken = await _tokenSource.GetAccessTokenAsync(DirectoryScopes, cancellationToken).ConfigureAwait(false);

            using (var client = CreateHttpClient(accessToken))
            {
                // Try user
                {
                    // This select list has no displayName, so user results here carry name parts
                    // instead.
                    string url = GraphBaseUrl + "/users/" + Uri.EscapeDataString(objectId) + "?$select=id,givenName,surname,userPrincipalName,mail";
                    string json = TryGetSingleObjectJson(client, url, "User");
                    if (!string.IsNullOrEmpty(json))
                    {
                        return json;
                    }
                }

                // Try group
                {
                    string url = GraphBaseUrl + "/groups/" + Uri.EscapeDataString(objectId) + "?$select=id,displayName,mail";
                    string json = TryGetSingleObjectJson(client, url, "Group");
                    if (!string.IsNullOrEmpty(json))
                    {
                        return json;
                    }
                }
                // When neither lookup succeeds, LastError holds the message from the group
                // attempt.
                return string.Empty;
            }
        }

        /// <summary>
        /// A new client is created per public call and disposed by the caller's using block. The
        /// ConsistencyLevel header accompanies the $search queries.
        /// </summary>
        private static HttpClient CreateHttpClient(string accessToken)
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Add("ConsistencyLevel", "eventual");
            return client;
        }

        /// <summary>
        /// Returns the raw Graph response, or "" on a non-success status or exception, with
        /// LastError set in either case.
        /// </summary>
        private static string SearchUsers(HttpClient client, string searchText, int top)
        {
            try
            {
                string s = searchText ?? string.Empty;
                // For text ann, the expression is "userPrincipalName:ann" OR "displayName:ann". It
                // is percent-encoded as one value.
                string search = Uri.EscapeDataString("\"userPrincipalName:" + s + "\" OR \"displayName:" + s + "\"");
                string url = GraphBaseUrl + "/users?$select=id,displayName,userPrincipalName,mail&$top=" + top.ToString();
                // Empty text leaves out $search, so the first top users are listed unfiltered.
                if (!string.IsNullOrEmpty(s)) url += "&$search=" + search;

                // The call blocks synchronously and takes no cancellation token.
                var response = client.GetAsync(url).GetAwaiter().GetResult();
                var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    CyvoVexApi.LastError = string.Format("Graph error searching users {0}: {1}", (int)response.StatusCode, json);
                    return "";
                }
                return json;
            }
            catch (Exception ex)
            {
                CyvoVexApi.LastError = "Error searching users: " + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Works like SearchUsers but matches on displayName only.
        /// </summary>
        private static string SearchGroups(HttpClient client, string searchText, int top)
        {
            try
            {
                string s = searchText ?? string.Empty;
                string search = Uri.EscapeDataString("\"displayName:" + s + "\"");
                string url = GraphBaseUrl + "/groups?$select=id,displayName,mail&$top=" + top.ToString();
                if (!string.IsNullOrEmpty(s)) url += "&$search=" + search;

                var response = client.GetAsync(url).GetAwaiter().GetResult();
                var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    CyvoVexApi.LastError = string.Format("Graph error searching groups {0}: {1}", (int)response.StatusCode, json);
                    return "";
                }
                return json;
            }
            catch (Exception ex)
            {
                CyvoVexApi.LastError = "Error searching groups: " + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Tags the object by replacing its closing brace. For example, {"id":"x"} with "User"
        /// becomes {"id":"x","objectType":"User"}.
        /// </summary>
        private static string TryGetSingleObjectJson(HttpClient client, string url, string objectType)
        {
            try
            {
                var response = client.GetAsync(url).GetAwaiter().GetResult();
                var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    // 404 is expected if not found under this type.
                    CyvoVexApi.LastError = string.Format("Graph error getting object {0}: {1}", (int)response.StatusCode, json);
                    // Returning empty makes GetByIdAsync move on to the next object type.
                    return string.Empty;
                }

                if (json.EndsWith("}"))
                {
                    return json.Substring(0, json.Length - 1) + ",\"objectType\":\"" + objectType + "\"}";
                }
                // A body that does not end with "}" is returned untagged.
                return json;
            }
            catch (Exception ex)
            {
                CyvoVexApi.LastError = "Error getting object: " + ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the raw getMemberGroups response, or an empty string for a blank id, an error
        /// status or an exception. Cancellation reaches PostAsync, but the resulting exception is
        /// caught here and also yields an empty string.
        /// </summary>
        public async Task<string> GetUserGroupIdsAsync(string userObjectId, bool securityEnabledOnly, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(userObjectId)) return string.Empty;
            string accessToken = await _tokenSource.GetAccessTokenAsync(DirectoryScopes, cancellationToken).ConfigureAwait(false);

            using (var client = CreateHttpClient(accessToken))
            {
                try
                {
                    string url = GraphBaseUrl + "/users/" + Uri.EscapeDataString(userObjectId) + "/getMemberGroups";

                    // Serialises to {"securityEnabledOnly":true} or {"securityEnabledOnly":false}.
                    var body = new JsonObject
                    {
                        ["securityEnabledOnly"] = securityEnabledOnly
                    };
                    using (var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))
                    {
                        var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            CyvoVexApi.LastError = string.Format("Graph error getting user group ids {0}: {1}", (int)response.StatusCode, json);
                            return string.Empty;
                        }

                        return json;
                    }
                }
                catch (Exception ex)
                {
                    CyvoVexApi.LastError = "Error getting user group ids: " + ex.Message;
                    return string.Empty;
                }
            }
        }
    }
}
