using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cms.Preview1.Content.Models;

/// <summary>The paging of a list: <see cref="PageIndex"/> counts from 0.</summary>
public abstract class ListOptions
{
    [Range(0, int.MaxValue)]
    public int PageIndex { get; set; }

    [Range(1, int.MaxValue)]
    public int PageSize { get; set; } = 100;
}

public sealed record CreateContentOptions
{
    public static readonly CreateContentOptions Default = new();

    public bool SkipValidation { get; init; }
}

public sealed record CreateVersionOptions
{
    public static readonly CreateVersionOptions Default = new();

    public bool SkipValidation { get; init; }
}

public sealed record UpdateVersionOptions
{
    public static readonly UpdateVersionOptions Default = new();

    public bool SkipValidation { get; init; }
}

public sealed class GetContentMetadataOptions
{
    public bool AllowDeleted { get; set; }
}

public sealed class GetPathOptions : ListOptions
{
}

public sealed class ListItemsOptions : ListOptions
{
    public string[]? ContentTypes { get; set; }
}

public sealed class CopyContentOptions
{
    public static readonly CopyContentOptions Default = new();

    /// <summary>The container of the copy; its own container when not set.</summary>
    public string? Container { get; set; }
}

public sealed class DeleteContentOptions
{
    public static readonly DeleteContentOptions Default = new();

    public bool Permanent { get; set; }
}

public sealed class ListContentOptions : ListOptions
{
    public string[]? Locales { get; set; }

    public ContentStatus[]? Statuses { get; set; }
}

public sealed class ListContentTypeOptions : ListOptions
{
    /// <summary>None: the types created through the API; "*": all; else the named sources.</summary>
    public string[]? Sources { get; set; }
}

public sealed class UpdateContentTypeOptions
{
    public UpdateContentTypeOptions(bool addMissingProperties, bool removeUnusedProperties)
    {
        AddMissingProperties = addMissingProperties;
        RemoveUnusedProperties = removeUnusedProperties;
    }

    public bool AddMissingProperties { get; }
    public bool RemoveUnusedProperties { get; }
    public bool IgnoreDataLossWarnings { get; set; }
    public bool AllowCreate { get; set; }
}

public sealed class ListPropertyGroupOptions : ListOptions
{
    public string[]? Sources { get; set; }
}

public sealed class UpdatePropertyGroupOptions
{
    public bool AllowCreate { get; set; }
}

public sealed class ListWorkspaceOptions : ListOptions
{
}

public sealed class UpdateWorkspaceOptions
{
    public bool AllowCreate { get; set; }
}

public sealed class ListWorkspaceItemOptions : ListOptions
{
}

public sealed class UpdateWorkspaceItemOptions(bool allowCreate)
{
    public bool AllowCreate { get; } = allowCreate;
}

public sealed record ExportPackageOptions
{
    public static readonly ExportPackageOptions Default = new();

    /// <summary>Adds the read-only (system) content types and property groups.</summary>
    public bool IncludeReadOnly { get; init; }
}

public sealed record ImportPackageOptions
{
    public static readonly ImportPackageOptions Default = new();

    public string? Container { get; init; }
    public bool OverwriteExistingContentItems { get; init; }
    public bool IgnoreDataLossWarnings { get; init; }
    public string? Locale { get; init; }
}
