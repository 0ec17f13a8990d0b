namespace Dalnonix.Cms.Preview1.Content.Models;

public sealed class Workspace : IWritableChangeTrackable
{
    public string? Key { get; set; }
    public string? DisplayName { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

/// <summary>A content version that is part of a workspace.</summary>
public sealed class WorkspaceItem
{
    public ContentReference Reference { get; set; } = null!;
    public string? Category { get; set; }
}
