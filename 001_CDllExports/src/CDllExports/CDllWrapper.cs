using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Identity.Client;

namespace AlviZo
{
    // Wraps a native HWND value in an IWin32Window implementation.
    public class HWndWrapper : IWin32Window
    {
        private IntPtr m_handle;
        public HWndWrapper(long handle)
            => m_handle = (IntPtr)handle;

        public IntPtr Handle
        {
            get { return m_handle; }
        }
    }
}

namespace CDllExports
{
    // Provides native registration and assembly-resolution helpers.
    public class CSDllBaseClass
    {
        /// <summary>
        /// Native callers fetch this prefix through GetDalrivoDllPrefix, so changing it changes
        /// the name the host sees.
        /// </summary>
        public const String FunctionPrefix = "CyvoVex_";

        protected static Object lockForInitialized = new Object();
        protected static bool isInitialized = false;

        // Registers the assembly resolution handler once.
        public static int DalrivoCSDll_Init()
        {
            // The handler is attached under the lock, so a second caller returns only once it is
            // registered.
            lock (lockForInitialized)
            {
                if (isInitialized)
                    return 0;
                else
                    isInitialized = true;

                var currentDomain = AppDomain.CurrentDomain;
                // Dependencies are then found next to this DLL rather than only in the host
                // executable's probing paths.
                currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
            }

            return 0;
        }

        // Gets the directory that contains the executing DLL.
        public static String AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so it is parsed and unescaped to turn percent-encoded
                // characters such as spaces back into a file path.
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                Uri uri = new Uri(codeBase);
                string path = Uri.UnescapeDataString(uri.LocalPath);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        // Resolves referenced assemblies from the directory that contains the executing DLL.
        private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;

            // Returning an assembly that is already loaded avoids loading a second copy from
            // bytes, which would give distinct types with the same names.
            foreach (var loadedAssembly in currentDomain.GetAssemblies())
            {
                if (loadedAssembly.FullName == args.Name)
                    return loadedAssembly;
            }

            System.Reflection.Assembly myAssembly;
            string assemblyFile = "";

            if (assemblyFile.Equals(""))
            {
                int commaPos = args.Name.IndexOf(",");
                String filename = "";
                if (commaPos > 0)
                    filename = args.Name.Substring(0, commaPos);
                else
                    filename = args.Name;

                assemblyFile = AssemblyDirectory + @"\" + filename + ".dll";
            }

            try
            {
                byte[] file_loaded = System.IO.File.ReadAllBytes(assemblyFile);
                // Loading from a byte array leaves the file unlocked, but the assembly gets no
                // load location, so its own dependencies come back through this handler.
                myAssembly = System.Reflection.Assembly.Load(file_loaded);
            }
            catch (Exception)
            {
                // Returning null lets the runtime report the load failure.
                return null;
            }

            return myAssembly;
        }

        // Copies the zero-terminated function prefix into the caller's buffer.
        public static unsafe int GetDalrivoDllPrefix(char* TargetBuf, int BufSize)
        {
            // The prefix is ASCII, so one byte per character plus a trailing 0 terminator.
            List<Byte> helpBytes = new List<Byte>(System.Text.Encoding.ASCII.GetBytes(FunctionPrefix));
            helpBytes.Add(0);

            // At most BufSize bytes are copied; when the buffer is too small the copy is truncated
            // and carries no terminator, so the caller should compare the return value with its
            // size.
            Marshal.Copy(helpBytes.ToArray(), 0, (IntPtr)TargetBuf, Math.Min(BufSize, helpBytes.Count));
            return Math.Min(BufSize, helpBytes.Count);
        }
    }

    // Exposes the Entra login and directory lookup functionality to native callers.
    public static class CyvoVexApi
    {
        internal static String ClientId = "";      // Application (client) ID registered in the Entra tenant
        internal static String TenantId = "";      // Tenant ID used when the app is not multi-tenant
        internal static bool MultiTenant = false;  // True when the app registration is multi-tenant

        // MSAL public client application used for interactive sign-in and silent token refresh
        internal static IPublicClientApplication App;

        // Last AuthenticationResult captured from a successful login or silent token refresh
        internal static AuthenticationResult LastAuthResult;

        // Last human-readable error message
        internal static String LastError;

        // Delegated scopes requested during sign-in (basic profile)
        internal static readonly string[] SignInScopes = new[]
        {
            "openid",
            "profile",
            "offline_access",
            "User.Read"
        };

        // Lazily initialized directory client used by directory search and user-lookup APIs
        internal static IEntraDirectoryClient DirectoryClient;

        // Synchronization object used by EnsureDirectoryClient and EnsureApp
        internal static readonly Object SyncRoot = new Object();

        // Ensures the directory client has been created.
        internal static void EnsureDirectoryClient()
        {
            // The app is created before the client because the token source captures the App
            // instance current at this moment.
            EnsureApp();

            if (DirectoryClient != null)
                return;

            lock (SyncRoot)
            {
                if (DirectoryClient != null)
                    return;

                // Configure may have dropped the app since the call above; under the lock it
                // cannot drop it again before the client takes it.
                EnsureApp();

                // The client holds the App it was built with; Configure clears both together so a
                // stale client never outlives its app.
                DirectoryClient = new EntraGraphDirectoryClient(new MsalAccessTokenSource(App));
            }
        }

        // Ensures the MSAL public client application has been created.
        internal static void EnsureApp(TraceSource traceSource = null)
        {
            if (App != null)
                return;

            // These are process-wide settings and are applied on every call until an app exists,
            // even for threads that then lose the race to create it.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            lock (SyncRoot)
            {
                if (App != null)
                    return;

                var builder = PublicClientApplicationBuilder.Create(ClientId)
                    .WithDefaultRedirectUri()
                    .WithLogging(
                        (level, message, containsPii) =>
                        {
                            // Log output is written only when a TraceSource was passed on the call
                            // that actually builds the app; later calls do not change logging.
                            traceSource?.TraceEvent(
                                TraceEventType.Information,
                                0,
                                "MSAL {0}: {1}",
                                level,
                                message);
                        },
                        LogLevel.Warning,
                        false,
                        true);

                // A multi-tenant app accepts accounts from any work or school tenant; otherwise
                // sign-in is limited to TenantId.
                if (MultiTenant)
                    builder = builder.WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdMultipleOrgs, true);
                else
                    builder = builder.WithAuthority(AzureCloudInstance.AzurePublic, TenantId, true);

                App = builder.Build();
                traceSource?.TraceEvent(
                    TraceEventType.Verbose,
                    0,
                    "MSAL RedirectUri: {0}",
                    App.AppConfig.RedirectUri);
            }
        }

        // Provides the return codes used by the C API layer.
        public enum LoginApiResponse
        {
            LoginAPI_noerror = 0,
            LoginAPI_unspecified = 1,
            LoginAPI_disabled = 2,
            LoginAPI_unknownentity = 3,
            LoginAPI_nouser = 4,
            LoginAPI_aborted = 5,
            LoginAPI_nonsupported = 6,
        }

        // Stores the application configuration used by later login and lookup calls.
        public static LoginApiResponse Configure(string clientId, string tenantId = null, bool multiTenant = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    LastError = "clientId must be set.";
                    return LoginApiResponse.LoginAPI_unspecified;
                }

                lock (SyncRoot)
                {
                    // Null and empty tenant ids compare equal, so calling again with the same
                    // settings keeps the existing app and sign-in.
                    bool invalidateApp = !string.Equals(ClientId, clientId, StringComparison.Ordinal)
                        || !string.Equals(TenantId, tenantId ?? "", StringComparison.Ordinal)
                        || MultiTenant != multiTenant;

                    ClientId = clientId;
                    TenantId = tenantId ?? "";
                    MultiTenant = multiTenant;

                    if (invalidateApp)
                    {
                        // Dropping the app, cached result and directory client forces the next
                        // call to rebuild all three with the new settings.
                        App = null;
                        LastAuthResult = null;
                        DirectoryClient = null;
                    }

                    LastError = null;
                }

                return LoginApiResponse.LoginAPI_noerror;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return LoginApiResponse.LoginAPI_unspecified;
            }
        }

        // Extracts a claim value from the last authentication result.
        private static string GetClaim(string claimType)
        {
            try
            {
                if (LastAuthResult?.ClaimsPrincipal == null)
                    return string.Empty;

                // Claim types are compared case-insensitively and the first match wins; a missing
                // claim yields an empty string, never null.
                var claim = LastAuthResult.ClaimsPrincipal.Claims
                    .FirstOrDefault(c => string.Equals(c.Type, claimType, StringComparison.OrdinalIgnoreCase));

                return claim?.Value ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Returns the tenant id from the last authentication result.
        public static string GetTenantId() => GetClaim("tid");

        // Returns the username (local-part of UPN) from the last authentication result.
        public static string GetUsername()
        {
            if (LastAuthResult == null)
                return string.Empty;

            string upn = LastAuthResult.Account?.Username;
            if (string.IsNullOrWhiteSpace(upn))
                return string.Empty;

            int at = upn.IndexOf('@');
            // A UPN with no '@' or starting with '@' is returned whole, e.g. "@x" stays "@x".
            if (at <= 0)
                return upn;

            return upn.Substring(0, at);
        }

        // Returns a stable user object id for downstream membership lookups.
        public static string GetIdentification()
        {
            if (LastAuthResult == null)
                return string.Empty;

            // The oid claim is preferred; HomeAccountId.Identifier is only a fallback and has a
            // different format, so callers may receive either.
            string objectId = GetClaim("oid");
            if (!string.IsNullOrWhiteSpace(objectId))
                return objectId;

            return LastAuthResult.Account?.HomeAccountId?.Identifier ?? string.Empty;
        }

        // Runs an interactive MSAL sign-in using the given parent window handle.
        public static async Task<LoginApiResponse> LoginAsync(IntPtr parent, TraceSource traceSource = null)
        {
            try
            {
                EnsureApp(traceSource);
                LastError = null;

                // SelectAccount makes the account picker appear even when a cached account exists.
                var result = await App
                    .AcquireTokenInteractive(SignInScopes)
                    .WithPrompt(Prompt.SelectAccount)
                    .WithParentActivityOrWindow(parent)
                    .ExecuteAsync();

                LastAuthResult = result;

                string tidFromToken = GetClaim("tid");
                // A token without tid is treated as a failed sign-in and the result is discarded,
                // so GetTenantId never returns empty after a successful login.
                if (string.IsNullOrWhiteSpace(tidFromToken))
                {
                    LastError = "Signed-in token did not contain a tenant id.";
                    LastAuthResult = null;
                    return LoginApiResponse.LoginAPI_unspecified;
                }

                return LoginApiResponse.LoginAPI_noerror;
            }
            catch (MsalException ex)
            {
                LastError = ex.ErrorCode + ": " + ex.Message;
                LastAuthResult = null;
                return LoginApiResponse.LoginAPI_unspecified;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastAuthResult = null;
                return LoginApiResponse.LoginAPI_unspecified;
            }
        }

        // Signs out the current user and clears the cached in-process auth result.
        public static int Logout()
        {
            try
            {
                // When no app exists yet, only the in-process state is cleared.
                if (App != null)
                {
                    var accounts = App.GetAccountsAsync().GetAwaiter().GetResult();
                    foreach (var account in accounts)
                        App.RemoveAsync(account).GetAwaiter().GetResult();
                }

                LastAuthResult = null;
                LastError = null;
                return 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return -1;
            }
        }

        // Returns non-zero when a cached or signed-in account exists in the current MSAL app.
        public static int IsLoggedIn()
        {
            try
            {
                EnsureApp();
                // This reports any cached account, which can differ from LastAuthResult, e.g.
                // after a failed login that cleared the result.
                var account = App.GetAccountsAsync().GetAwaiter().GetResult().FirstOrDefault();
                return account != null ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        // Returns the last error message captured by the API calls.
        public static string GetLastError() => LastError;

        // Searches the directory for users and/or groups.
        public static string SearchEntities(string searchText, bool includeUsers, bool includeGroups, int top = 25)
        {
            try
            {
                EnsureDirectoryClient();
                var result = DirectoryClient
                    .SearchAsync(searchText, includeUsers, includeGroups, top, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                return result;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }

        // Loads a single user or group from the directory by object id.
        public static string GetEntityById(string objectId)
        {
            try
            {
                EnsureDirectoryClient();
                var result = DirectoryClient
                    .GetByIdAsync(objectId, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                return result;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }

        // Returns group object ids for an arbitrary user.
        public static string GetUserGroupIds(string objectId, bool securityEnabledOnly = false)
        {
            try
            {
                EnsureDirectoryClient();

                // EnsureDirectoryClient runs before this check, so an empty id can still build the
                // app and client.
                if (string.IsNullOrWhiteSpace(objectId))
                {
                    LastError = "userObjectId must be provided.";
                    return "";
                }

                var result = DirectoryClient
                    .GetUserGroupIdsAsync(objectId, securityEnabledOnly, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                return result;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }

        // Convenience helper for the currently signed-in user from the last interactive login.
        public static string GetCurrentUserGroupIds(bool securityEnabledOnly = false)
        {
            try
            {
                EnsureDirectoryClient();

                // The id comes from the last login or silent refresh held in LastAuthResult, not
                // from the MSAL cache.
                string objectId = GetIdentification();
                if (string.IsNullOrWhiteSpace(objectId))
                {
                    LastError = "No signed-in user object id is available.";
                    return "";
                }

                var result = DirectoryClient
                    .GetUserGroupIdsAsync(objectId, securityEnabledOnly, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                return result;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }
    }
}
