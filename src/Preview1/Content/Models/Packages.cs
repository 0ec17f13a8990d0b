namespace Dalnonix.Cms.Preview1.Content.Models;

public enum PackageType
{
    Manifest = 1,
    EpiserverData = 2,
}

/// <summary>The content types and property groups of a site.</summary>
public sealed class Manifest
{
    public List<PropertyGroup> PropertyGroups { get; set; } = new();
    public List<ContentType> ContentTypes { get; set; } = new();
}

public sealed record ImportPackageMessage(string? Section, string Message, string? Identifier = null);

public sealed class ImportPackageResult
{
    public List<ImportPackageMessage> Errors { get; } = new();
    public List<ImportPackageMessage> Warnings { get; } = new();
    public List<ImportPackageMessage> Outcomes { get; } = new();

    public static ImportPackageResult FromError(string message, string? errors = null)
    {
        var result = new ImportPackageResult();
        result.Errors.Add(new ImportPackageMessage(null, message, errors));
        return result;
    }
}

public enum PackageJobStatus
{
    Running,
    Completed,
    Canceled,
    Faulted,
}

public sealed record PackageJobMessage(string Section, string Message, string? Identifier = null);

/// <summary>The state of a package imported in the background.</summary>
public sealed class PackageJob
{
    public PackageJob(string key) => Key = key;

    public string Key { get; }
    public PackageJobStatus Status { get; set; }
    public DateTimeOffset Created { get; set; }
    public IReadOnlyList<PackageJobMessage> Errors { get; set; } = [];
    public IReadOnlyList<PackageJobMessage> Warnings { get; set; } = [];
    public IReadOnlyList<PackageJobMessage> Outcomes { get; set; } = [];

    public static bool IsValidKey(string key) => Guid.TryParse(key, out _);

    public bool IsFaulted() => Status == PackageJobStatus.Faulted;

    public bool IsCompleted() => Status == PackageJobStatus.Completed;
}
