// Contracts of the receipt management service; their handlers are stand-ins (stubs/Services).
using MediatR;

namespace PublisherBackend.ReceiptManagement.Contracts.GetAccumulatedCustomerCashback
{
    /// <summary>Cashback (minor units) the customer accumulated in the currency since FromDate, or ever when null.</summary>
    public sealed record Query(Guid PublisherId, string CustomerId, string Currency) : IRequest<long>
    {
        public DateTime? FromDate { get; init; }
    }
}

namespace PublisherBackend.ReceiptManagement.Contracts.GetCustomerCampaignsReceiptsAmount
{
    /// <summary>Amount of the customer's receipts accepted in campaigns.</summary>
    public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<long>;
}
