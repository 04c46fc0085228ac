// Stand-in for the receipt management service (not available here): cashback accruals and campaign receipts
// of customers are in "receipts" of the publisher's section in the stand-in data file.
using MediatR;
using GetAccumulatedCustomerCashback = PublisherBackend.ReceiptManagement.Contracts.GetAccumulatedCustomerCashback;
using GetCustomerCampaignsReceiptsAmount = PublisherBackend.ReceiptManagement.Contracts.GetCustomerCampaignsReceiptsAmount;

namespace Services;

public sealed class ReceiptManagementStandIn(StubData data) :
    IRequestHandler<GetAccumulatedCustomerCashback.Query, long>,
    IRequestHandler<GetCustomerCampaignsReceiptsAmount.Query, long>
{
    /// <summary>Sum of the customer's cashback accruals in the currency made after FromDate.</summary>
    public Task<long> Handle(GetAccumulatedCustomerCashback.Query request, CancellationToken ct) =>
        Task.FromResult(data.Items(request.PublisherId, "receipts.cashback")
            .Where(x => x.Value<string>("customerId") == request.CustomerId
                        && x.Value<string>("currency") == request.Currency
                        && (request.FromDate is null || x.Value<DateTime>("createdAt") > request.FromDate))
            .Sum(x => x.Value<long>("amount")));

    /// <summary>Sum of the customer's receipts accepted in campaigns.</summary>
    public Task<long> Handle(GetCustomerCampaignsReceiptsAmount.Query request, CancellationToken ct) =>
        Task.FromResult(data.Items(request.PublisherId, "receipts.campaignReceipts")
            .Where(x => x.Value<string>("customerId") == request.CustomerId && x.Value<bool>("accepted"))
            .Sum(x => x.Value<long>("amount")));
}
