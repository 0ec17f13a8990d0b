/*
 * Starts background work on the EPiServer task executor and reports on it as package jobs.
 * StartJob runs the work under a copy of the caller's identity and returns the tracking Guid as a
 * 32-digit hex key. GetJobStatus takes that key, looks the task up in the monitor, maps the task
 * status to a job status, and copies messages from an import result.
 */
namespace Dalnonix.Cms.Preview1.Tasks;

using System.Security.Claims;
using System.Security.Principal;

using EPiServer.Async;
using EPiServer.Security;
using EPiServer.Security.Internal;

using Dalnonix.Cms.Preview1.Content;
using Dalnonix.Cms.Preview1.Content.Models;

using TaskStatus = System.Threading.Tasks.TaskStatus;

internal sealed class LongRunningTaskHandler
{
    private readonly TaskExecutor _taskExecutor;
    private readonly TaskMonitor _taskMonitor;
    private readonly IPrincipalAccessor _principalAccessor;

    public LongRunningTaskHandler(
        TaskExecutor taskExecutor, TaskMonitor taskMonitor, IPrincipalAccessor principalAccessor)
    {
        _taskExecutor = taskExecutor ?? throw new ArgumentNullException(nameof(taskExecutor));
        _taskMonitor = taskMonitor ?? throw new ArgumentNullException(nameof(taskMonitor));
        _principalAccessor = principalAccessor ?? throw new ArgumentNullException(nameof(principalAccessor));
    }

    public PackageJob? GetJobStatus(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A key that IsValidKey rejects gives null, the same answer as an unknown key.
        if (!PackageJob.IsValidKey(key))
        {
            return null;
        }

        var jobInfo = _taskMonitor.GetStatus(new TrackingToken(Guid.Parse(key)));
        if (jobInfo == null)
        {
            return null;
        }

        // All unfinished states count as Running; any status outside those listed throws.
        PackageJobStatus status = jobInfo.CompletedStatus switch
        {
            TaskStatus.Created or
            TaskStatus.WaitingForActivation or
            TaskStatus.WaitingToRun or
            TaskStatus.Running or
            TaskStatus.WaitingForChildrenToComplete => PackageJobStatus.Running,
            TaskStatus.RanToCompletion => PackageJobStatus.Completed,
            TaskStatus.Canceled => PackageJobStatus.Canceled,
            TaskStatus.Faulted => PackageJobStatus.Faulted,
            _ => throw new NotImplementedException($"Unexpected task status '{jobInfo.CompletedStatus}' is returned."),
        };

        var job = new PackageJob(key)
        {
            Status = status,
            Created = jobInfo.Created,
        };

        // A faulted job gets one error with an empty section, holding the task's exception text.
        if (job.IsFaulted())
        {
            job.Errors = new List<PackageJobMessage>()
            {
                new PackageJobMessage(string.Empty, $"An error occured when executing the job. Exception: {jobInfo.Exception}.")
            };
        }

        // Messages are copied only from an ImportPackageResult; a null section becomes an empty
        // string.
        if (job.IsCompleted() && jobInfo.Result is ImportPackageResult importResult)
        {
            job.Errors = importResult.Errors.Select(e => new PackageJobMessage(e.Section ?? string.Empty, e.Message, e.Identifier)).ToList().AsReadOnly();
            job.Warnings = importResult.Warnings.Select(e => new PackageJobMessage(e.Section ?? string.Empty, e.Message, e.Identifier)).ToList().AsReadOnly();
            job.Outcomes = importResult.Outcomes.Select(e => new PackageJobMessage(e.Section ?? string.Empty, e.Message, e.Identifier)).ToList().AsReadOnly();
        }

        return job;
    }

    public string StartJob<TResult>(Func<CancellationToken, Task<TResult>> doWork, CancellationToken cancellationToken = default)
        where TResult : new()
    {
        ArgumentNullException.ThrowIfNull(doWork);

        // The identity is captured on the calling thread, and the work installs a principal built
        // from it as FallbackPrincipal.Current before running.
        var currentIdentity = new ClaimsIdentity(_principalAccessor.Principal.Identity);
        var trackingToken = Guid.NewGuid();
        _taskExecutor.Start(ct =>
            {
                FallbackPrincipal.Current = new ClaimsPrincipal(currentIdentity);
                // The async work is awaited synchronously because this delegate returns the result
                // itself, not a task.
                return doWork(ct).GetAwaiter().GetResult();
            },
            new TrackingToken(trackingToken),
            cancellationToken);

        // The "N" format has no hyphens, and GetJobStatus parses the same form back.
        return trackingToken.ToString("N");
    }
}
