/*
 * Holds the CMS service settings bound from the "Dalnonix:Cms:Service" configuration section:
 * token signing credentials, OpenID Connect and OAuth clients, a package size limit, and whether
 * OpenAPI documentation is served.
 */
namespace Dalnonix.Cms.Preview1;

using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Security;

public class CmsServiceOptions
{
    internal const string ConfigSectionPath = "Dalnonix:Cms:Service";
    internal const long DefaultPackageSize = 300_000_000;

    public ICollection<SigningCredentials> SigningCredentials { get; } = new List<SigningCredentials>();

    public long? MaxPackageSize { get; set; } = DefaultPackageSize;

    public ICollection<OpenIDConnectClient> OpenIDConnectClients { get; } = new List<OpenIDConnectClient>();
    
    public ICollection<OauthClient> OauthClients { get; } = new List<OauthClient>();

    /// <summary>
    /// When this is left null, documentation follows whether the host runs in Development.
    /// </summary>
    public bool? EnableOpenApiDocumentation { get; set; }

    internal Func<HttpMessageHandler>? GetBackchannelMessageHandler { get; set; }
}
