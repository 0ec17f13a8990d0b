/*
 * Tests for the jobs endpoint, run as Admin through a shared CmsFactory. They check the paged job
 * list, a case-insensitive lookup by name, the problem response for an unknown job and the 403 for
 * an Editor.
 */
using static Dalnonix.Cms.Service.Tests.CmsFactory;

namespace Dalnonix.Cms.Service.Tests;

public class JobsTests(CmsFactory factory) : IClassFixture<CmsFactory>
{
    [Fact]
    public async Task Jobs_AreTheHostsScheduledJobsInPages()
    {
        var client = await factory.ClientAsync(Admin);
        var all = await Expect(HttpStatusCode.OK, client.GetAsync("jobs"));
        Assert.Equal(["PublishDelayedContent", "EmptyTrash"], Keys(all, "name"));
        // The compared time is exact, so the second job's last run must be fixed in the test data,
        // not taken from the clock.
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 3, 0, 0, TimeSpan.Zero), all["items"]![1]!["lastExecution"]!.GetValue<DateTimeOffset>());
        // With the zero-based index 1 and page size 1, the page holds the second job, EmptyTrash,
        // while the total stays 2.
        var page = await Expect(HttpStatusCode.OK, client.GetAsync("jobs?pageSize=1&pageIndex=1"));
        Assert.Equal(["EmptyTrash"], Keys(page, "name"));
        Assert.Equal(2, page["totalItemCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Job_IsFoundByNameInAnyCase()
    {
        var client = await factory.ClientAsync(Admin);
        // The lowercase name still finds EmptyTrash, whose stored casing is returned.
        var job = await Expect(HttpStatusCode.OK, client.GetAsync("jobs/emptytrash"));
        Assert.Equal("EmptyTrash", job["name"]!.GetValue<string>());
        Assert.False(job["isEnabled"]!.GetValue<bool>());
        var missing = await client.GetAsync("jobs/unknown");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("application/problem+json", missing.Content.Headers.ContentType!.MediaType);
        // Jobs are closed to the Editor user even for reading.
        await Expect(HttpStatusCode.Forbidden, (await factory.ClientAsync(Editor)).GetAsync("jobs/emptytrash"));
    }
}
