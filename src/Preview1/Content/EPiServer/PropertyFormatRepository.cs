/*
 * Serves a fixed, in-memory list of five property formats: listing returns a page over that list,
 * and lookup matches the key ignoring case and returns null when nothing matches.
 */
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

/// <summary>The CMS's own fixed set of property formats; they are read-only.</summary>
internal sealed class PropertyFormatRepository : IPropertyFormatRepository
{
    /// <summary>
    /// Static, so it is shared by every instance; nothing here adds to it or removes from it.
    /// </summary>
    public static readonly IReadOnlyList<PropertyFormat> Formats =
    [
        new() { Key = "shortString", DataType = "string", DisplayName = "Short string" },
        new() { Key = "html", DataType = "string", DisplayName = "HTML" },
        new() { Key = "selectOne", DataType = "string", DisplayName = "Select one" },
        new() { Key = "selectMany", DataType = "string", DisplayName = "Select many" },
        new() { Key = "switch", DataType = "boolean", DisplayName = "Switch" },
    ];

    public Task<IPagedEnumerable<PropertyFormat>> ListAsync(ListPropertyFormatOptions options)
        => Task.FromResult<IPagedEnumerable<PropertyFormat>>(Page<PropertyFormat>.From(Formats, options));

    public Task<PropertyFormat?> GetAsync(string key, GetPropertyFormatOptions options)
        => Task.FromResult(Formats.FirstOrDefault(f => StringComparer.OrdinalIgnoreCase.Equals(f.Key, key)));
}
