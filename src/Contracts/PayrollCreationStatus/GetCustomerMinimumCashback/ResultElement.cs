using FluentValidation;

namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

/// <summary>
/// The minimums a customer must reach before a payout; a minimum left null does not apply.
/// </summary>
public class ResultElement
{
    public MinimumCashbackAmount? MinimumCashbackAmount { get; set; }

    public MinimumCashbackAmount? MinimumFirstCashbackAmount { get; set; }

    public MinimumCashbackAmount? MinimumSubsequentCashbackAmount { get; set; }

    public MinimumCampaignsReceiptsAmount? MinimumCampaignsReceiptsAmount { get; set; }

    /// <summary>
    /// A customer with a green fraud report is trusted, so no minimum applies.
    /// </summary>
    public bool CustomerHasGreenFraudReport { get; private set; }

    /// <summary>
    /// The minimums are kept in another currency than the one asked for, so none applies to it.
    /// </summary>
    public bool ValidationCurrencyDoesNotMatchRequestCurrency { get; private set; }

    public void SetCustomerHasGreenFraudReport() => CustomerHasGreenFraudReport = true;

    public void SetValidationCurrencyDoesNotMatchRequestCurrency() => ValidationCurrencyDoesNotMatchRequestCurrency = true;

    public bool IsSatisfied() =>
        CustomerHasGreenFraudReport
        || ValidationCurrencyDoesNotMatchRequestCurrency
        || ((MinimumCashbackAmount?.IsSatisfied ?? true)
            && (MinimumFirstCashbackAmount?.IsSatisfied ?? true)
            && (MinimumSubsequentCashbackAmount?.IsSatisfied ?? true)
            && (MinimumCampaignsReceiptsAmount?.IsSatisfied ?? true));

    /// <exception cref="ValidationException">when a minimum is not reached</exception>
    public void CheckIsSatisfiedAndThrow()
    {
        if (!IsSatisfied())
        {
            throw new ValidationException(new[] { new ValidationFailure("@", "minimumCashbackNotReached") });
        }
    }
}
