namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

/// <summary>
/// Asks how far a customer is from the publisher's payout minimums; with ForCurrency set, the minimums
/// apply only when they are kept in that currency.
/// </summary>
public sealed record Query(Guid PublisherId, string CustomerId, string? ForCurrency = null) : IRequest<ResultElement>;
