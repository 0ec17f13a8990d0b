using Dalnonix.Cms.Preview1.Content.Models;

namespace Dalnonix.Cms.Preview1.Jobs.Models;

/// <summary>A scheduled job of the CMS.</summary>
public sealed class Job
{
    /// <summary>
    /// Never null, empty until set; both execution times may be null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsRunning { get; set; }
    public DateTimeOffset? LastExecution { get; set; }
    public DateTimeOffset? NextExecution { get; set; }
}

public sealed class ListJobsOptions : ListOptions
{
}
