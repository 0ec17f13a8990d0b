/*
 * Acts as both the authorization requirement and its own handler: it holds the CMS admin role
 * names and decides whether the current user meets the requirement.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Personalization.VisitorGroups;
using Microsoft.AspNetCore.Authorization;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class CmsAdminRolesAuthorizationRequirement : AuthorizationHandler<CmsAdminRolesAuthorizationRequirement>, IAuthorizationRequirement
{
    public CmsAdminRolesAuthorizationRequirement(IEnumerable<string> cmsAdminRoles)
    {
        CmsAdminRoles = cmsAdminRoles ?? throw new ArgumentNullException(nameof(cmsAdminRoles));
    }

    public IEnumerable<string> CmsAdminRoles { get; init; }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, CmsAdminRolesAuthorizationRequirement requirement)
    {
        // If requests from client, do not check for CMS admin role.
        if (!context.User.HasClaim(c => c.Type == JwtRegisteredClaimNames.Actort))
        {
            // Any principal without an actort claim passes here; only principals that carry one
            // need a listed role below.
            context.Succeed(requirement);
        }

        // Roles are checked through IsInRole with the Role entity type; calling Succeed again
        // after the check above has no further effect.
        if (requirement.CmsAdminRoles.Any(r => context.User.IsInRole(r, EPiServer.Security.SecurityEntityType.Role)))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
