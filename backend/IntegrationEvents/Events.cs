using PublisherBackend.Model.Enums;

namespace PublisherBackend.IntegrationEvents;

/// <summary>A payout is ready to be executed by its gateway.</summary>
public sealed record PayrollCreatedEvent(
    Guid Id,
    string CustomerId,
    string Currency,
    string Destination,
    PayrollGateway Gateway,
    Guid PublisherId,
    string? DestinationProperties);

public sealed record PayrollExecutedEvent(string CustomerId, string Currency, PayrollGateway Gateway, string Destination, Guid PublisherId);

/// <summary>The customer's balance in Currency is now Balance (minor units).</summary>
public sealed record CustomerBalanceUpdatedEvent(Guid PublisherId, string CustomerId, string Currency, long Balance);
