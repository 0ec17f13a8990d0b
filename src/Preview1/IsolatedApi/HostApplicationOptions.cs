using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.IsolatedApi;

/// <summary>
/// A class to enable specific options for the Host Application of preview1.
/// </summary>
/// <typeparam name="TOptions">The indicated type is expected to be an options class.</typeparam>
internal sealed class HostApplicationOptions<TOptions>
    where TOptions : class
{
    private readonly IOptions<TOptions> _options;

    /// <summary>
    /// Creates a new instance of <see cref="HostApplicationOptions{TOptions}"/>
    /// </summary>
    /// <param name="options"></param>
    public HostApplicationOptions(IOptions<TOptions> options)
    {
        // Stored as given. Value reads through to it on every access and keeps no copy of its own.
        _options = options;
    }

    /// <summary>
    /// This represents the contained value of the options object.
    /// </summary>
    public TOptions Value => _options.Value;
}
