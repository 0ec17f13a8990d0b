/*
 * Tests for the packages endpoint, which exports content types and property groups as a JSON
 * manifest and imports either a manifest or a zipped data package. The request's media type picks
 * the import path. A manifest import answers at once with per-item outcomes and errors. A data
 * package returns 202 and a job URL that Completed polls until the job leaves the running state.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

public class PackagesTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    /// <summary>
    /// The manifest media type is used both as the Accept header for export and as the Content-Type
    /// for manifest import.
    /// </summary>
    private const string ManifestType = "application/vnd.dalnonix.cms.preview1.manifest+json";
    private const string DataType = "application/vnd.episerver.cms.data";

    private static HttpContent Body(byte[] body, string mediaType) => new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue(mediaType) } };

    /// <summary>
    /// Serializes the object as JSON and relabels the bytes with the manifest media type. It blocks
    /// on Result because it is built inline as a call argument.
    /// </summary>
    private static HttpContent Manifest(object manifest) => Body(JsonContent.Create(manifest).ReadAsByteArrayAsync().Result, ManifestType);

    /// <summary>
    /// Projects one field from each entry of the named array. An entry without that field gives an
    /// empty string, not an exception.
    /// </summary>
    private static IEnumerable<string> Messages(JsonNode result, string list, string field)
        => result[list]!.AsArray().Select(m => m![field]?.GetValue<string>() ?? string.Empty);

    [Fact]
    public async Task Export_IsAManifestOfTheDefinedTypesAndGroups()
    {
        var client = await factory.ClientAsync(Admin);
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("propertygroups", new { key = "exported" }));
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("contenttypes", new { key = "exportedType", baseType = "page", properties = new { a = new { type = "string", group = "exported" } } }));

        var request = new HttpRequestMessage(HttpMethod.Get, "packages");
        request.Headers.Accept.ParseAdd(ManifestType);
        var manifest = await Expect(HttpStatusCode.OK, client.SendAsync(request));
        Assert.Contains("exported", Messages(manifest, "propertyGroups", "key"));
        Assert.DoesNotContain("content", Messages(manifest, "propertyGroups", "key"));
        Assert.Contains("exportedType", Messages(manifest, "contentTypes", "key"));
        Assert.DoesNotContain("link", Messages(manifest, "contentTypes", "key"));
        var any = new HttpRequestMessage(HttpMethod.Get, "packages?includeReadOnly=true");
        any.Headers.Accept.ParseAdd("*/*");
        var all = await Expect(HttpStatusCode.OK, client.SendAsync(any));
        Assert.Contains("link", Messages(all, "contentTypes", "key"));
        Assert.Contains("content", Messages(all, "propertyGroups", "key"));

        var text = new HttpRequestMessage(HttpMethod.Get, "packages");
        text.Headers.Accept.ParseAdd("text/plain");
        // An Accept header asking for text/plain is reported as an invalid model, not as 406.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.SendAsync(text));
    }

    [Fact]
    public async Task ManifestImport_ReportsEachItem_AndHonoursDataLossWarnings()
    {
        var client = await factory.ClientAsync(Admin);
        var result = await Expect(HttpStatusCode.OK, client.PostAsync("packages", Manifest(new
        {
            propertyGroups = new[] { new { key = "imported", displayName = "Imported" } },
            contentTypes = new object[]
            {
                new { key = "broken", baseType = "page", properties = new { a = new { type = "string", group = "unknown" } } },
                new { key = "importedType", baseType = "page", usage = new[] { "instance" }, properties = new { a = new { type = "string", group = "imported" } } },
            },
        })));
        // Outcomes list the successful items in order, the group before the type. ImportedType can
        // use the "imported" group created in the same manifest.
        Assert.Equal(["imported", "importedType"], Messages(result, "outcomes", "identifier"));
        Assert.Equal(["propertyGroups", "contentTypes"], Messages(result, "outcomes", "section"));
        // The broken type, whose group is unknown, is reported as an error without stopping the
        // rest of the import.
        Assert.Equal(["broken"], Messages(result, "errors", "identifier"));
        Assert.Equal(["contentTypes"], Messages(result, "errors", "section"));
        await Expect(HttpStatusCode.OK, client.GetAsync("contenttypes/importedType"));

        // Creating content that stores a value in property a makes a later removal of that
        // property lose data.
        await Expect(HttpStatusCode.Created, client.PostAsJsonAsync("content", new { contentType = "importedType", container = Root, properties = new { a = "x" } }));
        var changed = new { contentTypes = new[] { new { key = "importedType", baseType = "page", usage = new[] { "instance" } } } };
        // Without the flag, the changed type that drops property a is reported as an error. With
        // ignoreDataLossWarnings=true the same manifest imports.
        Assert.Equal(["importedType"], Messages(await Expect(HttpStatusCode.OK, client.PostAsync("packages", Manifest(changed))), "errors", "identifier"));
        Assert.Equal(["importedType"], Messages(await Expect(HttpStatusCode.OK, client.PostAsync("packages?ignoreDataLossWarnings=true", Manifest(changed))), "outcomes", "identifier"));
        // A manifest that is not valid JSON is an invalid model, while an unknown media type is
        // refused with 415.
        await ExpectProblem(HttpStatusCode.BadRequest, "InvalidModel", client.PostAsync("packages", Body("{"u8.ToArray(), ManifestType)));
        await Expect(HttpStatusCode.UnsupportedMediaType, client.PostAsync("packages", Body("x"u8.ToArray(), "text/plain")));
    }

    [Fact]
    public async Task DataPackage_IsImportedInTheBackground()
    {
        var client = await factory.ClientAsync(Admin);
        using var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which writes the zip's
        // central directory so ToArray returns a complete archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            archive.CreateEntry("content.xml");
            archive.CreateEntry("media/logo.png");
        }

        var accepted = await client.PostAsync("packages", Body(zip.ToArray(), DataType));
        var job = await Expect(HttpStatusCode.Accepted, Task.FromResult(accepted));
        // The job may already have finished by the first response, so both states are allowed.
        Assert.Contains(job["status"]!.GetValue<string>(), new[] { "running", "completed" });
        var completed = await Completed(client, accepted.Headers.Location!);
        Assert.Equal(["content.xml", "media/logo.png"], Messages(completed, "outcomes", "identifier"));
        Assert.Empty(completed["errors"]!.AsArray());

        // A body that is not a zip is still accepted as a job. The failure appears only in the
        // finished job's single error message.
        var notZip = await client.PostAsync("packages", Body("not a zip"u8.ToArray(), DataType));
        var failed = await Completed(client, notZip.Headers.Location!);
        Assert.Contains("not a valid CMS data package", Assert.Single(Messages(failed, "errors", "message")));
        await Expect(HttpStatusCode.NotFound, client.GetAsync($"packages/{Guid.NewGuid():N}"));
    }

    /// <summary>
    /// Polls the job URL up to 100 times, 50 ms apart, about five seconds in all. It returns the
    /// first status that is not running, asserts that it is completed, and throws TimeoutException
    /// otherwise.
    /// </summary>
    private static async Task<JsonNode> Completed(HttpClient client, Uri job)
    {
        for (var i = 0; i < 100; i++)
        {
            var status = await Expect(HttpStatusCode.OK, client.GetAsync(job));
            if (status["status"]!.GetValue<string>() != "running")
            {
                // A failed package also ends as completed, with its problems listed under errors.
                Assert.Equal("completed", status["status"]!.GetValue<string>());
                return status;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("The package job did not complete.");
    }
}
