// Replacement of the maker's Core.Contracts.Http (not available here): paging and sorting options of list requests.
namespace Core.Contracts.Http
{
    public enum SortOptionsDirection
    {
        Ascending = 0,
        Descending = 1,
        Desc = Descending
    }

    /// <summary>Page is zero-based; PageCount is the page size.</summary>
    public interface IPagingOptions
    {
        uint Page { get; }
        uint? PageCount { get; }
        uint MinPageCount { get; }
        uint MaxPageCount { get; }
        uint DefaultPageCount { get; }
    }
}
