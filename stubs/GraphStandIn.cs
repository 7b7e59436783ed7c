// Stand-in for the Microsoft Graph endpoints that CyvoVex's EntraGraphDirectoryClient calls, which
// cannot be reached from here. It serves on 127.0.0.1 (HttpListener) from a JSON file of users,
// groups and memberships that its caller gives it:
//   { "users": [ {...} ], "groups": [ {..., "securityEnabled": true} ], "memberships": { "userId": ["groupId", ...] } }
// GET users and groups ($select, $top, $search), GET users/{id} and groups/{id}, and
// POST users/{id}/getMemberGroups. Every call needs a bearer token; $search needs ConsistencyLevel: eventual.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace GraphStandIn
{
    public sealed class GraphServer : IDisposable
    {
        private readonly JsonObject Directory;
        private readonly HttpListener Listener = new HttpListener();

        // The address to use as EntraGraphDirectoryClient.GraphBaseUrl.
        public string BaseUrl { get; }

        public GraphServer(string dataFile)
        {
            Directory = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/v1.0";
            Listener.Prefixes.Add(BaseUrl + "/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = Listener.GetContext(); }
                catch (Exception) { return; }
                int status;
                JsonNode body;
                try { status = Answer(context.Request, out body); }
                catch (Exception e) { status = 400; body = Error("BadRequest", e.Message); }
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JsonObject Error(string code, string message) =>
            new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        private int Answer(HttpListenerRequest request, out JsonNode body)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer token is accepted here, while Graph checks the token and
            // answers 401 to one it cannot verify.
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
            {
                body = Error("InvalidAuthenticationToken", "Access token is empty.");
                return 401;
            }
            string[] path = request.Url.AbsolutePath.Substring(new Uri(BaseUrl).AbsolutePath.Length).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string kind = path[0];
            if ((kind != "users" && kind != "groups") || path.Length > 3)
            {
                body = Error("Request_BadRequest", "Unsupported resource " + request.Url.AbsolutePath + ".");
                return 400;
            }
            var entries = Directory[kind].AsArray().OfType<JsonObject>().ToList();
            if (path.Length == 1 && request.HttpMethod == "GET")
            {
                string search = request.QueryString["$search"];
                if (search != null)
                {
                    if (request.Headers["ConsistencyLevel"] != "eventual")
                    {
                        body = Error("Request_UnsupportedQuery", "$search needs the header ConsistencyLevel: eventual.");
                        return 400;
                    }
                    var terms = Regex.Matches(search, "\"([^\":]+):([^\"]*)\"").Cast<Match>().ToList();
                    entries = entries.Where(e => terms.Any(t => ((string)e[t.Groups[1].Value] ?? "").IndexOf(t.Groups[2].Value, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
                if (request.QueryString["$top"] != null)
                    entries = entries.Take(int.Parse(request.QueryString["$top"])).ToList();
                body = new JsonObject { ["value"] = new JsonArray(entries.Select(e => (JsonNode)Select(e, request)).ToArray()) };
                return 200;
            }
            var entry = entries.FirstOrDefault(e => (string)e["id"] == path[1]);
            if (entry == null)
            {
                body = Error("Request_ResourceNotFound", "Resource '" + path[1] + "' does not exist or one of its queried reference-property objects are not present.");
                return 404;
            }
            if (path.Length == 2 && request.HttpMethod == "GET")
            {
                body = Select(entry, request);
                return 200;
            }
            if (kind == "users" && path[2] == "getMemberGroups" && request.HttpMethod == "POST")
            {
                JsonNode posted;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    posted = JsonNode.Parse(reader.ReadToEnd());
                bool securityEnabledOnly = (bool?)posted?["securityEnabledOnly"] ?? false;
                // Only the direct memberships listed in the file count here. Graph's
                // getMemberGroups also returns groups reached through nested membership.
                var memberOf = (Directory["memberships"]?[path[1]] as JsonArray ?? new JsonArray()).Select(id => (string)id);
                var groups = Directory["groups"].AsArray().OfType<JsonObject>()
                    .Where(g => memberOf.Contains((string)g["id"]) && (!securityEnabledOnly || ((bool?)g["securityEnabled"] ?? false)));
                body = new JsonObject { ["value"] = new JsonArray(groups.Select(g => (JsonNode)JsonValue.Create((string)g["id"])).ToArray()) };
                return 200;
            }
            body = Error("Request_BadRequest", "Unsupported request " + request.HttpMethod + " " + request.Url.AbsolutePath + ".");
            return 400;
        }

        private static JsonObject Select(JsonObject entry, HttpListenerRequest request)
        {
            string select = request.QueryString["$select"];
            if (select == null)
                return entry.DeepClone().AsObject();
            var selected = new JsonObject();
            foreach (string property in select.Split(','))
                if (entry.ContainsKey(property))
                    selected[property] = entry[property]?.DeepClone();
            return selected;
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
