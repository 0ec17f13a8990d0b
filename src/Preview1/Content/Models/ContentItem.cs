using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Preview1.Content.Models;

public enum ContentStatus
{
    Draft,
    Ready,
    Published,
    Previous,
}

public interface IContentData
{
    IDictionary<string, object?> Properties { get; }

    /// <summary>Values set to <c>null</c> (as a merge patch removes them) are left out; no values at all is empty.</summary>
    internal static IDictionary<string, object?> WithoutNulls(IDictionary<string, object?>? properties)
        => new Dictionary<string, object?>(properties?.Where(p => p.Value is not null) ?? []);
}

public interface IContentComponent
{
    string? ContentType { get; }

    IContentData? Content { get; }
}

/// <summary>A component value: an instance of a component content type inside a property.</summary>
public sealed class ContentComponent : IContentComponent, IContentData
{
    public string? ContentType { get; set; }

    [JsonPropertyName("blockContent")]
    public IDictionary<string, object?> Properties { get; set => field = IContentData.WithoutNulls(value); } = new Dictionary<string, object?>();

    /// <summary>
    /// A component carries its own values, so it is its own content.
    /// </summary>
    IContentData? IContentComponent.Content => this;
}

public interface IContentItem : IContentData, IChangeTrackable
{
    string? Key { get; }
    string? ContentType { get; }
    string? Locale { get; }
    string? Version { get; }
    string? DisplayName { get; }
    ContentStatus? Status { get; }
    string? Container { get; }
    string? Owner { get; }
    string? LastModifiedBy { get; }

    ContentItem AsWritable();
}

/// <summary>A version of a content item in one locale.</summary>
public sealed class ContentItem : IContentItem
{
    public string? Key { get; set; }
    public string? ContentType { get; set; }
    public string? Locale { get; set; }
    public string? Version { get; set; }
    public string? DisplayName { get; set; }
    public ContentStatus? Status { get; set; }
    public string? Container { get; set; }
    public string? Owner { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public string? LastModifiedBy { get; set; }
    public IDictionary<string, object?> Properties { get; set => field = IContentData.WithoutNulls(value); } = new Dictionary<string, object?>();

    /// <summary>
    /// MemberwiseClone is shallow. Copying Properties lets the copy add or remove keys without
    /// touching the original, but nested values stay shared.
    /// </summary>
    public ContentItem AsWritable()
    {
        var copy = (ContentItem)MemberwiseClone();
        copy.Properties = new Dictionary<string, object?>(Properties);
        return copy;
    }
}

/// <summary>What is common to all versions and locales of a content item.</summary>
public sealed class ContentMetadata
{
    public string? Key { get; set; }
    public string? ContentType { get; set; }
    public string? DisplayName { get; set; }
    public string? Container { get; set; }
    public string? Owner { get; set; }
    public IList<string> Locales { get; set; } = new List<string>();
    public DateTimeOffset Created { get; set; }
    public string? CreatedBy { get; set; }
    public DateTimeOffset? Deleted { get; set; }
    public string? DeletedBy { get; set; }

    /// <summary>
    /// Locales is copied so that a change to one list does not show in the other. The remaining
    /// members are strings and value types.
    /// </summary>
    public ContentMetadata AsWritable()
    {
        var copy = (ContentMetadata)MemberwiseClone();
        copy.Locales = new List<string>(Locales);
        return copy;
    }
}

public sealed class ContentReference
{
    public ContentReference()
    {
    }

    public ContentReference(string key) => Key = key;

    public ContentReference(string key, string? locale, string? version)
    {
        Key = key;
        Locale = locale;
        Version = version;
    }

    public string Key { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Locale { get; set; }

    /// <summary>
    /// Both null and "" mean neutral content.
    /// </summary>
    public bool HasLocale() => !string.IsNullOrEmpty(Locale);

    /// <summary>
    /// Locale is never compared. Keys ignore case; versions must match exactly. A false flag skips
    /// that part, so (false, false) is true for any non-null other.
    /// </summary>
    public bool Equals(ContentReference? other, bool compareKeys, bool compareVersions) =>
        other is not null
        && (!compareKeys || StringComparer.OrdinalIgnoreCase.Equals(Key, other.Key))
        && (!compareVersions || Version == other.Version);
}

public static class ContentKey
{
    /// <summary>A content key is 32 hexadecimal digits.</summary>
    public static bool IsValid(string key) => key.Length == 32 && key.All(char.IsAsciiHexDigit);

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits without hyphens, which IsValid accepts.
    /// </summary>
    public static string Create() => Guid.NewGuid().ToString("N");
}

public static class ContentLocales
{
    /// <summary>Selects all locales in a query.</summary>
    public const string All = "*";

    /// <summary>Selects the neutral (invariant) content in a query; stored neutral content has the locale "".</summary>
    public const string Neutral = "NEUTRAL";

    /// <summary>
    /// Only the exact string "*" selects all locales.
    /// </summary>
    public static bool IsAll(string? locale) => locale == All;

    /// <summary>
    /// "NEUTRAL" is matched in any casing, for example "neutral".
    /// </summary>
    public static bool IsNeutral(string? locale) => string.Equals(locale, Neutral, StringComparison.OrdinalIgnoreCase);
}

public static class SystemContent
{
    /// <summary>The key of the root container, which exists from the start.</summary>
    public const string RootKey = "00000000000000000000000000000001";

    /// <summary>The system content items, which cannot be changed, deleted or copied.</summary>
    public static readonly IReadOnlySet<string> Restricted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { RootKey };
}
