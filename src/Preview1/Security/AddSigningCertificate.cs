/*
 * Adds token signing credentials from certificates when the CMS options are built. Certificates
 * requested with the "oidc-signing" argument come first; if there are none, every certificate the
 * provider lists is used instead. Each certificate whose key supports RS256 is added with that
 * algorithm, otherwise with HMAC-SHA256 if the key supports it. Any other certificate is skipped.
 */
namespace Dalnonix.Cms.Preview1.Security;

using System.Linq;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using EPiServer.Security;

internal sealed class AddSigningCertificate : IConfigureOptions<CmsServiceOptions>
{
    private readonly ICertificateProvider _certificateProvider;

    public AddSigningCertificate(ICertificateProvider certificateProvider)
    {
        _certificateProvider = certificateProvider;
    }

    public void Configure(CmsServiceOptions options)
    {
        var certificates = _certificateProvider.Get("oidc-signing");
        if (!certificates.Any())
        {
            certificates = _certificateProvider.List();
        }

        foreach (var cert in certificates)
        {
            var key = new X509SecurityKey(cert);
            if (key.IsSupportedAlgorithm(SecurityAlgorithms.RsaSha256))
            {
                options.SigningCredentials.Add(new SigningCredentials(key, SecurityAlgorithms.RsaSha256));
            }
            else if (key.IsSupportedAlgorithm(SecurityAlgorithms.HmacSha256))
            {
                options.SigningCredentials.Add(new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            }
        }
    }
}
