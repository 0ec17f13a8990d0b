using System.Globalization;
using Dalnonix.Cms.Preview1.Content.Models;
using EPiServer.Security;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

/// <summary>
/// The data that the repositories share, kept in memory for the life of the process in place of the CMS database.
/// Callers lock the store while they read or change it.
/// </summary>
internal sealed class ContentStore
{
    /// <summary>
    /// Key of the root item's content type. The constructor registers it with Source "system", so
    /// the repositories treat it as read-only.
    /// </summary>
    public const string RootContentType = "root";

    private readonly IPrincipalAccessor _principalAccessor;
    /// <summary>
    /// Only NextVersion changes this, and ++ is not atomic, so call NextVersion under the store
    /// lock. The counter starts at 0, so the first id is "1".
    /// </summary>
    private long _lastVersion;

    public ContentStore(IPrincipalAccessor principalAccessor)
    {
        _principalAccessor = principalAccessor;

        ContentTypes[SystemComponentTypes.LinkKey] = SystemComponentTypes.LinkComponent.AsWritable();
        // A SortOrder of int.MaxValue puts the root type after every other type in lists, which
        // sort by SortOrder and then key.
        ContentTypes[RootContentType] = new ContentType(RootContentType, ContentBaseType.Folder)
        {
            DisplayName = "Root",
            Source = "system",
            SortOrder = int.MaxValue,
            Usage = { ContentTypeUsage.Instance },
            Created = SystemComponentTypes.LinkComponent.Created,
            LastModified = SystemComponentTypes.LinkComponent.Created,
        };
        // Registers the groups "content" and "settings" with display names "Content" and
        // "Settings". Source "system" makes them read-only and keeps them out of lists that have
        // no Sources filter.
        foreach (var group in new[] { "content", "settings" })
        {
            PropertyGroups[group] = new PropertyGroup { Key = group, DisplayName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(group), Source = "system" };
        }
        Content[SystemContent.RootKey] = new StoredContent(new ContentMetadata
        {
            Key = SystemContent.RootKey,
            ContentType = RootContentType,
            DisplayName = "Root",
            Created = SystemComponentTypes.LinkComponent.Created,
        });
    }

    /// <summary>
    /// All keys ignore case, so "Article" and "article" name the same entry.
    /// </summary>
    public Dictionary<string, ContentType> ContentTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PropertyGroup> PropertyGroups { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StoredContent> Content { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Workspace> Workspaces { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<WorkspaceItem>> WorkspaceItems { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The name of the user who makes the change.</summary>
    public string? CurrentUser => _principalAccessor.Principal.Identity?.Name;

    /// <summary>A new version id: versions of all items share one counter, so an id names one version.</summary>
    public string NextVersion() => (++_lastVersion).ToString(CultureInfo.InvariantCulture);

    /// <summary>A timestamp later than <paramref name="previous"/>, so that a change always gets a new one.</summary>
    public static DateTimeOffset Now(DateTimeOffset previous = default)
    {
        // Without an argument, previous is DateTimeOffset.MinValue and the clock value is
        // returned. If the clock has not moved past previous, the result is previous plus one tick
        // (100 ns).
        var now = DateTimeOffset.UtcNow;
        return now > previous ? now : previous.AddTicks(1);
    }

    /// <summary>
    /// Soft-deleted items stay in Content with Deleted set, and Find hides them unless allowDeleted
    /// is true.
    /// </summary>
    public StoredContent? Find(string key, bool allowDeleted = false)
        => Content.TryGetValue(key, out var item) && (allowDeleted || item.Metadata.Deleted is null) ? item : null;

    /// <summary>
    /// Scans every item, soft-deleted ones included.
    /// </summary>
    public bool HasContentOfType(string contentType)
        => Content.Values.Any(c => StringComparer.OrdinalIgnoreCase.Equals(c.Metadata.ContentType, contentType));

    public static InvalidModelException RequiredKey(string what) => Invalid("Key", $"The {what} key is required.");

    /// <summary>
    /// Errors is keyed by the offending field, such as "Key" or a JSON path.
    /// </summary>
    public static InvalidModelException Invalid(string key, string message)
    {
        var exception = new InvalidModelException(message);
        exception.Errors.Add(key, message);
        return exception;
    }
}

/// <summary>A content item: its metadata and its versions.</summary>
internal sealed class StoredContent(ContentMetadata metadata)
{
    public ContentMetadata Metadata { get; } = metadata;
    public List<ContentItem> Versions { get; } = new();

    /// <summary>
    /// Locales are derived from the versions, and a neutral version (null locale) counts as "". For
    /// example, versions in "en", "EN" and null give ["en", ""]; Distinct keeps the first casing it
    /// sees.
    /// </summary>
    public ContentMetadata ToMetadata()
    {
        var metadata = Metadata.AsWritable();
        metadata.Locales = Versions.Select(v => v.Locale ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return metadata;
    }
}
