/*
 * Gets access tokens for directory calls by trying silent acquisition for the account from the
 * last sign-in, or else the first cached account, and prompting only when MSAL demands user
 * interaction. Each new result replaces CyvoVexApi.LastAuthResult, so claims read afterwards come
 * from the newest token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace CDllExports
{
    // Supplies delegated access tokens from the current MSAL application.
    public sealed class MsalAccessTokenSource : IAccessTokenSource
    {
        private readonly IPublicClientApplication _app;

        public MsalAccessTokenSource(IPublicClientApplication app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        public async Task<string> GetAccessTokenAsync(string[] scopes, CancellationToken cancellationToken = default)
        {
            if (scopes == null || scopes.Length == 0)
                throw new ArgumentException("scopes must be provided.", nameof(scopes));

            // Silent auth first
            var account = CyvoVexApi.LastAuthResult?.Account
                          ?? (await _app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();

            // The CyvoVexApi directory wrappers catch this exception and store its message in
            // LastError.
            if (account == null)
                throw new InvalidOperationException("No signed-in account is available.");

            try
            {
                var result = await _app.AcquireTokenSilent(scopes, account)
                    .ExecuteAsync(cancellationToken)
                    .ConfigureAwait(false);

                CyvoVexApi.LastAuthResult = result;
                return result.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // Runs only on MsalUiRequiredException, and no parent window is passed here. Other
                // MSAL failures propagate to the caller.
                var result = await _app.AcquireTokenInteractive(scopes)
                    .WithAccount(account)
                    .ExecuteAsync(cancellationToken)
                    .ConfigureAwait(false);

                CyvoVexApi.LastAuthResult = result;
                return result.AccessToken;
            }
        }
    }
}
