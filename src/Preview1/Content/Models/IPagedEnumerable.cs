namespace Dalnonix.Cms.Preview1.Content.Models;

public interface IPagedEnumerable<out T> : IEnumerable<T>
{
    int PageIndex { get; }
    int PageSize { get; }

    /// <summary>The count of all items, or -1 when unknown.</summary>
    int TotalItemCount { get; }
}
