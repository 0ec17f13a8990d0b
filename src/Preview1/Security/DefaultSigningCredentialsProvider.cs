/*
 * Builds an ordered list of signing credentials from the service options once, at construction,
 * and hands out that list on every call. It logs a warning when the first credential carries the
 * development key id. DefaultTokenProvider signs with the first entry, so the order decides which
 * key signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class DefaultSigningCredentialsProvider : ISigningCredentialsProvider
{
    private readonly CmsServiceOptions _options;
    private readonly List<Microsoft.IdentityModel.Tokens.SigningCredentials> _sortedCredentials;
    private readonly ILogger<DefaultSigningCredentialsProvider> _logger;

    public DefaultSigningCredentialsProvider(IOptions<CmsServiceOptions> options, ILogger<DefaultSigningCredentialsProvider> logger)
    {
        _options = options.Value;
        _logger = logger;

        // Construction fails when the options hold no credentials at all.
        if (!_options.SigningCredentials.Any())
        {
            throw new ArgumentException("No signing credentials configured.");
        }

        // Keys that are neither symmetric nor X509 are left out, as are certificates outside their
        // validity window at construction time, so the list can end up empty; a certificate that
        // expires later stays in. Example: symmetric S, certificate A expiring next year, B
        // expiring next month and an expired C give [S, A, B].
        _sortedCredentials = new List<Microsoft.IdentityModel.Tokens.SigningCredentials>(_options.SigningCredentials!.Count);

        // Add symmetrical signing keys first since they don't expire.
        _sortedCredentials.AddRange(_options.SigningCredentials.Where(c => c.Key is Microsoft.IdentityModel.Tokens.SymmetricSecurityKey));

        // Then add valid asymmetric signing keys.
        _sortedCredentials.AddRange(_options.SigningCredentials
            .Where(c => c.Key is Microsoft.IdentityModel.Tokens.X509SecurityKey key 
                && key.Certificate.NotBefore < DateTime.Now 
                && key.Certificate.NotAfter > DateTime.Now)
            .OrderByDescending(c => ((Microsoft.IdentityModel.Tokens.X509SecurityKey)c.Key).Certificate.NotAfter));
    }

    public IList<Microsoft.IdentityModel.Tokens.SigningCredentials> GetSigningCredentials()
    {

        // The warning is logged on every call while the development key is first in the list.
        if (_sortedCredentials.FirstOrDefault()?.Kid == SecurityDefaults.DevelopmentSigningCredentialsKeyId)
        {
            _logger.DevelopmentSigningCredentialsBeingUsed();
        }

        return _sortedCredentials;
    }
}

internal static partial class DefaultSigningCredentialsProviderLoggerExtensions
{
    [LoggerMessage(-1, LogLevel.Warning, "Development signing credentials are being used. DO NOT USE THESE IN PRODUCTION.")]
    public static partial void DevelopmentSigningCredentialsBeingUsed(this ILogger<DefaultSigningCredentialsProvider> logger);
}
