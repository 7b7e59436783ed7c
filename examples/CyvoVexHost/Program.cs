/*
 * Main prints the result of each call in a fixed order: first the exported init and prefix
 * functions, then the CyvoVexApi calls, each paired with GetLastError so that a failing call shows
 * its error text. It then starts a GraphServer from directory.json beside the executable. It sets
 * the static EntraGraphDirectoryClient.GraphBaseUrl to that server before creating the client, and
 * runs one search and three look-ups.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CDllExports;
using GraphStandIn;

// Does the native host's part with CyvoVex.dll, then shows the directory look-ups on the Graph stand-in.
unsafe static class Program
{
    // Sign-in is not rebuilt: the directory look-ups on the stand-in take a fixed token.
    sealed class FixedTokenSource : IAccessTokenSource
    {
        public Task<string> GetAccessTokenAsync(string[] scopes, CancellationToken cancellationToken = default) => Task.FromResult("example-token");
    }

    static void Main()
    {
        Console.WriteLine("DalrivoCSDll_Init: " + CSDllBaseClass.DalrivoCSDll_Init());
        var prefix = new byte[32];
        // Pinning the managed array lets the export write into it, and PtrToStringAnsi then reads
        // up to the first zero byte.
        fixed (byte* target = prefix)
        {
            CSDllBaseClass.GetDalrivoDllPrefix((char*)target, prefix.Length);
            Console.WriteLine("GetDalrivoDllPrefix: " + Marshal.PtrToStringAnsi((IntPtr)target));
        }

        Console.WriteLine("Configure(\"\"): " + CyvoVexApi.Configure("") + " " + CyvoVexApi.GetLastError());
        Console.WriteLine("Configure(client, tenant): " + CyvoVexApi.Configure("11111111-2222-3333-4444-555555555555", "contoso.test"));
        Console.WriteLine("IsLoggedIn: " + CyvoVexApi.IsLoggedIn());
        // GetAwaiter().GetResult() rethrows the task's own exception, whereas the .Result calls
        // below wrap a failure in an AggregateException.
        Console.WriteLine("LoginAsync: " + CyvoVexApi.LoginAsync(IntPtr.Zero).GetAwaiter().GetResult() + " " + CyvoVexApi.GetLastError());
        Console.WriteLine("SearchEntities: \"" + CyvoVexApi.SearchEntities("a", true, true) + "\" " + CyvoVexApi.GetLastError());
        Console.WriteLine("GetEntityById: \"" + CyvoVexApi.GetEntityById("0a1b2c3d-0001") + "\" " + CyvoVexApi.GetLastError());
        Console.WriteLine("GetCurrentUserGroupIds: \"" + CyvoVexApi.GetCurrentUserGroupIds() + "\" " + CyvoVexApi.GetLastError());

        // Disposing the server closes its listener, which ends the server's background serving
        // loop.
        using (var graph = new GraphServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.json")))
        {
            EntraGraphDirectoryClient.GraphBaseUrl = graph.BaseUrl;
            var directory = new EntraGraphDirectoryClient(new FixedTokenSource());
            Console.WriteLine("Graph stand-in at " + graph.BaseUrl);
            Console.WriteLine("SearchAsync(\"an\"): " + directory.SearchAsync("an", true, true, 25, CancellationToken.None).Result);
            Console.WriteLine("GetByIdAsync(user): " + directory.GetByIdAsync("0a1b2c3d-0001", CancellationToken.None).Result);
            Console.WriteLine("GetByIdAsync(group): " + directory.GetByIdAsync("9f8e7d6c-0002", CancellationToken.None).Result);
            Console.WriteLine("GetUserGroupIdsAsync: " + directory.GetUserGroupIdsAsync("0a1b2c3d-0001", true, CancellationToken.None).Result);
        }
    }
}
