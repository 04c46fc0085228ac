namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

/// <summary>
/// A cashback minimum of the publisher and what the customer has accumulated, in minor units of Currency.
/// </summary>
public sealed record MinimumCashbackAmount(long Minimum, string Currency, long Accumulated)
{
    public bool IsSatisfied => Accumulated >= Minimum;
}
