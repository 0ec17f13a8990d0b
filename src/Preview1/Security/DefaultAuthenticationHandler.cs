/*
 * Supplies an authentication handler whose every authenticate call fails with the same message, so
 * a request resolved to this scheme never gets an authenticated user.
 */
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class DefaultHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public DefaultHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, ISystemClock clock, UrlEncoder encoder) : base(options, logger, encoder, clock)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        return Task.FromResult(AuthenticateResult.Fail("Authentication failed."));
    }
}
