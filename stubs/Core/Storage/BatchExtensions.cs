// Replacement of the maker's Core.Storage.EntityFrameworkCore (not available here): reading a query in batches.
using Microsoft.EntityFrameworkCore;

namespace Core.Storage.EntityFrameworkCore;

public static class BatchExtensions
{
    /// <summary>Streams the query once and hands out its rows in arrays of at most batchSize.</summary>
    public static async IAsyncEnumerable<T[]> BatchAsync<T>(this IQueryable<T> source, uint batchSize)
    {
        var batch = new List<T>((int)batchSize);
        await foreach (var item in source.AsAsyncEnumerable())
        {
            batch.Add(item);
            if (batch.Count < batchSize) continue;
            yield return batch.ToArray();
            batch.Clear();
        }

        if (batch.Count > 0) yield return batch.ToArray();
    }
}
