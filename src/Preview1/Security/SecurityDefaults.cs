/*
 * Shared names for the authentication schemes, the admin policy, the token issuer and audience,
 * and the short JWT claim types used in issued and read tokens.
 */
namespace Dalnonix.Cms.Preview1.Security;

internal static class SecurityDefaults
{
    public const string AuthenticationScheme = "opti-policy-scheme";
    public const string FallbackScheme = "opti-fallback-scheme";
    public const string OauthJwtScheme = "opti-jwt-scheme";
    public const string OauthJwtIssuer = "opti-content-api";
    public const string OauthJwtAudience = "opti-content-api";
    public const string OpenIDConnectSchemePrefix = "opti-oidc-scheme-";
    public const string DevelopmentSigningCredentialsKeyId = "development_key";
    public const string CmsAdminPolicy = "cms-admin-policy";
    public const string SubjectClaimType = "sub";
    public const string NameClaimType = "name";
    public const string RoleClaimType = "role";

    /// <summary>
    /// Each client gets a scheme named by the prefix plus its authority, so authority 'A' yields
    /// 'opti-oidc-scheme-A'.
    /// </summary>
    public static string OpenIDConnectScheme(OpenIDConnectClient client) => OpenIDConnectSchemePrefix + client.Authority;
}
