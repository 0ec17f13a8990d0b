using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Dalnonix.Cms.Service.Tests;

/// <summary>The example site (its Program and appsettings.json) in a test server, with helpers for tokens and JSON.</summary>
public class CmsFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Key of the root content item, in the same 32-hex-digit form as other keys.
    /// </summary>
    public const string Root = "00000000000000000000000000000001";
    public const string Admin = "admin";
    public const string Editor = "editor";

    /// <summary>A client of the API with a token of the "example" client, acting as <paramref name="actAs"/> when given.</summary>
    public async Task<HttpClient> ClientAsync(string? actAs = null)
    {
        var client = Anonymous();
        // Client credentials grant for the example client; act_as is sent as null when not given.
        var token = await client.PostAsJsonAsync("oauth/token", new { grant_type = "client_credentials", client_id = "example", client_secret = "example-secret", act_as = actAs });
        token.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await Json(token))["access_token"]!.GetValue<string>());
        return client;
    }

    public HttpClient Anonymous()
    {
        var client = CreateClient();
        // All API paths used by the tests are relative to this base.
        client.BaseAddress = new Uri(client.BaseAddress!, "/_cms/preview1/");
        return client;
    }

    public static async Task<JsonNode> Json(HttpResponseMessage response) => JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    public static async Task<JsonNode> Expect(HttpStatusCode status, Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"Expected {status}, got {response.StatusCode}: {body}");
        // An empty body gives an empty object, so callers can still index into it.
        return body.Length > 0 ? JsonNode.Parse(body)! : new JsonObject();
    }

    public static async Task ExpectProblem(HttpStatusCode status, string code, Task<HttpResponseMessage> request)
        => Assert.Equal(code, (await Expect(status, request))["code"]?.GetValue<string>());

    /// <summary>
    /// Defaults to the merge patch type, which the patch formatter requires; other types can be
    /// passed to check refusal.
    /// </summary>
    public static Task<HttpResponseMessage> Patch(HttpClient client, string uri, object patch, string mediaType = "application/merge-patch+json")
        => client.PatchAsync(uri, new StringContent(System.Text.Json.JsonSerializer.Serialize(patch), null, mediaType));

    public static IEnumerable<string?> Keys(JsonNode page, string name = "key")
        => page["items"]!.AsArray().Select(i => i![name]?.GetValue<string>());
}
