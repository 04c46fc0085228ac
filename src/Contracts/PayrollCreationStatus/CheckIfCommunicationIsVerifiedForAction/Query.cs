namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction;

/// <summary>
/// Asks whether the publisher requires an extra verified communication for a payout, and whether the
/// customer has it.
/// </summary>
public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<VerificationInfo>;
