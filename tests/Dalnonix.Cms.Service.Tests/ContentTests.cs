using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

/// <summary>
/// One test server is shared by all tests here, so content types persist between them. Keys are
/// left to the server, or the types get their own names.
/// </summary>
public class ContentTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    private const string IncludeSchema = "application/vnd.dalnonix.cms.preview1.includeSchema+json";

    /// <summary>
    /// Accepts any success status, since the type may already exist: creating gives 201, replacing
    /// gives 200.
    /// </summary>
    private async Task<HttpClient> ClientWithTypesAsync(string type = "article")
    {
        var client = await factory.ClientAsync();
        // teaser holds only link components, which the validation test breaks on purpose.
        var properties = new
        {
            heading = new { type = "string" },
            rating = new { type = "integer" },
            teaser = new { type = "component", contentType = "link" },
            blocks = new { type = "array", items = new { } },
        };
        var response = await client.PutAsJsonAsync($"contenttypes/{type}", new { key = type, baseType = "page", usage = new[] { "instance" }, properties });
        Assert.True(response.IsSuccessStatusCode);
        return client;
    }

    /// <summary>
    /// A null key lets the server choose one; the container defaults to the root.
    /// </summary>
    private static object Article(string? container = Root, string locale = "en", object? properties = null, string? status = null, string? key = null, string contentType = "article")
        => new { key, contentType, container, locale, displayName = "Hello", status, properties = properties ?? new { heading = "Hi" } };

    private static async Task<JsonNode> Create(HttpClient client, object content) => await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("content", content));

    private static string Key(JsonNode node) => node["key"]!.GetValue<string>();

    /// <summary>
    /// Nested component and array values survive a round trip, and Location points at the new
    /// version.
    /// </summary>
    [Fact]
    public async Task Content_IsCreatedWithTypedPropertiesAndReadBack()
    {
        var client = await ClientWithTypesAsync();
        var response = await client.PostAsJsonAsync("content", Article(properties: new
        {
            heading = "Hi",
            rating = 4,
            teaser = new { contentType = "link", blockContent = new { url = "https://example.com", text = "Read" } },
            blocks = new[] { new { contentType = "link", blockContent = new { text = "one" } }, new { contentType = "link", blockContent = new { text = "two" } } },
        }));
        var created = await Expect(HttpStatusCode.Created, Task.FromResult(response));
        // Keys are 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", Key(created));
        Assert.EndsWith($"/content/{Key(created)}/versions/{created["version"]}", response.Headers.Location!.ToString());
        Assert.Equal("draft", created["status"]!.GetValue<string>());

        var read = await Expect(HttpStatusCode.OK, client.GetAsync(response.Headers.Location));
        Assert.Equal("https://example.com", read["properties"]!["teaser"]!["blockContent"]!["url"]!.GetValue<string>());
        Assert.Equal("two", read["properties"]!["blocks"]![1]!["blockContent"]!["text"]!.GetValue<string>());
        Assert.Equal(4, read["properties"]!["rating"]!.GetValue<long>());
        var metadata = await Expect(HttpStatusCode.OK, client.GetAsync($"content/{Key(created)}"));
        Assert.Equal(Root, metadata["container"]!.GetValue<string>());
        Assert.Equal("en", metadata["locales"]![0]!.GetValue<string>());
    }

    /// <summary>
    /// Each bad property gets its own error key: heading has the wrong type, unknown is not
    /// declared, and teaser holds an article instead of a link.
    /// </summary>
    [Fact]
    public async Task Create_ValidatesAgainstTheContentType_UnlessSkipped()
    {
        var client = await ClientWithTypesAsync();
        var invalid = Article(properties: new { heading = 5, unknown = "x", teaser = new { contentType = "article", blockContent = new { } } });
        var problem = await Expect(HttpStatusCode.BadRequest, client.PostAsJsonAsync("content", invalid));
        Assert.Equal("InvalidModel", problem["code"]!.GetValue<string>());
        // Sorted so the comparison does not depend on error order.
        Assert.Equal(["properties.heading", "properties.teaser", "properties.unknown"], problem["errors"]!.AsObject().Select(e => e.Key).Order());

        // skipValidation stores the wrong-typed heading as given.
        var skipped = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("content?skipValidation=true", Article(properties: new { heading = 5 })));
        Assert.Equal(5, skipped["properties"]!["heading"]!.GetValue<int>());
        // An unknown type and the link component type both give InvalidContentType.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidContentType", client.PostAsJsonAsync("content", Article(contentType: "unknown")));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidContentType", client.PostAsJsonAsync("content", Article(contentType: "link")));
        // An unknown container is 404, a reused key is a conflict, and a malformed key fails
        // validation.
        await Expect(HttpStatusCode.NotFound, client.PostAsJsonAsync("content", Article(container: "0123456789abcdef0123456789abcdef")));
        var created = await Create(client, Article());
        await Expect(HttpStatusCode.Conflict, client.PostAsJsonAsync("content", Article(key: Key(created))));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PostAsJsonAsync("content", Article(key: "not-a-key")));
    }

    /// <summary>
    /// Versions carry ETag and Last-Modified and honour If-None-Match. With the include-schema
    /// Accept type they also list the content types they use, each once.
    /// </summary>
    [Fact]
    public async Task Version_HasEntityTags_AndCanIncludeTheContentTypesItUses()
    {
        var client = await ClientWithTypesAsync();
        var created = await Create(client, Article(properties: new { teaser = new { contentType = "link", blockContent = new { text = "Read" } } }));
        var uri = $"content/{Key(created)}/versions/{created["version"]}";
        var response = await client.GetAsync(uri);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotNull(response.Headers.ETag);
        Assert.NotNull(response.Content.Headers.LastModified);

        var conditional = new HttpRequestMessage(HttpMethod.Get, uri);
        conditional.Headers.IfNoneMatch.Add(response.Headers.ETag!);
        Assert.Equal(HttpStatusCode.NotModified, (await client.SendAsync(conditional)).StatusCode);
        // Other locales, and NEUTRAL for a version that has a locale, are 404.
        await Expect(HttpStatusCode.NotFound, client.GetAsync(uri + "?locale=sv"));
        await Expect(HttpStatusCode.NotFound, client.GetAsync(uri + "?locale=NEUTRAL"));

        var withSchema = new HttpRequestMessage(HttpMethod.Get, uri);
        withSchema.Headers.Accept.ParseAdd(IncludeSchema);
        var full = await Expect(HttpStatusCode.OK, client.SendAsync(withSchema));
        Assert.Equal(Key(created), Key(full["item"]!));
        // article itself, plus link from the teaser.
        Assert.Equal(["article", "link"], full["contentTypes"]!.AsArray().Select(t => Key(t!)).Order());

        var list = new HttpRequestMessage(HttpMethod.Get, $"content/{Key(created)}/versions");
        list.Headers.Accept.ParseAdd(IncludeSchema);
        var fullList = await Expect(HttpStatusCode.OK, client.SendAsync(list));
        Assert.Single(fullList["items"]!.AsArray());
        // One version, still the two types article and link.
        Assert.Equal(2, fullList["contentTypes"]!.AsArray().Count);

        // card refers to itself through more, so collecting types must stop at ones already seen;
        // deck yields card and deck once each.
        var card = new { type = "component", contentType = "card" };
        // The first PUT creates the type (201) and the second replaces it (200).
        await Expect(HttpStatusCode.Created, client.PutAsJsonAsync("contenttypes/card", new { key = "card", baseType = "component", usage = new[] { "property" } }));
        await Expect(HttpStatusCode.OK, client.PutAsJsonAsync("contenttypes/card", new { key = "card", baseType = "component", usage = new[] { "property" }, properties = new { more = card } }));
        await Expect(HttpStatusCode.Created, client.PutAsJsonAsync("contenttypes/deck", new { key = "deck", baseType = "page", usage = new[] { "instance" }, properties = new { card } }));
        var deck = await Create(client, Article(contentType: "deck", properties: new { }));
        var cyclic = new HttpRequestMessage(HttpMethod.Get, $"content/{Key(deck)}/versions/{deck["version"]}");
        cyclic.Headers.Accept.ParseAdd(IncludeSchema);
        Assert.Equal(["card", "deck"], (await Expect(HttpStatusCode.OK, client.SendAsync(cyclic)))["contentTypes"]!.AsArray().Select(t => Key(t!)).Order());
    }

    /// <summary>
    /// Publishing again in a locale turns that locale's earlier published version into previous;
    /// other locales keep theirs.
    /// </summary>
    [Fact]
    public async Task Versions_OnePublishedPerLocale_ListedNewestFirstWithFilters()
    {
        var client = await ClientWithTypesAsync();
        var first = await Create(client, Article(status: "published"));
        var key = Key(first);
        var second = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{key}/versions", Article(key: key, status: "published")));
        var swedish = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{key}/versions", Article(key: key, locale: "sv", status: "published")));
        var draft = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{key}/versions", Article(key: key)));
        Assert.Equal("previous", (await Expect(HttpStatusCode.OK, client.GetAsync($"content/{key}/versions/{first["version"]}")))["status"]!.GetValue<string>());
        Assert.Equal("published", (await Expect(HttpStatusCode.OK, client.GetAsync($"content/{key}/versions/{swedish["version"]}")))["status"]!.GetValue<string>());

        var en = await Expect(HttpStatusCode.OK, client.GetAsync($"content/{key}/versions?locales=en&statuses=published,draft"));
        // en versions, newest first: draft, then second. first is now previous, so it is filtered
        // out.
        Assert.Equal([draft["version"]!.ToString(), second["version"]!.ToString()], Keys(en, "version"));
        // Four versions, newest first: draft, swedish, second, first. With pageSize 1, pageIndex 1
        // gives swedish, so indexes start at 0.
        var page = await Expect(HttpStatusCode.OK, client.GetAsync($"content/{key}/versions?pageSize=1&pageIndex=1"));
        Assert.Equal([swedish["version"]!.ToString()], Keys(page, "version"));
        Assert.Equal(4, page["totalItemCount"]!.GetValue<int>());
        // locales=* spans every locale; the list covers all content, hence the large page size.
        Assert.Contains(second["version"]!.ToString(), Keys(await Expect(HttpStatusCode.OK, client.GetAsync("content/versions?locales=*&statuses=published&pageSize=1000")), "version"));
        await Expect(HttpStatusCode.NotFound, client.GetAsync("content/0123456789abcdef0123456789abcdef/versions"));
        // A new version cannot change the content type or the key.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidContentType", client.PostAsJsonAsync($"content/{key}/versions", Article(key: key, contentType: "other")));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PostAsJsonAsync($"content/{key}/versions", Article(key: "0123456789abcdef0123456789abcdef")));
    }

    /// <summary>
    /// Merge patch keeps fields it does not name: url survives while text changes.
    /// </summary>
    [Fact]
    public async Task PatchVersion_MergesChanges_AndRefusesWhatItMayNotChange()
    {
        var client = await ClientWithTypesAsync();
        var created = await Create(client, Article(properties: new { heading = "Hi", teaser = new { contentType = "link", blockContent = new { url = "https://example.com", text = "Read" } } }));
        var uri = $"content/{Key(created)}/versions/{created["version"]}";
        var patched = await Expect(HttpStatusCode.OK, Patch(client, uri, new { displayName = "Changed", properties = new { teaser = new { blockContent = new { text = "More" } } } }));
        Assert.Equal("Changed", patched["displayName"]!.GetValue<string>());
        Assert.Equal("More", patched["properties"]!["teaser"]!["blockContent"]!["text"]!.GetValue<string>());
        Assert.Equal("https://example.com", patched["properties"]!["teaser"]!["blockContent"]!["url"]!.GetValue<string>());

        // version is read-only, and patched properties are validated against the type.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", Patch(client, uri, new { version = "999999" }));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", Patch(client, uri, new { properties = new { heading = 1 } }));
        await Expect(HttpStatusCode.NotFound, Patch(client, $"content/{Key(created)}/versions/999999", new { displayName = "x" }));
        // The root cannot be patched, and versions of deleted content refuse changes.
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", Patch(client, $"content/{Root}/versions/1", new { displayName = "x" }));
        await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{Key(created)}"));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", Patch(client, uri, new { displayName = "x" }));
    }

    /// <summary>
    /// asset has no locale and, after the patch, is owned by parent. parent's assets therefore list
    /// it, while its items list only child.
    /// </summary>
    [Fact]
    public async Task Tree_PathItemsAndAssets_AndMovesStayOutsideTheItem()
    {
        var client = await ClientWithTypesAsync();
        var parent = Key(await Create(client, Article()));
        var child = Key(await Create(client, Article(container: parent)));
        var asset = Key(await Create(client, Article(container: child, locale: "")));
        await Expect(HttpStatusCode.OK, Patch(client, $"content/{asset}", new { owner = parent }));

        Assert.Equal([Root, parent, child], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{child}/path"))));
        Assert.Equal([child], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{parent}/items"))));
        // contentTypes matches any of the listed types; a list that matches none gives no items.
        Assert.Equal([child], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{parent}/items?contentTypes=other,article"))));
        Assert.Empty(Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{parent}/items?contentTypes=other"))));
        Assert.Equal([asset], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{parent}/assets"))));
        await Expect(HttpStatusCode.NotFound, client.GetAsync("content/0123456789abcdef0123456789abcdef/items"));

        // An item cannot be its own container, nor go into an asset it owns.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", Patch(client, $"content/{parent}", new { container = parent }));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", Patch(client, $"content/{parent}", new { container = asset }));
        var moved = await Expect(HttpStatusCode.OK, Patch(client, $"content/{asset}", new { container = Root }));
        Assert.Equal(Root, moved["container"]!.GetValue<string>());
        // After the move, the path is just the root and asset.
        Assert.Equal([Root, asset], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{asset}/path"))));
    }

    /// <summary>
    /// Copy takes descendants along and yields new keys with only draft versions. Delete and
    /// undelete act on the whole subtree, and the root is refused.
    /// </summary>
    [Fact]
    public async Task CopyDeleteAndUndelete_ActOnTheItemAndItsDescendants_ButNotOnTheRoot()
    {
        var client = await ClientWithTypesAsync();
        var parent = Key(await Create(client, Article(status: "published")));
        var child = Key(await Create(client, Article(container: parent)));

        var copyResponse = await client.PostAsync($"content/{parent}:copy", null);
        var copy = Key(await Expect(HttpStatusCode.Created, Task.FromResult(copyResponse)));
        Assert.NotEqual(parent, copy);
        Assert.EndsWith($"/content/{copy}", copyResponse.Headers.Location!.ToString());
        var copiedChild = Assert.Single(Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{copy}/items"))));
        Assert.NotEqual(child, copiedChild);
        Assert.Equal(["draft"], Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{copy}/versions")), "status"));
        // A body can name the container to copy into.
        var copyInto = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{parent}:copy", new { container = child }));
        Assert.Equal(child, copyInto["container"]!.GetValue<string>());

        Assert.NotNull((await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{parent}")))["deleted"]);
        await Expect(HttpStatusCode.NotFound, client.GetAsync($"content/{parent}"));
        await Expect(HttpStatusCode.NotFound, client.GetAsync($"content/{child}"));
        Assert.DoesNotContain(parent, Keys(await Expect(HttpStatusCode.OK, client.GetAsync($"content/{Root}/items?pageSize=1000"))));
        // allowDeleted still finds a soft-deleted item, with its deleted marker set.
        Assert.NotNull((await Expect(HttpStatusCode.OK, client.GetAsync($"content/{parent}?allowDeleted=true")))["deleted"]);

        Assert.Null((await Expect(HttpStatusCode.OK, client.PostAsync($"content/{parent}:undelete", null)))["deleted"]);
        await Expect(HttpStatusCode.OK, client.GetAsync($"content/{child}"));
        // A permanent delete removes the subtree for good, so undelete then gives 404.
        await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{parent}?permanent=true"));
        await Expect(HttpStatusCode.NotFound, client.PostAsync($"content/{parent}:undelete", null));
        await Expect(HttpStatusCode.NotFound, client.GetAsync($"content/{child}?allowDeleted=true"));

        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.DeleteAsync($"content/{Root}"));
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.PostAsync($"content/{Root}:copy", null));
        await Expect(HttpStatusCode.NotFound, client.DeleteAsync("content/0123456789abcdef0123456789abcdef"));
    }

    [Fact]
    public async Task DeleteVersionAndLocale_KeepTheLastVersionAndRefuseSelectors()
    {
        var client = await ClientWithTypesAsync();
        var first = await Create(client, Article());
        var key = Key(first);
        var swedish = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{key}/versions", Article(key: key, locale: "sv")));
        var swedish2 = await Expect(HttpStatusCode.Created, client.PostAsJsonAsync($"content/{key}/versions", Article(key: key, locale: "sv")));

        // Deleting one version returns that version.
        Assert.Equal(swedish["version"]!.ToString(), (await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{key}/versions/{swedish["version"]}")))["version"]!.ToString());
        // With swedish gone, removing the sv locale returns swedish2, the one left.
        Assert.Equal(swedish2["version"]!.ToString(), (await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{key}/versions/?locale=sv")))["version"]!.ToString());
        Assert.Equal(["en"], (await Expect(HttpStatusCode.OK, client.GetAsync($"content/{key}")))["locales"]!.AsArray().Select(l => l!.GetValue<string>()));
        // Removing a locale that is already gone still succeeds.
        await Expect(HttpStatusCode.OK, client.DeleteAsync($"content/{key}/versions/?locale=sv"));
        // The only remaining version cannot be deleted, and * and NEUTRAL cannot select versions.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", client.DeleteAsync($"content/{key}/versions/{first["version"]}"));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", client.DeleteAsync($"content/{key}/versions/?locale=*"));
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidOperation", client.DeleteAsync($"content/{key}/versions/?locale=NEUTRAL"));
        await ExpectProblem(HttpStatusCode.BadRequest, "RestrictedResource", client.DeleteAsync($"content/{Root}/versions/?locale=en"));
        await Expect(HttpStatusCode.NotFound, client.DeleteAsync("content/0123456789abcdef0123456789abcdef/versions/?locale=en"));
        await Expect(HttpStatusCode.NotFound, client.DeleteAsync($"content/{key}/versions/999999"));
    }

    /// <summary>
    /// Turning rating from integer into string breaks stored content. The change and the type's
    /// deletion are refused until ignoreDataLossWarnings is set; then the stored rating is dropped.
    /// </summary>
    [Fact]
    public async Task ContentTypeInUse_KeepsItsPropertiesAndItself_UnlessDataLossIsAccepted()
    {
        var client = await ClientWithTypesAsync("used");
        // Type changes here go through the client acting as the admin user.
        var admin = await factory.ClientAsync(Admin);
        var created = await Create(client, Article(contentType: "used", properties: new { heading = "Hi", rating = 1 }));
        var smaller = new { key = "used", baseType = "page", usage = new[] { "instance" }, properties = new { heading = new { type = "string" }, rating = new { type = "string" } } };
        await ExpectProblem(HttpStatusCode.Conflict, "BreakingChanges", admin.PutAsJsonAsync("contenttypes/used", smaller));
        await ExpectProblem(HttpStatusCode.BadRequest, "DependencyConflict", admin.DeleteAsync("contenttypes/used"));
        await Expect(HttpStatusCode.OK, admin.PutAsJsonAsync("contenttypes/used?ignoreDataLossWarnings=true", smaller));
        var version = await Expect(HttpStatusCode.OK, client.GetAsync($"content/{Key(created)}/versions/{created["version"]}"));
        Assert.Equal(["heading"], version["properties"]!.AsObject().Select(p => p.Key));
    }

    /// <summary>
    /// In a merge patch, null removes the named property; given for properties or usage, it empties
    /// the whole collection.
    /// </summary>
    [Fact]
    public async Task PatchingNull_RemovesTheProperty_AndEmptiesTheCollection_OnTypesAndVersions()
    {
        var client = await ClientWithTypesAsync("nulled");
        // Removing blocks is not breaking, since no content of this type exists yet.
        var type = await Expect(HttpStatusCode.OK, Patch(client, "contenttypes/nulled", new { properties = new { blocks = (object?)null } }));
        Assert.Equal(["heading", "rating", "teaser"], type["properties"]!.AsObject().Select(p => p.Key));
        var created = await Create(client, Article(contentType: "nulled", properties: new { heading = "Hi", rating = 1 }));
        var uri = $"content/{Key(created)}/versions/{created["version"]}";

        // rating now has stored data, so removing it needs ignoreDataLossWarnings.
        await ExpectProblem(HttpStatusCode.Conflict, "BreakingChanges", Patch(client, "contenttypes/nulled", new { properties = new { rating = (object?)null } }));
        await Expect(HttpStatusCode.OK, Patch(client, "contenttypes/nulled?ignoreDataLossWarnings=true", new { properties = new { rating = (object?)null } }));
        Assert.Equal(["heading"], (await Expect(HttpStatusCode.OK, client.GetAsync(uri)))["properties"]!.AsObject().Select(p => p.Key));
        Assert.Empty((await Expect(HttpStatusCode.OK, Patch(client, uri, new { properties = new { heading = (object?)null } })))["properties"]!.AsObject());
        // Nulling properties that are already empty still succeeds.
        await Expect(HttpStatusCode.OK, Patch(client, uri, new { properties = (object?)null }));

        Assert.Empty((await Expect(HttpStatusCode.OK, Patch(client, "contenttypes/nulled", new { usage = (object?)null })))["usage"]!.AsArray());
        Assert.Empty((await Expect(HttpStatusCode.OK, Patch(client, "contenttypes/nulled?ignoreDataLossWarnings=true", new { properties = (object?)null })))["properties"]!.AsObject());
    }
}
