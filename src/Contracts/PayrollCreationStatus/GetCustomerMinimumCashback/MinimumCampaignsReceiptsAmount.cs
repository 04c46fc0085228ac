namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

/// <summary>
/// The publisher's minimum amount of campaign receipts and the amount accepted for the customer.
/// </summary>
public sealed record MinimumCampaignsReceiptsAmount(long Minimum, long Accepted)
{
    public bool IsSatisfied => Accepted >= Minimum;
}
