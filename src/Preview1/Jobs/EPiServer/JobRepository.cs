using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Jobs.Models;
using EPiServer.DataAbstraction;

namespace Dalnonix.Cms.Preview1.Jobs.EPiServer;

/// <summary>The host's scheduled jobs as <see cref="Job"/>s.</summary>
internal sealed class JobRepository : IJobRepository
{
    private readonly ScheduledJobRepository _scheduledJobs;

    public JobRepository(ScheduledJobRepository scheduledJobs) => _scheduledJobs = scheduledJobs;

    /// <summary>
    /// Reads every scheduled job on each call and pages them in memory, so paging does not narrow
    /// the host query.
    /// </summary>
    public Task<IPagedEnumerable<Job>> ListAsync(ListJobsOptions options)
        => Task.FromResult<IPagedEnumerable<Job>>(Page<Job>.From(_scheduledJobs.List().Select(ToJob), options));

    /// <summary>
    /// Names match in any letter case; when several match, the first one listed wins.
    /// </summary>
    public Task<Job?> GetAsync(string name)
        => Task.FromResult(_scheduledJobs.List().Where(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)).Select(ToJob).FirstOrDefault());

    private static Job ToJob(ScheduledJob job) => new()
    {
        Name = job.Name,
        DisplayName = job.DisplayName,
        IsEnabled = job.IsEnabled,
        IsRunning = job.IsRunning,
        LastExecution = job.LastExecution.ToDateTimeOffset(),
        NextExecution = job.NextExecution.ToDateTimeOffset(),
    };
}
