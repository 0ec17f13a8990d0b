using System.Security.Claims;
using System.Text.Json.Serialization;
using Microsoft.IdentityModel.Tokens;

namespace Dalnonix.Cms.Preview1.Security;

public interface IOauthClient
{
    string ClientId { get; }

    /// <summary>
    /// Whether this client may ask for a token that acts as another subject.
    /// </summary>
    bool AllowActAs { get; }
}

internal interface IOauthClientProvider
{
    Task<IOauthClient?> GetClientAsync(string clientId, string clientSecret, CancellationToken cancellationToken = default);
}

internal interface ISigningCredentialsProvider
{
    IList<SigningCredentials> GetSigningCredentials();
}

internal interface ITokenProvider
{
    Task<OauthToken> GetTokenAsync(IOauthClient client, GetTokenOptions options);
}

internal interface ITokenIdentityProvider
{
    Task<ClaimsIdentity?> GetIdentityAsync(string subject);
}

internal sealed class GetTokenOptions
{
    /// <summary>
    /// The subject to act as; null for a token of the client itself.
    /// </summary>
    public string? ActAs { get; set; }
}

/// <summary>
/// Property names are the snake-case OAuth wire names that clients send and read, as the token
/// request in CmsFactory does.
/// </summary>
internal sealed class OauthToken
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = string.Empty;
}

internal sealed class OauthTokenError
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }
}

internal sealed class OauthTokenRequest
{
    [JsonPropertyName("grant_type")]
    public string? GrantType { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; set; }

    [JsonPropertyName("act_as")]
    public string? ActAs { get; set; }
}
