/*
 * Integration tests for the service's security surface, all run against one shared CmsFactory
 * host: the anonymous info endpoint and API version header, issuing OAuth client-credentials
 * tokens and refusing bad token requests, acting on behalf of a user, the admin policy, accepting
 * tokens from a configured OpenID Connect authority, matching the OpenAPI documents to the
 * controllers, and the security entity search. Most tests start from an anonymous client, get a
 * token from oauth/token or through factory.ClientAsync, and then call protected routes with it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dalnonix.Cms.Preview1;
using Dalnonix.Cms.Preview1.Security;
using EPiServer.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

public class SecurityTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    [Fact]
    public async Task Info_AnswersWithoutTokenAndEveryResponseTellsTheApiVersion()
    {
        // The info route must answer without a token, and its JSON apiVersion must match the
        // opti-api-version response header.
        var client = factory.Anonymous();
        var response = await client.GetAsync("info");
        var info = await Json(response);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Healthy", info["status"]!.GetValue<string>());
        Assert.StartsWith("preview1-", info["apiVersion"]!.GetValue<string>());
        Assert.NotNull(info["serviceVersion"]);
        Assert.NotNull(info["cmsVersion"]);
        Assert.Equal(info["apiVersion"]!.GetValue<string>(), response.Headers.GetValues("opti-api-version").Single());

        // A HEAD request to the same route returns 200 with an empty body.
        var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "info"));
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Empty(await head.Content.ReadAsByteArrayAsync());

        // Without a bearer token a protected route returns 401 as problem+json, and the version
        // header is still set on that error response.
        var unauthorized = await client.GetAsync("content/" + Root);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Equal("application/problem+json", unauthorized.Content.Headers.ContentType!.MediaType);
        Assert.True(unauthorized.Headers.Contains("opti-api-version"));
    }

    [Fact]
    public async Task Token_IsIssuedForJsonAndForBasicAuthenticatedForms_AndLetsTheClientThrough()
    {
        var client = factory.Anonymous();
        // The JSON form sends the client id and secret in the body, and the token lifetime is
        // expected to be 300 seconds.
        var json = await Expect(HttpStatusCode.OK, client.PostAsJsonAsync("oauth/token", new { grant_type = "client_credentials", client_id = "reader", client_secret = "reader-secret" }));
        Assert.Equal(300, json["expires_in"]!.GetValue<int>());
        Assert.Equal("Bearer", json["token_type"]!.GetValue<string>());

        // The form variant puts only grant_type in the body, so the client is identified only by
        // the Basic header built from "reader:reader-secret".
        var form = new HttpRequestMessage(HttpMethod.Post, "oauth/token") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" }) };
        form.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("reader:reader-secret"u8.ToArray()));
        var token = (await Expect(HttpStatusCode.OK, client.SendAsync(form)))["access_token"]!.GetValue<string>();
        // The token's subject is the client id.
        Assert.Equal("reader", new JwtSecurityTokenHandler().ReadJwtToken(token).Subject);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        await Expect(HttpStatusCode.OK, client.GetAsync("content/" + Root));
        await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes"));
    }

    /// <summary>
    /// Each row sets one bad field and names the OAuth error it expects: a wrong secret gives
    /// invalid_client, a missing client_id gives invalid_request, and the password grant gives
    /// unsupported_grant_type, all with status 400.
    /// </summary>
    [Theory]
    [InlineData("client_credentials", "example", "wrong", "invalid_client")]
    [InlineData("client_credentials", null, "example-secret", "invalid_request")]
    [InlineData("password", "example", "example-secret", "unsupported_grant_type")]
    public async Task Token_RefusesBadRequests(string grantType, string? clientId, string secret, string error)
    {
        var response = await Expect(HttpStatusCode.BadRequest, factory.Anonymous().PostAsJsonAsync("oauth/token", new { grant_type = grantType, client_id = clientId, client_secret = secret }));
        Assert.Equal(error, response["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task ActAs_GivesTheUsersSubjectAndRolesWithTheClientAsActor_OnlyForKnownUsersAndAllowedClients()
    {
        var client = factory.Anonymous();
        // With act_as, the token's subject becomes the named user and carries that user's single
        // role.
        var response = await Expect(HttpStatusCode.OK, client.PostAsJsonAsync("oauth/token", new { grant_type = "client_credentials", client_id = "example", client_secret = "example-secret", act_as = Admin }));
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(response["access_token"]!.GetValue<string>());
        Assert.Equal(Admin, jwt.Subject);
        Assert.Equal("CmsAdmins", jwt.Claims.Single(c => c.Type == "role").Value);
        // The actort claim holds a nested JWT whose subject is the calling client, so the client
        // stays visible as the actor.
        Assert.Equal("example", new JwtSecurityTokenHandler().ReadJwtToken(jwt.Claims.Single(c => c.Type == "actort").Value).Subject);

        // The reader client may not act as a user, and the user "nobody" is unknown, so both
        // requests get 400.
        await Expect(HttpStatusCode.BadRequest, client.PostAsJsonAsync("oauth/token", new { grant_type = "client_credentials", client_id = "reader", client_secret = "reader-secret", act_as = Admin }));
        await Expect(HttpStatusCode.BadRequest, client.PostAsJsonAsync("oauth/token", new { grant_type = "client_credentials", client_id = "example", client_secret = "example-secret", act_as = "nobody" }));
    }

    [Fact]
    public async Task AdminPolicy_RefusesActingUsersWithoutAnAdminRole()
    {
        var editor = await factory.ClientAsync(Editor);
        var admin = await factory.ClientAsync(Admin);
        // Each of these routes needs the admin policy, so Editor gets 403 and Admin gets 200.
        foreach (var route in new[] { "contenttypes", "propertygroups", "propertyformats", "jobs" })
        {
            await Expect(HttpStatusCode.Forbidden, editor.GetAsync(route));
            await Expect(HttpStatusCode.OK, admin.GetAsync(route));
        }
        // Only the editor's 403 on packages is checked, and the last call shows the editor can
        // still read content.
        await Expect(HttpStatusCode.Forbidden, editor.GetAsync("packages"));
        await Expect(HttpStatusCode.OK, editor.GetAsync("content/" + Root));
    }

    [Fact]
    public async Task OpenIdConnect_TokenOfAConfiguredAuthorityIsAccepted()
    {
        const string authority = "https://idp.test";
        // A fresh 2048-bit RSA key signs the test token, and its public part is published as a
        // JWKS by the fake identity provider.
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "idp-key" };
        var keys = new { keys = new[] { JsonWebKeyConverter.ConvertFromRSASecurityKey(key) } };
        // Requests whose path ends in openid-configuration get the discovery document, and every
        // other request, including the jwks_uri, gets the key set.
        var idp = new IdentityProvider(uri => uri.AbsolutePath.EndsWith("openid-configuration", StringComparison.Ordinal)
            ? new { issuer = authority, jwks_uri = authority + "/keys" }
            : keys);
        // A derived host adds the "portal" OIDC client and hands the service the fake handler, so
        // the service fetches discovery and keys from it. The using disposes that host when the
        // test ends.
        using var oidc = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.Configure<CmsServiceOptions>(o =>
        {
            o.OpenIDConnectClients.Add(new OpenIDConnectClient { ClientId = "portal", Authority = authority, Audience = "cms" });
            o.GetBackchannelMessageHandler = () => idp;
        })));
        var token = new JwtSecurityTokenHandler().CreateEncodedJwt(new SecurityTokenDescriptor
        {
            Issuer = authority,
            Audience = "cms",
            Subject = new ClaimsIdentity([new Claim("sub", "portal")]),
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
        });
        var client = oidc.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // This client comes from the derived host, so the full route path is written out.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/_cms/preview1/content/" + Root)).StatusCode);
        // Swapping the last four characters for "AAAA" changes the signature segment, so the
        // signature no longer verifies and the request gets 401.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token[..^4] + "AAAA");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/_cms/preview1/content/" + Root)).StatusCode);
    }

    [Fact]
    public async Task OpenApiDocuments_NameEveryRouteAndMethodOfTheControllers()
    {
        // Lowercases the path, turns every {…} segment into {}, and drops a trailing slash. For
        // example "/Foo/{id}/" becomes "/foo/{}".
        static string Normalize(string path) => Regex.Replace(path.ToLowerInvariant(), "{[^}]*}", "{}").TrimEnd('/');
        var client = factory.Anonymous();
        var documented = new HashSet<string>();
        foreach (var document in new[] { "content", "jobs" })
        {
            var paths = (await Expect(HttpStatusCode.OK, client.GetAsync($"docs/{document}-openapi.json")))["paths"]!.AsObject();
            // Each entry has the form "document method path", for example "content get /foo/{}",
            // and uses the lowercase method keys of the OpenAPI paths object.
            documented.UnionWith(paths.SelectMany(p => p.Value!.AsObject().Select(m => $"{document} {m.Key} {Normalize(p.Key)}")));
        }

        // Builds the same kind of entry from every concrete controller's HTTP method attributes.
        // JobsController maps to the jobs document and every other controller to content, and the
        // path is the controller name without "Controller" followed by the template. A null
        // template gives "/foo/", which Normalize turns into "/foo".
        var routes = typeof(CmsServiceOptions).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ControllerBase)) && !t.IsAbstract)
            .SelectMany(t => t.GetMethods().SelectMany(m => m.GetCustomAttributes(typeof(HttpMethodAttribute), true).Cast<HttpMethodAttribute>()
                .SelectMany(a => a.HttpMethods.Select(method => $"{(t.Name == "JobsController" ? "jobs" : "content")} {method.ToLowerInvariant()} "
                    + Normalize($"/{t.Name[..^"Controller".Length]}/{a.Template}")))))
            .ToList();
        // Pins the number of distinct controller routes, so adding or removing an action fails
        // here until the count is updated. The next line requires each route to be documented.
        Assert.Equal(46, routes.Distinct().Count());
        Assert.All(routes, route => Assert.Contains(route, documented));
    }

    [Fact]
    public async Task HostSecurityEntityProvider_ListsTheConfiguredClientsBesideTheHostsEntities()
    {
        var provider = factory.Services.GetRequiredService<SecurityEntityProvider>();
        // Searching for "e" with the system claim type and paging 0 to 100 returns the configured
        // clients "example" and "reader" along with the host's "editor", sorted by name. Clients
        // are reported as VisitorGroup entities.
        var (entities, count) = await provider.SearchAsync("e", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/system", 0, 100);
        Assert.Equal(["editor", "example", "reader"], entities.Select(e => e.Name));
        Assert.Equal(SecurityEntityType.VisitorGroup, entities.Single(e => e.Name == "example").EntityType);
        Assert.Equal(3, count);
        // The overload with ClaimTypes.Name finds only "editor", so the clients are not listed for
        // that claim type.
        Assert.Equal(["editor"], (await provider.SearchAsync("e", ClaimTypes.Name)).Select(e => e.Name));
    }

    /// <summary>
    /// Fake HTTP handler that answers every request with 200 and the JSON of whatever the answer
    /// function returns for the request URI.
    /// </summary>
    private sealed class IdentityProvider(Func<Uri, object> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer(request.RequestUri!)) });
    }
}
