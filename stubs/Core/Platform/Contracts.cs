// Replacement of the Platform services' contracts (not available here): campaign tracks, receipts and the
// Russian Standard card validator. Their handlers are stand-ins (stubs/Services).
using MediatR;
using Platform.Campaign.Management.Contracts.TracksForPublisher;

namespace Platform.Campaign.Management.Contracts.TracksForPublisher
{
    /// <summary>A customer's rewarded activity: cashback on whole receipts and on receipt positions.</summary>
    public class Track
    {
        public IReadOnlyCollection<TrackReceipt> TrackReceipts { get; set; } = [];
        public IReadOnlyCollection<TrackReceiptItem> TrackReceiptItems { get; set; } = [];
    }

    public class TrackReceipt
    {
        public Guid DocumentId { get; set; }
        public long Cashback { get; set; }
    }

    public class TrackReceiptItem
    {
        public Guid DocumentId { get; set; }
        /// <summary>Zero-based index of the position in the document's items.</summary>
        public int Position { get; set; }
        public long Cashback { get; set; }
    }
}

namespace Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksPage
{
    /// <summary>Tracks of a customer in a currency created after CutoffDate; Page is zero-based.</summary>
    public class Query : IRequest<Result>
    {
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public DateTime CutoffDate { get; set; }
        public bool SkipTotalCount { get; set; }
        public uint Page { get; set; }
        public int PageCount { get; set; }
    }

    public record Result(IReadOnlyCollection<Track> Items, int? TotalCount);
}

namespace Platform.Receipts.Contracts.Universal.GetByIds
{
    public record Query(Guid[] Ids) : IRequest<IEnumerable<Document>>;

    public record Document(Guid Id, DateTime CreatedAt, long Total, IReadOnlyList<DocumentItem> Items);

    public record DocumentItem(long Total);
}

namespace Platform.RusskiyStandartCardValidator.Contracts.GetValidationResultList
{
    public record Query(Guid PublisherId, string CustomerId, Guid[] DocumentIds) : IRequest<IEnumerable<ValidationResultItem>>;

    public record ValidationResultItem(Guid DocumentId, ValidationResult? ValidationResult);

    /// <summary>FCheck is the fiscal check the validation was made on, absent when none was found.</summary>
    public record ValidationResult(bool IsValid, string? FCheck);
}
