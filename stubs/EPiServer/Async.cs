// Stand-in for the CMS host (EPiServer): its background task executor and monitor.
using System.Collections.Concurrent;

namespace EPiServer.Async
{
    public readonly record struct TrackingToken(Guid Value);

    public class TaskInformation
    {
        internal TaskInformation(Task<object?> task) => Task = task;

        internal Task<object?> Task { get; }
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        public TaskStatus CompletedStatus => Task.Status;
        public Exception? Exception => Task.Exception?.GetBaseException();
        public object? Result => Task.IsCompletedSuccessfully ? Task.Result : null;
    }

    public class TaskMonitor
    {
        private readonly ConcurrentDictionary<TrackingToken, TaskInformation> _tasks = new();

        internal void Track(TrackingToken token, TaskInformation task) => _tasks[token] = task;

        public TaskInformation? GetStatus(TrackingToken token) => _tasks.TryGetValue(token, out var task) ? task : null;
    }

    /// <summary>Runs work in the background; its status is told by <see cref="TaskMonitor"/>.</summary>
    public class TaskExecutor
    {
        private readonly TaskMonitor _monitor;

        public TaskExecutor(TaskMonitor monitor) => _monitor = monitor;

        public void Start<TResult>(Func<CancellationToken, TResult> work, TrackingToken trackingToken, CancellationToken cancellationToken)
            => _monitor.Track(trackingToken, new TaskInformation(Task.Run(() => (object?)work(cancellationToken), cancellationToken)));
    }
}
