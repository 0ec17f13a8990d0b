using System;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Cms.Preview1.IsolatedApi;

/// <summary>
/// Delegates logging from one service provider to another, this is needed as some components used by the isolated API
/// asks the DI container for logger providers and the polled consumption requires ILogger instances from the Friendly API.
/// </summary>
internal sealed class DelegatingLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Loggers come from this factory, not from the container that resolves this provider.
    /// </summary>
    private readonly ILoggerFactory _targetFactory;

    /// <summary>
    /// Creates a new instance of <see cref="DelegatingLoggerProvider"/>.
    /// </summary>
    /// <param name="targetFactory"></param>
    public DelegatingLoggerProvider(ILoggerFactory targetFactory)
    {
        // The target factory is owned elsewhere. Disposing this provider leaves it untouched, so
        // loggers handed out earlier keep working.
        _targetFactory = targetFactory ?? throw new ArgumentNullException(nameof(targetFactory));
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => _targetFactory.CreateLogger(categoryName);

    /// <inheritdoc />
    public void Dispose() => GC.SuppressFinalize(this);
}
