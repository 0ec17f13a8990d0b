/*
 * Turns a subject name into a claims identity for a user known to the synchronized users
 * repository, with subject, name and role claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using EPiServer.Security.Internal;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class DefaultTokenIdentityProvider : ITokenIdentityProvider
{
    private readonly ISynchronizedUsersRepository _synchronizedUsersRepository;

    public DefaultTokenIdentityProvider(ISynchronizedUsersRepository synchronizedUsersRepository)
    {
        _synchronizedUsersRepository = synchronizedUsersRepository ?? throw new ArgumentNullException(nameof(synchronizedUsersRepository));
    }

    public async Task<ClaimsIdentity?> GetIdentityAsync(string subject)
    {
        IEnumerable<string> userNames = await _synchronizedUsersRepository.FindUsersAsync(subject);

        // The lookup may return several names; only one equal to the subject, ignoring case, is
        // accepted, and with none the method returns null.
        var userName = userNames.FirstOrDefault(x => string.Equals(subject, x, StringComparison.OrdinalIgnoreCase));
        if (userName is null)
        {
            return null;
        }

        // Subject and name claims use the subject as passed in, while roles are fetched with the
        // stored user name, which may differ in case.
        var claims = new List<Claim>() {
            new Claim(SecurityDefaults.SubjectClaimType, subject),
            new Claim(SecurityDefaults.NameClaimType, subject)
        };

        IEnumerable<string> roleNames = await _synchronizedUsersRepository.GetRolesForUserAsync(userName);

        foreach (var role in roleNames)
        {
            claims.Add(new Claim(SecurityDefaults.RoleClaimType, role));
        }

        // Naming the name and role claim types lets Name and IsInRole read these claims.
        return new ClaimsIdentity(claims, null, SecurityDefaults.NameClaimType, SecurityDefaults.RoleClaimType);
    }
}
