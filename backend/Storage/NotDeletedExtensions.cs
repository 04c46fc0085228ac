namespace PublisherBackend.Storage;

/// <summary>A row that is deleted by setting DeletedAt rather than removed.</summary>
public interface ISoftDeletable
{
    DateTime? DeletedAt { get; }
}

public static class NotDeletedExtensions
{
    public static IQueryable<T> NotDeleted<T>(this IQueryable<T> source) where T : ISoftDeletable =>
        source.Where(x => x.DeletedAt == null);
}
