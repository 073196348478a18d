/*
 * Acquires access tokens through MSAL with the Windows broker, for a single scope built from the
 * client id. Tokens persist in a file once InitializeCacheAsync has run. Silent acquisition uses
 * the first cached account, interactive sign-in is parented to Outlook's active window, and
 * RemoveAccounts signs out every cached account. Each public method catches failures and reports
 * them as null or false.
 */
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Net = System.Net;

namespace SyvaNor.Services;

public class AuthenticationService
{
    private readonly IPublicClientApplication _clientApp;
    private readonly string[] _scopes;
    private readonly Application _application;
    private readonly BrokerOptions _brokerOptions = new (BrokerOptions.OperatingSystems.Windows);

    public AuthenticationService(string clientId, string tenant, Application application)
    {
        // Adds TLS 1.2 to the process-wide protocol set without removing any protocol already
        // enabled.
        Net.ServicePointManager.SecurityProtocol |= Net.SecurityProtocolType.Tls12;
        // A client id of "abc" gives the single scope "abc/.default".
        _scopes = new[] { $"{clientId}/.default" };
        _clientApp = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, tenant)
            .WithBroker(_brokerOptions)
            .WithDefaultRedirectUri()
            .Build();
        _application = application;
    }

    public async Task InitializeCacheAsync(string cacheFolder)
    {
        var storageProperties =
            new StorageCreationPropertiesBuilder("msal.bin", cacheFolder).Build();

        var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);
        // Links the client's user token cache to the file, so accounts that signed in earlier are
        // found by GetAccountsAsync.
        cacheHelper.RegisterCache(_clientApp.UserTokenCache);
    }

    public async Task<string?> GetAccessTokenSilent()
    {
        try
        {
            var accounts = await _clientApp.GetAccountsAsync();
            // FirstOrDefault gives null when no account is cached; any exception this causes is
            // caught and returned as null.
            var result = await _clientApp
                .AcquireTokenSilent(_scopes, accounts.FirstOrDefault())
                .ExecuteAsync()
                .ConfigureAwait(false);

            return result.AccessToken;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<string?> GetAccessTokenInteractive()
    {
        try
        {
            // The window handle lets the broker show its sign-in prompt over Outlook's active
            // window.
            var activeWindow = new OfficeWin32Window(_application.ActiveWindow());
            var result = await _clientApp.AcquireTokenInteractive(_scopes)
                .WithParentActivityOrWindow(activeWindow.Handle)
                .ExecuteAsync()
                .ConfigureAwait(false);

            return result.AccessToken;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<bool> RemoveAccounts()
    {
        try
        {
            var accounts = await _clientApp.GetAccountsAsync();
            // Stops at the first removal that fails and returns false, leaving the later accounts
            // in place.
            foreach (var account in accounts)
            {
                await _clientApp.RemoveAsync(account).ConfigureAwait(false);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
