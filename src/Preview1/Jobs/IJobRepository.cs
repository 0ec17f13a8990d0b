using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Jobs.Models;

namespace Dalnonix.Cms.Preview1.Jobs;

public interface IJobRepository
{
    /// <summary>
    /// One page of jobs, as the options select.
    /// </summary>
    Task<IPagedEnumerable<Job>> ListAsync(ListJobsOptions options);

    /// <summary>The job of that name, in any letter case, or <c>null</c>.</summary>
    Task<Job?> GetAsync(string name);
}
