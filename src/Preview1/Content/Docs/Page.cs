using System.Collections;
using Dalnonix.Cms.Preview1.Content.Models;

namespace Dalnonix.Cms.Preview1.Content.Docs;

/// <summary>A page of a list: <c>{"items","pageIndex","pageSize","totalItemCount"}</c>.</summary>
public sealed class Page<T> : IPagedEnumerable<T>
{
    private readonly IReadOnlyList<T> _items;

    /// <summary>
    /// A totalItemCount of -1 is the default when the total is not given. The items are
    /// materialized once with ToList.
    /// </summary>
    public Page(IEnumerable<T> items, int pageIndex, int pageSize, int totalItemCount = -1)
    {
        _items = items.ToList();
        PageIndex = pageIndex;
        PageSize = pageSize;
        TotalItemCount = totalItemCount;
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalItemCount { get; }

    /// <summary>The page of <paramref name="source"/> that <paramref name="options"/> selects.</summary>
    public static Page<T> From(IEnumerable<T> source, ListOptions options)
    {
        // The whole source is materialized to count it. PageIndex is zero-based: with index 2 and
        // size 10, items 21–30 are returned. A page size of 0 gives an empty page.
        var all = source.ToList();
        return new Page<T>(all.Skip(options.PageIndex * options.PageSize).Take(options.PageSize), options.PageIndex, options.PageSize, all.Count);
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The shape of a content version with the content types it uses (includeSchema).</summary>
public sealed class ContentItemWithContentTypes
{
    public ContentType[] ContentTypes { get; set; } = [];
    public ContentItem? Item { get; set; }
}

/// <summary>The shape of a page of content versions with the content types they use (includeSchema).</summary>
public sealed class ContentItemListWithContentTypes
{
    public ContentType[] ContentTypes { get; set; } = [];
    public ContentItem[] Items { get; set; } = [];
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public int TotalItemCount { get; set; }
}
