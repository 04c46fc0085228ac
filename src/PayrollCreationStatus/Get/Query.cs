namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;

/// <summary>
/// Asks what a customer must meet to create a payout, globally and per gateway.
/// </summary>
public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<ResultElement>;
