/*
 * Wraps another security entity provider and passes role and user lookups straight through to it.
 * Searches are also delegated to it. On the first page of a search for the system claim type, the
 * configured OAuth and OpenID Connect client ids that contain the search text are added as extra
 * entities, so they can be picked like other security entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using EPiServer.Security;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class ClientsSecurityEntityProvider : SecurityEntityProvider
{
    private readonly SecurityEntityProvider _innerSecurityEntityProvider;
    private readonly IOptions<CmsServiceOptions> _options;

    public ClientsSecurityEntityProvider(SecurityEntityProvider innerSecurityEntityProvider, IOptions<CmsServiceOptions> options)
    {
        _innerSecurityEntityProvider = innerSecurityEntityProvider;
        _options = options;
    }

    public override async Task<IEnumerable<string>> GetRolesForUserAsync(string userName)
    {
        return await _innerSecurityEntityProvider.GetRolesForUserAsync(userName);
    }

    public override async Task<(IEnumerable<string> Usernames, int TotalCount)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows)
    {
        return await _innerSecurityEntityProvider.FindUsersInRoleAsync(roleName, usernameToMatch, startIndex, maxRows);
    }

    public override async Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType)
    {
        // Asks the paged overload for everything from index 0, so the configured clients are
        // included, and then drops the count.
        return (await SearchAsync(partOfValue, claimType, 0, int.MaxValue)).Item1;
    }

    public override async Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows)
    {
        var response = await _innerSecurityEntityProvider.SearchAsync(partOfValue, claimType, startIndex, maxRows);
        var entities = response.Item1;
        var totalCount = response.Item2;

        var options = _options.Value;

        // Later pages come back unchanged; clients are merged only into the page that starts at
        // index 0, so they are counted once.
        if (startIndex > 0)
        {
            return (entities, totalCount);
        }

        if (ClaimTypes.System.Equals(claimType, StringComparison.OrdinalIgnoreCase))
        {
            var additionalEntities = new List<SecurityEntity>(entities);

            // Matching is a case-insensitive substring test, so an empty search text matches every
            // configured client; each match becomes a VisitorGroup entity named by its client id.
            var oauthClients = options.OauthClients
                .Where(c => c.ClientId.Contains(partOfValue, StringComparison.OrdinalIgnoreCase))
                .Select(c => new SecurityEntity(c.ClientId, SecurityEntityType.VisitorGroup)).ToList();

            var openIDConnectClients = options.OpenIDConnectClients
                .Where(c => c.ClientId.Contains(partOfValue, StringComparison.OrdinalIgnoreCase))
                .Select(c => new SecurityEntity(c.ClientId, SecurityEntityType.VisitorGroup)).ToList();

            additionalEntities.AddRange(oauthClients);
            additionalEntities.AddRange(openIDConnectClients);

            // The merged list is sorted by name and the total grows by the number of added
            // clients; for example, an inner result 'Editors' with total 1 plus a matching client
            // 'app' gives ['app', 'Editors'] and total 2.
            additionalEntities = additionalEntities.OrderBy(c => c.Name).ToList();

            totalCount += oauthClients.Count + openIDConnectClients.Count;

            return (additionalEntities, totalCount);
        }

        return (entities, totalCount);
    }
}
