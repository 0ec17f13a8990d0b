/*
 * Pairs a single content item with the content types it uses, so one response can carry the item
 * together with their definitions.
 */
using Dalnonix.Cms.Preview1.Content.Models;
using System.Collections;
using System.Text.Json;

namespace Dalnonix.Cms.Preview1.Content;

internal readonly struct InternalContentItemWithContentTypes
{
    public InternalContentItemWithContentTypes(IEnumerable<IContentType> contentTypes, IContentItem version)
    {
        ContentTypes = contentTypes;
        Item = version;
    }

    public IEnumerable<IContentType> ContentTypes { get; }
    public IContentItem Item { get; }
}
