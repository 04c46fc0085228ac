using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;

/// <summary>
/// Rules for every gateway; a rule left null is not required of this customer.
/// </summary>
public sealed record GlobalRules(bool IsPayrollAllowed)
{
    public Rule? CustomerPhoneRequired { get; init; }
    public Rule? CustomerValidatedEmailRequired { get; init; }
    public Rule? AdditionalEmailValidation { get; init; }
    public MinimumCashbackAmount? MinimumCashbackAmount { get; init; }
    public MinimumCashbackAmount? MinimumFirstCashbackAmount { get; init; }
    public MinimumCashbackAmount? MinimumSubsequentCashbackAmount { get; init; }
    public MinimumCampaignsReceiptsAmount? MinimumCampaignsReceiptsAmount { get; init; }
}

public sealed record Rule(bool IsSatisfied);
