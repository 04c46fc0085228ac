// Replacement of the maker's Core.Storage.EntityFrameworkCore.Http (not available here): paging and sorting
// options applied to EF queries.
using System.Linq.Expressions;
using Core.Contracts.Http;

namespace Core.Storage.EntityFrameworkCore.Http
{
    public interface IQueryableSortOptions<T, TSort>
    {
        TSort SortBy { get; }
        SortOptionsDirection? SortDirection { get; }
        IOrderedQueryable<T> SortQueryable(IQueryable<T> source);
    }

    public static class QueryableOptionsExtensions
    {
        public static IOrderedQueryable<T> OrderByWithOrderDirection<T, TKey>(
            this IQueryable<T> source, Expression<Func<T, TKey>> keySelector, SortOptionsDirection direction) =>
            direction == SortOptionsDirection.Descending
                ? source.OrderByDescending(keySelector)
                : source.OrderBy(keySelector);

        public static IQueryable<T> SortWithOptions<T, TSort>(this IQueryable<T> source, IQueryableSortOptions<T, TSort> options) =>
            options.SortQueryable(source);

        /// <summary>The page size is the requested one, or the default, kept within the min and max counts.</summary>
        public static IQueryable<T> PageWithOptions<T>(this IQueryable<T> source, IPagingOptions options)
        {
            var count = Math.Clamp(options.PageCount ?? options.DefaultPageCount, options.MinPageCount, options.MaxPageCount);
            return source.Skip((int)(options.Page * count)).Take((int)count);
        }
    }
}
