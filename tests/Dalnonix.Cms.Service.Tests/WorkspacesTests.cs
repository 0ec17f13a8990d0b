/*
 * Integration tests for the workspace API: creating, reading and listing workspaces, conditional
 * PUTs with If-Match and If-Unmodified-Since, and workspace items that point at content versions.
 * Every test shares one CmsFactory host through xUnit's class fixture, so state left by one test
 * is seen by the others, and each test therefore uses its own workspace key (spring, summer,
 * autumn).
 */
using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

public class WorkspacesTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    /// <summary>
    /// Builds a PUT with a JSON body. TryAddWithoutValidation adds the If-Match value exactly as
    /// written, so "*" and weak tags such as W/"weak" reach the server unchanged.
    /// </summary>
    private static HttpRequestMessage Put(string uri, object body, string? ifMatch = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, uri) { Content = JsonContent.Create(body) };
        if (ifMatch is not null)
        {
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        }
        return request;
    }

    [Fact]
    public async Task Workspace_IsCreatedReadAndListed()
    {
        var client = await factory.ClientAsync();
        var response = await client.PostAsJsonAsync("workspaces", new { key = "spring", displayName = "Spring campaign" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.EndsWith("/workspaces/spring", response.Headers.Location!.ToString());
        // A key that differs only in case conflicts with "spring", so keys are compared without
        // regard to case.
        await Expect(HttpStatusCode.Conflict, client.PostAsJsonAsync("workspaces", new { key = "SPRING" }));

        var read = await client.GetAsync("workspaces/spring");
        Assert.Equal("Spring campaign", (await Json(read))["displayName"]!.GetValue<string>());
        Assert.NotNull(read.Headers.ETag);
        Assert.Contains("spring", Keys(await Expect(HttpStatusCode.OK, client.GetAsync("workspaces"))));
        await Expect(HttpStatusCode.NotFound, client.GetAsync("workspaces/unknown"));
    }

    [Fact]
    public async Task Put_ChecksPreconditions()
    {
        var client = await factory.ClientAsync();
        // A PUT without If-Match to a workspace that does not exist creates it and returns 201.
        await Expect(HttpStatusCode.Created, client.SendAsync(Put("workspaces/summer", new { key = "summer", displayName = "Summer" })));
        var etag = (await client.GetAsync("workspaces/summer")).Headers.ETag!.Tag;

        // A PUT with the current ETag succeeds, and the ETag changes afterwards, so that older tag
        // is now stale.
        var updated = await client.SendAsync(Put("workspaces/summer", new { key = "summer", displayName = "Summer sale" }, etag));
        Assert.Equal("Summer sale", (await Expect(HttpStatusCode.OK, Task.FromResult(updated)))["displayName"]!.GetValue<string>());
        Assert.NotEqual(etag, (await client.GetAsync("workspaces/summer")).Headers.ETag!.Tag);
        // A stale tag and a weak tag both get 412 with the OutdatedResource problem.
        await ExpectProblem(HttpStatusCode.PreconditionFailed, "OutdatedResource", client.SendAsync(Put("workspaces/summer", new { key = "summer" }, etag)));
        await ExpectProblem(HttpStatusCode.PreconditionFailed, "OutdatedResource", client.SendAsync(Put("workspaces/summer", new { key = "summer" }, "W/\"weak\"")));

        // If-Unmodified-Since set to the resource's own Last-Modified counts as unmodified, so the
        // update goes through.
        var lastModified = (await client.GetAsync("workspaces/summer")).Content.Headers.LastModified!.Value;
        var unmodifiedSince = Put("workspaces/summer", new { key = "summer", displayName = "Summer" });
        unmodifiedSince.Headers.IfUnmodifiedSince = lastModified;
        await Expect(HttpStatusCode.OK, client.SendAsync(unmodifiedSince));

        // If-Match "*" passes for an existing workspace but gets 412 NotFound for a missing one. A
        // body key that differs from the key in the URL gets 400 InvalidModel.
        await Expect(HttpStatusCode.OK, client.SendAsync(Put("workspaces/summer", new { key = "summer" }, "*")));
        await ExpectProblem(HttpStatusCode.PreconditionFailed, "NotFound", client.SendAsync(Put("workspaces/unknown", new { key = "unknown" }, "*")));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.SendAsync(Put("workspaces/summer", new { key = "winter" })));
    }

    [Fact]
    public async Task Items_ReferExistingVersionsOnce_AndGoWithTheirWorkspace()
    {
        var client = await factory.ClientAsync();
        // Ensures a "page" content type exists. Its status is not checked because an earlier run
        // on the shared host may already have created it.
        await client.PutAsJsonAsync("contenttypes/page", new { key = "page", baseType = "page", usage = new[] { "instance" } });
        var content = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("content", new { contentType = "page", container = Root, locale = "en" }));
        var key = content["key"]!.GetValue<string>();
        var version = content["version"]!.GetValue<string>();
        var item = $"workspaces/autumn/items/{key}/versions/{version}";
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("workspaces", new { key = "autumn" }));

        var created = await client.PostAsJsonAsync("workspaces/autumn/items", new { reference = new { key, version } });
        // The request sends only key and version, yet the stored reference comes back with the
        // content's locale filled in.
        Assert.Equal("en", (await Expect(HttpStatusCode.Created, Task.FromResult(created)))["reference"]!["locale"]!.GetValue<string>());
        Assert.EndsWith(item, created.Headers.Location!.ToString());
        // The same version may be added only once (409). An unknown version or an unknown
        // workspace gives 404.
        await Expect(HttpStatusCode.Conflict, client.PostAsJsonAsync("workspaces/autumn/items", new { reference = new { key, version } }));
        await Expect(HttpStatusCode.NotFound, client.PostAsJsonAsync("workspaces/autumn/items", new { reference = new { key, version = "999999" } }));
        await Expect(HttpStatusCode.NotFound, client.PostAsJsonAsync("workspaces/unknown/items", new { reference = new { key, version } }));
        Assert.Equal([key], (await Expect(HttpStatusCode.OK, client.GetAsync("workspaces/autumn/items")))["items"]!.AsArray().Select(i => i!["reference"]!["key"]!.GetValue<string>()));
        await Expect(HttpStatusCode.OK, client.GetAsync(item));

        var updated = await Expect(HttpStatusCode.OK, client.PutAsJsonAsync(item, new { reference = new { key, version }, category = "hero" }));
        Assert.Equal("hero", updated["category"]!.GetValue<string>());
        // A PUT body must reference the same key and version as the URL, otherwise 400
        // InvalidModel.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PutAsJsonAsync(item, new { reference = new { key, version = "999999" } }));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PutAsJsonAsync(item, new { reference = new { key = Root, version } }));
        await Expect(HttpStatusCode.OK, client.DeleteAsync(item));
        await Expect(HttpStatusCode.NotFound, client.GetAsync(item));
        // Once the item is deleted, a plain PUT gets 412 NotFound, and allowCreate=true lets the
        // same PUT create it again.
        await ExpectProblem(HttpStatusCode.PreconditionFailed, "NotFound", client.PutAsJsonAsync(item, new { reference = new { key, version } }));
        await Expect(HttpStatusCode.OK, client.PutAsJsonAsync(item + "?allowCreate=true", new { reference = new { key, version } }));

        // Deleting the workspace removes its items too: after it is recreated under the same key,
        // its item list is empty.
        await Expect(HttpStatusCode.OK, client.DeleteAsync("workspaces/autumn"));
        await Expect(HttpStatusCode.NotFound, client.GetAsync("workspaces/autumn/items"));
        await Expect(HttpStatusCode.NotFound, client.DeleteAsync("workspaces/autumn"));
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("workspaces", new { key = "autumn" }));
        Assert.Empty(Keys(await Expect(HttpStatusCode.OK, client.GetAsync("workspaces/autumn/items"))));
    }
}
