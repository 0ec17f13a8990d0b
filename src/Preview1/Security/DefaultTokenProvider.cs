/*
 * Issues short-lived signed JWT access tokens for an authenticated OAuth client. The token's
 * subject is normally the client itself. When an act-as subject is requested and allowed, the
 * subject becomes that user's identity from the token identity provider, and the client becomes
 * the actor. Signing uses the first credential from the signing credentials provider.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class DefaultTokenProvider : ITokenProvider
{
    /// <summary>
    /// Five minutes, used both for the token expiry and for ExpiresIn in the response, so the two
    /// agree.
    /// </summary>
    private const int TokenLifespanInSeconds = 300;
    internal static readonly JwtSecurityTokenHandler JwtSecurityTokenHandler = new JwtSecurityTokenHandler();
    private readonly ISigningCredentialsProvider _signingCredentialsProvider;
    private readonly ITokenIdentityProvider _tokenIdentityProvider;
    private readonly ILogger<DefaultTokenProvider> _logger;

    public DefaultTokenProvider(ISigningCredentialsProvider signingCredentialsProvider, ITokenIdentityProvider tokenIdentityProvider, ILogger<DefaultTokenProvider> logger)
    {
        _signingCredentialsProvider = signingCredentialsProvider ?? throw new ArgumentNullException(nameof(signingCredentialsProvider));
        _tokenIdentityProvider = tokenIdentityProvider ?? throw new ArgumentNullException(nameof(tokenIdentityProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<OauthToken> GetTokenAsync(IOauthClient client, GetTokenOptions options)
    {
        // Takes the first credential in the provider's order; an empty list, for instance when
        // every configured certificate had expired, throws.
        var signingCredentials = _signingCredentialsProvider.GetSigningCredentials().FirstOrDefault() ?? throw new ArgumentException("No signing credentials configured.");

        var descriptor = new SecurityTokenDescriptor
        {
            Audience = SecurityDefaults.OauthJwtAudience,
            Issuer = SecurityDefaults.OauthJwtIssuer,
            Expires = DateTime.UtcNow.AddSeconds(TokenLifespanInSeconds),
            SigningCredentials = signingCredentials,
            Subject = new ClaimsIdentity(new Claim[] { new Claim(SecurityDefaults.SubjectClaimType, client.ClientId), new Claim(SecurityDefaults.NameClaimType, client.ClientId) })
        };

        // A null or empty ActAs keeps the client as subject; otherwise the client must allow
        // acting as another subject and the user must be found, or an InvalidOperationException is
        // thrown.
        if (!string.IsNullOrEmpty(options.ActAs))
        {
            if (!client.AllowActAs)
            {
                throw new InvalidOperationException("Client does not support acting as another subject.");
            }

            var identity = await _tokenIdentityProvider.GetIdentityAsync(options.ActAs);
            if (identity is null)
            {
                _logger.ActAsFailedDueToMissingUser(options.ActAs);
                throw new InvalidOperationException($"Not able to act as the subject '{options.ActAs}'.");
            }
            // The actor is copied from the client subject before the subject is replaced, so the
            // token carries both, and JwtSecurityTokenHandler writes the actor into the actort
            // claim. Example: client 'svc' acting as 'alice' gives sub and name 'alice', her role
            // claims, and an actor with sub 'svc'.
            identity.Actor = new ClaimsIdentity(descriptor.Subject);
            descriptor.Subject = identity;
        }

        var token = JwtSecurityTokenHandler.CreateToken(descriptor);
        var jwt = JwtSecurityTokenHandler.WriteToken(token);

        return new OauthToken
        {
            AccessToken = jwt,
            ExpiresIn = TokenLifespanInSeconds,
            TokenType = "Bearer"
        };
    }
}

internal static partial class DefaultTokenProviderLoggerExtensions
{
    [LoggerMessage(-1, LogLevel.Warning, "Acting as subject '{ActAs}' failed since the user isn't synced.")]
    public static partial void ActAsFailedDueToMissingUser(this ILogger<DefaultTokenProvider> logger, string actAs);
}
