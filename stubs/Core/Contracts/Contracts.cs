// Replacement of the maker's Core.Contracts (not available here): collection and count results.
namespace Core.Contracts;

public interface IReadOnlyCollectionDto<T>
{
    IReadOnlyCollection<T> Items { get; }
}

public class ReadOnlyCollectionDto<T> : IReadOnlyCollectionDto<T>
{
    public ReadOnlyCollectionDto()
    {
    }

    public ReadOnlyCollectionDto(IReadOnlyCollection<T> items) => Items = items;

    public IReadOnlyCollection<T> Items { get; set; } = [];
}

public class TotalAndAffectedCounts
{
    public uint TotalCount { get; set; }
    public uint AffectedCount { get; set; }
}
