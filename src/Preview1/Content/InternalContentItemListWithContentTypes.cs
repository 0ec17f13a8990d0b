/*
 * Pairs a page of content items with the content types they use, so one response carries both;
 * ContentItemIncludingContentTypesConverter writes its JSON and cannot read it.
 */
using Dalnonix.Cms.Preview1.Content.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Preview1.Content;

[JsonConverter(typeof(ContentItemIncludingContentTypesConverter))]
internal readonly struct InternalContentItemListWithContentTypes
{
    public InternalContentItemListWithContentTypes(IEnumerable<IContentType> contentTypes, IPagedEnumerable<IContentItem> versions)
    {
        ContentTypes = contentTypes;
        Versions = versions;
    }

    public IEnumerable<IContentType> ContentTypes { get; }
    public IPagedEnumerable<IContentItem> Versions { get; }
}
