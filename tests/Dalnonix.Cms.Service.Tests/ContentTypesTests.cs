/*
 * Integration tests that drive the content type, property group and property format endpoints
 * through an HTTP client signed in as Admin, with responses read as JSON. The helpers Expect,
 * ExpectProblem, Keys, Patch, Admin and Root come from CmsFactory's static members. All tests in
 * the class share one factory through IClassFixture, so each test uses its own keys. That keeps
 * one test's type or group from clashing with another's or changing what another lists.
 */
using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

public class ContentTypesTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    /// <summary>
    /// Builds a minimal content type body. The base type defaults to page, usage is always
    /// instance, and properties default to an empty object, so callers pass only what the rule
    /// under test needs.
    /// </summary>
    private static object Type(string key, string baseType = "page", object? properties = null)
        => new { key, baseType, usage = new[] { "instance" }, properties = properties ?? new { } };

    [Fact]
    public async Task ContentType_IsCreatedReadAndListedBySource()
    {
        var client = await factory.ClientAsync(Admin);
        var response = await client.PostAsJsonAsync("contenttypes", Type("article", properties: new
        {
            heading = new { type = "string" },
            teaser = new { type = "component", contentType = "link" },
        }));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // The Location header points at the new type under its key, "article".
        Assert.EndsWith("/_cms/preview1/contenttypes/article", response.Headers.Location!.ToString());

        var article = await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes/article"));
        Assert.Equal("link", article["properties"]!["teaser"]!["contentType"]!.GetValue<string>());
        Assert.Equal("string", article["properties"]!["heading"]!["type"]!.GetValue<string>());

        // Without a sources filter only defined types are listed: article appears but the system
        // type link does not.
        var defined = Keys(await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes")));
        Assert.Contains("article", defined);
        Assert.DoesNotContain("link", defined);
        var all = Keys(await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes?sources=*")));
        Assert.Contains("article", all);
        Assert.Contains("link", all);
        // The system source yields exactly link and root in that order, and the extra "other"
        // source adds nothing.
        Assert.Equal(["link", "root"], Keys(await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes?sources=system,other"))));
    }

    [Fact]
    public async Task Put_ReplacesOrCreates_UnlessIfMatchAnyForbidsCreating()
    {
        var client = await factory.ClientAsync(Admin);
        // The first PUT on an unused key creates the type (201), and the second replaces it (200).
        await Expect(HttpStatusCode.Created, client.PutAsJsonAsync("contenttypes/news", Type("news")));
        var updated = await Expect(HttpStatusCode.OK, client.PutAsJsonAsync("contenttypes/news", Type("news", properties: new { heading = new { type = "string" } })));
        Assert.NotNull(updated["properties"]!["heading"]);
        // Replacing keeps the original created time but moves lastModified, so the two differ
        // after the second PUT.
        Assert.NotEqual(updated["created"]!.GetValue<DateTimeOffset>(), updated["lastModified"]!.GetValue<DateTimeOffset>());

        var request = new HttpRequestMessage(HttpMethod.Put, "contenttypes/missing") { Content = JsonContent.Create(Type("missing")) };
        // If-Match "*" only allows replacing an existing resource, so on a missing key the request
        // fails with 412 and a NotFound problem instead of creating it.
        request.Headers.Add("If-Match", "*");
        await ExpectProblem(HttpStatusCode.PreconditionFailed, "NotFound", client.SendAsync(request));
        // The key in the body must match the key in the URL: sending "other" to news is an invalid
        // model.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PutAsJsonAsync("contenttypes/news", Type("other")));
    }

    [Fact]
    public async Task Patch_MergesIntoTheType()
    {
        var client = await factory.ClientAsync(Admin);
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("patched", properties: new { heading = new { type = "string" } })));
        var patched = await Expect(HttpStatusCode.OK, Patch(client, "contenttypes/patched", new { displayName = "Patched" }));
        Assert.Equal("Patched", patched["displayName"]!.GetValue<string>());
        // Patching only displayName leaves the existing heading property in place, which shows the
        // body is merged rather than replacing the type.
        Assert.NotNull(patched["properties"]!["heading"]);

        await Expect(HttpStatusCode.NotFound, Patch(client, "contenttypes/unknown", new { displayName = "x" }));
        // The fourth argument overrides the media type the helper sends, and plain
        // application/json is refused with 415.
        await Expect(HttpStatusCode.UnsupportedMediaType, Patch(client, "contenttypes/patched", new { displayName = "x" }, "application/json"));
        // A body with no Content-Type header at all gives a 400 UnsupportedContentType problem
        // rather than 415.
        var noContentType = new HttpRequestMessage(HttpMethod.Patch, "contenttypes/patched") { Content = new ByteArrayContent("{}"u8.ToArray()) };
        await ExpectProblem(HttpStatusCode.BadRequest, "UnsupportedContentType", client.SendAsync(noContentType));
    }

    [Fact]
    public async Task ContentType_RulesAreKept()
    {
        var client = await factory.ClientAsync(Admin);
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("rules")));
        // Key uniqueness ignores case, so RULES conflicts with the existing rules type.
        await Expect(HttpStatusCode.Conflict, client.PostAsJsonAsync("contenttypes", Type("RULES")));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidPropertyGroup", client.PostAsJsonAsync("contenttypes", Type("t1", properties: new { a = new { type = "string", group = "unknown" } })));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidPropertyFormat", client.PostAsJsonAsync("contenttypes", Type("t2", properties: new { a = new { type = "string", format = "unknown" } })));
        // A format must suit the data type: html is rejected on an integer property.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidPropertyFormat", client.PostAsJsonAsync("contenttypes", Type("t3", properties: new { a = new { type = "integer", format = "html" } })));
        // A valid format plus the system group settings is accepted, which contrasts with the
        // rejected cases around it.
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("t4", properties: new { a = new { type = "boolean", format = "switch", group = "settings" } })));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidContentType", client.PostAsJsonAsync("contenttypes", Type("t5", properties: new { a = new { type = "component", contentType = "unknown" } })));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidContentType", client.PostAsJsonAsync("contenttypes", Type("t6", properties: new { a = new { type = "array", items = new { contentType = "rules" } } })));
        // The base type of an existing type cannot change: replacing page with folder fails.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidBaseType", client.PutAsJsonAsync("contenttypes/rules", Type("rules", "folder")));
        // The system type link can neither be replaced nor deleted.
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.PutAsJsonAsync("contenttypes/link", Type("link", "component")));
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.DeleteAsync("contenttypes/link"));

        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("card", "component")));
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("holder", properties: new { cards = new { type = "array", items = new { contentType = "card" } } })));
        // Card cannot be deleted while holder's cards array refers to it. Once holder is gone the
        // delete succeeds, and a second delete finds nothing.
        await ExpectProblem(HttpStatusCode.BadRequest, "DependencyConflict", client.DeleteAsync("contenttypes/card"));
        await Expect(HttpStatusCode.OK, client.DeleteAsync("contenttypes/holder"));
        await Expect(HttpStatusCode.OK, client.DeleteAsync("contenttypes/card"));
        await Expect(HttpStatusCode.NotFound, client.DeleteAsync("contenttypes/card"));
    }

    [Fact]
    public async Task PropertyGroups_AreManaged_SystemGroupsAreReadOnly_AndUsedGroupsStay()
    {
        var client = await factory.ClientAsync(Admin);
        var created = await client.PostAsJsonAsync("propertygroups", new { key = "seo", displayName = "SEO", sortOrder = 5 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.EndsWith("/propertygroups/seo", created.Headers.Location!.ToString());
        Assert.Equal("SEO", (await Expect(HttpStatusCode.OK, client.GetAsync("propertygroups/seo")))["displayName"]!.GetValue<string>());
        // Without sources, only defined groups are listed, so seo must be the only group this
        // class creates before this point; media is added only afterwards.
        Assert.Equal(["seo"], Keys(await Expect(HttpStatusCode.OK, client.GetAsync("propertygroups"))));
        // The system source gives the two built-in groups, content and settings.
        Assert.Equal(["content", "settings"], Keys(await Expect(HttpStatusCode.OK, client.GetAsync("propertygroups?sources=system"))));

        await Expect(HttpStatusCode.Conflict, client.PostAsJsonAsync("propertygroups", new { key = "seo" }));
        // PUT creates media, then replaces its displayName, which shows it both creates and
        // replaces as it does for content types.
        await Expect(HttpStatusCode.Created, client.PutAsJsonAsync("propertygroups/media", new { key = "media", displayName = "Media" }));
        await Expect(HttpStatusCode.OK, client.PutAsJsonAsync("propertygroups/media", new { key = "media", displayName = "Pictures" }));
        Assert.Equal("Search", (await Expect(HttpStatusCode.OK, Patch(client, "propertygroups/seo", new { displayName = "Search" })))["displayName"]!.GetValue<string>());
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.PutAsJsonAsync("propertygroups/content", new { key = "content", displayName = "x" }));
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.DeleteAsync("propertygroups/settings"));

        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", Type("seopage", properties: new { title = new { type = "string", group = "seo" } })));
        // Seo is still used by seopage's title property, so deleting it is a dependency conflict.
        // The unused media group deletes and then reads as 404.
        await ExpectProblem(HttpStatusCode.BadRequest, "DependencyConflict", client.DeleteAsync("propertygroups/seo"));
        await Expect(HttpStatusCode.OK, client.DeleteAsync("propertygroups/media"));
        await Expect(HttpStatusCode.NotFound, client.GetAsync("propertygroups/media"));
    }

    [Fact]
    public async Task PropertyFormats_AreListedInPagesAndReadByKey()
    {
        var client = await factory.ClientAsync(Admin);
        // The page index is zero-based: with page size 2, index 1 skips the first two formats.
        // totalItemCount still counts all five.
        var page = await Expect(HttpStatusCode.OK, client.GetAsync("propertyformats?pageSize=2&pageIndex=1"));
        Assert.Equal(["selectOne", "selectMany"], Keys(page));
        Assert.Equal(5, page["totalItemCount"]!.GetValue<int>());
        Assert.Equal("string", (await Expect(HttpStatusCode.OK, client.GetAsync("propertyformats/html")))["dataType"]!.GetValue<string>());
        await Expect(HttpStatusCode.NotFound, client.GetAsync("propertyformats/unknown"));
        // Negative paging values are rejected as an invalid model, on this endpoint and on
        // contenttypes alike.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.GetAsync("propertyformats?pageSize=-1"));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.GetAsync("contenttypes?pageIndex=-1"));
    }
}
