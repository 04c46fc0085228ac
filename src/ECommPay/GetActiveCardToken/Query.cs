/*
 * Request naming the publisher and customer whose stored active card token is wanted.
 */
using MediatR;

namespace PublisherBackend.PayrollManagement.ECommPay.GetActiveCardToken;

public sealed record Query(
    Guid PublisherId,
    string CustomerId) : IRequest<Result>;
