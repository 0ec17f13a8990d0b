using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Dalnonix.Cms.Preview1.Security;
using System.Net.Mime;
using System.Text;

namespace Dalnonix.Cms.Preview1.Content.Security;

/// <summary>
/// "[controller]" resolves to "Oauth", so both Token actions share the path Oauth/token. ASP.NET
/// picks the action by the request's content type: JSON or form-encoded. Anonymous access is needed
/// because this is where callers trade client credentials for a token.
/// </summary>
[Route("[controller]")]
[AllowAnonymous]
internal sealed class OauthController : RestControllerBase
{
    private readonly IOauthClientProvider _clientProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ILogger<OauthController> _logger;

    public OauthController(IOauthClientProvider clientProvider, ITokenProvider tokenProvider, ILogger<OauthController> logger)
    {
        _clientProvider = clientProvider;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// API endpoint for creating an OAuth token (client credentials flow) in JSON format.
    /// </summary>
    /// <remarks>This API endpoint is a convenience and normally you can use the OAuth 2 or OpenId Connect discovery 
    /// metadata to find the OAuth token endpoint and all other URLs. So avoid coding for specific endpoints,
    /// use the discovery endpoint at/.well-known/openid-configuration.</remarks>
    /// <param name="model">The OAUTH token request object.</param>
    /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
    /// <returns>
    /// A <see cref="OauthToken"/> object containing the access token and metadata on success;
    /// otherwise a <see cref="OauthTokenError"/> with information about the error with a 400 bad request result.
    /// </returns>
    [HttpPost("token")]
    [Consumes(MediaTypeNames.Application.Json)]
    [ProducesResponseType(typeof(OauthToken), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(OauthTokenError), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Token([FromBody] OauthTokenRequest model, CancellationToken cancellationToken = default)
    {
        // Ordinal comparison, so "Client_Credentials" or any other casing is rejected.
        if (string.Equals(model.GrantType, "client_credentials", StringComparison.Ordinal) is false)
        {
            return BadRequest(new OauthTokenError
            {
                Error = "unsupported_grant_type",
                ErrorDescription = "The only supported grant type is client_credentials."
            });
        }
        // An empty string counts as missing, the same as null.
        if (string.IsNullOrEmpty(model.ClientId) || string.IsNullOrEmpty(model.ClientSecret))
        {
            return BadRequest(new OauthTokenError
            {
                Error = "invalid_request",
                ErrorDescription = "The parameters client_id and client_secret are required."
            });
        }
        return await TokenResponseResult(model.ClientId, model.ClientSecret, model.ActAs, cancellationToken);
    }

    /// <summary>
    /// API endpoint for creating an OAuth token (client credentials flow) in form encoded format using basic authentication.
    /// </summary>
    /// <remarks>This API endpoint is a convenience and normally you can use the OAuth 2 or OpenId Connect discovery 
    /// metadata to find the OAuth token endpoint and all other URLs.
    /// So avoid coding for specific endpoints, use the discovery endpoint at
    /// /.well-known/openid-configuration.</remarks>
    /// <param name="authorization">The basic authentication authorization header.</param>
    /// <param name="grantType">The grant type for the token request.</param>
    /// <param name="actAs">Optional. The elevated user access rights to perform actions as.</param>
    /// <param name="cancellationToken">A cancellation token that can be used by other objects to signal cancellation of the operation.</param>
    /// <returns>
    /// A <see cref="OauthToken"/> object containing the access token and metadata on success;
    /// otherwise a <see cref="OauthTokenError"/> with information about the error with a 400 bad request result.
    /// </returns>
    [HttpPost("token")]
    [Consumes("application/x-www-form-urlencoded")]
    [ProducesResponseType(typeof(OauthToken), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(OauthTokenError), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Token(
        [FromHeader(Name = "Authorization")] string authorization,
        [FromForm(Name = "grant_type")] string grantType,
        [FromForm(Name = "act_as")] string? actAs,
        CancellationToken cancellationToken = default)
    {
        if (string.Equals(grantType, "client_credentials", StringComparison.Ordinal) is false)
        {
            return BadRequest(new OauthTokenError
            {
                Error = "unsupported_grant_type",
                ErrorDescription = "The only supported grant type is client_credentials."
            });
        }

        // A failed parse leaves authHeader null. The check below turns that into invalid_request,
        // and a header with a scheme but no parameter is rejected the same way.
        System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(authorization, out var authHeader);

        if (authHeader is null || authHeader.Parameter is null)
        {
            return BadRequest(new OauthTokenError
            {
                Error = "invalid_request",
                ErrorDescription = "The request is missing a basic authentication with client_id and client_secret."
            });
        }

        // The parameter holds base64 of the UTF-8 text "client_id:client_secret".
        var credentialBytes = Convert.FromBase64String(authHeader.Parameter);
        // At most two parts, so the secret may itself contain colons. For example "app:a:b" gives
        // id "app" and secret "a:b".
        var credentials = Encoding.UTF8.GetString(credentialBytes).Split(':', 2, StringSplitOptions.None);
        // No colon at all gives one part. ":x" or "x:" gives an empty id or secret, and all of
        // these are rejected.
        if (credentials.Length != 2 || string.IsNullOrEmpty(credentials[0]) || string.IsNullOrEmpty(credentials[1]))
        {
            return BadRequest(new OauthTokenError
            {
                Error = "invalid_request",
                ErrorDescription = "The basic authentication is not formatted correctly."
            });
        }

        return await TokenResponseResult(credentials[0], credentials[1], actAs, cancellationToken);
    }

    /// <summary>
    /// Shared by both Token actions once the grant type and credentials have passed their format
    /// checks. A client lookup that returns null becomes invalid_client.
    /// </summary>
    private async Task<IActionResult> TokenResponseResult(string clientId, string clientSecret, string actAs, CancellationToken cancellationToken = default)
    {
        var client = await _clientProvider.GetClientAsync(clientId, clientSecret, cancellationToken);

        if (client is null)
        {
            return BadRequest(new OauthTokenError
            {
                Error = "invalid_client",
                ErrorDescription = "The client credentials are invalid."
            });
        }

        // Catch order matters. An InvalidOperationException is treated as a caller error and its
        // message goes into the response. Anything else is logged and hidden behind a generic 500
        // body.
        try
        {
            var token = await _tokenProvider.GetTokenAsync(client, new GetTokenOptions { ActAs = actAs });
            return Ok(token);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new OauthTokenError { Error = "invalid_request", ErrorDescription = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.FailedToGetTokenForAuthenticatedCredentials(ex);
            return StatusCode(StatusCodes.Status500InternalServerError, new OauthTokenError
            {
                Error = "server_error",
                ErrorDescription = "An unexpected error occurred."
            });
        }
    }
}
