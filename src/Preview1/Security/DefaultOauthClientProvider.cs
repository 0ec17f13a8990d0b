/*
 * Looks up a configured OAuth client by id and secret in the client list held in the service
 * options.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.Cms.Preview1.IsolatedApi;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class DefaultOauthClientProvider : IOauthClientProvider
{
    private readonly CmsServiceOptions _options;

    public DefaultOauthClientProvider(HostApplicationOptions<CmsServiceOptions> options)
    {
        _options = options.Value;
    }

    public Task<IOauthClient?> GetClientAsync(string clientId, string clientSecret, CancellationToken cancellationToken = default)
    {
        // A null or empty id or secret returns null without searching the list.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            return Task.FromResult((IOauthClient?)null);
        }

        // Both values must match exactly with ordinal, case-sensitive comparison; the first such
        // client wins, and no match yields null.
        return Task.FromResult(
            (IOauthClient?)_options.OauthClients.FirstOrDefault(c => c.ClientId.Equals(clientId, StringComparison.Ordinal)
                && c.ClientSecret.Equals(clientSecret, StringComparison.Ordinal)));
    }
}
