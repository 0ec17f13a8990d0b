/*
 * Defines the content type model (its base kind, where it may be used, and its property
 * definitions keyed by name) together with the property group model. ContentType is the mutable
 * form and IContentType a read-only view of it. AsWritable gives a copy whose Usage list and
 * Properties dictionary are new collections, while the property definition objects in them are
 * still shared.
 */
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content.Models;

public enum ContentBaseType
{
    Page,
    Component,
    Media,
    Folder,
}

public enum ContentTypeUsage
{
    /// <summary>The type can be a content item.</summary>
    Instance,

    /// <summary>The type can be the value of a component property.</summary>
    Property,
}

public interface IContentType
{
    string Key { get; }
    ContentBaseType BaseType { get; }
    string? DisplayName { get; }
    string? Description { get; }
    string Source { get; }
    int SortOrder { get; }
    IReadOnlyList<ContentTypeUsage> Usage { get; }
    DateTimeOffset Created { get; }
    DateTimeOffset LastModified { get; }
    IReadOnlyDictionary<string, ContentTypeProperty> Properties { get; }

    ContentType AsWritable();
}

public sealed class ContentType : IContentType
{
    public ContentType()
    {
    }

    public ContentType(string key, ContentBaseType baseType)
    {
        Key = key;
        BaseType = baseType;
    }

    public string Key { get; set; } = string.Empty;
    public ContentBaseType BaseType { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string Source { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>
    /// Assigning null stores an empty list, so Usage is never null.
    /// </summary>
    public List<ContentTypeUsage> Usage { get; set => field = value ?? new(); } = new();
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset LastModified { get; set; }
    /// <summary>A property set to <c>null</c> (as a merge patch removes it) is left out.</summary>
    public Dictionary<string, ContentTypeProperty> Properties { get; set => field = value?.Where(p => p.Value is not null).ToDictionary() ?? new(); } = new();

    /// <summary>
    /// The explicit interface members expose the same collections as read-only views, without
    /// copying.
    /// </summary>
    IReadOnlyList<ContentTypeUsage> IContentType.Usage => Usage;
    IReadOnlyDictionary<string, ContentTypeProperty> IContentType.Properties => Properties;

    public ContentType AsWritable()
    {
        var copy = (ContentType)MemberwiseClone();
        // Each new collection is built from the current one, so adding or removing entries in the
        // copy leaves the original unchanged.
        copy.Usage = new(Usage);
        copy.Properties = new(Properties);
        return copy;
    }

    /// <summary>
    /// Returns a copy, so later changes to this instance do not show through the read-only view.
    /// </summary>
    public IContentType AsReadOnly() => AsWritable();
}

public sealed class PropertyGroup
{
    public string? Key { get; set; }
    public string? DisplayName { get; set; }
    public int SortOrder { get; set; }
    public string? Source { get; set; }

    /// <summary>
    /// Every member is a string or an int, so a memberwise clone is a full, independent copy.
    /// </summary>
    public PropertyGroup AsWritable() => (PropertyGroup)MemberwiseClone();
}
