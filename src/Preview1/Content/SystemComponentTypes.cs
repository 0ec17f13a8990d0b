/*
 * Defines built-in component content types as static read-only instances and indexes the public
 * ones by key. The link component is built once with url, title, text and target properties, with
 * a system source and property usage.
 */
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;
using System.Collections.ObjectModel;

namespace Dalnonix.Cms.Preview1.Content;

internal static class SystemComponentTypes
{
    public const string LinkKey = "link";
    /// <summary>
    /// The instance stored is the result of AsReadOnly, so callers receive the IContentType form. A
    /// SortOrder of int.MaxValue - 1 places it after types with ordinary sort values.
    /// </summary>
    public static readonly IContentType LinkComponent = new ContentType(key: LinkKey, baseType: ContentBaseType.Component)
    {
        DisplayName = "Link Component",
        Description = "Component that represents an anchor link",
        Source = "system",
        Created = DateTimeOffset.Parse("1999-01-01 00:00:00Z", System.Globalization.CultureInfo.InvariantCulture),
        SortOrder = int.MaxValue - 1, // Place last
        Usage = { ContentTypeUsage.Property },
        Properties =
        {
            ["url"] = new UrlProperty(),
            ["title"] = new StringProperty(),
            ["text"] = new StringProperty(),
            ["target"] = new StringProperty(),
        },
    }.AsReadOnly();


    /// <summary>
    /// Lookups ignore case, so "Link" and "LINK" both find the link component. ToDictionary throws
    /// during type initialization if two components share a key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IContentType> PublicComponents = new ReadOnlyDictionary<string, IContentType>(new[] { LinkComponent }.ToDictionary(c => c.Key, c => c, StringComparer.OrdinalIgnoreCase));
}
